using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CY.Belge;
using CY.Arayuz;
using CY.Veri;

namespace KursRota;

/// <summary>
/// Genel arayüz parçaları (CY.Arayuz kitaplığı) + KursRota'ya özel özet/kontrol bileşenleri. Tüm pano,
/// özet, sayaç ve rozet kuralları tek yerden geçer.
/// </summary>
public static class KrArayuz
{
    /// <summary>
    /// Builds a wrapping row from the given items and skips null entries, so callers can pass
    /// optional elements as null. Each FrameworkElement's margin is replaced with 6 on the right
    /// and bottom. Elements that are not FrameworkElement are added without a margin.
    /// </summary>
    public static WrapPanel Sarmal(params UIElement[] ogeler)
    {
        var sp = new WrapPanel();
        foreach (var o in ogeler)
        {
            if (o == null) continue;
            if (o is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 6, 6);
            sp.Children.Add(o);
        }
        return sp;
    }

    /// <summary>Yüzde göstergesi: 0-84 ana, 85+ sarı, 100+ kırmızı.</summary>
    public static FrameworkElement Bar(decimal yuzde)
    {
        // Only the fill is clamped to 0–100. The colour tone and the tooltip use the raw value.
        // For example, 120 draws a full red bar with tooltip "%120", and -5 draws an empty "ana"
        // bar.
        var deger = Math.Max(0m, Math.Min(100m, yuzde));
        // The thresholds are inclusive: 84.9 → ana, 85 → sari, 99.9 → sari, 100 → kirmizi.
        var ton = yuzde >= 100 ? "kirmizi" : (yuzde >= 85 ? "sari" : "ana");
        var bar = UiFactory.IlerlemeCubugu((double)deger / 100.0, ton, 8);
        bar.ToolTip = "%" + ValueFormatter.SayiKisa(yuzde, 1);
        bar.MinWidth = 90;
        bar.VerticalAlignment = VerticalAlignment.Center;
        return bar;
    }

    // ==================================================================================== ÖZETLER ==

    /// <summary>Veli detayındaki özet: öğrenciler, finans, rıza ve iletişim durumu. Finans (borç/avans)
    /// kuralları burada.</summary>
    public static UIElement VeliOzeti(Kayit k, Uygulama app)
    {
        var sayac = new List<UIElement>();
        // The three money cards appear only when ParaGorur is true. Otherwise the grid holds just
        // the student-count card.
        if (CourseTools.ParaGorur(app))
        {
            // The call that passes true (overdue only) drives the "Geciken" card; red only when
            // positive.
            var gecikmis = CourseTools.VeliBorc(app, k.Id, true);
            sayac.Add(UiFactory.Istatistik("Açık borç", ValueFormatter.ParaBicim(CourseTools.VeliBorc(app, k.Id)), "cuzdan", "mavi"));
            sayac.Add(UiFactory.Istatistik("Geciken", ValueFormatter.ParaBicim(gecikmis), "uyari", gecikmis > 0 ? "kirmizi" : "yesil"));
            sayac.Add(UiFactory.Istatistik("Avans", ValueFormatter.ParaBicim(k.Ondalik("avans_bakiye")), "para", "turkuaz"));
        }
        var ogrenciler = app.Listele("ogrenci", new Kosul { ["veli_id"] = k.Id });
        // The sibling-discount hint is shown only when this parent has two or more students.
        sayac.Add(UiFactory.Istatistik("Öğrenci", ogrenciler.Count.ToString(CourseTools.Inv), "kep", "mor", ogrenciler.Count > 1 ? "Kardeş indirimi önerilir" : null));
        // Each consent field counts as given only when it equals 1, so 0, empty or any other value
        // reads "yok". Missing communication consent is red; the other two missing consents are
        // grey.
        var rozetler = Sarmal(
            UiFactory.Rozet("İletişim rızası " + (k.Tam("riza_iletisim") == 1 ? "var" : "yok"), k.Tam("riza_iletisim") == 1 ? "yesil" : "kirmizi"),
            UiFactory.Rozet("Foto/video " + (k.Tam("riza_foto_video") == 1 ? "var" : "yok"), k.Tam("riza_foto_video") == 1 ? "yesil" : "gri"),
            UiFactory.Rozet("İYS ticari " + (k.Tam("iys_ticari_onay") == 1 ? "onaylı" : "yok"), k.Tam("iys_ticari_onay") == 1 ? "yesil" : "gri"));
        return UiFactory.Bolum("Özet", UiFactory.Dikey(10, UiFactory.Izgara(sayac, 2, 10), rozetler));
    }

