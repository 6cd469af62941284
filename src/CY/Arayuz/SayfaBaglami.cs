using System.Collections;
using System.Diagnostics;
using System.Reflection;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir rapor ya da sayfanın parametreleri ve yeniden çizimi.</summary>
public sealed class SayfaBaglami
{
    /// <summary>Metin parametreler.</summary>
    public Dictionary<string, string?> Parametreler { get; } = new();
    /// <summary>Ev sahibinin yeniden çizim işlevi.</summary>
    public Action? YenileIslevi { get; set; }

    /// <summary>Boş bağlam.</summary>
    public SayfaBaglami() { }

    /// <summary>Nesnenin açık özelliklerinden (ya da sözlükten) metin parametrelerle; değerler Cevir.Metin ile yazılır, null null kalır.</summary>
    public SayfaBaglami(object? parametreler)
    {
        foreach (var (ad, deger) in Ozellikler(parametreler)) Parametreler[ad] = deger is null or DBNull ? null : Cevir.Metin(deger);
    }

    /// <summary>Anonim nesnenin (ya da sözlüğün) özellikleri, ad → değer.</summary>
    internal static Dictionary<string, object?> Ozellikler(object? nesne)
    {
        var sonuc = new Dictionary<string, object?>(StringComparer.Ordinal);
        switch (nesne)
        {
            case null:
                break;
            case IEnumerable<KeyValuePair<string, object?>> ciftler:
                foreach (var (ad, deger) in ciftler) sonuc[ad] = deger;
                break;
            case IDictionary sozluk:
                foreach (DictionaryEntry g in sozluk) sonuc[Cevir.Metin(g.Key)] = g.Value;
                break;
            default:
                foreach (var o in nesne.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (o.CanRead && o.GetIndexParameters().Length == 0) sonuc[o.Name] = o.GetValue(nesne);
                }
                break;
        }
        return sonuc;
    }

    /// <summary>Parametre; yoksa, null ya da boşsa null.</summary>
    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var deger) && !string.IsNullOrEmpty(deger) ? deger : null;

    /// <summary>Türlü parametre (string, long, int, decimal, double, bool, DateTime); yoksa ya da çevrilemezse varsayılan.</summary>
    public T? Al<T>(string ad, T? varsayilan)
    {
        var s = Al(ad);
        if (s is null)
        {
            return varsayilan;
        }

        var tur = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        var sayi = Cevir.SayisalMi(s);
        object? deger = tur switch
        {
            _ when tur == typeof(string) => s,
            _ when tur == typeof(long) => sayi ? Cevir.Tam(s) : null,
            _ when tur == typeof(int) => sayi ? (int)Math.Clamp(Cevir.Tam(s), int.MinValue, int.MaxValue) : null,
            _ when tur == typeof(decimal) => sayi ? Cevir.Ondalik(s) : null,
            _ when tur == typeof(double) => sayi ? (double)Cevir.Ondalik(s) : null,
            _ when tur == typeof(bool) => s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                : s is "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : null,
            _ when tur == typeof(DateTime) => Cevir.Tarih(s),
            _ => throw new NotSupportedException("Desteklenmeyen parametre türü: " + typeof(T).Name),
        };
        return deger is T t ? t : varsayilan;
    }

    /// <summary>Geçerli parametrelerle yeniden çizer.</summary>
    public void Yenile() => YenileIslevi?.Invoke();
}

/// <summary>İşlem sarmalayıcıları.</summary>
public static class KayitIslemleri
{
    /// <summary>Kayıt değişti duyurusu (tablo, kimlik).</summary>
    public static event Action<string, long?>? Duyuruldu;

    /// <summary>İşlemi çalıştırır; DogrulamaHatasi (alan iletileri) ya da Hata bildirime döner ve false; başarıda true. Diğer hatalar geçer.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi h)
        {
            app.Bildir("hata", string.Join(" · ", h.Hatalar.Values));
            return false;
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return false;
        }
    }

    /// <summary>Açık ekranlar yenilensin.</summary>
    public static void Duyur(string varlik, long? id = null) => Duyuruldu?.Invoke(varlik, id);
}

/// <summary>Dış bağlantılar.</summary>
public static class Ileti
{
    /// <summary>Bağlantıyı açma işlevi (kabuk atar).</summary>
    public static Action<string>? Acici { get; set; }

    /// <summary>Bağlantıyı kabuğun açıcısıyla, o yoksa sistemin varsayılan uygulamasıyla açar.</summary>
    public static void Baglanti(string adres)
    {
        if (Acici is { } acici)
        {
            acici(adres);
            return;
        }

        Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true })?.Dispose();
    }
}
