/*
 * Tests SayfaBaglami's parameter conversion and refresh hook, and how KayitIslemleri.Dene reports
 * errors, using a temporary database where the application is needed.
 */
using System.IO;
using CY.Arayuz;
using CY.Veri;

namespace KursRota.Tests;

/// <summary>Arayüzün WPF'siz kuralları: sayfa parametreleri ve işlem sarmalayıcısı.</summary>
public class ArayuzKuralTestleri
{
    /// <summary>
    /// One value of each kind page parameters must handle: a long, a date, a decimal with a
    /// trailing zero, a bool, a null and an empty string.
    /// </summary>
    private static SayfaBaglami Baglam() => new(new
    {
        ogrenci = 42L,
        tarih = new DateTime(2024, 3, 5),
        oran = 12.50m,
        aktif = true,
        ad = "Ada",
        bos = (string?)null,
        yazi = "",
    });

    [Fact]
    public void AnonimNesne_MetinParametreOlur()
    {
        // Al returns invariant text: the date without its time, 12.50 as "12.5", true as "1";
        // null, empty and missing keys all give null, and object or string dictionaries also work
        // as sources.
        var b = Baglam();
        Assert.Equal("42", b.Al("ogrenci"));
        Assert.Equal("2024-03-05", b.Al("tarih"));
        Assert.Equal("12.5", b.Al("oran"));
        Assert.Equal("1", b.Al("aktif"));
        Assert.Null(b.Parametreler["bos"]);
        Assert.Null(b.Al("bos"));
        Assert.Null(b.Al("yazi"));
        Assert.Null(b.Al("yok"));
        Assert.Equal("7", new SayfaBaglami(new Dictionary<string, object?> { ["sube"] = 7 }).Al("sube"));
        Assert.Equal("x", new SayfaBaglami(new Dictionary<string, string> { ["v"] = "x" }).Al("v"));
    }

    [Fact]
    public void TurluAl_CevirirYoksaVarsayilan()
    {
        var b = Baglam();
        // Typed Al converts the stored text and falls back to the default when the key is missing
        // or the text does not convert, as "Ada" read as long shows.
        Assert.Equal(42L, b.Al<long>("ogrenci", 0));
        Assert.Equal(42, b.Al<int>("ogrenci", 0));
        Assert.Equal(12.5m, b.Al<decimal>("oran", 0m));
        Assert.True(b.Al<bool>("aktif", false));
        Assert.Equal(new DateTime(2024, 3, 5), b.Al<DateTime?>("tarih", null));
        Assert.Equal("Ada", b.Al<string>("ad", null));
        Assert.Equal(-1L, b.Al<long>("ad", -1));
        Assert.Equal(9, b.Al<int>("yok", 9));
        Assert.Null(b.Al<string>("bos", null));
    }

    [Fact]
    public void Yenile_EvSahibiniCagirir()
    {
        // Calling Yenile before a handler is set must not throw; once one is set, each call runs
        // it once.
        var b = new SayfaBaglami();
        b.Yenile();
        var sayac = 0;
        b.YenileIslevi = () => sayac++;
        b.Yenile();
        Assert.Equal(1, sayac);
    }

    [Fact]
    public void Dene_HataBildirilirBasariTrue()
    {
        // A unique temp file name gives each run its own database.
        var yol = Path.Combine(Path.GetTempPath(), "kr-" + Guid.NewGuid().ToString("N") + ".db");
        using var app = new Uygulama(yol, new KursRotaSektoru().TanimJson, new Davranis());
        var bildirimler = new List<(string Tur, string Mesaj)>();
        app.Bildirildi += (tur, mesaj) => bildirimler.Add((tur, mesaj));

        // Hata and DogrulamaHatasi are both reported as ("hata", message) and make Dene return
        // false; for DogrulamaHatasi the message is the field's error text.
        Assert.False(KayitIslemleri.Dene(app, () => throw new Hata("Olmaz")));
        Assert.Equal(("hata", "Olmaz"), bildirimler.Single());
        Assert.False(KayitIslemleri.Dene(app, () => throw new DogrulamaHatasi(new Dictionary<string, string> { ["ad"] = "Ad gerekli" })));
        Assert.Equal(("hata", "Ad gerekli"), bildirimler[1]);

        var calisti = false;
        Assert.True(KayitIslemleri.Dene(app, () => calisti = true));
        Assert.True(calisti);
        // Success returns true and adds no notification, while other exception types pass through
        // Dene uncaught.
        Assert.Equal(2, bildirimler.Count);
        Assert.Throws<InvalidOperationException>(() => KayitIslemleri.Dene(app, () => throw new InvalidOperationException()));
    }
}