    /// <summary>Öğrenci detayındaki özet: paket veya ders kayıtları, devamsızlık, son deneme, veli olunca veli borcu;
    /// yaş ≥18 & ogrenci_rizasi yoksa KVKK uyarısı.</summary>
    public static UIElement OgrenciOzeti(Kayit k, Uygulama app)
    {
        var sayac = new List<UIElement>();
        // Only enrollments in the active, frozen or awaiting-approval states produce cards.
        foreach (var kr in app.Listele("kayit", new Kosul { ["ogrenci_id"] = k.Id, ["durum"] = new[] { "aktif", "donduruldu", "onay_bekliyor" } }))
        {
            // A missing branch leaves the subtitle null, so a non-package card has no second line.
            string? sube = kr.Bos("sube_id") ? null : app.GorunumAdi("sube", kr.Tam("sube_id"));
            // The id is copied into a local so each card's click handler opens its own enrollment.
            long kid = kr.Id;
            // A positive paket_toplam_hak marks a package enrollment. It shows remaining/total
            // rights, red at 2 or fewer left. The makeup balance is created minus used, e.g. 5 − 3
            // = 2.
            if (kr.Tam("paket_toplam_hak") > 0)
            {
                sayac.Add(UiFactory.Istatistik(app.GorunumAdi("kurs_programi", kr.Tam("kurs_programi_id")), kr.Tam("paket_kalan") + " / " + kr.Tam("paket_toplam_hak") + " hak", "muzik",
                    kr.Tam("paket_kalan") <= 2 ? "kirmizi" : "yesil", "Telafi bakiyesi: " + (kr.Tam("telafi_olusan") - kr.Tam("telafi_kullanilan")),
                    () => Gezgin.Ac("kayit", kid)));
            }
            else
            {
                sayac.Add(UiFactory.Istatistik(app.GorunumAdi("kurs_programi", kr.Tam("kurs_programi_id")), app.Goster("kayit", "durum", kr["durum"]), "kep", "mavi", sube, () => Gezgin.Ac("kayit", kid)));
            }
        }
        // Absence turns red at 15% or more. For example, 3 missed out of 20 lessons gives Oran 15
        // and a red card, with the detail line "3 / 20 ders".
        var devam = CourseTools.DevamOzetiAl(app, k.Id);
        sayac.Add(UiFactory.Istatistik("Devamsızlık", "%" + ValueFormatter.SayiKisa(devam.Oran, 1), "takvim", devam.Oran >= 15 ? "kirmizi" : "yesil", devam["gelmedi"] + " / " + devam.Toplam + " ders"));
        // Joins results to their exam and keeps only the student's most recent exam by date. When
        // the student has no result the row is null and the card is skipped.
        var deneme = app.Db.Satir("SELECT r.`toplam_net`, r.`kurum_sira`, d.`ad` FROM `deneme_sonuc` r JOIN `deneme_sinavi` d ON d.`id` = r.`deneme_sinavi_id` WHERE r.`ogrenci_id` = ? ORDER BY d.`tarih` DESC LIMIT 1", k.Id);
        if (deneme != null) sayac.Add(UiFactory.Istatistik("Son deneme neti", ValueFormatter.SayiKisa(deneme["toplam_net"], 2), "hedef", "mor", deneme.Metin("ad") + " · sıra " + deneme.Metin("kurum_sira")));
        // Parent debt is added only when money is visible and the student has a linked parent.
        if (CourseTools.ParaGorur(app) && !k.Bos("veli_id"))
        {
            sayac.Add(UiFactory.Istatistik("Veli açık borcu", ValueFormatter.ParaBicim(CourseTools.VeliBorc(app, k.Tam("veli_id"))), "cuzdan", "turuncu"));
        }
        var eylemler = new List<UIElement>();
        // The new-enrollment button requires write permission on kayit. The payer parent is
        // pre-filled, or left null when the student has no parent. The student record is announced
        // only when YeniKayit returns a non-null result.
        if (app.Kimlik.Izin("kayit", "yaz"))
        {
            eylemler.Add(UiFactory.Buton("Yeni kayıt / sözleşme", "ana", "ekle", () => { if (Gezgin.YeniKayit("kayit", new { ogrenci_id = k.Id, odeyen_veli_id = k.Bos("veli_id") ? (long?)null : k.Tam("veli_id") }) != null) KayitIslemleri.Duyur("ogrenci", k.Id); }));
        }
        if (app.Kimlik.RolIzinli("rehber", "ogretmen", "sekreter"))
            eylemler.Add(UiFactory.Buton("Gelişim raporu", "ikincil", "grafik", () => Gezgin.Sayfa("gelisim-raporu", new { ogrenci = k.Id })));
        // Yas yields null when there is no birth date, and then no warning appears. Exactly 18
        // already triggers the warning unless ogrenci_rizasi_alindi is 1.
        var yas = CourseTools.Yas(k.MetinVeyaNull("dogum_tarihi"));
        var uyari = yas != null && yas >= 18 && k.Tam("ogrenci_rizasi_alindi") != 1
            ? UiFactory.Uyari("Öğrenci 18 yaşını doldurdu; akademik sonuçların veliye gönderilmesi için öğrencinin kendi KVKK rızası alınmalı.") : null;
        // Only the first four cards are shown. Enrollment cards come first, so a student with four
        // or more enrollments pushes out the absence, exam and parent-debt cards. The action row
        // is omitted when there are no buttons.
        return UiFactory.Dikey(10, uyari, UiFactory.Bolum("Özet", UiFactory.Dikey(10, UiFactory.Izgara(sayac.Take(4), 2, 10), eylemler.Count > 0 ? Sarmal(eylemler.ToArray()) : null)));
    }

