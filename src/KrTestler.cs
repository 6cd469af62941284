/*
 * Registers behaviour tests for the course system's business rules with a `Davranis` runner. Each
 * `d.Test` lambda receives an `Uygulama` app, saves records through `app.Kaydet` and checks the
 * results with `app.Dogrula`. The private helpers build fixtures: `YeniOgrenci` creates a guardian
 * and a student, `Kosulsuz` reads a single integer by SQL, and `DefaultFeeItems` and
 * `CreateQuestion` build child rows. `Engellendi` turns an expected rejection into a boolean.
 * Several tests look up pre-existing programs and branches by code, so those rows must already
 * exist. Within each test the steps are ordered, because later checks read state that earlier
 * saves produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace KursRota;

/// <summary>
/// İş kuralı davranış testleri.
/// </summary>
public static class KrTestler
{
    /// <summary>
    /// Returns true only when the action throws `Hata` or a type derived from it. Any other
    /// exception propagates to the runner, and an action that completes normally yields false, so a
    /// rule that silently accepts bad input fails the check.
    /// </summary>
    static bool Engellendi(Action fn)
    {
        try
        {
            fn();
        }
        catch (Hata)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Creates a guardian, then a student linked to that guardian, and returns both ids. Fields in
    /// `veliEk` and `ogrEk` override the defaults. For example, passing `riza_iletisim = 0` keeps 0
    /// instead of the default 1.
    /// </summary>
    static (long veli, long ogrenci) YeniOgrenci(Uygulama app, string ad,
        Kayit? veliEk = null, Kayit? ogrEk = null)
    {
        var v = (veliEk ?? new Kayit()).Kopya();
        // The phone gets a seven-digit random suffix, because `Random.Next` excludes its upper
        // bound, so repeated calls usually produce different numbers.
        var veliVarsayilan = new Kayit { ["ad_soyad"] = ad + " Veli", ["telefon"] = "0532" + Random.Shared.Next(1_000_000, 9_999_999).ToString(CultureInfo.InvariantCulture), ["riza_iletisim"] = 1 };
        // Only keys missing from the caller's record are filled, so caller values always win over
        // defaults.
        foreach (var (k, deger) in veliVarsayilan)
            if (!v.ContainsKey(k)) v[k] = deger;
        // The guardian is saved first because the student's default `veli_id` needs the id
        // returned here.
        long veli = app.Kaydet("veli", v, null, null, KaydetSecenek.SessizSecenek);

        var o = (ogrEk ?? new Kayit()).Kopya();
        // The default target exam is "lgs". Tests that need another category override
        // `hedef_sinav` through `ogrEk`.
        var ogrVarsayilan = new Kayit { ["ad"] = ad, ["soyad"] = "Test", ["veli_id"] = veli, ["hedef_sinav"] = "lgs" };
        foreach (var (k, deger) in ogrVarsayilan)
            if (!o.ContainsKey(k)) o[k] = deger;
        long ogrenci = app.Kaydet("ogrenci", o, null, null, KaydetSecenek.SessizSecenek);
        return (veli, ogrenci);
    }

    /// <summary>
    /// Runs the literal SQL and returns its integer scalar. Tests use it to find seeded rows by
    /// their code.
    /// </summary>
    static long Kosulsuz(Uygulama app, string sql)
        => app.Db.DegerTam(sql);

    /// <summary>
    /// Adds every business-rule test to the runner. Each test works only through the `app` it is
    /// given.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Test("Erken kayıt son günü varsayılanı her yıl o yılın 31 Temmuz'u", app =>
        {
            // The expected value is the current year's July 31 as "yyyy-07-31", built from
            // `Saat.Bugun` rather than a fixed year.
            var beklenen = Saat.Bugun.Year.ToString(CultureInfo.InvariantCulture) + "-07-31";
            app.Dogrula(CourseTools.ErkenKayitVarsayilan() == beklenen,
                "Varsayılan " + beklenen + " olmalı, bulunan: " + CourseTools.ErkenKayitVarsayilan());
            // Doğru tarih, tanımın varsayılanından okunur — sabit tarih kalmamalı
            app.Dogrula(app.Tanim.Ayarlar.TryGetValue("erken_kayit_son_tarih", out var td)
                        && Cevir.Metin(td.Varsayilan) == beklenen,
                "Tanımdaki ayar varsayılanı " + beklenen + " olmalı (sabit tarih kalmamalı).");
        });

        // Covers discount capping, VAT extraction, instalment rounding, month-end due dates and
        // the secretary approval flow.
        d.Test("Kayıt indirimi, sekreter onay limiti ve taksit planı", app =>
        {
            long ogrenci = YeniOgrenci(app, "İndirim").ogrenci;
            long program = Kosulsuz(app, "SELECT `id` FROM `kurs_programi` WHERE `kod` = 'LGS-8'");
            long sube = Kosulsuz(app, "SELECT `id` FROM `sube` WHERE `kod` = 'LGS-8A'");
            // The registration date is the configured early-registration deadline itself, so the
            // early discount is expected to apply on the last allowed day.
            string tarih = CourseTools.AyarMetin(app, "erken_kayit_son_tarih", "");

            // The expected discount rate is the smaller of the overall cap and sibling plus early
            // rates. With the fallback values this is min(40, 10 + 10) = 20.
            decimal tavan = Math.Min(CourseTools.AyarOndalik(app, "azami_indirim_orani", 40m),
                CourseTools.AyarOndalik(app, "kardes_indirim_orani", 10m) + CourseTools.AyarOndalik(app, "erken_kayit_orani", 10m));
            long kid = app.Kaydet("kayit", new Kayit
                {
                    ["tarih"] = tarih,
                    ["ogrenci_id"] = ogrenci,
                    ["kurs_programi_id"] = program,
                    ["sube_id"] = sube,
                    ["indirim_turleri"] = "kardes,erken_kayit",
                    ["pesinat"] = 4000,
                    ["taksit_sayisi"] = 7,
                    ["ilk_vade"] = "2031-01-31",
                    ["durum"] = "aktif"
                }, null, DefaultFeeItems());

            var kk = app.Bul("kayit", kid)!;
            // The discount applies only to the 40000 course fee, not the 2000 book set. At 20
            // percent, net = 42000 − 8000 = 34000.
            decimal net = 42000m - 40000m * tavan / 100m;
            app.Dogrula(Math.Abs(kk.Ondalik("net_tutar") - net) < 0.01m, "Net tutar " + net + " olmalı (indirim yalnız kurs ücretine), bulunan: " + kk.Metin("net_tutar"));
            // VAT is taken out of a VAT-inclusive price at 10 percent. For example, 34000 × 10 /
            // 110 = 3090.909…, which rounds to 3090.91.
            app.Dogrula(Math.Abs(kk.Ondalik("kdv_tutari") - CourseTools.Yuvarla(net * 10m / 110m, 2)) < 0.01m,
                "KDV dahil fiyattan iç KDV hesaplanmalı, bulunan: " + kk.Metin("kdv_tutari"));

            var taksitler = app.Listele("taksit", new Kosul { ["kayit_id"] = kid }, "sira_no ASC");
            // Index 0 is the down payment row and indexes 1–7 are the instalments, which the
            // `sira_no` ordering guarantees.
            app.Dogrula(taksitler.Count == 8, "Peşinat + 7 taksit = 8 satır olmalı, bulunan: " + taksitler.Count);
            decimal kalan = net - 4000m;
            // With net 34000, the remainder is 30000 and 30000 / 7 = 4285.71 floors to 4285. The
            // last instalment absorbs the difference: 30000 − 4285 × 6 = 4290.
            decimal pay = Math.Floor(kalan / 7);     // tam TL, alta yuvarlanır
            app.Dogrula(taksitler[1].Ondalik("tutar") == pay
                        && Math.Abs(taksitler[7].Ondalik("tutar") - (kalan - pay * 6)) < 0.01m,
                "Taksitler tam TL, kuruş farkı son taksitte olmalı: " + taksitler[1].Metin("tutar") + " / " + taksitler[7].Metin("tutar"));
            app.Dogrula(Math.Abs(taksitler.Sum(x => x.Ondalik("tutar")) - net) < 0.01m, "Taksitler toplamı net tutara eşit olmalı.");
            // The first due date is a month end, so February clamps to the 28th and March returns
            // to the 31st instead of staying on 28.
            app.Dogrula(taksitler[2].Metin("vade_tarihi") == "2031-02-28" && taksitler[3].Metin("vade_tarihi") == "2031-03-31",
                "Ay sonu vadeleri kısa ayda son güne çekilmeli: " + taksitler[2].Metin("vade_tarihi") + ", " + taksitler[3].Metin("vade_tarihi"));

            // Azami toplam indirim — sekreter limiti aşarsa onaya düşer
            var kullanici = app.Kimlik.Kullanici;
            // A secretary-role user is needed because the approval limit applies to that role.
            long sekreter = app.KullaniciOlustur("Kural Sekreter", "kural.sekreter@ornek.example", "Test1234", "sekreter");
            long ogrenci2 = YeniOgrenci(app, "Onay").ogrenci;
            // The second registration is saved while logged in as the secretary.
            app.Kimlik.OturumAc(sekreter);
            long onayKayitId;
            // The `finally` block restores the previous session even if the save throws, so later
            // steps and tests do not run as the secretary. With no previous user it logs out.
            try
            {
                onayKayitId = app.Kaydet("kayit", new Kayit
                    {
                        ["tarih"] = tarih,
                        ["ogrenci_id"] = ogrenci2,
                        ["kurs_programi_id"] = program,
                        ["sube_id"] = sube,
                        ["indirim_turleri"] = "kardes,erken_kayit",
                        ["taksit_sayisi"] = 4,
                        ["ilk_vade"] = "2031-01-15",
                        ["durum"] = "aktif"
                    }, null, DefaultFeeItems());
            }
            finally
            {
                if (kullanici is not null)
                    app.Kimlik.OturumAc(kullanici);
                else
                    app.Kimlik.Cikis();
            }

            var onayli = app.Bul("kayit", onayKayitId)!;
            // This check can only fail when the capped rate exceeds the secretary limit, whose
            // fallback is 15. With a rate of 20 the status must be "onay_bekliyor"; at or below
            // the limit it passes trivially.
            app.Dogrula(tavan <= CourseTools.AyarOndalik(app, "sekreter_indirim_limiti", 15m)
                        || onayli.Metin("durum") == "onay_bekliyor",
                "Sekreterin limit üstü indirimi onaya düşmeli, durum: " + onayli.Metin("durum"));
            // A registration waiting for approval must not have an instalment plan yet.
            app.Dogrula(onayli.Metin("durum") != "onay_bekliyor" || app.Say("taksit", new Kosul { ["kayit_id"] = onayKayitId }) == 0,
                "Onay bekleyen kayıtta taksit oluşmamalı.");

            // Saving "aktif" under the restored session acts as the approval. The plan then has 4
            // rows because this registration has no down payment.
            app.Kaydet("kayit", new Kayit { ["durum"] = "aktif" }, onayKayitId);
            onayli = app.Bul("kayit", onayKayitId)!;
            // `onaylayan` must be the approving user's id, or 0 when no user was logged in.
            app.Dogrula(onayli.Metin("durum") == "aktif" && app.Say("taksit", new Kosul { ["kayit_id"] = onayKayitId }) == 4
                        && onayli.Tam("onaylayan") == (kullanici?.Id ?? 0L),
                "Yönetici onayıyla kayıt etkinleşmeli ve plan oluşmalı.");
        });

        // Checks oldest-first allocation of payments, overflow into the guardian's advance
        // balance, and reversal on cancellation.
        d.Test("Tahsilat en eski vadeden dağıtılır, artanı avansa yazılır, iptal geri alır", app =>
        {
            var (veli, ogrenci) = YeniOgrenci(app, "Tahsilat", null, new Kayit { ["hedef_sinav"] = "yabanci_dil" });
            // A single 9000 course-fee item with a 2000 down payment gives a 7000 remainder over 3
            // instalments.
            long kayitId = app.Kaydet("kayit", new Kayit
                {
                    ["ogrenci_id"] = ogrenci,
                    ["kurs_programi_id"] = Kosulsuz(app, "SELECT `id` FROM `kurs_programi` WHERE `kod` = 'ING-A2'"),
                    ["sube_id"] = Kosulsuz(app, "SELECT `id` FROM `sube` WHERE `kod` = 'ING-A2-AK'"),
                    ["pesinat"] = 2000,
                    ["taksit_sayisi"] = 3,
                    ["ilk_vade"] = "2031-03-15",
                    ["durum"] = "aktif"
                }, null, new[] { new Kayit { ["kalem_turu"] = "kurs_ucreti", ["miktar"] = 1, ["birim_fiyat"] = 9000 } });

            // 9000 net, peşinat 2000 → kalan 7000 üç taksite: 2333 / 2333 / 2334
            List<Kayit> LoadInstallments() => app.Listele("taksit", new Kosul { ["kayit_id"] = kayitId }, "sira_no ASC");
            // 7000 / 3 = 2333.33 floors to 2333, and the last instalment is 7000 − 2333 × 2 =
            // 2334.
            var t0 = LoadInstallments();
            app.Dogrula(t0.Count == 4 && t0[1].Ondalik("tutar") == 2333m && t0[3].Ondalik("tutar") == 2334m,
                "Plan 2000 + 2333 + 2333 + 2334 olmalı.");

            // The id is kept so this exact payment can be cancelled and edited later.
            long tahsilatId = app.Kaydet("tahsilat", new Kayit
            {
                ["veli_id"] = veli,
                ["tutar"] = 3000,
                ["odeme_yontemi"] = "nakit"
            }, null, null, KaydetSecenek.SessizSecenek);

            // En eski vadeden: önce peşinat, kalanı 1. taksite
            var t1 = LoadInstallments();
            // The 3000 payment closes the 2000 down payment first, and the remaining 1000 leaves
            // instalment 1 partly paid.
            app.Dogrula(t1[0].Metin("durum") == "odendi" && t1[1].Ondalik("odenen") == 1000m
                        && t1[1].Metin("durum") == "kismi",
                "İlk tahsilat peşinatı kapatıp 1. taksite 1000 yazmalı: " + t1[0].Metin("durum") + " / " + t1[1].Metin("odenen"));

            // Artan avansa yazılır
            app.Kaydet("tahsilat", new Kayit
            {
                ["veli_id"] = veli,
                ["tutar"] = 10_000,
                ["odeme_yontemi"] = "havale_eft"
            }, null, null, KaydetSecenek.SessizSecenek);
            var t2 = LoadInstallments();
            // The open debt before this payment is 1333 + 2333 + 2334 = 6000. Paying 10000 closes
            // all four rows and leaves 4000 as advance.
            decimal avans = app.Db.DegerOndalik("SELECT `avans_bakiye` FROM `veli` WHERE `id` = ?", veli);
            app.Dogrula(t2.Count(x => x.Metin("durum") == "odendi") == 4
                        && Math.Abs(avans - 4000m) < 0.01m,
                "Tüm taksitler ödenmeli ve 4000 avansa yazılmalı, avans: " + avans);

            // İptal geri alır
            app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Test iptali" }, tahsilatId);
            var t3 = LoadInstallments();
            // Cancelling the first payment removes its 2000 from the down payment and its 1000
            // from instalment 1. That leaves 1333 on instalment 1 from the second payment, so it
            // is partial again.
            app.Dogrula(t3[0].Ondalik("odenen") == 0m && t3[1].Ondalik("odenen") == 1333m
                        && t3[1].Metin("durum") == "kismi",
                "İptal edilen tahsilatın payları geri alınmalı: " + t3[0].Metin("odenen") + " / " + t3[1].Metin("odenen"));
            // The open debt becomes the reversed 2000 + 1000 = 3000.
            app.Dogrula(Math.Abs(CourseTools.VeliBorc(app, veli) - 3000m) < 0.01m,
                "Velinin açık borcu 3000 olmalı, bulunan: " + CourseTools.VeliBorc(app, veli));
            // Changing the amount of an existing payment must raise `Hata`.
            app.Dogrula(Engellendi(() => app.Kaydet("tahsilat", new Kayit { ["tutar"] = 1 }, tahsilatId)),
                "Tahsilat tutarı sonradan değiştirilememeli.");
        });

        // Covers package lesson counting, make-up credits, institution cancellations and
        // commission-based payroll.
        d.Test("Paket ders hak düşümü, telafi sınırı, kurum iptali ve prim hakedişi", app =>
        {
            // The package has 8 lessons, 60 days of validity and a 24-hour notice window, and
            // no-shows consume a lesson.
            long program = app.Kaydet("kurs_programi", new Kayit
            {
                ["kod"] = "TST-PYN",
                ["ad"] = "Test piyano 8 ders",
                ["tur"] = "bireysel_paket",
                ["kategori"] = "muzik",
                ["paket_ders_sayisi"] = 8,
                ["paket_gecerlilik_gun"] = 60,
                ["telafi_hakki"] = 1,
                ["iptal_bildirim_saat"] = 24,
                ["gelmeyen_hak_duser"] = 1,
                ["liste_fiyati"] = 6400,
                ["aktif"] = 1
            });
            long pers = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Eğitmen",
                ["gorev"] = "ogretmen",
                ["calisma_tipi"] = "prim_usulu",
                ["prim_orani"] = 40,
                ["aktif"] = 1
            });
            long ogrenci = YeniOgrenci(app, "Paket", null, new Kayit { ["hedef_sinav"] = "muzik" }).ogrenci;

            // No instalments are requested, and the package start date drives the expiry. Feb 1
            // plus 60 days is Apr 2.
            long kayitId = app.Kaydet("kayit", new Kayit
            {
                ["tarih"] = "2031-02-01",
                ["baslangic"] = "2031-02-01",
                ["ogrenci_id"] = ogrenci,
                ["kurs_programi_id"] = program,
                ["taksit_sayisi"] = 0,
                ["durum"] = "aktif"
            }, null, new[] { new Kayit { ["kalem_turu"] = "kurs_ucreti", ["miktar"] = 1, ["birim_fiyat"] = 6400 } });

            var kk = app.Bul("kayit", kayitId)!;
            app.Dogrula(kk.Tam("paket_toplam_hak") == 8 && kk.Metin("paket_bitis") == "2031-04-02",
                "Paket hakkı ve geçerlilik programdan gelmeli: " + kk.Metin("paket_toplam_hak") + " / " + kk.Metin("paket_bitis"));

            // Creates one session with a single attendance row for the student, tied to this
            // registration. `bildirim` is when the cancellation notice was given.
            long Oturum(string tarih, string durum, string yoklama, string? bildirim = null, string tur = "bireysel")
                => app.Kaydet("ders_oturum", new Kayit
                {
                    ["tarih"] = tarih,
                    ["baslangic_saat"] = "15:00",
                    ["bitis_saat"] = "15:40",
                    ["tur"] = tur,
                    ["ders_adi"] = "piyano",
                    ["personel_id"] = pers,
                    ["ogrenci_id"] = ogrenci,
                    ["durum"] = durum
                }, null, new[] { new Kayit { ["ogrenci_id"] = ogrenci, ["kayit_id"] = kayitId, ["durum"] = yoklama, ["bildirim_zamani"] = bildirim } });

            // The sequence is traced below. The test expects the Feb 3, Feb 12 make-up, Feb 24
            // no-show and Mar 5 sessions to consume lessons, for 4 used.
            Oturum("2031-02-03", "yapildi", "geldi");
            // Notice two days ahead is outside the 24-hour window, so the test expects a make-up
            // credit rather than a used lesson.
            Oturum("2031-02-10", "yapildi", "haber_verdi_iptal", "2031-02-08 10:00:00");
            Oturum("2031-02-12", "yapildi", "telafi_geldi", null, "telafi");
            Oturum("2031-02-17", "yapildi", "haber_verdi_iptal", "2031-02-15 09:00:00");
            Oturum("2031-02-24", "yapildi", "gelmedi");
            // A cancellation by the institution is not expected to consume a lesson even though
            // attendance says "geldi".
            Oturum("2031-03-03", "iptal_kurum", "geldi");
            // Notice at 08:00 for a 15:00 lesson is only 7 hours ahead, inside the 24-hour window,
            // so this lesson is expected to be consumed.
            Oturum("2031-03-05", "yapildi", "haber_verdi_iptal", "2031-03-05 08:00:00");

            kk = app.Bul("kayit", kayitId)!;
            app.Dogrula(kk.Tam("paket_kullanilan") == 4 && kk.Tam("paket_kalan") == 4,
                "Kullanılan 4, kalan 4 olmalı: " + kk.Metin("paket_kullanilan") + " / " + kk.Metin("paket_kalan"));
            app.Dogrula(kk.Tam("telafi_olusan") == 2 && kk.Tam("telafi_kullanilan") == 1,
                "Telafi oluşan 2, kullanılan 1 olmalı: " + kk.Metin("telafi_olusan") + " / " + kk.Metin("telafi_kullanilan"));

            // Hakediş: paketin liste ücretinden prim, oturum sayısı kadar kalem
            var personel = app.Bul("personel", pers)!;
            // The February items multiply hours by unit rate. The test expects 4 items worth 6400
            // / 8 × 40% = 320 each, which totals 1280.
            var kalemler = CourseTools.HakedisKalemleri(app, personel, "2031-02-01", "2031-02-28");
            decimal prim = kalemler.Sum(x => x.Ondalik("sure_saat") * x.Ondalik("birim_ucret"));
            app.Dogrula(kalemler.Count == 4 && Math.Abs(prim - 1280m) < 0.01m,
                "Şubatta 4 ders × (6400/8 × %40 = 320) = 1280 prim olmalı, bulunan: " + kalemler.Count + " kalem / " + prim);

            // Saving the payroll with these items links the sessions to it via `hakedis_id`.
            long hid = app.Kaydet("ogretmen_hakedis", new Kayit
            {
                ["personel_id"] = pers,
                ["donem_ay"] = "2031-02",
                ["durum"] = "taslak"
            }, null, kalemler);
            var h = app.Bul("ogretmen_hakedis", hid)!;
            app.Dogrula(Math.Abs(h.Ondalik("toplam_hakedis") - 1280m) < 0.01m && h.Tam("bireysel_ders_sayisi") == 4,
                "Hakediş toplamı 1280 olmalı: " + h.Metin("toplam_hakedis"));
            // Once linked, the same period must produce no items, so no session is paid twice.
            app.Dogrula(app.Say("ders_oturum", new Kosul { ["hakedis_id"] = hid }) == 4
                        && CourseTools.HakedisKalemleri(app, personel, "2031-02-01", "2031-02-28").Count == 0,
                "Hakedişe giren oturumlar ikinci kez hakedişe girmemeli.");
        });

        // Covers exam net scoring, ranking, per-outcome success, classification and the generated
        // study plan.
        d.Test("Deneme neti (LGS 3 yanlış 1 doğru), sıralama, kazanım başarısı ve çalışma planı", app =>
        {
            long kz = app.Kaydet("kazanim", new Kayit
            {
                ["kod"] = "TST.M1",
                ["sinav_turu"] = "lgs",
                ["ders"] = "matematik",
                ["ad"] = "Test matematik kazanımı",
                ["cikma_agirligi"] = 4,
                ["onerilen_calisma_dk"] = 60,
                ["aktif"] = 1
            });
            long kz2 = app.Kaydet("kazanim", new Kayit
            {
                ["kod"] = "TST.T1",
                ["sinav_turu"] = "lgs",
                ["ders"] = "turkce",
                ["ad"] = "Test Türkçe kazanımı",
                ["cikma_agirligi"] = 3,
                ["onerilen_calisma_dk"] = 60,
                ["aktif"] = 1
            });
            // Six questions, three per subject, each tied to one of the two outcomes.
            long did = app.Kaydet("deneme_sinavi", new Kayit
            {
                ["ad"] = "Test LGS denemesi",
                ["sinav_turu"] = "lgs",
                ["tarih"] = "2031-01-10",
                ["durum"] = "uygulandi"
            }, null,
                new[]
                {
                    CreateQuestion("matematik", 1, "A", kz), CreateQuestion("matematik", 2, "B", kz),
                    CreateQuestion("matematik", 3, "C", kz),
                    CreateQuestion("turkce", 1, "D", kz2), CreateQuestion("turkce", 2, "A", kz2),
                    CreateQuestion("turkce", 3, "B", kz2)
                });

            var ds = app.Bul("deneme_sinavi", did)!;
            // The LGS wrong-answer factor is 1/3, stored to at least four decimals.
            app.Dogrula(Math.Abs(ds.Ondalik("yanlis_katsayisi") - 0.3333m) < 0.0001m, "LGS yanlış katsayısı 1/3 olmalı.");

            long ogrA = YeniOgrenci(app, "Birinci").ogrenci;
            long ogrB = YeniOgrenci(app, "İkinci").ogrenci;
            // Answer strings map one character per question in order, with a space meaning blank.
            // Student A answers every question correctly, for 6 net.
            CourseTools.SonucKaydet(app, ds, ogrA, "ABCDAB");
            // Math gets 2 right and 1 wrong, giving 1.67. Turkish gets 1 right, 1 wrong and 1
            // blank, giving 0.67. Per-subject rounding explains the expected 2.34 rather than
            // 2.33.
            CourseTools.SonucKaydet(app, ds, ogrB, "ABDD C");

            var sonA = app.Db.Satir("SELECT * FROM `deneme_sonuc` WHERE `deneme_sinavi_id` = ? AND `ogrenci_id` = ?", did, ogrA)!;
            var sonB = app.Db.Satir("SELECT * FROM `deneme_sonuc` WHERE `deneme_sinavi_id` = ? AND `ogrenci_id` = ?", did, ogrB)!;
            app.Dogrula(Math.Abs(sonA.Ondalik("toplam_net") - 6m) < 0.001m && sonA.Tam("kurum_sira") == 1,
                "Tam doğru öğrenci 6 net, 1. sırada olmalı.");
            app.Dogrula(Math.Abs(sonB.Ondalik("toplam_net") - 2.34m) < 0.001m
                        && sonB.Tam("toplam_bos") == 1 && sonB.Tam("kurum_sira") == 2,
                "3D 2Y 1B → 1,67 + 0,67 = 2,34 net, 2. sıra olmalı; bulunan " + sonB.Metin("toplam_net") + " / " + sonB.Metin("kurum_sira"));

            var dsSon = app.Bul("deneme_sinavi", did)!;
            // The average net is (6 + 2.34) / 2 = 4.17, and the exam status must advance to
            // "sonuc_yuklendi".
            app.Dogrula(dsSon.Tam("katilan_sayisi") == 2
                        && Math.Abs(dsSon.Ondalik("ortalama_net") - 4.17m) < 0.001m
                        && dsSon.Metin("durum") == "sonuc_yuklendi",
                "Deneme katılan / ortalama / durum güncellenmeli: " + dsSon.Metin("ortalama_net"));

            var basari = CourseTools.KazanimBasarisi(app, ogrB, 5);
            // For student B, math is 2 of 3 correct (66.7) and Turkish is 1 of 3 (33.3).
            app.Dogrula(basari.ContainsKey(kz) && basari.ContainsKey(kz2)
                        && Math.Abs(basari[kz].Basari - 66.7m) < 0.1m
                        && Math.Abs(basari[kz2].Basari - 33.3m) < 0.1m,
                "Kazanım başarısı %66,7 ve %33,3 olmalı.");
            app.Dogrula(CourseTools.BasariSinifi(basari[kz2].Basari, basari[kz2].Soru) == "zayif"
                        && CourseTools.BasariSinifi(basari[kz].Basari, basari[kz].Soru) == "gelismeli",
                "Sınıflama zayıf / gelişmeli olmalı.");

            var plan = CourseTools.CalismaPlani(app, app.Bul("ogrenci", ogrB)!, basari);
            // The plan must cover both outcomes with a positive total, and every duration must be
            // a multiple of 15 minutes.
            app.Dogrula(plan.Count == 2 && plan.Sum(x => x.Sure) > 0 && plan.Sum(x => x.Sure % 15) == 0,
                "Çalışma planı 2 kazanım, 15 dakikalık bloklar içermeli.");
            // The last entry per subject is kept. Turkish, the weaker outcome, must get at least
            // as much time as math.
            var sureler = plan.GroupBy(x => x.Ders).ToDictionary(g => g.Key, g => g.Last().Sure);
            app.Dogrula(sureler["turkce"] >= sureler["matematik"], "Daha zayıf kazanıma daha fazla süre ayrılmalı.");
        });

        // Checks teacher, room and student overlap rules for weekly schedules and single sessions.
        d.Test("Haftalık program ve ders oturumu çakışması engellenir", app =>
        {
            long ogretmen1 = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Çakışma Öğretmen 1", ["gorev"] = "ogretmen", ["aktif"] = 1 });
            long ogretmen2 = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Çakışma Öğretmen 2", ["gorev"] = "ogretmen", ["aktif"] = 1 });
            long derslikId = app.Kaydet("derslik", new Kayit { ["ad"] = "Test dersliği", ["kapasite"] = 10, ["aktif"] = 1 });
            long ogrA = YeniOgrenci(app, "ÇakışmaA").ogrenci;
            long ogrB = YeniOgrenci(app, "ÇakışmaB").ogrenci;

            long InsertSchedule(long pers, long ogr, long? derslik, string bas, string bit)
                => app.Kaydet("ders_programi", new Kayit
                {
                    ["tur"] = "bireysel",
                    ["gun"] = "pzt",
                    ["baslangic_saat"] = bas,
                    ["bitis_saat"] = bit,
                    ["ders_adi"] = "matematik",
                    ["personel_id"] = pers,
                    ["ogrenci_id"] = ogr,
                    ["derslik_id"] = derslik,
                    ["aktif"] = 1
                });

            // This baseline Monday slot runs 07:00–07:40 for teacher 1, student A and the room.
            InsertSchedule(ogretmen1, ogrA, derslikId, "07:00", "07:40");
            app.Dogrula(Engellendi(() => InsertSchedule(ogretmen1, ogrB, null, "07:20", "08:00")),
                "Aynı öğretmen çakışan saate yazılamamalı.");
            app.Dogrula(Engellendi(() => InsertSchedule(ogretmen2, ogrB, derslikId, "07:30", "08:10")),
                "Aynı derslik çakışan saate yazılamamalı.");
            // 06:50–07:10 overlaps the baseline only through student A.
            app.Dogrula(Engellendi(() => InsertSchedule(ogretmen2, ogrA, null, "06:50", "07:10")),
                "Aynı öğrenci çakışan saate yazılamamalı.");
            // Starting exactly at 07:40 must be allowed, so an interval's end is not treated as
            // overlapping the next one's start.
            app.Dogrula(!Engellendi(() => InsertSchedule(ogretmen2, ogrB, null, "07:40", "08:20")),
                "Bitişe bitişik ders çakışma sayılmamalı.");

            // Bitiş saati boşsa süre eklenerek bulunur (09:00 + 40 = 09:40)
            long sid = app.Kaydet("ders_oturum", new Kayit
                {
                    ["tarih"] = "2031-05-05",
                    ["baslangic_saat"] = "09:00",
                    ["bitis_saat"] = "",
                    ["tur"] = "etut",
                    ["ders_adi"] = "matematik",
                    ["personel_id"] = ogretmen1,
                    ["derslik_id"] = derslikId,
                    ["durum"] = "yapildi"
                }, null, new List<Kayit>());
            app.Dogrula(app.Bul("ders_oturum", sid)!.Tam("sure_dk") == 40, "Bitiş boşsa ders süresi (40 dk) eklenmeli.");
            // 09:20 falls inside the derived 09:00–09:40 slot in the same room, so the derived end
            // must take part in the conflict check.
            app.Dogrula(Engellendi(() => app.Kaydet("ders_oturum", new Kayit
                {
                    ["tarih"] = "2031-05-05",
                    ["baslangic_saat"] = "09:20",
                    ["bitis_saat"] = "",
                    ["tur"] = "etut",
                    ["ders_adi"] = "matematik",
                    ["personel_id"] = ogretmen2,
                    ["derslik_id"] = derslikId,
                    ["durum"] = "yapildi"
                }, null, new List<Kayit>())),
                "Aynı derslikte çakışan oturum açılamamalı.");
        });

        // Checks consent, commercial-message approval, same-day duplicates and the age-18 rule for
        // guardian messages.
        d.Test("Veli mesajında KVKK rızası, İYS onayı ve 18 yaş kuralı denetlenir", app =>
        {
            // Rızası olmayan velinin, ticari sayılmayan mesajı bile gönderilmemeli
            var (veli, ogrenci) = YeniOgrenci(app, "Mesaj",
                new Kayit { ["riza_iletisim"] = 0, ["iys_ticari_onay"] = 0 });

            // The "kampanya" template must be classified as commercial and end in "izin_yok".
            long ticari = app.Kaydet("mesaj_kaydi", new Kayit
                {
                    ["veli_id"] = veli,
                    ["ogrenci_id"] = ogrenci,
                    ["sablon"] = "kampanya"
                }, null, null, KaydetSecenek.SessizSecenek);
            string GetMessageStatus(long mid) => app.Bul("mesaj_kaydi", mid)!.Metin("durum");
            app.Dogrula(GetMessageStatus(ticari) == "izin_yok"
                        && app.Bul("mesaj_kaydi", ticari)!.Metin("ileti_turu") == "ticari",
                "Kampanya mesajı ticari sayılmalı ve İYS onayı olmadan gönderilmemeli.");

            // A non-commercial template is also refused while communication consent is 0.
            long bilgi = app.Kaydet("mesaj_kaydi", new Kayit
                {
                    ["veli_id"] = veli,
                    ["ogrenci_id"] = ogrenci,
                    ["sablon"] = "devamsizlik"
                }, null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(GetMessageStatus(bilgi) == "izin_yok", "İletişim rızası olmayan veliye bilgilendirme gönderilmemeli.");

            // Rıza verilince hazırlanır
            app.Kaydet("veli", new Kayit { ["riza_iletisim"] = 1 }, veli);
            long hazir = app.Kaydet("mesaj_kaydi", new Kayit
                {
                    ["veli_id"] = veli,
                    ["ogrenci_id"] = ogrenci,
                    ["sablon"] = "gec_kalma"
                }, null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(GetMessageStatus(hazir) == "hazirlandi" && app.Bul("mesaj_kaydi", hazir)!.Metin("icerik") != "",
                "Rızalı veliye şablon metniyle mesaj hazırlanmalı.");

            // Aynı öğrenciye aynı gün aynı şablon engellenir
            app.Dogrula(Engellendi(() => app.Kaydet("mesaj_kaydi", new Kayit
                {
                    ["veli_id"] = veli,
                    ["ogrenci_id"] = ogrenci,
                    ["sablon"] = "gec_kalma"
                }, null, null, KaydetSecenek.SessizSecenek)),
                "Aynı öğrenciye aynı gün aynı şablonla ikinci mesaj engellenmeli.");

            // 18 yaşını dolduran öğrenci: sonuç mesajı yalnız öğrencinin rızasıyla
            var (veli18, ogr18) = YeniOgrenci(app, "Reşit",
                null,
                new Kayit { ["dogum_tarihi"] = Saat.Bugun.AddYears(-19).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
            long sonuc = app.Kaydet("mesaj_kaydi", new Kayit
                {
                    ["veli_id"] = veli18,
                    ["ogrenci_id"] = ogr18,
                    ["sablon"] = "deneme_sonucu"
                }, null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(GetMessageStatus(sonuc) == "izin_yok",
                "18 yaşını dolduran öğrencinin sonucu, öğrenci rızası olmadan veliye gönderilmemeli.");
        });
    }

    /// <summary>
    /// The gross total is 40000 + 2000 = 42000. A new list is built on each call.
    /// </summary>
    internal static List<Kayit> DefaultFeeItems() => new()
    {
        new Kayit { ["kalem_turu"] = "kurs_ucreti", ["miktar"] = 1, ["birim_fiyat"] = 40000 },
        new Kayit { ["kalem_turu"] = "kitap_seti", ["miktar"] = 1, ["birim_fiyat"] = 2000 }
    };

    /// <summary>
    /// Builds one answer-key row for an exam: subject, question number, correct choice and linked
    /// outcome.
    /// </summary>
    internal static Kayit CreateQuestion(string ders, int no, string c, long kz)
        => new() { ["ders"] = ders, ["soru_no"] = no, ["dogru_cevap"] = c, ["kazanim_id"] = kz };
}
