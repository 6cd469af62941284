/*
 * Exercises the data layer against a small JSON definition: a `siparis` entity with child `satir`
 * rows, two sector settings and two roles. The constructor registers the virtual-field,
 * before-save, after-save and before-delete hooks on a Davranis, then builds the Uygulama over a
 * database file in a new temporary folder. Dispose closes the app and removes that folder. Tests
 * write through Kaydet, Sil and KullaniciOlustur, then read back through Bul, Listele, Kalemler,
 * Say and direct SQL.
 */
using CY.Arayuz;
using CY.Veri;

namespace KursRota.Tests;

/// <summary>Veri çatısının kayıt, silme, koşul, ayar ve kimlik kuralları; küçük bir tanım üzerinde.</summary>
public sealed class VeriTestleri : IDisposable
{
    /// <summary>
    /// Everything asserted below follows from this definition. `no` numbers per year, `toplam` sums
    /// the child `tutar` values, and `kdvli` is `toplam * 1.2`. `tutar` is `miktar * fiyat`, with
    /// `miktar` defaulting to 1, and `iki_kat` is virtual.
    /// </summary>
    const string TanimJson = """
        {"tanim":{"ayarlar":{"oran":{"tur":"ondalik","varsayilan":10},"acik":{"tur":"bayrak","varsayilan":false}},
        "varliklar":{
         "siparis":{"tekil":"Sipariş","gorunum":"{no} {musteri}","kalemler":"satir","alanlar":{
           "no":{"tur":"metin","numara":"SP-{yyyy}-{000}"},
           "musteri":{"tur":"metin","zorunlu":true},
           "durum":{"tur":"secim","secenekler":{"acik":"Açık","kapali":"Kapalı"},"varsayilan":"acik"},
           "not":{"tur":"metin"},
           "sahip":{"tur":"bag","bag":"kullanici"},
           "toplam":{"tur":"para","formul":"TOPLAM(tutar)"},
           "kdvli":{"tur":"para","formul":"toplam * 1.2"},
           "iki_kat":{"tur":"para","sanal":true}}},
         "satir":{"ust":"siparis","alanlar":{"siparis_id":{"tur":"bag","bag":"siparis"},
           "miktar":{"tur":"ondalik","varsayilan":1},"fiyat":{"tur":"para"},"tutar":{"tur":"para","formul":"miktar * fiyat"}}}},
        "roller":{"satis":{"izinler":{"siparis":"yaz"}},"izleyici":{"izinler":{"siparis":"oku"}}}}}
        """;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and an empty
    /// database.
    /// </summary>
    readonly string klasor = Directory.CreateTempSubdirectory("kr-veri-").FullName;
    readonly Davranis d = new();
    readonly Uygulama app;
    /// <summary>
    /// Holds the `eski` argument of every before-save call, so a test can inspect the record as it
    /// stood before an update.
    /// </summary>
    readonly List<Kayit?> gorulenEski = new();

    public VeriTestleri()
    {
        // Computed on read from `toplam`. For example, one line of 4 gives `toplam` 4 and
        // `iki_kat` 8.
        d.Sanal("siparis", "iki_kat", (k, _) => k.Ondalik("toplam") * 2);
        // Throwing here aborts the save. The validation test shows this hook still runs when
        // Denetim is false.
        d.KaydetOnce("siparis", (k, eski, _, _) =>
        {
            gorulenEski.Add(eski);
            if (k.Metin("not") == "yasak") throw new Hata("yasak not");
            return k;
        });
        // Writes a nested record and then throws. The rollback test expects the outer record, its
        // lines and this nested insert all to be undone.
        d.KaydetSonra("siparis", (k, _, a, _) =>
        {
            if (k.Metin("not") == "sonra-hata")
            {
                a.Kaydet("siparis", new Kayit { ["musteri"] = "iç kayıt" }, secenek: KaydetSecenek.SessizSecenek);
                throw new Hata("sonradan vazgeçildi");
            }
        });
        // Refuses deletion whenever `durum` is `kapali`.
        d.SilOnce("siparis", (k, _) => { if (k.Metin("durum") == "kapali") throw new Hata("kapalı sipariş silinemez"); });
        app = new Uygulama(Path.Combine(klasor, "t.db"), TanimJson, d);
    }

    public void Dispose()
    {
        // The app is disposed before the folder holding its database file is deleted.
        app.Dispose();
        Directory.Delete(klasor, true);
    }

    /// <summary>
    /// Leaving `miktar` out lets the definition's default of 1 apply.
    /// </summary>
    static Kayit Satir(decimal fiyat, decimal? miktar = null) =>
        miktar is null ? new Kayit { ["fiyat"] = fiyat } : new Kayit { ["fiyat"] = fiyat, ["miktar"] = miktar };

