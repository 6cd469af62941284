using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kabuk ekranlarının ortak yardımcıları: değer gösterimi, nesne özellikleri, tonlar, dosya açma.</summary>
internal static class KabukAraclari
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Alan değerinin ekrandaki metni (seçenek etiketi, bağlı kaydın adı, tarih, para…).</summary>
    public static string Goster(Uygulama app, string varlik, string alan, object? deger)
    {
        if (Cevir.Bos(deger)) return "";
        if (!app.Tanim.Varliklar.TryGetValue(varlik, out var vt) || !vt.Alanlar.TryGetValue(alan, out var at))
            return Cevir.Metin(deger);
        switch (at.Tur)
        {
            case "secim":
            case "coklu":
            case "bag":
                return app.Goster(varlik, alan, deger);
            case "tarih":
                return ValueFormatter.TarihBicim(deger);
            case "tarih_saat":
                return ValueFormatter.TarihSaatBicim(deger);
            case "para":
                return ValueFormatter.ParaBicim(deger);
            case "oran":
                return "%" + ValueFormatter.SayiKisa(deger, at.Basamak ?? 2);
            case "ondalik":
                return ValueFormatter.SayiKisa(deger, at.Basamak ?? 2);
            case "tam":
                return ValueFormatter.SayiKisa(deger, 0);
            case "bayrak":
                return Cevir.Tam(deger) != 0 ? "Evet" : "Hayır";
            case "telefon":
                return ValueFormatter.TelefonBicim(Cevir.Metin(deger));
            default:
                return Cevir.Metin(deger);
        }
    }

    static readonly string[] SaatBicimleri = ["H:mm", "HH:mm"];

    /// <summary>Yazılmış metni alanın türüne göre saklanacak değere çevirir; boş metin null, çözülemeyen metin hata iletisi.</summary>
    public static (object? Deger, string? Hata) AlanCoz(AlanTanimi a, string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return (null, null);
        var s = metin.Trim();
        switch (a.Tur)
        {
            case "tam":
            case "bag":
                return SayiCoz(s) is decimal t ? ((long)Math.Round(t, MidpointRounding.AwayFromZero), null) : (null, "Sayı girin.");
            case "ondalik":
            case "para":
            case "oran":
                return SayiCoz(s) is decimal d ? (d, null) : (null, "Sayı girin.");
            case "tarih":
                return ValueFormatter.TarihCoz(s) is DateTime g
                    ? (g.ToString("yyyy-MM-dd", Inv), null)
                    : (null, "Tarih gg.aa.yyyy biçiminde olmalı.");
            case "tarih_saat":
                return ValueFormatter.TarihCoz(s) is DateTime z
                    ? (z.ToString("yyyy-MM-dd HH:mm:ss", Inv), null)
                    : (null, "Tarih ve saat gg.aa.yyyy ss:dd biçiminde olmalı.");
            case "saat":
                return DateTime.TryParseExact(s, SaatBicimleri, Inv, DateTimeStyles.None, out var sa)
                    ? (sa.ToString("HH:mm", Inv), null)
                    : (null, "Saat ss:dd biçiminde olmalı.");
            case "bayrak":
                return (Dogru(s) ? 1L : 0L, null);
            case "uzun_metin":
            case "json":
                return (metin, null);
            default:
                return (s, null);
        }
    }

    /// <summary>Değerin düzenleme metni (sayılar virgüllü, tarihler gg.aa.yyyy).</summary>
    public static string DuzenMetni(AlanTanimi a, object? deger)
    {
        if (Cevir.Bos(deger)) return "";
        return a.Tur switch
        {
            "tam" or "ondalik" or "para" or "oran" => SayiDuzenMetni(deger),
            "tarih" => ValueFormatter.TarihBicim(deger),
            "tarih_saat" => ValueFormatter.TarihSaatBicim(deger),
            "bag" => Cevir.Tam(deger) == 0 ? "" : Cevir.Tam(deger).ToString(Inv),
            _ => Cevir.Metin(deger),
        };
    }

    /// <summary>"1", "true", "evet" ya da sıfırdan farklı sayı doğru sayılır.</summary>
    public static bool Dogru(object? deger)
    {
        var s = Cevir.Metin(deger).Trim();
        return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("evet", StringComparison.OrdinalIgnoreCase)
            || (Cevir.SayisalMi(s) && Cevir.Ondalik(s) != 0);
    }

    /// <summary>Boş ya da yalnız boşluk metni null yapar.</summary>
    public static string? Bosa(string? metin) => string.IsNullOrWhiteSpace(metin) ? null : metin;

    /// <summary>Seçim öğeleri: alanın seçenekleri ya da bağlı tablonun kayıtları (kimlik → görünen ad).</summary>
    public static List<SecimOgesi> SecimOgeleri(Uygulama app, AlanTanimi a)
    {
        if (a.Tur == "bag")
        {
            if (a.Bag == "kullanici")
                return app.Kullanicilar().Select(u => new SecimOgesi(u.Id.ToString(Inv), u.AdSoyad)).ToList();
            if (a.Bag is { Length: > 0 } bag && app.Tanim.Varliklar.TryGetValue(bag, out var bvt))
                return app.Listele(bag, null, bvt.Sira).Select(r => new SecimOgesi(r.Id.ToString(Inv), app.GorunumAdi(bag, r.Id))).ToList();
            return new List<SecimOgesi>();
        }
        return (a.Secenekler ?? new Dictionary<string, string>()).Select(s => new SecimOgesi(s.Key, s.Value)).ToList();
    }

    /// <summary>Tür bağlı tablo olarak seçilebilir mi (tanımlı tablo ya da kullanıcılar).</summary>
    public static bool BagSecilir(Uygulama app, AlanTanimi a) =>
        a.Tur == "bag" && (a.Bag == "kullanici" || (a.Bag is { Length: > 0 } b && app.Tanim.Varliklar.ContainsKey(b)));

    /// <summary>Sayısal alan türü mü (sağa yaslanır).</summary>
    public static bool SayisalTur(string tur) => tur is "tam" or "ondalik" or "para" or "oran";

    /// <summary>Sayıyı düzenleme metnine çevirir: binlik ayraçsız, ondalık virgüllü.</summary>
    public static string SayiDuzenMetni(object? deger) =>
        Cevir.Bos(deger) ? "" : Cevir.Ondalik(deger).ToString("0.##########", Tr);

    /// <summary>Kullanıcının yazdığı sayıyı çözer ("12,5" ya da "12.5"; "1.234,5"); boş ya da çözülemezse null.</summary>
    public static decimal? SayiCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var s = metin.Trim().Replace(" ", "").Replace("₺", "").Replace("%", "");
        if (s.Contains(',')) s = s.Replace(".", "").Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, Inv, out var m) ? m : null;
    }

    /// <summary>Satır tonunun temadaki açık zemin fırçası (Tonlar); ton yoksa saydam.</summary>
    public static Brush TonFircasi(string? ton) =>
        ton is not null && Application.Current?.TryFindResource(Tonlar.Zemin(ton)) is Brush f ? f : Brushes.Transparent;

    /// <summary>Bildirim türünün temadaki rengi: hata kırmızı, uyarı kehribar, başarı yeşil.</summary>
    public static Brush BildirimFircasi(string tur) =>
        Application.Current?.TryFindResource(Tonlar.Renk(tur)) as Brush ?? Brushes.Gray;

    /// <summary>Markanın vurgu rengi.</summary>
    public static Color Vurgu(Marka? marka) => RenkAraclari.Coz(marka?.Renk, Tema.VarsayilanVurgu);

    /// <summary>Etiket metni (alanın üstünde küçük, soluk yazı).</summary>
    public static TextBlock Etiket(string metin) => UiFactory.Yazi(metin, true, 12);

    /// <summary>Kırmızı hata yazısı; metin yoksa gizli.</summary>
    public static TextBlock HataYazisi()
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 2, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        return t;
    }

    /// <summary>Hata yazısını ayarlar (boş metin gizler).</summary>
    public static void HataYaz(TextBlock t, string? metin)
    {
        t.Text = metin ?? "";
        t.Visibility = string.IsNullOrEmpty(metin) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Evet/Hayır sorusu; evet ise true.</summary>
    public static bool Onayla(Window? sahip, string soru, string baslik)
    {
        var sonuc = sahip is null
            ? MessageBox.Show(soru, baslik, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(sahip, soru, baslik, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return sonuc == MessageBoxResult.Yes;
    }

    /// <summary>Dosyayı ya da bağlantıyı sistemin varsayılan programıyla açar.</summary>
    public static void DosyaAc(string yol)
    {
        try
        {
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Açılamadı: " + yol + "\n" + ex.Message, "Dosya", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
