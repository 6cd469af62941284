/*
 * Builds read-only report pages for the course app: guardians' overdue installments aged into
 * buckets, per-student attendance counts, package-lesson balances, the MEBBİS entry list with
 * staff work-permit checks, and a weekly timetable grid. Each public method takes the app and the
 * page context, reads rows through app.Listele or app.Db, folds them into in-memory dictionaries
 * and returns a UI tree built with UiFactory. Filter buttons write their values into the page
 * parameters and call Yenile, so the rebuilt page reads them back through Al. Row-click handlers
 * index into lists filled in the same order as the table rows, so each such pair must stay
 * aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;
using static KursRota.CourseTools;

namespace KursRota;

/// <summary>Dört temel rapor (geciken, devamsızlık, paket, MEBBİS) ve haftalık program.</summary>
public static class KrRaporlar
{
    /// <summary>
    /// Formats an id with the invariant culture from CourseTools. This is the string form used for
    /// selection values, so a preselected id matches an option's value.
    /// </summary>
    private static string Id(long id) => id.ToString(CourseTools.Inv);
    /// <summary>
    /// Lists at most 200 rows of table v, sorted ascending by the given field, as options of
    /// invariant id and that field's text. Rows beyond the first 200 never appear in the picker.
    /// </summary>
    private static IEnumerable<SecimOgesi> Secenekler(Uygulama app, string v, string alan) =>
        app.Listele(v, new Kosul(), alan + " ASC", 200).Select(k => new SecimOgesi(Id(k.Id), k.Metin(alan)));
    /// <summary>Geciken taksitler — veli bazında yaşlandırma (0 / 1–30 / 31–60 / 61–90 / 90+ gün).</summary>
    public static object Geciken(Uygulama app, SayfaBaglami b)
    {
        // Without money-viewing rights only a warning element is returned and no data is read.
        if (!CourseTools.ParaGorur(app)) return UiFactory.Uyari("Bu raporu görme yetkiniz yok.");
        // Runs before the query so that whatever GecikmeGuncelle updates is already in place when
        // the taksit rows are read.
        CourseTools.GecikmeGuncelle(app);
        var bugun = ValueFormatter.Bugun();
        // Keyed by guardian id. The value holds the five bucket sums, the distinct student ids,
        // and the oldest overdue installment row. Insertion order is kept.
        var rows = new OrderedDictionary<long, (decimal[] Kova, List<long> Ogrenciler, Kayit? EnEski)>();
        // Ascending due-date order is what lets the first overdue row met per guardian be kept as
        // the oldest.
        foreach (var t in app.Db.Satirlar("SELECT * FROM `taksit` WHERE `durum` <> 'iptal' AND `kalan` > 0 ORDER BY `vade_tarihi` ASC"))
        {
            var veli = t.Tam("veli_id");
            var gun = ValueFormatter.GunFarki(t.Metin("vade_tarihi"), bugun);
            // Bucket 0 is not yet due (today or later, labelled so in the table). For example, 45
            // days late goes to bucket 2 (31–60), 90 goes to bucket 3, and 91 goes to bucket 4.
            int kova = gun <= 0 ? 0 : gun <= 30 ? 1 : gun <= 60 ? 2 : gun <= 90 ? 3 : 4;
            // The tuple is a value copy, so it is written back at the end of the loop. The array
            // and list are shared references, but the EnEski assignment only survives through that
            // write-back.
            if (!rows.TryGetValue(veli, out var acik)) acik = (new decimal[5], new List<long>(), null);
            acik.Kova[kova] += t.Ondalik("kalan");
            if (!acik.Ogrenciler.Contains(t.Tam("ogrenci_id"))) acik.Ogrenciler.Add(t.Tam("ogrenci_id"));
            // Set once, on the earliest-due overdue row, because of the query's ordering.
            if (gun > 0 && acik.EnEski is null) acik.EnEski = t;
            rows[veli] = acik;
        }
        var toplam = new decimal[5];
        var liste = new List<object[]>();
        var veliIdleri = new List<long>();
        // Guardians are ranked by overdue money only (buckets 1–4). The sort is stable, so ties
        // keep first-seen order.
        foreach (var (vid, x) in rows.OrderByDescending(kv => kv.Value.Kova.Skip(1).Sum()))
        {
            var veli = app.Bul("veli", vid);
            // A missing guardian record is skipped before its amounts reach the totals, so the
            // footer and the summary cards exclude it as well.
            if (veli is null) continue;
            var hucre = new object?[5];
            for (var i = 0; i < 5; i++)
            {
                toplam[i] += x.Kova[i];
                // Empty buckets stay blank. Overdue buckets are bold, while the not-yet-due bucket
                // is plain.
                hucre[i] = x.Kova[i] <= 0 ? null : i == 0 ? ValueFormatter.ParaBicim(x.Kova[i], "₺") : (object)UiFactory.Kalin(ValueFormatter.ParaBicim(x.Kova[i], "₺"));
            }
            UIElement? islem = null;
            // Actions appear only for guardians with at least one overdue installment. The message
            // is filled from the oldest one's due date and remaining amount.
            if (x.EnEski is { } t)
            {
                var metin = CourseTools.SablonMetni(app, "taksit_gecikti", null, veli,
                    new Dictionary<string, string> { ["vade"] = ValueFormatter.TarihBicim(t["vade_tarihi"]), ["tutar"] = ValueFormatter.ParaBicim(t["kalan"], "₺") });
                var wa = CourseTools.WhatsAppLink(veli.Metin("telefon"), metin);
                // The WhatsApp button is left out when no link could be built. The message-log
                // link refreshes the page only when a record was actually created.
                islem = KrArayuz.Sarmal(
                    wa is null ? null : UiFactory.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(wa)),
                    UiFactory.Baglanti("Mesaj kaydı", () => { if (Gezgin.YeniKayit("mesaj_kaydi", new { veli_id = vid, sablon = "taksit_gecikti", icerik = metin }) is not null) b.Yenile(); }));
            }
            // The cell order (name with students, phone, five buckets, total, action) must match
            // the nine columns defined below.
            liste.Add([UiFactory.IkiSatir(veli.Metin("ad_soyad"), string.Join(", ", x.Ogrenciler.Select(o => app.GorunumAdi("ogrenci", o)))), ValueFormatter.TelefonBicim(veli.Metin("telefon")),
                ..hucre, UiFactory.Kalin(ValueFormatter.ParaBicim(x.Kova.Sum(), "₺")), islem]);
            // Kept parallel to liste so that a row index maps to its guardian id on click.
            veliIdleri.Add(vid);
        }
        // The overdue card sums buckets 1–4. The debtor count includes guardians whose whole
        // balance is not yet due.
        var ozet = UiFactory.DengeliIzgara(new[]
        {
            UiFactory.Istatistik("Açık alacak", ValueFormatter.ParaBicim(toplam.Sum(), "₺"), "cuzdan", "mavi"),
            UiFactory.Istatistik("Vadesi geçmiş", ValueFormatter.ParaBicim(toplam[1] + toplam[2] + toplam[3] + toplam[4], "₺"), "uyari", "kirmizi"),
            UiFactory.Istatistik("90 günü aşan", ValueFormatter.ParaBicim(toplam[4], "₺"), "alev", "turuncu"),
            UiFactory.Istatistik("Borçlu veli", liste.Count.ToString(CourseTools.Inv), "kullanicilar", "mor"),
        });
        // The footer row repeats the column totals. A row click looks up the guardian through
        // veliIdleri.
        var tablo = UiFactory.Tablo(new[] { new TabloSutunu("Veli / öğrenci", false, "2*"), new TabloSutunu("Telefon"), new TabloSutunu("Vadesi gelmemiş", true), new TabloSutunu("1–30 gün", true), new TabloSutunu("31–60 gün", true), new TabloSutunu("61–90 gün", true), new TabloSutunu("90+ gün", true), new TabloSutunu("Toplam", true), new TabloSutunu("") }, liste,
            ["Toplam", null, ValueFormatter.ParaBicim(toplam[0], "₺"), ValueFormatter.ParaBicim(toplam[1], "₺"), ValueFormatter.ParaBicim(toplam[2], "₺"), ValueFormatter.ParaBicim(toplam[3], "₺"), ValueFormatter.ParaBicim(toplam[4], "₺"), ValueFormatter.ParaBicim(toplam.Sum(), "₺"), null],
            i => Gezgin.Ac("veli", veliIdleri[i]), "Açık taksit yok.");
        return UiFactory.Dikey(16, ozet, UiFactory.Kart(UiFactory.GenisTablo(tablo, 1050), "Alacak yaşlandırma (veli bazında)"));
    }

    /// <summary>Devamsızlık raporu — tarih aralığı ve şube süzgeciyle; varsayılan son 30 gün.</summary>
    public static object Devamsizlik(Uygulama app, SayfaBaglami b)
    {
        // Parameters are parsed and normalised to yyyy-MM-dd. A missing or unparsable start
        // defaults to 30 days ago, and a missing end defaults to today.
        var bas = Cevir.Tarih(Metin(b.Al("bas")))?.ToString("yyyy-MM-dd", Inv) ?? CourseTools.GunOnce(30);
        var bit = Cevir.Tarih(Metin(b.Al("bit")))?.ToString("yyyy-MM-dd", Inv) ?? ValueFormatter.Bugun();
        // A missing or non-numeric branch gives 0, which means all branches.
        long sid = Cevir.SayisalMi(Metin(b.Al("sube"))) ? Cevir.Tam(Metin(b.Al("sube"))) : 0;
        List<object?> pr = [bas, bit];
        // Counts only sessions marked as held, with both date bounds inclusive. The dates are
        // compared as yyyy-MM-dd text.
        var sql = "SELECT y.`ogrenci_id`, y.`durum`, y.`veliye_bildirildi`, o.`sube_id` FROM `yoklama` y "
                  + "JOIN `ders_oturum` o ON o.`id` = y.`ders_oturum_id` WHERE o.`durum` = 'yapildi' "
                  + "AND o.`tarih` >= ? AND o.`tarih` <= ?";
        // The branch id is appended after the two dates so the positional ? placeholders stay in
        // step.
        if (sid != 0) { sql += " AND o.`sube_id` = ?"; pr.Add(sid); }
        var sayaclar = new OrderedDictionary<long, Dictionary<string, long>>();
        // Chronological order is required for the consecutive-absence streak to follow the real
        // sequence of lessons.
        foreach (var y in app.Db.Satirlar(sql + " ORDER BY o.`tarih` ASC, o.`baslangic_saat` ASC", pr.ToArray()))
        {
            // Each student's counter starts with toplam = 0. Later keys are each attendance status
            // plus seri, ardisik and bildirilmedi.
            if (!sayaclar.TryGetValue(y.Tam("ogrenci_id"), out var sayac)) sayaclar[y.Tam("ogrenci_id")] = sayac = new() { ["toplam"] = 0 };
            // Reads a counter, treating a missing key as 0.
            long V(string a) => sayac.TryGetValue(a, out var v) ? v : 0;
            sayac["toplam"] = V("toplam") + 1;
            sayac[y.Metin("durum")] = V(y.Metin("durum")) + 1;
            // seri is the current run of absences and ardisik the longest run so far. For gelmedi,
            // gelmedi, geldi, gelmedi, seri goes 1, 2, 0, 1 while ardisik stays at 2.
            if (y.Metin("durum") == "gelmedi")
            {
                sayac["seri"] = V("seri") + 1;
                sayac["ardisik"] = Math.Max(V("ardisik"), sayac["seri"]);
                // Counts absences whose veliye_bildirildi value is anything other than 1.
                if (y.Tam("veliye_bildirildi") != 1) sayac["bildirilmedi"] = V("bildirilmedi") + 1;
            }
            else sayac["seri"] = 0;
        }
        // The pickers are preset to the effective range, so the defaults are visible to the user.
        var basT = UiFactory.Tarih(null, Cevir.Tarih(bas)); basT.Width = 150;
        var bitT = UiFactory.Tarih(null, Cevir.Tarih(bit)); bitT.Width = 150;
        var sube = UiFactory.Secim(null, Secenekler(app, "sube", "kod"), sid != 0 ? Id(sid) : null, "Tüm şubeler");
        sube.Width = 200;
        // Cleared pickers write null, which falls back to the defaults on the rebuilt page.
        var kutu = UiFactory.Kart(UiFactory.Yatay(8, UiFactory.Yazi("Tarih", true, 13, false, true), basT, bitT, sube,
            UiFactory.Buton("Göster", "ikincil", "filtre", () => { b.Parametreler["bas"] = basT.Deger?.ToString("yyyy-MM-dd", Inv); b.Parametreler["bit"] = bitT.Deger?.ToString("yyyy-MM-dd", Inv); b.Parametreler["sube"] = sube.SeciliDeger; b.Yenile(); })));
        // Sorted by absence ratio, highest first. The Math.Max guards against division by zero,
        // although every listed student has at least one lesson.
        var sirali = sayaclar.OrderByDescending(kv => (decimal)CountOf(kv.Value, "gelmedi") / Math.Max(1L, CountOf(kv.Value, "toplam"))).ToList();
        var liste = sirali.Select(kv =>
        {
            var h = kv.Value;
            // For example, 3 absences in 12 lessons gives 25%, which is red. From 10% up to below
            // 20% is yellow.
            var oran = (decimal)CountOf(h, "gelmedi") / Math.Max(1L, CountOf(h, "toplam")) * 100m;
            // "Geldi" adds makeup attendance to normal attendance, and "İzinli" adds
            // cancelled-with-notice. Late arrivals have their own column and are not counted as
            // absences.
            return new object?[] { app.GorunumAdi("ogrenci", kv.Key), CountOf(h, "toplam").ToString(Inv), (CountOf(h, "geldi") + CountOf(h, "telafi_geldi")).ToString(Inv), CountOf(h, "gec_geldi").ToString(Inv), CountOf(h, "gelmedi").ToString(Inv), (CountOf(h, "izinli") + CountOf(h, "haber_verdi_iptal")).ToString(Inv),
                UiFactory.Rozet("%" + ValueFormatter.SayiKisa(oran, 1), oran >= 20 ? "kirmizi" : oran >= 10 ? "sari" : "yesil"),
                CountOf(h, "ardisik") >= 2 ? UiFactory.Rozet(CountOf(h, "ardisik") + " ardışık", "kirmizi") : null,
                CountOf(h, "bildirilmedi") > 0 ? UiFactory.Rozet(CountOf(h, "bildirilmedi").ToString(Inv), "turuncu") : null };
        }).ToList();
        var tablo = UiFactory.Tablo(new[] { new TabloSutunu("Öğrenci", false, "2*"), new TabloSutunu("Ders", true), new TabloSutunu("Geldi", true), new TabloSutunu("Geç", true), new TabloSutunu("Gelmedi", true), new TabloSutunu("İzinli", true), new TabloSutunu("Devamsızlık", true), new TabloSutunu("Ardışık"), new TabloSutunu("Veliye bildirilmemiş") }, liste,
            null, i => Gezgin.Ac("ogrenci", sirali[i].Key), "Bu aralıkta yoklaması alınmış ders yok.");
        return UiFactory.Dikey(16, kutu, UiFactory.Kart(UiFactory.GenisTablo(tablo, 900), ValueFormatter.TarihBicim(bas) + " – " + ValueFormatter.TarihBicim(bit) + " devamsızlık"));

        // A static lookup with the same logic as V, usable after the loop where V's captured
        // counter no longer applies.
        static long CountOf(Dictionary<string, long> x, string a) => x.TryGetValue(a, out var v) ? v : 0;
    }

    /// <summary>Paket ders raporu — hak durumu, telafi bakiyesi, yenileme adayı.</summary>
    public static object Paket(Uygulama app, SayfaBaglami b)
    {
        var bugun = ValueFormatter.Bugun();
        // Enrolments with a package size above 0 in the three listed statuses, at most 500, with
        // the fewest remaining lessons first.
        var kayitlar = app.Listele("kayit", new Kosul { ["paket_toplam_hak >"] = 0, ["durum"] = new[] { "aktif", "donduruldu", "tamamlandi" } },
            "paket_kalan ASC", 500);
        var liste = kayitlar.Select(k =>
        {
            // Days from today to the package end, where a negative value means it has already
            // expired. Null when there is no end date.
            int? gun = k.Bos("paket_bitis") ? null : ValueFormatter.GunFarki(bugun, k.Metin("paket_bitis"));
            // Expired packages also count as candidates, since a negative value is at most 7. For
            // example, 5 lessons left with the end 3 days away is a candidate, while 3 left with
            // no end date is normal.
            var aday = k.Tam("paket_kalan") <= 2 || (gun is <= 7);
            // The makeup balance is shown as a badge only when positive. Zero or negative shows as
            // plain "0".
            var bakiye = k.Tam("telafi_olusan") - k.Tam("telafi_kullanilan");
            return new object?[] { app.GorunumAdi("ogrenci", k.Tam("ogrenci_id")), app.GorunumAdi("kurs_programi", k.Tam("kurs_programi_id")),
                k.Tam("paket_toplam_hak").ToString(Inv), k.Tam("paket_kullanilan").ToString(Inv), UiFactory.Kalin(k.Tam("paket_kalan").ToString(Inv)),
                k.Tam("telafi_olusan") + " / " + k.Tam("telafi_kullanilan"),
                bakiye <= 0 ? "0" : (object)UiFactory.Rozet(bakiye.ToString(Inv), "mor"),
                UiFactory.IkiSatir(ValueFormatter.TarihBicim(k["paket_bitis"]), gun is null ? null : gun < 0 ? "doldu" : gun + " gün"),
                aday ? UiFactory.Rozet("Yenileme", "kirmizi") : UiFactory.Rozet("Normal", "yesil") };
        }).ToList();
        var tablo = UiFactory.Tablo(new[] { new TabloSutunu("Öğrenci", false, "1.4*"), new TabloSutunu("Paket", false, "1.6*"), new TabloSutunu("Toplam", true), new TabloSutunu("Kullanılan", true), new TabloSutunu("Kalan", true), new TabloSutunu("Telafi oluşan / kullanılan", true), new TabloSutunu("Telafi bakiyesi", true), new TabloSutunu("Bitiş"), new TabloSutunu("Durum") }, liste,
            null, i => Gezgin.Ac("kayit", kayitlar[i].Id), "Paketli kayıt yok.");
        return UiFactory.Dikey(10, UiFactory.Kart(UiFactory.GenisTablo(tablo, 980), "Paket ders hak durumu"),
            UiFactory.Ipucu("Kalan hakkı 2 ve altına inen ya da geçerliliği 7 gün içinde dolacak paketler \"Yenileme\" olarak işaretlenir."));
    }

    /// <summary>MEBBİS: MEB onaylı kayıtlar — girilmemiş / izin bilgisi eksik. API yoktur; tam liste elle giriş için.</summary>
    public static object Mebbis(Uygulama app, SayfaBaglami b)
    {
        // The threshold in days comes from a setting and defaults to 5.
        var gun = CourseTools.AyarTam(app, "mebbis_takip_gun", 5);
        var bugun = ValueFormatter.Bugun();
        // MEB-approved enrolments not yet marked as entered, in three statuses, at most 1000,
        // oldest first.
        var kayitlar = app.Listele("kayit", new Kosul { ["meb_onayli"] = 1, ["mebbis_girildi !="] = 1,
            ["durum"] = new[] { "aktif", "donduruldu", "onay_bekliyor" } }, "tarih ASC", 1000);
        var liste = new List<object?[]>();
        var sayi = 0;
        foreach (var k in kayitlar)
        {
            // Days since enrolment. With the default of 5, a 6-day-old record is counted and shown
            // red, while a 5-day-old one stays yellow.
            var fark = ValueFormatter.GunFarki(k.Metin("tarih"), bugun);
            if (fark > gun) sayi++;
            // A missing student yields an empty name after Trim, and the TCKN cell is null.
            var o = app.Bul("ogrenci", k.Tam("ogrenci_id"));
            liste.Add(new object?[] { k.Metin("kayit_no"), ((o?.Metin("ad") ?? "") + " " + (o?.Metin("soyad") ?? "")).Trim(),
                o?.Metin("tckn"), app.GorunumAdi("kurs_programi", k.Tam("kurs_programi_id")),
                ValueFormatter.ParaBicim(k["net_tutar"], "₺"), ValueFormatter.TarihBicim(k["tarih"]), UiFactory.Rozet(fark + " gün", fark > gun ? "kirmizi" : "sari") });
        }
        // The CSV export captures the same kayitlar list the table shows.
        var indir = UiFactory.Buton("Giriş listesi (CSV)", "hayalet", "indir", () => MebbisListesi(app, kayitlar));
        var tablo = UiFactory.Tablo(new[] { new TabloSutunu("Kayıt"), new TabloSutunu("Öğrenci", false, "1.4*"), new TabloSutunu("TCKN"), new TabloSutunu("Program", false, "1.6*"), new TabloSutunu("Sözleşme", true), new TabloSutunu("Kayıt tarihi"), new TabloSutunu("Bekleyen") }, liste,
            null, i => Gezgin.Ac("kayit", kayitlar[i].Id), "MEBBİS'e girilmemiş kayıt yok.");
        var kutular = new List<UIElement> { UiFactory.Kart(UiFactory.GenisTablo(tablo, 900), $"MEBBİS'e girilecek kayıtlar ({liste.Count}, {sayi} tanesi {gun} günü geçti)", indir) };
        // izni <= 60 gun or no izin data
        var personeller = new List<Kayit>();
        // Active staff in the three listed roles, at most 200.
        var ogretmenliste = app.Listele("personel", new Kosul { ["aktif"] = 1, ["gorev"] = new[] { "ogretmen", "rehber", "mudur" } }, "ad_soyad ASC", 200);
        var izinli = new List<object?[]>();
        foreach (var p in ogretmenliste)
        {
            var bit = p.Metin("calisma_izni_bitis");
            // Days left until the permit ends. Null when no end date is stored.
            var kalan = bit.Length > 0 ? (int?)ValueFormatter.GunFarki(bugun, bit) : null;
            // Badges: a negative value shows as expired, null as no data, 30 or fewer days as
            // orange, and 31–60 days as yellow.
            if (kalan is null or <= 60)
            {
                // Kept parallel to izinli so that a click can find the staff record.
                personeller.Add(p);
                izinli.Add(new object?[] { p.Metin("ad_soyad"), p.Metin("calisma_izni_no"), ValueFormatter.TarihBicim(bit),
                    kalan is < 0 ? UiFactory.Rozet("Süresi doldu", "kirmizi") : kalan is null ? UiFactory.Rozet("İzin bilgisi yok", "kirmizi") : UiFactory.Rozet(kalan + " gün kaldı", kalan <= 30 ? "turuncu" : "sari") });
            }
        }
        kutular.Add(UiFactory.Kart(UiFactory.Tablo(new[] { new TabloSutunu("Öğretmen", false, "2*"), new TabloSutunu("Çalışma izni no", false, "1.2*"), new TabloSutunu("Bitiş"), new TabloSutunu("Durum") }, izinli,
            null, i => Gezgin.Ac("personel", personeller[i].Id), "60 gün içinde biten çalışma izni yok."), "Öğretmen çalışma izinleri (60 gün)"));
        // Compares the scholarship ratio with the target from settings. A ratio below the target
        // gets the warning style, and anything else gets the success style.
        var uk = KrArayuz.UcretsizKontenjan(app);
        kutular.Add(UiFactory.Uyari($"Ücretsiz öğrenci kontenjanı: tam burslu {uk.Burslu} / etkin {uk.Aktif} öğrenci = %" + ValueFormatter.SayiKisa(uk.Oran, 1) + $" (ayardaki hedef %{ValueFormatter.SayiKisa(uk.Hedef, 1)}). Oranı güncel mevzuattan doğrulayın.", uk.Oran < uk.Hedef ? "uyari" : "basari"));
        kutular.Add(UiFactory.Ipucu("MEBBİS'in açık bir API'si yoktur; bu liste elle giriş için hazırlanır. Girilen kayıtta \"MEBBİS'e girildi\" kutusunu işaretleyin."));
        return UiFactory.Dikey(16, kutular.ToArray());
    }

    /// <summary>MEBBİS'e elle girilecek liste (CSV).</summary>
    public static void MebbisListesi(Uygulama app, List<Kayit> kayitlar)
    {
        // Fourteen header columns. Each row built below must supply its values in this same order.
        string[] baslik = { "Kayıt no", "Kayıt tarihi", "Öğrenci TCKN", "Öğrenci adı", "Öğrenci soyadı", "Doğum tarihi", "Veli", "Veli TCKN", "Veli telefon", "Kurs programı", "Şube", "Başlangıç", "Bitiş", "Sözleşme tutarı (KDV dahil)" };
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var k in kayitlar)
        {
            var o = app.Bul("ogrenci", k.Tam("ogrenci_id"));
            // With no paying guardian, the three guardian columns export as empty strings.
            var v = k.Bos("odeyen_veli_id") ? null : app.Bul("veli", k.Tam("odeyen_veli_id"));
            satirlar.Add(new object?[] { k.Metin("kayit_no"), ValueFormatter.TarihBicim(k["tarih"]), o?.Metin("tckn") ?? "", o?.Metin("ad") ?? "", o?.Metin("soyad") ?? "", ValueFormatter.TarihBicim(o?["dogum_tarihi"]),
                v?.Metin("ad_soyad") ?? "", v?.Metin("tckn") ?? "", v?.Metin("telefon") ?? "", app.GorunumAdi("kurs_programi", k.Tam("kurs_programi_id")),
                k.Bos("sube_id") ? "" : app.GorunumAdi("sube", k.Tam("sube_id")), ValueFormatter.TarihBicim(k["baslangic"]), ValueFormatter.TarihBicim(k["bitis"]), ValueFormatter.SayiBicim(k["net_tutar"], 2).Replace(".", "") });
        }
        // Today's date string is appended to the file name.
        DisaAktar.Tablo(app, "mebbis-giris-listesi-" + ValueFormatter.Bugun(), "MEBBİS giriş listesi", baslik, satirlar);
    }

    /// <summary>Haftalık ders programı — Pazartesi'den Pazar'a, saat satırları × gün sütunları.</summary>
    public static object Program(Uygulama app, SayfaBaglami Page)
    {
        // Non-numeric or missing parameters give 0, which means no filter.
        long sid = ParseIdParameter("sube"), pid = ParseIdParameter("ogretmen"), did = ParseIdParameter("derslik");
        var ogretmen = CourseTools.OgretmenMi(app);
        // A teacher sees only their own timetable. With no linked staff id, -1 is used, and it
        // still becomes a filter because only 0 is skipped.
        if (ogretmen) pid = CourseTools.PersonelId(app) ?? -1; // kendi programı
        var secFiltre = new Dictionary<string, long> { ["sube_id"] = sid, ["personel_id"] = pid, ["derslik_id"] = did };
        var k = new Kosul { ["aktif"] = 1 };
        // Only nonzero ids become conditions, so -1 stays in the query.
        foreach (var (alan, deger) in secFiltre) if (deger != 0) k[alan] = deger;
        var sube = UiFactory.Secim(null, Secenekler(app, "sube", "kod"), sid != 0 ? Id(sid) : null, "Tüm şubeler");
        // The pid > 0 check keeps -1 from preselecting an option.
        var TeacherFilter = UiFactory.Secim(null, Secenekler(app, "personel", "ad_soyad"), pid > 0 ? Id(pid) : null, "Tüm öğretmenler");
        var ClassroomFilter = UiFactory.Secim(null, Secenekler(app, "derslik", "ad"), did != 0 ? Id(did) : null, "Tüm derslikler");
        sube.Width = 180; TeacherFilter.Width = 200; ClassroomFilter.Width = 180;
        // Teachers do not get the teacher picker, and ApplyFilters writes null for it in that
        // case.
        var kutu = UiFactory.Kart(UiFactory.Yatay(8, sube, ogretmen ? null : TeacherFilter, ClassroomFilter,
            UiFactory.Buton("Göster", "ikincil", "filtre", ApplyFilters)));

        // Active timetable rows, at most 1000.
        var satirlar = app.Listele("ders_programi", k, "baslangic_saat ASC", 1000);
        // Start times are sorted as ordinal text, which orders correctly only for zero-padded
        // times. For example, "9:00" would sort after "10:00".
        var saatler = new SortedDictionary<string, Dictionary<string, List<Kayit>>>(StringComparer.Ordinal);
        // Each teacher's colour is fetched once and cached. An empty or missing value falls back
        // to a slate hex.
        var ogretmenRenk = new Dictionary<long, string>();
        foreach (var s in satirlar)
        {
            if (!saatler.TryGetValue(s.Metin("baslangic_saat"), out var gunler)) saatler[s.Metin("baslangic_saat")] = gunler = new();
            if (!gunler.TryGetValue(s.Metin("gun"), out var l)) gunler[s.Metin("gun")] = l = new();
            l.Add(s);
            // Her satir, ogretmeninin renginde cizilir.
            var perId = s.Tam("personel_id");
            if (!ogretmenRenk.ContainsKey(perId))
                ogretmenRenk[perId] = app.Db.DegerMetin("SELECT `renk` FROM `personel` WHERE `id` = ?", perId) is { Length: > 0 } r ? r : "#64748b";
        }
        // With no matching rows, only the filter box and an empty-state card are returned.
        if (saatler.Count == 0)
            return UiFactory.Dikey(16, kutu, UiFactory.Kart(UiFactory.Bos("Seçime uyan program satırı yok.", "takvim")));

        var ScheduleGrid = new Grid();
        // Column 0 holds the times at 64 px. Each day gets an equal-share column at least 120 px
        // wide.
        ScheduleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        foreach (var _ in CourseTools.Gunler) ScheduleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
        ScheduleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PlaceCell(UiFactory.Yazi("Saat", false, 12, true, true), 0, 0, baslik: true);
        var sutun = 1;
        // Header labels come from GunKisa.Values while cells follow Gunler.Keys, so both must list
        // the days in the same order for the headers to line up.
        foreach (var g in CourseTools.GunKisa.Values) PlaceCell(UiFactory.Yazi(g, false, 12, true, true), 0, sutun++, baslik: true);
        var satir = 1;
        foreach (var (saat, gunler) in saatler)
        {
            ScheduleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PlaceCell(UiFactory.Yazi(saat, false, 12, true, true), satir, 0, baslik: true);
            var sutun2 = 1;
            // Every day gets a cell even when empty, which keeps the grid lines complete.
            foreach (var anahtar in CourseTools.Gunler.Keys)
            {
                var kolon = new StackPanel();
                foreach (var s in gunler.TryGetValue(anahtar, out var l) ? l : [])
                {
                    // The label is the branch name when set, otherwise the student name, otherwise
                    // empty.
                    var kim = !s.Bos("sube_id") ? app.GorunumAdi("sube", s.Tam("sube_id")) : (!s.Bos("ogrenci_id") ? app.GorunumAdi("ogrenci", s.Tam("ogrenci_id")) : "");
                    var ders = new StackPanel();
                    var ba = UiFactory.ZenginYazi(
                        (CourseTools.DersAdi(s.Metin("ders_adi")), true),
                        " " + kim);
                    ba.TextWrapping = TextWrapping.Wrap;
                    ders.Children.Add(ba);
                    var ayrinti = UiFactory.Yazi(s.Metin("baslangic_saat") + "–" + s.Metin("bitis_saat") + " · " + app.GorunumAdi("personel", s.Tam("personel_id"))
                        + (!s.Bos("derslik_id") ? " · " + app.GorunumAdi("derslik", s.Tam("derslik_id")) : ""), true, 11, false, true);
                    ders.Children.Add(ayrinti);
                    // The left border takes the cached teacher colour, with SlateGray when it
                    // cannot be parsed.
                    var kutu2 = new Border { Child = ders, Padding = new Thickness(7, 4, 6, 4), Margin = new Thickness(0, 0, 0, 4), BorderThickness = new Thickness(4, 0, 0, 0), BorderBrush = new SolidColorBrush(RenkAraclari.Coz(ogretmenRenk[s.Tam("personel_id")], Colors.SlateGray)), Cursor = System.Windows.Input.Cursors.Hand };
                    kutu2.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                    var programId = s.Id; // satır kaydına git
                    // The id is copied per iteration for the handler. Marking the event handled
                    // stops it from bubbling further.
                    kutu2.MouseLeftButtonUp += (_, e) => { e.Handled = true; Gezgin.Ac("ders_programi", programId); };
                    kolon.Children.Add(kutu2);
                }
                PlaceCell(kolon, satir, sutun2++);
            }
            satir++;
        }
        // Top and left lines come from this frame, while PlaceCell draws right and bottom, so
        // every grid line appears once.
        var cerceve = new Border { Child = ScheduleGrid, BorderThickness = new Thickness(1, 1, 0, 0) };
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var kaydirici = UiFactory.YatayKaydirici(cerceve);
        // The handler resizes the frame whenever the scroller's size changes.
        kaydirici.SizeChanged += OnFrameSizeChanged;
        return UiFactory.Dikey(16, kutu, UiFactory.Kart(kaydirici, "Haftalık ders programı"),
            UiFactory.Ipucu("Program satırı eklerken öğretmen, derslik, şube ve öğrenci çakışması denetlenir; çakışan kayıt kaydedilmez."));

        // Shared parsing for the three id parameters, reading the page context's Al values.
        long ParseIdParameter(string ad) => Cevir.SayisalMi(Metin(Page.Al(ad))) ? Cevir.Tam(Metin(Page.Al(ad))) : 0;
        void ApplyFilters()
        {
            Page.Parametreler["sube"] = sube.SeciliDeger;
            Page.Parametreler["ogretmen"] = ogretmen ? null : TeacherFilter.SeciliDeger;
            Page.Parametreler["derslik"] = ClassroomFilter.SeciliDeger;
            Page.Yenile();
        }
        // Wraps an element in a bordered cell and adds it to the grid at the given row and column.
        // Header cells get the alternate card background.
        void PlaceCell(UIElement e, int satir, int sutun, bool baslik = false)
        {
            var kenar = new Border { Child = e, Padding = new Thickness(6, 5, 6, 5), BorderThickness = new Thickness(0, 0, 1, 1) };
            kenar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            if (baslik) kenar.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            Grid.SetRow(kenar, satir);
            Grid.SetColumn(kenar, sutun);
            ScheduleGrid.Children.Add(kenar);
        }
        // The width is the larger of 904 (64 + 7 × 120) and the viewport width, or the new size
        // when the viewport is not yet measured. The grid fills wide windows and scrolls
        // horizontally below 904.
        void OnFrameSizeChanged(object sender, SizeChangedEventArgs e) =>
            cerceve.Width = Math.Max(64 + 7 * 120, kaydirici.ViewportWidth > 0 ? kaydirici.ViewportWidth : e.NewSize.Width);
    }
}
