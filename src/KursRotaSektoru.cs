/*
 * Plugs a course and study-centre package into the shared ArayuzSektoru base. It supplies branding
 * and login-screen texts, and patches one default inside the JSON definition each time that
 * definition is read. Davranislar registers hooks keyed by table name on the Davranis object:
 * computed values, defaults, checks before and after save or delete, row colours and list filters.
 * It also registers dashboards, reports, documents, pages, demo data and tests. Most calculations
 * are delegated to CourseTools, while the hooks here throw Hata before any write they refuse and
 * clear or recalculate dependent rows around deletes. EkranSenaryolari reads current data and
 * yields only the screen scenarios whose source rows exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace KursRota;

/// <summary>Kurs, etüt merkezi ve özel öğretim kurumu için sektör paketi.</summary>
public sealed class KursRotaSektoru : ArayuzSektoru
{
    /// <summary>Kurumda kayıt, taksit, yoklama, deneme analizi ve paket ders denetimi birlikte yürür.</summary>
    public override Marka? Marka { get; } = new Marka
    {
        Ad = "KursRota",
        AsciiAd = "KursRota",
        UrunKodu = "KR",
        Sektor = "Özel Öğretim Kursları, Etüt Merkezleri ve Sanat/Müzik Kursları",
        Slogan = "Kayıt, taksit, yoklama, deneme analizi ve paket ders tek ekranda",
        Renk = "#4338ca",
        Ikon = "kep",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "belge|Kayıt sözleşmesi, kurala bağlı indirim ve otomatik taksit planı",
            "onay|Hızlı yoklama, veli bildirimi, paket ders hakkı ve telafi takibi",
            "hedef|Deneme sonucu içe aktarma, kazanım analizi ve çalışma planı",
            "cuzdan|Tahsilat dağıtımı, alacak yaşlandırma ve öğretmen hakedişi",
            "kalkan|KVKK / İYS izin denetimi ve MEBBİS takip listesi",
        },
    };

    /// <summary>Giriş ekranının başlığı.</summary>
    public override string GirisBasligi => "Kayıt, taksit, yoklama, deneme analizi ve paket ders tek ekranda.";

    /// <summary>Giriş ekranındaki sektör satırı.</summary>
    public override string SektorSatiri => "Kurs, Etüt ve Sanat Merkezi Programı";

    /// <summary>KursRota hem kurs hem etüt merkezine hizmet vereceği için kurum etiketi sektörden bağımsızdır.</summary>
    public override string FirmaEtiketi => "Kurum";

    /// <summary>Kurum adı alanında gösterilen örnek.</summary>
    public override string FirmaOrnegi => "Örn. Pusula Kurs ve Sanat Merkezi";

    /// <summary>Demo verisindeki kurumun adı.</summary>
    public override string DemoFirmaAdi => "Pusula Kurs ve Sanat Merkezi";

    /// <summary>Erken kayıt bitiş tarihinin varsayılanı açılışta doldurulur.</summary>
    public override string TanimJson
    {
        get
        {
            var ham = base.TanimJson;
            var tanim = System.Text.Json.Nodes.JsonNode.Parse(ham);
            // The definition is re-parsed and re-serialized on every read. If the path down to
            // erken_kayit_son_tarih is missing or is not a JSON object, the raw base text is
            // returned unchanged.
            if (tanim?["tanim"]?["ayarlar"]?["erken_kayit_son_tarih"] is System.Text.Json.Nodes.JsonObject alan)
            {
                alan["varsayilan"] = CourseTools.ErkenKayitVarsayilan();
                return tanim.ToJsonString();
            }
            return ham;
        }
    }

    /// <summary>Paket, taksit, yoklama, deneme ve ödeme davranışları sektör paketinde toplanır.</summary>
    public override void Davranislar(Davranis d)
    {
        // When CourseTools.ParaGorur(app) is false, the computed debt is replaced by null, so
        // CourseTools.VeliBorc is not called at all.
        d.Sanal("veli", "acik_borc", (k, app) => CourseTools.ParaGorur(app) ? CourseTools.VeliBorc(app, k.Id) : null);
        d.DetayEk("veli", (k, app) => KrArayuz.VeliOzeti(k, app));

        d.Sanal("ogrenci", "yas", (k, _) => CourseTools.Yas(k.MetinVeyaNull("dogum_tarihi")));
        d.DetayEk("ogrenci", (k, app) => KrArayuz.OgrenciOzeti(k, app));
        // Dates are compared as text with CompareOrdinal, which orders correctly only when both
        // sides use the same fixed-width, year-first form. A candidate whose follow-up date is
        // today or earlier turns yellow; left and graduated students turn grey.
        d.SatirRengi("ogrenci", (k, _) =>
            k.Metin("durum") == "aday" && k.Metin("aday_takip_tarihi").Length > 0
            && string.CompareOrdinal(k.Metin("aday_takip_tarihi"), ValueFormatter.Bugun()) <= 0
            ? "sari" : k.Metin("durum") is "ayrildi" or "mezun" ? "gri" : null);

        // The default comes from the kdv_orani setting through CourseTools.Ayar, with 10 passed as
        // the third argument.
        d.Varsayilan("kurs_programi", "kdv_orani", app => CourseTools.Ayar(app, "kdv_orani", 10));
        d.KaydetOnce("kurs_programi", (k, _, app, _) =>
        {
            // Package-type programmes need a positive lesson allowance, so a zero or negative
            // paket_ders_sayisi stops the save.
            if (CourseTools.PaketTurleri.Contains(k.Metin("tur")) && k.Tam("paket_ders_sayisi") <= 0)
            {
                throw new Hata("Paket programda paketteki ders hakkını girin.");
            }
            return k;
        });

        // The term rolls over in month 6. In month 3 of year Y the result is "(Y-1)-Y", and from
        // month 6 of year Y it becomes "Y-(Y+1)".
        d.Varsayilan("sube", "donem", _ =>
        {
            var simdi = Saat.Simdi;
            return (simdi.Month >= 6 ? simdi.Year : simdi.Year - 1) + "-"
                + (simdi.Month >= 6 ? simdi.Year + 1 : simdi.Year);
        });
        d.Sanal("sube", "kayitli_sayisi", (k, app) => CourseTools.SubeKayitli(app, k.Id));
        // A zero or negative capacity yields 0 and avoids division by zero. The count is cast to
        // decimal before dividing so the ratio is not truncated: 18 enrolled out of 24 gives 75.0.
        d.Sanal("sube", "doluluk", (k, app) => k.Tam("kapasite") > 0
            ? CourseTools.Yuvarla((decimal)CourseTools.SubeKayitli(app, k.Id) / k.Tam("kapasite") * 100, 1) : 0m);
        d.KaydetOnce("sube", (s, _, app, _) =>
        {
            // The capacity check runs only when a classroom is set and found. If app.Bul returns
            // null, the save continues without it.
            if (!s.Bos("derslik_id"))
            {
                var derslik = app.Bul("derslik", s.Tam("derslik_id"));
                if (derslik is not null && s.Tam("kapasite") > derslik.Tam("kapasite"))
                {
                    throw new Hata($"Şube kontenjanı ({s.Metin("kapasite")}) dersliğin kapasitesini ({derslik.Metin("kapasite")}) aşamaz.");
                }
            }
            // The date-order check needs both dates, and uses the same ordinal text comparison as
            // the other date checks.
            if (!s.Bos("baslangic") && !s.Bos("bitis") && string.CompareOrdinal(s.Metin("bitis"), s.Metin("baslangic")) < 0)
            {
                throw new Hata("Şube bitiş tarihi başlangıçtan önce olamaz.");
            }
            return s;
        });
        // Closed branches take precedence over the fullness colour; at 100 percent or more the row
        // turns red.
        d.SatirRengi("sube", (k, _) => k.Metin("durum") == "kapandi" ? "gri"
            : k.Ondalik("doluluk") >= 100 ? "kirmizi" : null);

        // The balance is makeup lessons earned minus those used, for example 3 earned and 1 used
        // gives 2.
        d.Sanal("kayit", "telafi_bakiye", (k, _) => k.Tam("telafi_olusan") - k.Tam("telafi_kullanilan"));
        d.FormOnce("kayit", (k, app, id) =>
        {
            // Yeni kayıtta indirim türü seçilmemişse önerilen indirimler kendiliğinden uygulanır.
            if (id is null && k.Bos("indirim_turleri"))
            {
                var onerilen = CourseTools.IndirimOnerileri(app, k);
                if (onerilen.Count > 0)
                {
                    // The suggestion keys are stored as one comma-separated value. With no
                    // suggestions the field stays empty.
                    k["indirim_turleri"] = string.Join(",", onerilen.Keys);
                }
            }
            return k;
        });
        d.KaydetOnce("kayit", (k, eski, app, kalemler) => CourseTools.KayitOnce(k, eski, app, kalemler));
        d.KaydetSonra("kayit", (k, eski, app, _) => CourseTools.KayitSonra(k, eski, app));
        d.SilOnce("kayit", (k, app) =>
        {
            // Both refusals run before anything is deleted. Any paid amount on the installments,
            // or any payment row tied to this enrollment, blocks removal.
            if (app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `kayit_id` = ?", k.Id) > 0m)
            {
                throw new Hata("Tahsilatı alınmış kayıt silinemez; durumunu \"Ayrıldı\" yapın.");
            }
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `kayit_id` = ?", k.Id) > 0)
            {
                throw new Hata("Bu kayda bağlı tahsilat kaydı var; önce tahsilatı silin.");
            }
            // Installments are deleted, but schedule rows are only detached by setting kayit_id to
            // NULL, so the schedules survive the enrollment.
            app.Db.Sorgu("DELETE FROM `taksit` WHERE `kayit_id` = ?", k.Id);
            app.Db.Sorgu("UPDATE `ders_programi` SET `kayit_id` = NULL WHERE `kayit_id` = ?", k.Id);
        });
        // After the enrollment is gone, the student's status is re-synchronised from what remains.
        d.SilSonra("kayit", (k, app) => CourseTools.OgrenciDurumEsitle(app, k.Tam("ogrenci_id")));
        d.DetayEk("kayit", (k, app) => KrArayuz.KayitOzeti(k, app));
        // Red marks an active, MEB-approved enrollment not yet entered into MEBBİS whose date is
        // earlier than CourseTools.GunOnce(5).
        d.SatirRengi("kayit", (k, app) => k.Metin("durum") == "onay_bekliyor" ? "sari"
            : k.Metin("durum") is "ayrildi" or "iptal" ? "gri"
            : k.Tam("meb_onayli") == 1 && k.Tam("mebbis_girildi") != 1 && k.Metin("durum") == "aktif"
              && string.CompareOrdinal(k.Metin("tarih"), CourseTools.GunOnce(5)) < 0 ? "kirmizi" : null);

        // Lateness is reported only for an installment with something still owed, not cancelled,
        // and due before today. Otherwise the value is null, not zero.
        d.Sanal("taksit", "gecikme_gun", (k, _) => k.Ondalik("kalan") > 0m && k.Metin("durum") != "iptal"
            && string.CompareOrdinal(k.Metin("vade_tarihi"), ValueFormatter.Bugun()) < 0
            ? ValueFormatter.GunFarki(k.Metin("vade_tarihi"), ValueFormatter.Bugun()) : null);
        d.KaydetOnce("taksit", (t, eski, app, _) => CourseTools.TaksitOnce(t, eski, app));
        d.SilOnce("taksit", (t, _) =>
        {
            // Any recorded payment on the installment, however small, blocks deletion.
            if (t.Ondalik("odenen") > 0m)
            {
                throw new Hata("Ödemesi alınmış taksit silinemez.");
            }
        });
        d.SatirRengi("taksit", (k, _) => k.Metin("durum") switch
        {
            "gecikti" => "kirmizi", "odendi" => "yesil", "iptal" => "gri", _ => null,
        });
        d.KaydetOnce("tahsilat", (t, eski, app, _) => CourseTools.TahsilatOnce(t, eski, app));
        d.KaydetSonra("tahsilat", (t, eski, app, _) =>
        {
            // A new, non-cancelled payment is distributed over installments. An existing one whose
            // iptal flag moves from 0 to 1 is reversed. Any other update calls neither.
            if (eski is null && t.Tam("iptal") == 0)
            {
                CourseTools.TahsilatDagit(app, t);
            }
            else if (eski is not null && t.Tam("iptal") == 1 && eski.Tam("iptal") == 0)
            {
                CourseTools.TahsilatGeriAl(app, t);
            }
        });
        d.SilOnce("tahsilat", (t, app) =>
        {
            // Only a payment that is still active is reversed on delete, because a cancelled one
            // was already reversed when its iptal flag became 1.
            if (t.Tam("iptal") == 0)
            {
                CourseTools.TahsilatGeriAl(app, t);
            }
        });
        d.SatirRengi("tahsilat", (k, _) => k.Tam("iptal") == 1 ? "gri" : null);
        d.KaydetOnce("ders_programi", (p, eski, app, _) => CourseTools.ProgramOnce(p, eski, app));
        // Teachers see only their own rows. When no staff id is found, -1 is used so the filter is
        // still applied rather than dropped.
        d.ListeKosul("ders_programi", app => CourseTools.OgretmenMi(app)
            ? new Kosul { ["personel_id"] = CourseTools.PersonelId(app) ?? -1 } : null);
        d.SatirRengi("ders_programi", (k, _) => k.Tam("aktif") == 1 ? null : "gri");
        d.KaydetOnce("ders_oturum", (o, eski, app, kalemler) => CourseTools.OturumOnce(o, eski, app, kalemler));
        d.KaydetSonra("ders_oturum", (o, eski, app, _) => CourseTools.OturumSonra(o, eski, app));
        d.SilOnce("ders_oturum", (o, app) =>
        {
            // A session already tied to a payroll record cannot be removed.
            if (!o.Bos("hakedis_id"))
            {
                throw new Hata("Hakedişe bağlanmış ders oturumu silinemez.");
            }
            // The affected enrollments are read before the attendance rows are deleted, since the
            // query would find none afterwards. Each one then has its package balance recomputed.
            var etkilenenler = app.Db.KolonTam(
                "SELECT DISTINCT `kayit_id` FROM `yoklama` WHERE `ders_oturum_id` = ? AND `kayit_id` IS NOT NULL", o.Id);
            app.Db.Sorgu("DELETE FROM `yoklama` WHERE `ders_oturum_id` = ?", o.Id);
            foreach (var kayitId in etkilenenler)
            {
                CourseTools.PaketYenile(app, kayitId);
            }
        });
        d.ListeKosul("ders_oturum", app => CourseTools.OgretmenMi(app)
            ? new Kosul { ["personel_id"] = CourseTools.PersonelId(app) ?? -1 } : null);
        // Cancelled sessions are grey. A past session without attendance taken is red.
        d.SatirRengi("ders_oturum", (k, _) => k.Metin("durum") is "iptal_kurum" or "iptal_ogretmen" ? "gri"
            : k.Tam("yoklama_alindi") != 1 && string.CompareOrdinal(k.Metin("tarih"), ValueFormatter.Bugun()) < 0 ? "kirmizi" : null);

        d.KaydetOnce("deneme_sinavi", (dn, eski, app, kalemler) => CourseTools.DenemeOnce(dn, eski, app, kalemler));
        d.SilOnce("deneme_sinavi", (dn, app) =>
        {
            // Results must be deleted first; their count is checked through app.Say.
            if (app.Say("deneme_sonuc", new Kosul { ["deneme_sinavi_id"] = dn.Id }) > 0)
            {
                throw new Hata("Sonucu yüklenmiş deneme silinemez; önce sonuçları silin.");
            }
        });
        d.KaydetOnce("deneme_sonuc", (r, eski, app, kalemler) => CourseTools.SonucOnce(r, eski, app, kalemler));
        d.KaydetSonra("deneme_sonuc", (r, eski, app, _) => CourseTools.SonucSonra(r, eski, app));
        d.SilSonra("deneme_sonuc", (r, app) =>
        {
            // After a result is removed, the exam ranking is rebuilt and the student's change
            // against the previous exam is recomputed for that exam type. If the exam row is gone,
            // an empty type is used.
            CourseTools.DenemeSirala(app, r.Tam("deneme_sinavi_id"));
            var sinav = app.Db.DegerMetin("SELECT `sinav_turu` FROM `deneme_sinavi` WHERE `id` = ?", r.Tam("deneme_sinavi_id")) ?? "";
            CourseTools.OncekiFark(app, r.Tam("ogrenci_id"), sinav);
        });
        // The colour is based on the net change against the previous exam: a drop of more than 3
        // is red, a rise of more than 3 is green, and exactly ±3 or null gives no colour.
        d.SatirRengi("deneme_sonuc", (k, _) => k["onceki_net_farki"] is not null && k.Ondalik("onceki_net_farki") < -3 ? "kirmizi"
            : k["onceki_net_farki"] is not null && k.Ondalik("onceki_net_farki") > 3 ? "yesil" : null);

        // The default month is the current time formatted as year-month with CourseTools.Inv.
        d.Varsayilan("ogretmen_hakedis", "donem_ay", _ => Saat.Simdi.ToString("yyyy-MM", CourseTools.Inv));
        d.KaydetOnce("ogretmen_hakedis", (h, eski, app, kalemler) => CourseTools.HakedisOnce(h, eski, app, kalemler));
        d.KaydetSonra("ogretmen_hakedis", (h, eski, app, _) => CourseTools.HakedisSonra(h, eski, app));
        d.SilOnce("ogretmen_hakedis", (h, app) =>
        {
            // Approved or paid payroll records cannot be deleted. Any other status detaches its
            // sessions so they no longer point at the removed row.
            if (h.Metin("durum") is "onaylandi" or "odendi")
            {
                throw new Hata("Onaylanmış ya da ödenmiş hakediş silinemez; durumunu \"İptal\" yapın.");
            }
            app.Db.Sorgu("UPDATE `ders_oturum` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", h.Id);
        });
        d.ListeKosul("ogretmen_hakedis", app => CourseTools.OgretmenMi(app)
            ? new Kosul { ["personel_id"] = CourseTools.PersonelId(app) ?? -1 } : null);
        d.SatirRengi("ogretmen_hakedis", (k, _) => k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") == "taslak" ? "sari" : null);

        d.KaydetOnce("mesaj_kaydi", (m, eski, app, _) => CourseTools.MesajOnce(m, eski, app));
        d.ListeKosul("mesaj_kaydi", app => CourseTools.OgretmenMi(app) ? new Kosul { ["gonderen"] = ":kullanici" } : null);
        d.DetayEk("mesaj_kaydi", (m, app) => KrArayuz.MesajGonder(m, app));
        d.SatirRengi("mesaj_kaydi", (k, _) => k.Metin("durum") is "izin_yok" or "hata" ? "kirmizi"
            : k.Metin("durum") == "hazirlandi" ? "sari" : null);

        d.PanoOzel(5, KrArayuz.PanoDersler);
        d.PanoOzel(7, KrArayuz.PanoDoluluk);
        d.PanoOzel(8, KrArayuz.PanoDeneme);
        d.Rapor("geciken-taksitler", KrRaporlar.Geciken);
        d.Rapor("devamsizlik", KrRaporlar.Devamsizlik);
        d.Rapor("paket-hak", KrRaporlar.Paket);
        d.Rapor("mebbis-takip", KrRaporlar.Mebbis);
        d.Rapor("haftalik-program", KrRaporlar.Program);

        // Contracts are produced only for enrollments that are not cancelled, and receipts only
        // for payments that are not cancelled.
        d.BelgeKosulu("kayit-sozlesmesi", (k, _) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("tahsilat-makbuzu", (k, _) => k.Tam("iptal") != 1);
        d.BelgeYaz("kayit-sozlesmesi", KrBelgeler.KayitSozlesmesi);
        d.BelgeYaz("tahsilat-makbuzu", KrBelgeler.TahsilatMakbuzu);
        d.BelgeYaz("hakedis-pusulasi", KrBelgeler.HakedisPusulasi);

        d.Sayfa("hizli-yoklama", HizliYoklamaSayfasi.Ciz);
        d.Sayfa("deneme-ice-aktar", DenemeIceAktarSayfasi.Ciz);
        d.Sayfa("gelisim-raporu", GelisimSayfasi.Ciz);
        d.Sayfa("ay-sonu-hakedis", AySonuHakedisSayfasi.Ciz);

        d.Demo(KrDemo.Yukle);
        KrTestler.Kaydet(d);
    }

    /// <summary>Kalabalık ekranların en yoğun anı ve içe aktarma önizlemesi denetlenir.</summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Devamsızı olan, yapılmış en son şube dersi.
        var oturum = app.Db.Satir("SELECT o.`id`, o.`tarih` FROM `ders_oturum` o WHERE o.`durum` = 'yapildi' AND o.`sube_id` IS NOT NULL AND o.`gelmeyen_sayisi` > 0 ORDER BY o.`tarih` DESC, o.`baslangic_saat` DESC LIMIT 1");
        // Each scenario is yielded only when its query finds a row, so scenarios for missing data
        // are skipped.
        if (oturum is not null)
        {
            yield return new EkranSenaryosu("sayfa-hizli-yoklama-oturum", "s:hizli-yoklama", new { tarih = oturum.Metin("tarih"), oturum = oturum.Id });
        }
        var paketOturum = app.Db.Satir("SELECT o.`id`, o.`tarih` FROM `ders_oturum` o WHERE o.`durum` = 'yapildi' AND o.`tur` = 'bireysel' ORDER BY o.`tarih` DESC LIMIT 1");
        if (paketOturum is not null)
        {
            yield return new EkranSenaryosu("sayfa-hizli-yoklama-paket", "s:hizli-yoklama", new { tarih = paketOturum.Metin("tarih"), oturum = paketOturum.Id });
        }
        // Rapor onayı verilmiş bir öğrencinin deneme sonucu.
        var raporOgrencisi = app.Db.DegerTam("SELECT `ogrenci_id` FROM `deneme_sonuc` r JOIN `ogrenci` o ON o.`id` = r.`ogrenci_id` WHERE o.`rapor_onay_tarihi` IS NOT NULL ORDER BY r.`id` LIMIT 1");
        // DegerTam yielding 0 is treated as no matching row.
        if (raporOgrencisi != 0)
        {
            yield return new EkranSenaryosu("sayfa-gelisim-raporu-ogrenci", "s:gelisim-raporu", new { ogrenci = raporOgrencisi });
        }
        var sube = app.Db.DegerTam("SELECT `id` FROM `sube` WHERE `kod` = 'LGS-8A'");
        if (sube != 0)
        {
            yield return new EkranSenaryosu("sayfa-gelisim-raporu-sube", "s:gelisim-raporu", new { sube });
        }
        var deneme = app.Db.DegerTam("SELECT `id` FROM `deneme_sinavi` WHERE `katilan_sayisi` > 0 ORDER BY `tarih` DESC LIMIT 1");
        if (deneme != 0)
        {
            yield return new EkranSenaryosu("sayfa-deneme-ice-aktar-analiz", "s:deneme-ice-aktar", new { deneme });
        }
        // Builds a preview of up to four LGS students, one line each: number;name;45 'A' answers.
        // The fourth line is swapped for an unknown student number to show an unmatched row, so
        // with fewer than four students no unknown line appears.
        if (deneme != 0)
        {
            // The exam id came from an existing row just above, so the lookup is expected to
            // succeed.
            var bilgi = app.Bul("deneme_sinavi", deneme)!;
            const string ayirac = "\n";
            var ogrenciler = app.Listele("ogrenci", new Kosul
            {
                ["hedef_sinav"] = "lgs",
                ["durum"] = "kayitli",
            }, "id ASC", 4);
            var icerik = string.Join(ayirac, ogrenciler.Select((o, i) =>
                $"{(i == 3 ? "OGR-YOK-999;Bilinmeyen Öğrenci" : o.Metin("ogrenci_no") + ";" + o.Metin("ad") + " " + o.Metin("soyad"))};{new string('A', 45)}"));
            yield return new EkranSenaryosu("sayfa-deneme-ice-aktar-onizleme", "s:deneme-ice-aktar", new
            {
                deneme, bicim = "csv",
                sablon = bilgi.Metin("ice_aktarma_sablonu").Length > 0 ? bilgi.Metin("ice_aktarma_sablonu") : CourseTools.VarsayilanSablon("csv", 45),
                icerik, onizle = "1",
            });
        }
    }
}
