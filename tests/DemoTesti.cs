/*
 * Builds the demo into a new temporary database file, then checks the seeded setting, the
 * administrator login and the minimum row counts in the tables the demo screens read. Each check
 * is a counting query run on the open connection.
 */
using CY.Arayuz;

namespace KursRota.Tests;

public class DemoTesti
{
    [Fact]
    public void DemoEkranlarinDayandigiVeriyiKurar()
    {
        // A new temporary subdirectory per run means DemoKur always starts from an empty folder.
        var dosya = Path.Combine(Directory.CreateTempSubdirectory("kr-demo-").FullName, "demo.db");
        using var app = Baslat.DemoKur(new KursRotaSektoru(), dosya);
        // Every check goes through this scalar helper, so each query must return one integer.
        long Say(string sql) => app.Db.DegerTam(sql);

        Assert.Equal("Pusula Kurs ve Sanat Merkezi", app.Ayar("firma_adi"));
        Assert.True(app.Kimlik.GirisYap("yonetici@demo.example", "demo1234") && app.Kimlik.Yonetici);
        Assert.True(Say("SELECT COUNT(DISTINCT `sube_id`) FROM `kayit` WHERE `durum` = 'aktif'") >= 2, "şubeli kayıtlar");
        Assert.True(Say("SELECT COUNT(DISTINCT `kayit_id`) FROM `taksit`") >= 5, "taksit planları");
        Assert.True(Say("SELECT COUNT(*) FROM `ders_oturum` o WHERE o.`durum` = 'yapildi' AND EXISTS (SELECT 1 FROM `yoklama` y WHERE y.`ders_oturum_id` = o.`id`)") >= 5, "yoklamalı dersler");
        Assert.True(Say("SELECT COUNT(*) FROM `deneme_sonuc` WHERE `kurum_sira` = 1") >= 1, "sıralanmış deneme sonuçları");
        Assert.True(Say("SELECT COUNT(*) FROM `ogretmen_hakedis` WHERE `toplam_hakedis` > 0") >= 1, "hakedişler");
        Assert.True(Say("SELECT COUNT(*) FROM `mesaj_kaydi` WHERE `durum` = 'hazirlandi'") >= 1, "hazır mesajlar");
        // Totals match only if every student has a unique number with the OGR- prefix. A missing,
        // duplicate or differently prefixed number makes the distinct count smaller.
        Assert.Equal(Say("SELECT COUNT(*) FROM `ogrenci`"), Say("SELECT COUNT(DISTINCT `ogrenci_no`) FROM `ogrenci` WHERE `ogrenci_no` LIKE 'OGR-%'"));
    }
}
