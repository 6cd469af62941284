/*
 * Builds the content of three printable documents on a BelgeYazici: a course enrollment contract
 * with consent checkboxes, a payment receipt, and a teacher earnings slip. Each public method
 * takes the record being printed and the Uygulama instance, and looks up related records by id. It
 * formats values through ValueFormatter and appends boxes, tables, totals, notes and signatures in
 * sequence, so the order of calls inside a method is the order they appear in the document. A
 * related record that cannot be found is replaced by an empty Kayit, so its fields print as empty
 * values instead of stopping the document. Free text from records goes through K before it is
 * written.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;
namespace KursRota;
/// <summary>Kurs belge içerikleri: sözleşme + KVKK rızaları, tahsilat makbuzu, hakediş pusulası.</summary>
public static class KrBelgeler
{
    /// <summary>
    /// Escapes text with BelgeBicim.Kacis and turns null into an empty string first. The receipt
    /// writes ** around its debt figure for bold, which is why stored text is escaped before it
    /// reaches the writer.
    /// </summary>
    private static string K(string? s) { return BelgeBicim.Kacis(s ?? string.Empty); }

    /// <summary>
    /// Returns the checkbox mark for a consent line: "[X]" when true, otherwise an empty box with
    /// two spaces inside.
    /// </summary>
    private static string Kutucuk(bool x) { return x ? "[X]" : "[  ]"; }

    /// <summary>
    /// Writes the enrollment contract in this order: parties, program, fees, payment plan, numbered
    /// terms, KVKK consents and signatures.
    /// </summary>
    public static void KayitSozlesmesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var ogr = app.Bul("ogrenci", kayit.Tam("ogrenci_id")) ?? new Kayit();
        // Because ?? binds tighter than ?:, the fallback applies only to the lookup branch. When
        // odeyen_veli_id is empty, no lookup is made and the guardian box prints blank.
        var veli = kayit.Bos("odeyen_veli_id") ? new Kayit() : app.Bul("veli", kayit.Tam("odeyen_veli_id")) ?? new Kayit();
        var prog = app.Bul("kurs_programi", kayit.Tam("kurs_programi_id") ) ?? new Kayit();
        string? firmaAyar = app.Ayar("firma_adi");
        // Uses "Kurum" when the firma_adi setting is null or empty. The name appears in the
        // consent text and the signature block.
        string firma = string.IsNullOrEmpty(firmaAyar) ? "Kurum" : firmaAyar;

        // A program whose tur is in PaketTurleri gets both the extra package row and the package
        // clause in the terms.
        bool paketli = CourseTools.PaketTurleri.Contains(prog.Metin("tur"));

        // Two side-by-side boxes, with the student on the left and the paying guardian on the
        // right.
        b.IkiSutun(sol => sol.Kutu("Öğrenci", k => k.TanimTablosu(new[]
            {
                ("Adı soyadı", K(ogr.Metin("ad") + " " + ogr.Metin("soyad"))),
                ("T.C. kimlik no", ogr.Metin("tckn")),
                ("Doğum tarihi", ValueFormatter.TarihBicim(ogr["dogum_tarihi"])),
                ("Okulu / sınıfı", K((ogr.Metin("okul") + " " + (ogr.Bos("sinif_seviyesi") ? "" : app.Goster("ogrenci", "sinif_seviyesi", ogr["sinif_seviyesi"]))).Trim())),
            })),
            sag => sag.Kutu("Veli (ödeme sorumlusu)", k => k.TanimTablosu(new[]
            {
                ("Adı soyadı", K(veli.Metin("ad_soyad"))),
                ("T.C. kimlik no", veli.Metin("tckn")),
                ("Telefon", ValueFormatter.TelefonBicim(veli.Metin("telefon"))),
                ("Adres", K(veli.Metin("adres"))),
            })));

        // The end date is bitis when it is non-empty and paket_bitis otherwise. The total-hours
        // suffix is added only when toplam_ders_saati is above zero.
        var egitim = new List<(string, string)>
        {
            ("Sözleşme no / tarihi", kayit.Metin("kayit_no") + " · " + ValueFormatter.TarihBicim(kayit["tarih"])),
            ("Program", K(prog.Metin("ad") + (prog.Tam("meb_onayli") == 1 ? " (MEB onaylı program)" : ""))),
            ("Şube / dönem", K((kayit.Bos("sube_id") ? "" : app.GorunumAdi("sube", kayit.Tam("sube_id")) + " · ") + kayit.Metin("donem"))),
            ("Eğitim süresi", ValueFormatter.TarihBicim(kayit["baslangic"]) + " – "
                + ValueFormatter.TarihBicim(kayit.Metin("bitis").Length > 0 ? kayit["bitis"] : kayit["paket_bitis"])
                + (prog.Tam("toplam_ders_saati") > 0 ? " · toplam " + prog.Tam("toplam_ders_saati") + " ders saati" : "")),
        };
        // The notice period defaults to 24 hours when iptal_bildirim_saat is null. The "hak düşer"
        // phrase is shown when gelmeyen_hak_duser is null or 1, so only an explicit other value
        // removes it.
        if (paketli)
            egitim.Add(("Paket", kayit.Tam("paket_toplam_hak") + " ders hakkı, geçerlilik " + ValueFormatter.TarihBicim(kayit["paket_bitis"])
                + " tarihine kadar · haber verilen iptalde en fazla " + prog.Tam("telafi_hakki") + " telafi (en geç "
                + (prog["iptal_bildirim_saat"] == null ? 24 : prog.Tam("iptal_bildirim_saat")) + " saat önce bildirim)"
                + (prog["gelmeyen_hak_duser"] == null || prog.Tam("gelmeyen_hak_duser") == 1 ? " · habersiz gelinmeyen derste hak düşer" : "")));
        b.Kutu("Eğitim programı", k => k.TanimTablosu(egitim));

        // Ücret tablosu + yazıyla
        var kalemler = app.Kalemler("kayit", kayit.Id);
        // Each stored discount type is mapped to its display label and the labels are joined with
        // ", ". With no types the string is empty and the parentheses are left out below.
        string indirimler = string.Join(", ", CourseTools.Liste(kayit["indirim_turleri"]).Select(t => app.Goster("kayit", "indirim_turleri", t)));
        var toplamlar = new List<(string, string)>
        {
            ("Liste toplamı", ValueFormatter.ParaBicim(kayit["liste_toplam"], "₺")),
        };
        // The discount row appears only when indirim_tutari is above zero. The scholarship part is
        // appended only when burs_orani is above zero, and the amount is shown with a leading
        // minus sign.
        if (kayit.Ondalik("indirim_tutari") > 0)
            toplamlar.Add(("İndirim %" + ValueFormatter.SayiKisa(kayit["indirim_orani"], 4) + (indirimler.Length > 0 ? " (" + indirimler + ")" : "")
                + (kayit.Ondalik("burs_orani") > 0 ? " + burs %" + ValueFormatter.SayiKisa(kayit["burs_orani"], 4) : ""),
                "−" + ValueFormatter.ParaBicim(kayit["indirim_tutari"], "₺")));
        toplamlar.AddRange(new[]
        {
            ("İçindeki KDV", ValueFormatter.ParaBicim(kayit["kdv_tutari"], "₺")),
            ("Net sözleşme bedeli (KDV dahil)", ValueFormatter.ParaBicim(kayit["net_tutar"], "₺")),
        });
        b.Kutu("Ücret", k =>
        {
            // The last array lists the Miktar, Birim fiyat and Tutar columns, counting from zero.
            k.Tablo(new[] { "Kalem", "Açıklama", "Miktar", "Birim fiyat", "Tutar" },
                kalemler.Select(x => new[]
                {
                    app.Goster("kayit_kalem", "kalem_turu", x["kalem_turu"]),
                    K(x.Metin("aciklama")),
                    ValueFormatter.SayiKisa(x["miktar"], 2),
                    ValueFormatter.ParaBicim(x["birim_fiyat"], "₺"),
                    ValueFormatter.ParaBicim(x["tutar"], "₺"),
                }),
                new[] { 2, 3, 4 });
            k.Toplamlar(toplamlar);
            // The words line is built from net_tutar, the same value shown as the net contract
            // total.
            k.Paragraf("Yazıyla: " + ValueFormatter.Yaziyla(kayit.Ondalik("net_tutar")));
        });

        // Cancelled installments are left out. Sorting by id after sira_no keeps the order fixed
        // when two rows share a sequence number.
        var plan = app.Listele("taksit", new Kosul { ["kayit_id"] = kayit.Id, ["durum !="] = "iptal" }, "sira_no ASC, id ASC");
        b.Kutu("Ödeme planı", k =>
        {
            // With no installments, the message depends on status: onay_bekliyor says the plan
            // follows approval, and any other status says there is no plan.
            if (plan.Count > 0)
                k.Tablo(new[] { "Taksit", "Vade", "Tutar", "Ödenen" },
                    plan.Select(t => new[] { K(t.Metin("aciklama")), ValueFormatter.TarihBicim(t["vade_tarihi"]), ValueFormatter.ParaBicim(t["tutar"], "₺"), ValueFormatter.ParaBicim(t["odenen"], "₺") }),
                    new[] { 2, 3 });
            else
                k.Paragraf(kayit.Metin("durum") == "onay_bekliyor" ? "Ödeme planı yönetici onayından sonra oluşturulur." : "Ödeme planı yok (tam burs ya da tahsil edilmiş).");
        });

        // Sözleşme koşulları
        var kosullar = new List<string>
        {
            "Kurum, yukarıda belirtilen programı ilan ettiği ders planı ve süre içinde vermeyi; veli, ücreti ödeme planındaki vadelerde ödemeyi kabul eder.",
            "Kurstan ayrılmak isteyen öğrencinin velisi yazılı olarak başvurur. Kurs başlamadan ayrılmada ve kurs süresince ayrılmada iade; alınan hizmet karşılığı ile ücretin %"
                + ValueFormatter.SayiKisa(CourseTools.Ayar(app, "iade_kesinti_orani", 10), 4) + "'u tutarındaki kesinti düşülerek yapılır"
                + (CourseTools.AyarTam(app, "materyal_iade_edilir", 0) == 1 ? "" : "; teslim edilen kitap ve materyal bedeli iade edilmez")
                + ". Oranlar Özel Öğretim Kurumları Yönetmeliğinin güncel hükümlerine tabidir.",
        };
        // The refund clause above takes the deduction rate from iade_kesinti_orani (default 10).
        // It adds the material non-refund sentence unless materyal_iade_edilir is 1. The package
        // clause is inserted second only for package programs and uses the same 24-hour default.
        if (paketli)
            kosullar.Add("Paket derslerde ders hakkı geçerlilik süresi içinde kullanılır. En geç "
                + (prog["iptal_bildirim_saat"] == null ? 24 : prog.Tam("iptal_bildirim_saat"))
                + " saat önce haber verilen derslerde telafi hakkı doğar; kurum ya da öğretmen kaynaklı iptallerde öğrencinin hakkı korunur.");
        // This clause is always last, so the terms number 1–2, or 1–3 for package programs.
        kosullar.Add("Gecikmiş ödemeler için veliye hatırlatma yapılır. Taraflar arasındaki uyuşmazlıklarda tüketici hakem heyetleri ve tüketici mahkemeleri yetkilidir.");
        b.Kutu("Genel koşullar", k =>
        {
            // Clause numbers come from list position, so adding or removing a clause renumbers the
            // ones after it.
            for (int i = 0; i < kosullar.Count; i++) k.Paragraf((i + 1) + ". " + kosullar[i], hanglamali: true);
        });

        // KVKK
        b.Kutu("KVKK aydınlatma ve açık rıza", k =>
        {
            // The company name is escaped because it comes from a setting and is embedded in the
            // statement text.
            k.Paragraf(K(firma) + ", öğrenci ve veliye ait kimlik, iletişim, eğitim ve ödeme bilgilerini 6698 sayılı Kişisel Verilerin Korunması "
                + "Kanunu kapsamında; kayıt, eğitim hizmetinin yürütülmesi, mevzuattan doğan bildirimler (MEBBİS) ve ödeme takibi amaçlarıyla işler. "
                + "Aşağıdaki onaylar isteğe bağlıdır ve her zaman geri alınabilir.", hanglamali: true);
            // Each box is ticked only when the guardian's flag equals exactly 1. An unfound
            // guardian leaves all three unticked.
            k.Paragraf(Kutucuk(veli.Tam("riza_iletisim") == 1) + " Devamsızlık, ödeme ve akademik bilgilendirmelerin telefon / WhatsApp / e-posta ile tarafıma iletilmesine izin veriyorum.", hanglamali: true);
            k.Paragraf(Kutucuk(veli.Tam("riza_foto_video") == 1) + " Öğrencinin kurum etkinliklerindeki fotoğraf ve videolarının kurumun iletişim kanallarında paylaşılmasına izin veriyorum.", hanglamali: true);
            k.Paragraf(Kutucuk(veli.Tam("iys_ticari_onay") == 1) + " Kampanya ve tanıtım amaçlı ticari elektronik ileti almayı kabul ediyorum (İYS).", hanglamali: true);
        });

        // The guardian's signature line carries their name, and the institution's line carries the
        // company name.
        b.Imzalar(new Imza("Veli", veli.Metin("ad_soyad")), new Imza(firma, "Kurum yetkilisi"));
    }

    /// <summary>
    /// Writes a payment receipt for one tahsilat record, including how the payment was spread over
    /// installments and the guardian's remaining debt.
    /// </summary>
    public static void TahsilatMakbuzu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var veli = app.Bul("veli", kayit.Tam("veli_id")) ?? new Kayit();
        // The debt is computed before the boxes are written and is shown at the end of the
        // distribution box.
        decimal kalanBorc = CourseTools.VeliBorc(app, kayit.Tam("veli_id"), false);

        b.Kutu("Tahsilat makbuzu", k =>
        {
            k.TanimTablosu(new[]
            {
                ("Makbuz no", kayit.Metin("makbuz_no")),
                ("Tarih", ValueFormatter.TarihBicim(kayit["tarih"])),
                ("Ödeyen", K(veli.Metin("ad_soyad"))),
                ("Öğrenci", kayit.Bos("ogrenci_id") ? "—" : K(app.GorunumAdi("ogrenci", kayit.Tam("ogrenci_id")))),
                ("Ödeme yöntemi", app.Goster("tahsilat", "odeme_yontemi", kayit["odeme_yontemi"])
                    + (!kayit.Bos("banka_ref") ? " · " + K(kayit.Metin("banka_ref")) : "")),
                ("Tahsil eden", K(app.KullaniciAdi(kayit.Bos("tahsil_eden") ? null : kayit.Tam("tahsil_eden")))),
            });
        });
        b.Toplamlar(new[] { ("Alınan tutar", ValueFormatter.ParaBicim(kayit["tutar"], "₺")) });
        b.Paragraf("Yazıyla: " + ValueFormatter.Yaziyla(kayit.Ondalik("tutar")));

        // A dash is printed when there is no distribution summary. Otherwise each
        // newline-separated line of the summary becomes its own escaped paragraph.
        string ozet = kayit.Metin("dagitim_ozeti").Length > 0 ? kayit.Metin("dagitim_ozeti") : "—";
        b.Kutu("Taksit dağıtımı", k =>
        {
            foreach (string satir in ozet.Split('\n')) k.Paragraf(K(satir));
            // The debt figure is not passed through K, so the ** bold markers stay in effect.
            k.Paragraf("Velinin kalan açık borcu: **" + ValueFormatter.ParaBicim(kalanBorc, "₺") + "**");
        });
        b.Not("Bu makbuz kurum içi tahsilat belgesidir; mali belge (e-Arşiv fatura) ayrıca düzenlenir.");
        // This overload takes plain labels; the contract passes Imza objects that carry names.
        b.Imzalar("Ödeyen", "Tahsil eden");
    }

    /// <summary>
    /// Writes a teacher's earnings slip: header details, the line items, and the stored totals.
    /// </summary>
    public static void HakedisPusulasi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var per = app.Bul("personel", kayit.Tam("personel_id")) ?? new Kayit();
        b.Kutu("Hakediş pusulası", k =>
        {
            k.TanimTablosu(new[]
            {
                ("Hakediş no / dönem", kayit.Metin("hakedis_no") + " · " + kayit.Metin("donem_ay") + " ("
                    + ValueFormatter.TarihBicim(kayit["baslangic"]) + " – " + ValueFormatter.TarihBicim(kayit["bitis"]) + ")"),
                ("Öğretmen", K(per.Metin("ad_soyad"))),
                ("Çalışma tipi", app.Goster("personel", "calisma_tipi", per["calisma_tipi"])),
                ("IBAN", kayit.Metin("iban")),
                ("Durum", app.Goster("ogretmen_hakedis", "durum", kayit["durum"])
                    + (!kayit.Bos("odeme_tarihi") ? " · ödeme " + ValueFormatter.TarihBicim(kayit["odeme_tarihi"]) : "")),
            });
        });
        // The rows are typed as IReadOnlyList<string> so that the plain placeholder array can be
        // added to the same list below.
        var kalemler = app.Kalemler("ogretmen_hakedis", kayit.Id).Select(x => (IReadOnlyList<string>)new[]
        {
            ValueFormatter.TarihBicim(x["tarih"]), app.Goster("hakedis_kalem", "tur", x["tur"]), K(x.Metin("aciklama")),
            ValueFormatter.SayiKisa(x["sure_saat"], 2), ValueFormatter.ParaBicim(x["birim_ucret"], "₺"), ValueFormatter.ParaBicim(x["tutar"], "₺"),
        }).ToList();
        // With no items, a single placeholder row with six cells keeps the table the same width as
        // its header.
        if (kalemler.Count == 0)
            kalemler.Add(new[] { "Ders kalemi yok", "", "", "", "", "" });
        // Columns 3, 4 and 5, counting from zero, are Saat / adet, Birim and Tutar.
        b.Tablo(new[] { "Tarih", "Tür", "Ders", "Saat / adet", "Birim", "Tutar" }, kalemler, new[] { 3, 4, 5 });
        // Every total is read from a stored field on the slip and none is recalculated from the
        // rows above. Hours show up to two decimals, and individual lessons are shown as a whole
        // count.
        b.Toplamlar(new[]
        {
            ("Grup ders saati / etüt saati / bireysel ders",
                ValueFormatter.SayiKisa(kayit["grup_ders_saati"], 2) + " / " + ValueFormatter.SayiKisa(kayit["etut_saati"], 2) + " / " + kayit.Tam("bireysel_ders_sayisi")),
            ("Sabit ücret", ValueFormatter.ParaBicim(kayit["sabit_ucret"], "₺")),
            ("Ders ücreti + prim", ValueFormatter.ParaBicim(kayit["ders_ucreti_toplam"], "₺")),
            ("Ek ödeme", ValueFormatter.ParaBicim(kayit["ek_odeme"], "₺")),
            ("Avans kesintisi", "−" + ValueFormatter.ParaBicim(kayit["avans_kesinti"], "₺")),
            ("Toplam hakediş", ValueFormatter.ParaBicim(kayit["toplam_hakedis"], "₺")),
        });
        b.Not("Hakediş yoklaması alınmış ders oturumlarından hesaplanmıştır. " +
              "Brüt–net bordro hesabı değildir; vergi ve SGK kesintileri bordro programında yapılır.");
        // Three signature slots: teacher, accounting and the institution's director.
        b.Imzalar("Öğretmen", "Muhasebe", "Kurum müdürü");
    }
}