    /// <summary>Kayıt detayındaki özet: onay bekleme, eksik indirim önerisi, taksit planı, paket ders hakkı.</summary>
    public static UIElement KayitOzeti(Kayit k, Uygulama app)
    {
        var bloklar = new List<UIElement>();
        if (k.Metin("durum") == "onay_bekliyor")
            bloklar.Add(UiFactory.Uyari("Bu kayıttaki indirim (%" + ValueFormatter.SayiKisa(k["indirim_orani"], 4) + ") ya da burs (%" + ValueFormatter.SayiKisa(k["burs_orani"], 4) + ") sekreter yetkisini aşıyor. Yönetici kaydı düzenleyip durumu \"Etkin\" yapınca ödeme planı oluşur."));
        // Otomatik indirimler: gözden kaçmasın — 7 gün içindeki aktif ya da onay bekleyen kayıtta uygulanmamışları öner. Geçmiş kayıtlara asılmaz.
        var uygulanan = CourseTools.Liste(k["indirim_turleri"]);
        var eksik = CourseTools.IndirimOnerileri(app, k).Where(kv => !uygulanan.Contains(kv.Key)).Select(kv => kv.Value).ToList();
        // Suggestions show only for active or awaiting records. The record date is compared as
        // text, ordinally, against GunOnce(7). Older records get no hint even when a discount is
        // missing.
        if (eksik.Count > 0 && (k.Metin("durum") == "aktif" || k.Metin("durum") == "onay_bekliyor") && string.CompareOrdinal(k.Metin("tarih"), CourseTools.GunOnce(7)) >= 0)
            bloklar.Add(UiFactory.Uyari("Uygulanmamış indirim önerisi: " + string.Join(" · ", eksik), "bilgi"));

        // Instalments are ordered by sequence number, with id breaking ties, so the row index used
        // by the click handler matches this list.
        var taksit = app.Listele("taksit", new Kosul { ["kayit_id"] = k.Id }, "sira_no ASC, id ASC");
        if (taksit.Count > 0 && CourseTools.ParaGorur(app))
        {
            // The paid total includes cancelled instalments. The remaining total treats them as
            // zero: remaining amounts of 500 and 300 (cancelled) sum to 500.
            var toplam = taksit.Sum(t => t.Ondalik("odenen"));
            var kalan = taksit.Sum(t => t.Metin("durum") == "iptal" ? 0m : t.Ondalik("kalan"));
            // The footer row shows only paid and remaining totals; the Tutar column is left blank.
            // A row click opens taksit[i], the instalment at the clicked index.
            var tablo = UiFactory.Tablo(new[]
            {
                new TabloSutunu("Taksit", Genislik:"1.2*"), new TabloSutunu("Vade"), new TabloSutunu("Tutar", true), new TabloSutunu("Ödenen", true), new TabloSutunu("Kalan", true), new TabloSutunu("Durum"),
            }, taksit.Select(t => new object[] { t.Metin("aciklama"), ValueFormatter.TarihBicim(t["vade_tarihi"]), ValueFormatter.ParaBicim(t["tutar"]), ValueFormatter.ParaBicim(t["odenen"]), UiFactory.Kalin(ValueFormatter.ParaBicim(t["kalan"])), UiFactory.SecimRozeti(app, "taksit", "durum", t["durum"]) }).ToList(),
                new object[] { "Toplam", null, null, ValueFormatter.ParaBicim(toplam), ValueFormatter.ParaBicim(kalan), null }, i => Gezgin.Ac("taksit", taksit[i].Id), "Kayıt bulunamadı.", true, null, true);
            // The collection button appears only with write permission on tahsilat and a positive
            // remaining total. It pre-fills the enrollment, payer parent (or null) and student,
            // and announces the enrollment when a record is created.
            var odeme = app.Kimlik.Izin("tahsilat", "yaz") && kalan > 0 ? UiFactory.Buton("Tahsilat al", "ana", "para", () => { if (Gezgin.YeniKayit("tahsilat", new { kayit_id = k.Id, veli_id = k.Bos("odeyen_veli_id") ? (long?)null : k.Tam("odeyen_veli_id"), ogrenci_id = k.Tam("ogrenci_id") }) != null) KayitIslemleri.Duyur("kayit", k.Id); }) : null;
            bloklar.Add(UiFactory.Bolum("Ödeme planı", UiFactory.Dikey(8, tablo, odeme)));
        }

        if (k.Tam("paket_toplam_hak") > 0)
        {
            var bitis = k.Metin("paket_bitis");
            bloklar.Add(UiFactory.Bolum("Paket ders hakkı", UiFactory.Izgara(new UIElement[]
            {
                UiFactory.Istatistik("Kalan hak", k.Tam("paket_kalan") + " / " + k.Tam("paket_toplam_hak"), "muzik", k.Tam("paket_kalan") <= 2 ? "kirmizi" : "yesil"),
                UiFactory.Istatistik("Telafi bakiyesi", (k.Tam("telafi_olusan") - k.Tam("telafi_kullanilan")).ToString(CourseTools.Inv), "yenile", "mor", "Oluşan " + k.Tam("telafi_olusan") + " · kullanılan " + k.Tam("telafi_kullanilan")),
                UiFactory.Istatistik("Paket bitişi", ValueFormatter.TarihBicim(bitis), "takvim", bitis.Length > 0 && string.CompareOrdinal(bitis, CourseTools.GunSonra(7)) <= 0 ? "turuncu" : "mavi"),
            }, 2, 10)));
        }
        // With no blocks the method returns null despite its non-nullable return type, so callers
        // get null rather than an empty panel.
        return bloklar.Count == 0 ? null! : UiFactory.Dikey(10, bloklar.ToArray());
    }

