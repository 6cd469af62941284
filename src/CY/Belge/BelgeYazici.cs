using CY.Arayuz;
using CY.Veri;

namespace CY.Belge;

/// <summary>Belge biçim yardımcıları.</summary>
public static class BelgeBicim
{
    /// <summary>Serbest metni işaretlemeden kaçırır: \ ve * önüne \ konur, ** kalın yazıya dönmez.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");
}

/// <summary>İmza kutusu: başlık ve altındaki ad.</summary>
public sealed record Imza(string Baslik, string Ad);

/// <summary>Belgeyi basit bir model olarak toplar; <see cref="Pdf"/> A4 PDF'e çizer. Metinlerde **kalın** işaretlemesi geçer.</summary>
public sealed class BelgeYazici
{
    internal abstract record Oge;
    internal sealed record UstOge(string Firma, string Baslik, string? AltBaslik, string? BelgeNo, DateTime Tarih) : Oge;
    internal sealed record KutuOge(string Baslik, BelgeYazici Icerik) : Oge;
    internal sealed record IkiSutunOge(BelgeYazici Sol, BelgeYazici Sag) : Oge;
    internal sealed record TanimOge(List<(string Etiket, string Deger)> Satirlar) : Oge;
    internal sealed record TabloOge(List<string> Basliklar, List<List<string>> Satirlar, HashSet<int> Saga) : Oge;
    internal sealed record ToplamOge(List<(string Etiket, string Deger)> Satirlar) : Oge;
    internal sealed record ParagrafOge(string Metin, bool Hanglamali, bool Kucuk, bool Not) : Oge;
    internal sealed record ImzaOge(Imza[] Imzalar) : Oge;
    internal sealed record SayfaSonuOge : Oge;
    internal sealed record BolumOge(string Baslik) : Oge;

    /// <summary>Toplanan öğeler, sırasıyla.</summary>
    internal List<Oge> Ogeler { get; } = new();

    static BelgeYazici Alt(Action<BelgeYazici> icerik)
    {
        var y = new BelgeYazici();
        icerik(y);
        return y;
    }

    /// <summary>İki yan yana sütun.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) => Ogeler.Add(new IkiSutunOge(Alt(sol), Alt(sag)));
    /// <summary>Başlıklı kutu; içerik alt yazıcıya yazılır.</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik) => Ogeler.Add(new KutuOge(baslik, Alt(icerik)));
    /// <summary>Başlıklı, tek paragraflık kutu.</summary>
    public void Kutu(string baslik, string metin) => Kutu(baslik, k => k.Paragraf(metin));
    /// <summary>Etiket / değer satırları.</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar) => Ogeler.Add(new TanimOge(satirlar.Select(s => (s.Item1, s.Item2)).ToList()));
    /// <summary>Başlıklı tablo; sagaYasli sütun sıraları sağa yaslanır.</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int> sagaYasli) =>
        Ogeler.Add(new TabloOge(basliklar.ToList(), satirlar.Select(s => s.ToList()).ToList(), sagaYasli.ToHashSet()));
    /// <summary>Sağa yaslı toplamlar; son satır kalın.</summary>
    public void Toplamlar(IEnumerable<(string, string)> satirlar) => Ogeler.Add(new ToplamOge(satirlar.Select(s => (s.Item1, s.Item2)).ToList()));
    /// <summary>Paragraf; asılı girintili ya da küçük yazılı olabilir.</summary>
    public void Paragraf(string metin, bool hanglamali = false, bool kucuk = false) => Ogeler.Add(new ParagrafOge(metin, hanglamali, kucuk, false));
    /// <summary>Soluk, küçük not.</summary>
    public void Not(string metin) => Ogeler.Add(new ParagrafOge(metin, false, true, true));
    /// <summary>Yan yana imza kutuları (başlık ve ad).</summary>
    public void Imzalar(params Imza[] imzalar) => Ogeler.Add(new ImzaOge(imzalar));
    /// <summary>Yan yana imza kutuları (yalnız başlık).</summary>
    public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b, "")).ToArray());
    /// <summary>Yeni sayfa.</summary>
    public void SayfaSonu() => Ogeler.Add(new SayfaSonuOge());
    /// <summary>Bölüm başlığı.</summary>
    public void Bolum(string baslik) => Ogeler.Add(new BolumOge(baslik));
    /// <summary>PDF baytları.</summary>
    public byte[] Pdf() => BelgeCizici.Pdf(this);
}

/// <summary>Belge başlatma ve kayıtlı belgeleri basma.</summary>
public static class BelgeServisi
{
    /// <summary>Kurum başlığı, başlık, alt başlık, belge no ve tarihle belge başlatır.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih)
    {
        var y = new BelgeYazici();
        string? firma = app.Ayar("firma_adi");
        y.Ogeler.Add(new BelgeYazici.UstOge(string.IsNullOrWhiteSpace(firma) ? "Kurum" : firma, baslik, altBaslik, belgeNo, tarih));
        return y;
    }

    /// <summary>Kayıtlı belgeyi kayıt için yazar, PDF'e aktarır; dosya yolu döner.</summary>
    public static string Yazdir(Uygulama app, string belge, Kayit kayit)
    {
        var tanim = app.Tanim.Belgeler.GetValueOrDefault(belge);
        string baslik = string.IsNullOrEmpty(tanim?.Baslik) ? belge : tanim.Baslik;
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata("Bu kayıt için \"" + baslik + "\" yazdırılamaz.");
        if (!app.Davranis.BelgeYazicilari.TryGetValue(belge, out var yaz))
            throw new Hata("\"" + baslik + "\" belgesi tanımlı değil.");
        string? ad = tanim?.Varlik is { Length: > 0 } varlik ? app.GorunumAdi(varlik, kayit.Id) : null;
        var y = Yazici(app, baslik, ad, null, DateTime.Today);
        yaz(y, kayit, app);
        return DisaAktar.Pdf(app, y, ad is null ? baslik : baslik + " - " + ad);
    }
}