    /// <summary>
    /// Creates a new record (null id) with the silent option and returns its id.
    /// </summary>
    long Siparis(string musteri, params Kayit[] satirlar) =>
        app.Kaydet("siparis", new Kayit { ["musteri"] = musteri }, null, satirlar, KaydetSecenek.SessizSecenek);

    [Fact]
    public void KaydetmeBirlestirirHesaplarNumaralarVeAltSatirlariYonetir()
    {
        // Trace: 10×3=30 and 5×1=5 give `toplam` 35 and `kdvli` 35×1.2=42. Two inserts in the same
        // year are numbered 001 and 002.
        long id = Siparis("Ada", Satir(10m, 3), Satir(5m));
        long ikinci = Siparis("Can");
        var s = app.Bul("siparis", id)!;
        string yil = Saat.Simdi.Year.ToString();
        Assert.Equal(("SP-" + yil + "-001", "SP-" + yil + "-002"), (s.Metin("no"), app.Bul("siparis", ikinci)!.Metin("no")));
        Assert.Equal((35m, 42m, "acik"), (s.Ondalik("toplam"), s.Ondalik("kdvli"), s.Metin("durum")));
        Assert.Equal([30m, 5m], app.Kalemler("siparis", id).Select(x => x.Ondalik("tutar")));

        // A partial update keeps `musteri` and the existing lines when no line list is passed, and
        // the hook receives the pre-update record.
        app.Kaydet("siparis", new Kayit { ["not"] = "ek" }, id);
        Assert.Equal("Ada", gorulenEski[^1]!.Metin("musteri"));
        s = app.Bul("siparis", id)!;
        Assert.Equal(("Ada", "ek", 35m, 2), (s.Metin("musteri"), s.Metin("not"), s.Ondalik("toplam"), app.Kalemler("siparis", id).Count));

        // Passing a line list replaces the old lines. 7×1 and 1×2 give 7 and 2, so `toplam`
        // recomputes to 9.
        app.Kaydet("siparis", new Kayit(), id, [Satir(7m), Satir(1m, 2)]);
        Assert.Equal([7m, 2m], app.Kalemler("siparis", id).Select(x => x.Ondalik("tutar")));
        Assert.Equal(9m, app.Bul("siparis", id)!.Ondalik("toplam"));
    }