    /// <summary>Mesaj detayı: izin_yok → her zaman hata uyarısı; hazırlandı + whatsapp + öğretmen değil → WhatsApp'ı aç (manuel gönderim).</summary>
    public static UIElement? MesajGonder(Kayit m, Uygulama app)
    {
        // A izin_yok message always shows its stored error text, whatever the channel.
        if (m.Metin("durum") == "izin_yok") return UiFactory.Uyari(m.Metin("hata_mesaji"), "hata");
        // The WhatsApp button is offered only for prepared WhatsApp messages, and never to
        // teachers.
        if (m.Metin("durum") == "hazirlandi" && m.Metin("kanal") == "whatsapp" && !CourseTools.OgretmenMi(app))
        {
            var wa = CourseTools.WhatsAppLink(m.Metin("alici"), m.Metin("icerik"));
            // When no link can be built from the recipient and content, nothing is shown.
            return wa == null ? null : UiFactory.Bolum("Gönder", UiFactory.Dikey(8, UiFactory.Buton("WhatsApp'ta aç", "basari", "whatsapp", () => Ileti.Baglanti(wa)), UiFactory.Ipucu("Gönderdikten sonra durumu \"Gönderildi\" yapın.")));
        }
        return null;
    }

    // ============================================================================ DERS LİSTESİ ==

