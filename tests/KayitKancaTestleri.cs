/*
 * Runs save-hook tests against one demo application, built lazily on first use over a new
 * temporary database and logged in as the demo administrator, so all tests share its seeded data.
 * Each test picks rows by SQL, saves them through Kaydet with the silent option, and reads them
 * back through Bul or direct SQL. It then checks that totals were recalculated, that a blocked
 * edit throws, or that a counter was set.
 */
using CY.Arayuz;
using CY.Veri;

namespace KursRota.Tests;

/// <summary>Kaydetme kancaları kalemlerin ve kaydın güncel hesaplı tutarlarını görür; programın kendi tanımı ve kancalarıyla.</summary>
public class KayitKancaTestleri
{
    static readonly Lazy<Uygulama> demo = new(() =>
    {
        var app = Baslat.DemoKur(new KursRotaSektoru(), Path.Combine(Directory.CreateTempSubdirectory("kr-kanca-").FullName, "demo.db"));
        Assert.True(app.Kimlik.GirisYap("yonetici@demo.example", "demo1234"));
        return app;
    });
    static Uygulama App => demo.Value;

    [Fact]
    public void KayitKalemFiyatiDegisinceNetVePlanYenilenir()
    {
        long id = App.Db.DegerTam("SELECT `id` FROM `kayit` WHERE `durum` = 'onay_bekliyor' AND `taksit_sayisi` > 0 ORDER BY `id` LIMIT 1");
        // Activating first builds the installment plan before the item change; with no collection
        // made, remaining equals amount on every installment.
        App.Kaydet("kayit", new Kayit { ["durum"] = "aktif" }, id, secenek: KaydetSecenek.SessizSecenek); // onay: plan kurulur, tahsilat yok
        var eskiNet = App.Bul("kayit", id)!.Ondalik("net_tutar");
        var kalemler = App.Kalemler("kayit", id);
        var ilk = kalemler.First(x => x.Metin("kalem_turu") == "kurs_ucreti");
        // Only the unit price changes and the stored line total is left stale, so the test shows
        // the hooks recompute from quantity times unit price.
        ilk["birim_fiyat"] = ilk.Ondalik("birim_fiyat") - 4000m; // saklı eski "tutar" satırda kalır, ızgaradaki gibi

        App.Kaydet("kayit", new Kayit(), id, kalemler, KaydetSecenek.SessizSecenek);

        var k = App.Bul("kayit", id)!;
        // The expected list total is computed from the same edited items, so a 4000 cut on one
        // unit lowers it by exactly 4000.
        Assert.Equal(kalemler.Sum(x => x.Ondalik("miktar") * x.Ondalik("birim_fiyat")), k.Ondalik("liste_toplam"));
        Assert.True(k.Ondalik("net_tutar") < eskiNet);
        // The plan must be rebuilt so that non-cancelled installments add up to the new net
        // amount.
        Assert.Equal(k.Ondalik("net_tutar"), App.Db.DegerOndalik("SELECT SUM(`tutar`) FROM `taksit` WHERE `kayit_id` = ? AND `durum` <> 'iptal'", id));
        Assert.Equal(k.Ondalik("net_tutar"), App.Db.DegerOndalik("SELECT SUM(`kalan`) FROM `taksit` WHERE `kayit_id` = ? AND `durum` <> 'iptal'", id)); // tahsilat yok

        // The last non-cancelled installment by sequence number is taken; raising its amount by 50
        // must raise its unpaid remainder by the same 50.
        long tid = App.Db.DegerTam("SELECT `id` FROM `taksit` WHERE `kayit_id` = ? AND `durum` <> 'iptal' ORDER BY `sira_no` DESC LIMIT 1", id);
        var yeniTutar = App.Bul("taksit", tid)!.Ondalik("tutar") + 50m;
        App.Kaydet("taksit", new Kayit { ["tutar"] = yeniTutar }, tid, secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal(yeniTutar, App.Bul("taksit", tid)!.Ondalik("kalan"));
    }

    [Fact]
    public void OnayliHakedisinKalemiDegistirilemez()
    {
        long id = App.Db.DegerTam("SELECT `id` FROM `ogretmen_hakedis` WHERE `durum` = 'onaylandi' ORDER BY `id` LIMIT 1");
        var kalemler = App.Kalemler("ogretmen_hakedis", id);
        kalemler[0]["birim_ucret"] = kalemler[0].Ondalik("birim_ucret") + 100m;

        // Changing a unit fee on an approved record must be rejected by a hook, which is checked
        // by the message prefix.
        var hata = Assert.Throws<Hata>(() => App.Kaydet("ogretmen_hakedis", new Kayit(), id, kalemler, KaydetSecenek.SessizSecenek));
        Assert.StartsWith("Onaylanmış hakedişin tutarları değiştirilemez", hata.Message);
    }

    [Fact]
    public void YeniPaketKaydiHaklariylaBaslar()
    {
        long prog = App.Kaydet("kurs_programi", new Kayit { ["kod"] = "KMN-4", ["ad"] = "Keman 4 Ders", ["tur"] = "bireysel_paket", ["liste_fiyati"] = 3200m, ["paket_ders_sayisi"] = 4, ["aktif"] = 1 },
            secenek: KaydetSecenek.SessizSecenek);
        long ogr = App.Db.DegerTam("SELECT `id` FROM `ogrenci` ORDER BY `id` LIMIT 1");

        // The item gives no quantity, and the new enrollment must still start with the program's
        // four package lessons remaining.
        long id = App.Kaydet("kayit", new Kayit { ["ogrenci_id"] = ogr, ["kurs_programi_id"] = prog, ["taksit_sayisi"] = 0 },
            null, [new Kayit { ["kalem_turu"] = "kurs_ucreti", ["aciklama"] = "Keman", ["birim_fiyat"] = 3200m }], KaydetSecenek.SessizSecenek);

        Assert.Equal(4, App.Bul("kayit", id)!.Tam("paket_kalan"));
    }
}
