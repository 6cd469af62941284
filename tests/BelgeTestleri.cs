/*
 * Renders PDFs and CSV exports and checks what they contain; PDFs are read back to text with the
 * external pdftotext tool, which must be on PATH. The acceptance tests share one demo database
 * built lazily in a temp folder, pick records from it by query, and look for values formatted
 * through ValueFormatter in the document text, so a format change must show up the same way in the
 * documents. CSV exports are captured through the DosyaHazir event and must start with a UTF-8
 * byte order mark.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace KursRota.Tests;

/// <summary>Belgeler ve dışa aktarımlar: PDF metni pdftotext ile geri okunur.</summary>
public class BelgeTestleri
{
    /// <summary>PDF'in metni (pdftotext -layout), boşluklar teke indirilmiş.</summary>
    static string PdfMetni(string yol)
    {
        // The "-" argument makes pdftotext write to standard output, which is read as UTF-8 so
        // Turkish letters survive.
        var bilgi = new ProcessStartInfo("pdftotext", ["-layout", yol, "-"]) { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using var p = Process.Start(bilgi)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child
        // process.
        string metin = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        // Layout mode pads columns with runs of spaces and line breaks; collapsing all whitespace
        // lets assertions match phrases across those gaps.
        return Regex.Replace(metin, @"\s+", " ");
    }

    [Fact]
    public void Pdf_TurkceHarfler_Kalin_VeKacis()
    {
        // Uses each builder element at least once: section heading, two columns, boxes with
        // definition tables, a table and totals, paragraphs, a note, a page break and both
        // signature overloads.
        var b = new BelgeYazici();
        b.Bolum("Bölüm: ğüşıöç İĞÜŞÖÇ");
        b.IkiSutun(sol => sol.Kutu("Öğrenci", k => k.TanimTablosu([("Adı soyadı", "Çağrı Işık")])),
            sag => sag.Kutu("Veli", k => k.TanimTablosu([("Telefon", "0532 123 45 67")])));
        b.Kutu("Ücret", k =>
        {
            k.Tablo(["Kalem", "Tutar"], [["Ders ücreti", "1.234,50 ₺"]], [1]);
            k.Toplamlar([("Net sözleşme bedeli", "34.000,00 ₺")]);
        });
        // Text between ** is printed bold without the markers, while the part passed through
        // BelgeBicim.Kacis keeps its asterisks and backslash as literal characters.
        b.Paragraf("1. Kalın **vurgulu söz** ve " + BelgeBicim.Kacis("**yıldız** a\\b"), hanglamali: true);
        b.Paragraf("küçük yazı", kucuk: true);
        b.Not("Soluk not.");
        b.SayfaSonu();
        b.Imzalar(new Imza("Veli", "Gülşen Öztürk"), new Imza("Kurum", "Kurum yetkilisi"));
        b.Imzalar("Ödeyen", "Tahsil eden");

        string yol = Path.Combine(Path.GetTempPath(), "belge-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(yol, b.Pdf());
        string metin = PdfMetni(yol);
        File.Delete(yol);

        foreach (string s in new[] { "Bölüm: ğüşıöç İĞÜŞÖÇ", "Çağrı Işık", "1.234,50 ₺", "Net sözleşme bedeli", "34.000,00 ₺",
                     "1. Kalın vurgulu söz ve **yıldız** a\\b", "küçük yazı", "Soluk not.", "Gülşen Öztürk", "Tahsil eden" })
            Assert.Contains(s, metin);
        // Shows that the bold markers were consumed rather than printed.
        Assert.DoesNotContain("**vurgulu", metin);
    }

    // --- Kabul testleri: demo verisiyle ------

    static readonly Lazy<Uygulama> demo = new(() =>
    {
        // Built once for every test in this class, in a fresh folder, with exports written to its
        // "cikti" subfolder.
        string klasor = Path.Combine(Path.GetTempPath(), "kursrota-belge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        var app = Baslat.DemoKur(new KursRotaSektoru(), Path.Combine(klasor, "demo.db"));
        app.DisaAktarmaKlasoru = Path.Combine(klasor, "cikti");
        return app;
    });
    static Uygulama App => demo.Value;

    /// <summary>İşlemin DosyaHazir ile bildirdiği dosya.</summary>
    static string Yakala(Action islem)
    {
        // Records the path raised by DosyaHazir while the action runs; the handler is removed in
        // finally so it never sees a later export.
        string? yol = null;
        void Al(string y) => yol = y;
        App.DosyaHazir += Al;
        try { islem(); } finally { App.DosyaHazir -= Al; }
        // Fails if no file was reported or the reported file does not exist.
        Assert.True(File.Exists(yol));
        return yol!;
    }

    /// <summary>BOM'lu UTF-8 CSV'nin satırları.</summary>
    static string[] CsvSatirlari(string yol)
    {
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(yol)[..3]);
        return File.ReadAllLines(yol, Encoding.UTF8);
    }

    [Fact]
    public void Sozlesme_NoAdlarUcretYaziylaTaksitler()
    {
        // Needs an active enrolment with a paying parent and at least one installment, so every
        // section of the contract has data.
        var kayit = App.Listele("kayit", new Kosul { ["durum"] = "aktif" })
            .First(k => !k.Bos("odeyen_veli_id") && App.Say("taksit", new Kosul { ["kayit_id"] = k.Id }) > 0);
        string metin = PdfMetni(BelgeServisi.Yazdir(App, "kayit-sozlesmesi", kayit));
        var ogr = App.Bul("ogrenci", kayit.Tam("ogrenci_id"))!;
        Assert.Contains(kayit.Metin("kayit_no"), metin);
        Assert.Contains(ogr.Metin("ad") + " " + ogr.Metin("soyad"), metin);
        Assert.Contains(App.Bul("veli", kayit.Tam("odeyen_veli_id"))!.Metin("ad_soyad"), metin);
        // Each line item and the net total must appear exactly as ParaBicim prints them, and the
        // net total also in words.
        foreach (var x in App.Kalemler("kayit", kayit.Id))
            Assert.Contains(ValueFormatter.ParaBicim(x["tutar"], "₺"), metin);
        Assert.Contains(ValueFormatter.ParaBicim(kayit["net_tutar"], "₺"), metin);
        Assert.Contains(ValueFormatter.Yaziyla(kayit.Ondalik("net_tutar")), metin);
        // Due dates are matched in the dd.MM.yyyy form the contract prints.
        foreach (var t in App.Listele("taksit", new Kosul { ["kayit_id"] = kayit.Id, ["durum !="] = "iptal" }))
            Assert.Contains(ValueFormatter.TarihBicim(t["vade_tarihi"]), metin);
        Assert.Contains(App.Ayar("firma_adi")!, metin);
    }

    [Fact]
    public void Makbuz_VeHakedisPusulasi()
    {
        // Takes a collection that is not cancelled; cancelled ones are refused, as the next test
        // checks.
        var t = App.Listele("tahsilat", new Kosul { ["iptal !="] = 1 }).First();
        string makbuz = PdfMetni(BelgeServisi.Yazdir(App, "tahsilat-makbuzu", t));
        Assert.Contains(t.Metin("makbuz_no"), makbuz);
        Assert.Contains(ValueFormatter.ParaBicim(t["tutar"], "₺"), makbuz);
        var h = App.Listele("ogretmen_hakedis", new Kosul { ["durum"] = "onaylandi" }).First();
        string pusula = PdfMetni(BelgeServisi.Yazdir(App, "hakedis-pusulasi", h));
        Assert.Contains(h.Metin("hakedis_no"), pusula);
        Assert.Contains(ValueFormatter.ParaBicim(h["toplam_hakedis"], "₺"), pusula);
    }

    [Fact]
    public void IptalTahsilatinMakbuzu_Reddedilir()
    {
        var t = App.Listele("tahsilat", new Kosul { ["iptal"] = 1 }).First();
        Assert.Contains("yazdırılamaz", Assert.Throws<Hata>(() => BelgeServisi.Yazdir(App, "tahsilat-makbuzu", t)).Message);
    }

    [Fact]
    public void GelisimRaporu_OgrenciVeSube()
    {
        // The student of the earliest exam result is chosen so the report has net progress data to
        // show.
        var ogr = App.Bul("ogrenci", App.Db.DegerTam("SELECT `ogrenci_id` FROM `deneme_sonuc` ORDER BY `id` LIMIT 1"))!;
        string ad = ogr.Metin("ad") + " " + ogr.Metin("soyad");
        var y = BelgeServisi.Yazici(App, "Öğrenci gelişim raporu", ad, null, DateTime.Today);
        GelisimSayfasi.Belge(y, App, ogr);
        string metin = PdfMetni(DisaAktar.Pdf(App, y, "Gelişim raporu - " + ad));
        Assert.Contains(ad, metin);
        Assert.Contains("Deneme net gelişimi", metin);

        var sube = App.Listele("sube", new Kosul { ["kod"] = "LGS-8A" }).First();
        string toplu = PdfMetni(DisaAktar.Pdf(App, GelisimSayfasi.SubeBelgesi(App, sube.Id), "Şube gelişim raporları"));
        Assert.Contains("Şube gelişim raporları", toplu);
        // An array value in Kosul lists several allowed statuses; every enrolment of LGS-8A in
        // status aktif or donduruldu must add its student's display name to the combined report.
        foreach (var k in App.Listele("kayit", new Kosul { ["sube_id"] = sube.Id, ["durum"] = new[] { "aktif", "donduruldu" } }))
            Assert.Contains(App.GorunumAdi("ogrenci", k.Tam("ogrenci_id")), toplu);
    }

    [Fact]
    public void MuhasebeCsv_OnayliHakedisler()
    {
        // Uses the period of an approved payment, so that month's export has at least one row.
        string ay = App.Listele("ogretmen_hakedis", new Kosul { ["durum"] = "onaylandi" }).First().Metin("donem_ay");
        var satirlar = CsvSatirlari(Yakala(() => AySonuHakedisSayfasi.Aktarim(App, ay)));
        Assert.StartsWith("Hakediş no;Dönem;Öğretmen;TCKN;IBAN;Çalışma tipi;", satirlar[0]);
        // One data row per payment of the month in status onaylandi or odendi, after the header
        // line.
        Assert.Equal(App.Say("ogretmen_hakedis", new Kosul { ["donem_ay"] = ay, ["durum"] = new[] { "onaylandi", "odendi" } }), satirlar.Length - 1);
        // The period must appear as a whole semicolon-separated field in each row.
        Assert.All(satirlar.Skip(1), s => Assert.Contains(";" + ay + ";", s));
    }

    [Fact]
    public void MebbisListesi_BaslikVeKayitBasinaSatir()
    {
        var kayitlar = App.Listele("kayit", new Kosul { ["durum"] = "aktif" });
        var satirlar = CsvSatirlari(Yakala(() => KrRaporlar.MebbisListesi(App, kayitlar)));
        Assert.Equal("Kayıt no;Kayıt tarihi;Öğrenci TCKN;Öğrenci adı;Öğrenci soyadı;Doğum tarihi;Veli;Veli TCKN;Veli telefon;"
            + "Kurs programı;Şube;Başlangıç;Bitiş;Sözleşme tutarı (KDV dahil)", satirlar[0]);
        Assert.Equal(kayitlar.Count, satirlar.Length - 1);
        // Each active enrolment has a row whose first field is its enrolment number.
        Assert.All(kayitlar, k => Assert.Contains(satirlar, s => s.StartsWith(k.Metin("kayit_no") + ";")));
    }
}