    /// <summary>Ders kartları + geç kalan (kırmızı) ders sayacı.</summary>
    public static (UIElement? Icerik, int Gecikmis) DersKartlari(Uygulama app, List<CourseTools.DersOgesi> dersler, string tarih, Action<CourseTools.DersOgesi>? sec = null)
    {
        // Lessons whose tone comes back as "kirmizi" are counted and returned with the panel. The
        // dashboard uses this count for its overdue warning.
        int gecikmis = 0;
        var panel = new StackPanel();
        foreach (var d in dersler)
        {
            var (durum, ton) = CourseTools.DersDurumu(d, tarih);
            if (ton == "kirmizi") gecikmis++;
            var k = d.Source;
            // The subtitle names the branch if set, else the student, else nothing.
            string kim = !k.Bos("sube_id") ? app.GorunumAdi("sube", k.Tam("sube_id")) : (!k.Bos("ogrenci_id") ? app.GorunumAdi("ogrenci", k.Tam("ogrenci_id")) : "");
            var baslik = k.Metin("baslangic_saat") + "–" + k.Metin("bitis_saat") + "  " + CourseTools.DersAdi(k.Metin("ders_adi")) + (kim.Length > 0 ? " · " + kim : "");
            // A missing classroom adds null, which string concatenation treats as empty, so the
            // line holds just the staff name.
            var alt = app.GorunumAdi("personel", k.Tam("personel_id")) + (k.Bos("derslik_id") ? null : " · " + app.GorunumAdi("derslik", k.Tam("derslik_id")));
            var hedef = d;
            // A supplied callback replaces navigation. Otherwise the quick-attendance page opens
            // with the session id when a session exists, or with the program id when it does not.
            Action ac = sec != null
                ? () => sec(hedef)
                : () => Gezgin.Sayfa("hizli-yoklama", hedef.Oturum == null ? (object)new { tarih, program = hedef.Program.Id } : new { tarih, oturum = hedef.Oturum.Id });
            // Any tone other than red or green shows the item with the "ana" accent.
            panel.Children.Add(UiFactory.ListeOgesi(baslik, alt, ton == "kirmizi" ? "kirmizi" : ton == "yesil" ? "yesil" : "ana", UiFactory.Rozet(durum, ton), ac));
        }
        return (panel, gecikmis);
    }

    /// <summary>Pano: bugünün dersleri (öğretmen yalnızca kendi derslerini görür) ve yoklaması gecikenlerin uyarısı.</summary>
    public static object PanoDersler(Uygulama app)
    {
        // Teachers are filtered to their own staff id. A teacher with no staff id is passed -1
        // rather than null, so they are not treated like non-teachers, who are passed null.
        long? personel = CourseTools.OgretmenMi(app) ? CourseTools.PersonelId(app) ?? -1 : null;
        var tarih = ValueFormatter.Bugun(); var dersler = CourseTools.GununDersleri(app, tarih, personel);
        if (dersler.Count == 0) return UiFactory.Bos("Bugün programda ders yok.", "takvim");
        var (icerik, gecikmis) = DersKartlari(app, dersler, tarih);
        // DersKartlari always returns a panel, so the null-forgiving icerik is non-null here.
        return UiFactory.Dikey(10, gecikmis > 0 ? UiFactory.Uyari("Bitmiş ama yoklaması alınmamış " + gecikmis + " ders var.", "hata") : null, icerik!,
            Sarmal(UiFactory.Buton("Hızlı yoklama ekranı", "ikincil", "onay", () => Gezgin.Sayfa("hizli-yoklama"))));
    }

    public sealed record Kontenjan(long Aktif, long Burslu, decimal Oran, decimal Hedef);