    [Fact]
    public void HataHepsiniGeriAlirDenetimKapaliysaKancalarYineCalisir()
    {
        Assert.Throws<Hata>(() => app.Kaydet("siparis", new Kayit { ["musteri"] = "X", ["not"] = "sonra-hata" }, null, [Satir(1m)]));
        // Zero rows afterwards show that the line and the hook's nested insert were undone with
        // the failed save.
        Assert.Equal(0, app.Say("siparis"));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `satir`"));

        var hata = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("siparis", new Kayit { ["durum"] = "yok" }));
        // Validation reports every failing field at once: `musteri` is missing and `durum` is
        // outside its choices.
        Assert.Equal(["musteri", "durum"], hata.Hatalar.Keys);
        Assert.Throws<Hata>(() => app.Kaydet("siparis", new Kayit { ["not"] = "yasak" }, secenek: new KaydetSecenek { Sessiz = true, Denetim = false }));
        // With Denetim false the missing `musteri` is accepted.
        app.Kaydet("siparis", new Kayit { ["not"] = "serbest" }, secenek: new KaydetSecenek { Sessiz = true, Denetim = false });
        Assert.Equal(1, app.Say("siparis"));
    }

    [Fact]
    public void SilOnceEngellerSilmeAltSatirlariGoturur()
    {
        long kapali = app.Kaydet("siparis", new Kayit { ["musteri"] = "K", ["durum"] = "kapali" });
        long acik = Siparis("A", Satir(1m));
        // The hook's message surfaces unchanged. Deleting the open record also removes its child
        // line.
        Assert.Equal("kapalı sipariş silinemez", Assert.Throws<Hata>(() => app.Sil("siparis", kapali)).Message);
        app.Sil("siparis", acik);
        Assert.Equal((1L, 0L), (app.Say("siparis"), app.Db.DegerTam("SELECT COUNT(*) FROM `satir`")));
    }

    [Fact]
    public void KosulIsleclerNullDiziVeOturumdakiKullanici()
    {
        long uid = app.KullaniciOlustur("Sena Satış", "sena@ornek.example", "gizli-1", "satis");
        long a = Siparis("A", Satir(100m)), b = Siparis("B", Satir(5m));
        long c = app.Kaydet("siparis", new Kayit { ["musteri"] = "C", ["not"] = "x", ["sahip"] = uid }, null, null, KaydetSecenek.SessizSecenek);
        List<long> Idler(Kosul k) => app.Listele("siparis", k).Select(x => x.Id).ToList();

        // A suffix selects the operator: only a (100) exceeds 50.
        Assert.Equal([a], Idler(new Kosul { ["toplam >"] = 50 }));
        // `!=` also matches a and b, whose `not` is null.
        Assert.Equal([a, b], Idler(new Kosul { ["not !="] = "x" }));
        // An array matches any of its values.
        Assert.Equal([b, c], Idler(new Kosul { ["musteri"] = new[] { "B", "C" } }));
        // A null value matches records with no `sahip`.
        Assert.Equal([a, b], Idler(new Kosul { ["sahip"] = null }));
        // `:kullanici` means the session user. With no session it matches nothing, and after
        // OturumAc it matches only c.
        Assert.Empty(Idler(new Kosul { ["sahip"] = ":kullanici" }));
        app.Kimlik.OturumAc(uid);
        Assert.Equal([c], Idler(new Kosul { ["sahip"] = ":kullanici" }));
        // An undefined field throws rather than being ignored.
        Assert.Throws<Hata>(() => app.Say("siparis", new Kosul { ["yok"] = 1 }));
    }

    [Fact]
    public void SanalAlanlarBulVeListeleIleGelirSaklanmaz()
    {
        long id = Siparis("A", Satir(4m));
        Assert.Equal(8m, app.Bul("siparis", id)!.Ondalik("iki_kat"));
        Assert.Equal(8m, app.Listele("siparis").Single().Ondalik("iki_kat"));
        Assert.DoesNotContain("iki_kat", app.Db.Sutunlar("siparis"));
        Assert.Equal("SP-" + Saat.Simdi.Year + "-001 A", app.GorunumAdi("siparis", id));
    }

    [Fact]
    public void SektorAyariSaklananTanimVeCagiranSirasiyla()
    {
        // Definition defaults take precedence over the caller's fallback, which applies only to
        // names the definition lacks.
        Assert.Equal(10m, app.SektorAyar("oran", 99m));
        Assert.Equal(false, app.SektorAyar("acik", true));
        Assert.Equal(7, app.SektorAyar("tanimsiz", 7));
        // Stored values live under the `sektor_` prefix and are parsed by the definition's type,
        // so Ayar under the bare name returns null.
        app.AyarYaz("sektor_oran", "12.5");
        app.AyarYaz("sektor_acik", "1");
        Assert.Equal((12.5m, true), ((decimal)app.SektorAyar("oran", 99m)!, (bool)app.SektorAyar("acik", false)!));
        Assert.Null(app.Ayar("oran"));
    }

    [Fact]
    public void RolHaklariVeParolayslaGiris()
    {
        app.KullaniciOlustur("Sena Satış", "Sena@Ornek.example", "gizli-1", "satis");
        app.KullaniciOlustur("İlker İzleyici", "ilker@ornek.example", "gizli-2", "izleyici");
        // E-mails are matched case-insensitively, so a duplicate that differs only in case is
        // rejected.
        Assert.Throws<Hata>(() => app.KullaniciOlustur("Kopya", "sena@ornek.example", "x", "satis"));
        // The stored `sifre` must not contain the plain password.
        Assert.DoesNotContain("gizli-1", app.Db.DegerMetin("SELECT `sifre` FROM `kullanici` WHERE `eposta` = 'sena@ornek.example'"));

        Assert.False(app.Kimlik.GirisYap("sena@ornek.example", "yanlis"));
        // After a failed login no one is signed in, and with no session Izin allows everything, as
        // it does again after Cikis.
        Assert.True(app.Kimlik.Izin("siparis", "yaz"));
        Assert.True(app.Kimlik.GirisYap("SENA@ornek.example", "gizli-1"));
        // `satis` may also write `satir`, although its role lists only `siparis`.
        Assert.Equal((true, true, false), (app.Kimlik.Izin("siparis", "yaz"), app.Kimlik.Izin("satir", "yaz"), app.Kimlik.RolIzinli("izleyici")));
        Assert.True(app.Kimlik.GirisYap("ilker@ornek.example", "gizli-2"));
        // `izleyici` gets read access only, and no rights on an entity missing from its list.
        Assert.Equal((true, false, false), (app.Kimlik.Izin("siparis", "oku"), app.Kimlik.Izin("siparis", "yaz"), app.Kimlik.Izin("baska", "oku")));
        app.Kimlik.Cikis();
        Assert.True(app.Kimlik.Izin("baska", "yaz"));
    }
}
