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

    /// <summary>Nesnenin özelliklerinden (ya da sözlükten) metin parametrelerle.</summary>
    public SayfaBaglami(object? parametreler) => throw new NotImplementedException();

    /// <summary>Parametre; yoksa null.</summary>
    public string? Al(string ad) => throw new NotImplementedException();
    /// <summary>Türlü parametre; yoksa varsayılan.</summary>
    public T? Al<T>(string ad, T? varsayilan) => throw new NotImplementedException();
    /// <summary>Geçerli parametrelerle yeniden çizer.</summary>
    public void Yenile() => YenileIslevi?.Invoke();
}

/// <summary>İşlem sarmalayıcıları.</summary>
public static class KayitIslemleri
{
    /// <summary>Kayıt değişti duyurusu (tablo, kimlik).</summary>
    public static event Action<string, long?>? Duyuruldu;
    /// <summary>Hata'yı bildirime çevirir; başarıda true.</summary>
    public static bool Dene(Uygulama app, Action islem) => throw new NotImplementedException();
    /// <summary>Açık ekranlar yenilensin.</summary>
    public static void Duyur(string varlik, long? id = null) => Duyuruldu?.Invoke(varlik, id);
}

/// <summary>Dış bağlantılar.</summary>
public static class Ileti
{
    /// <summary>Bağlantıyı açma işlevi (kabuk atar).</summary>
    public static Action<string>? Acici { get; set; }
    /// <summary>Bağlantıyı açar.</summary>
    public static void Baglanti(string adres) => throw new NotImplementedException();
}