    public static Kontenjan UcretsizKontenjan(Uygulama app)
    {
        // Students are counted once each, even with several active or frozen enrollments. Full
        // scholarship means burs_orani of 100 or more.
        long aktif = app.Db.DegerTam("SELECT COUNT(DISTINCT `ogrenci_id`) FROM `kayit` WHERE `durum` IN ('aktif','donduruldu')");
        long burslu = app.Db.DegerTam("SELECT COUNT(DISTINCT `ogrenci_id`) FROM `kayit` WHERE `durum` IN ('aktif','donduruldu') AND `burs_orani` >= 100");
        // For example, 3 fully funded students out of 40 gives 7.5. With no active students the
        // rate is 0, which avoids division by zero.
        decimal oran = aktif > 0 ? CourseTools.Yuvarla((decimal)burslu / aktif * 100, 1) : 0;
        return new Kontenjan(aktif, burslu, oran, CourseTools.AyarOndalik(app, "ucretsiz_kontenjan_orani", 3));
    }

    public static object? PanoDoluluk(Uygulama app)
    {
        // Up to 30 open or planned branches are listed, ordered by code.
        var subeler = app.Listele("sube", new Kosul { ["durum"] = new[] { "acik", "planlandi" } }, "kod ASC", 30);
        var satirlar = new List<object[]>();
        foreach (var s in subeler)
        {
            long kayitli = CourseTools.SubeKayitli(app, s.Id), kap = s.Tam("kapasite");
            // For example, 26 enrolled of capacity 30 gives 86.67%, which shows a yellow bar and
            // the "Dolmak üzere" badge. A capacity of 0 gives 0% and never a badge.
            decimal oran = kap > 0 ? (decimal)kayitli / kap * 100 : 0;
            long sid = s.Id;
            // "Dolu" needs a positive capacity and enrolment at or above it. It takes priority
            // over the 85% "Dolmak üzere" badge.
            satirlar.Add(new object[] { UiFactory.Baglanti(s.Metin("kod"), () => Gezgin.Ac("sube", sid)), kayitli + " / " + kap, Bar(oran), kap > 0 && kayitli >= kap ? UiFactory.Rozet("Dolu", "kirmizi") : oran >= 85 ? UiFactory.Rozet("Dolmak üzere", "sari") : "" });
        }
        var kontenjan = UcretsizKontenjan(app);
        var ozet = "Ücretsiz (tam burslu) öğrenci: " + kontenjan.Burslu + " / " + kontenjan.Aktif + " (%" + ValueFormatter.SayiKisa(kontenjan.Oran, 1) + ") · hedef %" + ValueFormatter.SayiKisa(kontenjan.Hedef, 1);
        var tablo = UiFactory.Tablo(new[] { new TabloSutunu("Şube"), new TabloSutunu("Kayıtlı"), new TabloSutunu("Doluluk", Genislik: "*"), new TabloSutunu("") }, satirlar, null, null, "Açık şube yok", true, null, false);
        // The note is a warning when the scholarship rate is below the configured target, and a
        // success note otherwise.
        var not = UiFactory.Uyari(ozet + (kontenjan.Oran < kontenjan.Hedef ? " — kontenjan oranının altında." : ""), kontenjan.Oran < kontenjan.Hedef ? "uyari" : "basari"); not.Margin = new Thickness(14, 10, 14, 14);
        return UiFactory.Dikey(0, tablo, not);
    }

    public static object? PanoDeneme(Uygulama app)
    {
        var etiketli = new List<(string, double)>();
        // Takes the six newest exams with participants and reverses them, so the chart runs from
        // oldest to newest.
        foreach (var d in app.Listele("deneme_sinavi", new Kosul { ["katilan_sayisi >"] = 0 }, "tarih DESC", 6).AsEnumerable().Reverse())
        {
            var etiket = ValueFormatter.Kisalt(d.Metin("ad"), 22);
            // When a shortened name repeats an earlier label, its date is appended so the two bars
            // stay distinguishable.
            if (etiketli.Any(v => v.Item1 == etiket)) etiket += " (" + ValueFormatter.TarihBicim(d["tarih"]) + ")";
            etiketli.Add((etiket, (double)d.Ondalik("ortalama_net")));
        }
        return etiketli.Count == 0 ? UiFactory.Bos("Sonucu yüklenmiş deneme yok.", "hedef") : UiFactory.Dikey(6, UiFactory.CubukGrafik(etiketli, "sayi", 150), UiFactory.Ipucu("Kurum ortalama net (son denemeler)"));
    }
}
