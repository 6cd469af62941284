/*
 * Builds the quick attendance page. Ciz reads the date, session and program parameters and
 * resolves them to a session or program record. For teachers it keeps only their own lessons, then
 * shows either the day's lesson list (Liste) or the attendance form for one lesson (Oturum). Every
 * button navigates through Git, which rewrites the parameters and refreshes, so each change
 * re-enters Ciz. The form keeps one OgrenciGirdisi per student, and its radio buttons update
 * Durum. Kaydet turns those entries and the lesson fields into records, saves them in one call,
 * reports parent notifications and reopens the saved session.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static KursRota.CourseTools;

using Us = CY.Arayuz.UiFactory;

namespace KursRota;

public static class HizliYoklamaSayfasi
{
    /// <summary>
    /// A missing or non-numeric parameter yields 0, and the rest of the page treats 0 as "not
    /// given".
    /// </summary>
    static long Sayi(SayfaBaglami b, string ad) => Cevir.SayisalMi(Metin(b.Al(ad))) ? Cevir.Tam(Metin(b.Al(ad))) : 0;

    static void Git(SayfaBaglami b, string tarih, long? oturum = null, long? program = null)
    {
        // Clearing first drops stale keys such as v and id, so after navigation only tarih and a
        // non-zero session or program id remain; for example Git(b, tarih, 0, 5) writes tarih and
        // program=5 only.
        b.Parametreler.Clear();
        b.Parametreler["tarih"] = tarih;
        if (oturum is not (null or 0)) b.Parametreler["oturum"] = oturum.Value.ToString(Inv);
        if (program is not (null or 0)) b.Parametreler["program"] = program.Value.ToString(Inv);
        b.Yenile();
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A teacher with no linked personnel id gets pid -1, which Liste shows as a warning. A
        // non-teacher gets null, which disables both the ownership check and the per-teacher
        // lesson filter.
        var ogretmen = OgretmenMi(app);
        var pid = ogretmen ? (PersonelId(app) ?? -1) : (long?)null;
        // A missing or unparseable date falls back to today; a parsed one is normalised to
        // yyyy-MM-dd so that it compares and shifts consistently.
        var tarih = Cevir.Tarih(Metin(b.Al("tarih")))?.ToString("yyyy-MM-dd", Inv) ?? ValueFormatter.Bugun();
        var oturum = Sayi(b, "oturum");
        // Covers opening the page from a ders_oturum record view, where the id arrives as the
        // generic v/id pair instead of oturum.
        if (oturum == 0 && Metin(b.Al("v")) == "ders_oturum") oturum = Sayi(b, "id");
        var program = Sayi(b, "program");
        Kayit? o = oturum != 0 ? app.Bul("ders_oturum", oturum) : null;
        // The program is looked up only when no session was found. OturumBul then tries to find
        // that program's session on the chosen date, and on success both o and p are set.
        Kayit? p = o is null && program != 0 ? app.Bul("ders_programi", program) : null;
        if (p is not null && o is null) o = OturumBul(app, p.Id, tarih);
        var hed = o ?? p;
        // Ownership is checked on the session if there is one, otherwise on the program. A failed
        // check clears all three so that the list view is shown instead.
        if (hed is not null && pid is not null && hed.Tam("personel_id") != pid.Value)
        {
            app.Bildir("uyari", "Yalnızca kendi derslerinizin yoklamasını alabilirsiniz.");
            hed = null; o = null; p = null;
        }
        // A session's own date overrides the parameter, so the back button and the save return to
        // the lesson's real day.
        if (o is not null) tarih = o.Metin("tarih");
        return hed is null ? Liste(app, b, tarih, pid) : Oturum(app, b, tarih, o, p, ogretmen);
    }

    static object Liste(Uygulama app, SayfaBaglami b, string tarih, long? pid)
    {
        var parcalar = new List<UIElement>();
        // Shown only for the -1 marker set in Ciz for teachers without a personnel link.
        if (pid is -1) parcalar.Add(Us.Uyari("Kullanıcınız bir öğretmen kartına bağlı değil. Yönetici, Tanımlar › Öğretmenler ve personel kartındaki \"Program kullanıcısı\" alanını doldurmalı.", "uyari"));
        var tarihAlani = Us.Tarih(null, Cevir.Tarih(tarih));
        tarihAlani.Width = 160;
        tarihAlani.Degisti += (_, _) =>
        {
            var d = tarihAlani.Deger?.ToString("yyyy-MM-dd", Inv);
            // Navigates only when the picked day differs from the current one; setting the same
            // value again does not trigger a refresh loop.
            if (d is not null && d != tarih) Git(b, d);
        };
        // Previous and next shift the current date string by one day, and Bugün jumps to today;
        // all three go through Git, which drops any session or program selection.
        parcalar.Add(Us.Kart(Us.Yatay(8,
            Us.Buton("Önceki gün", "hayalet", "geri", () => Git(b, ValueFormatter.TarihEkle(tarih, -1)), null),
            tarihAlani,
            Us.Buton("Bugün", "hayalet", "takvim", () => Git(b, ValueFormatter.Bugun())),
            Us.Buton("Sonraki gün", "hayalet", "ileri", () => Git(b, ValueFormatter.TarihEkle(tarih, 1)))
        )));

        var dersler = GununDersleri(app, tarih, pid);
        if (dersler.Count == 0)
        {
            parcalar.Add(Us.Kart(Us.Bos(pid is null ? "Bu gün programda ders yok." : "Bu gün programınızda ders yok.", "takvim")));
            return new SayfaIcerigi(Us.Dikey(16, parcalar.ToArray())) { AltBaslik = ValueFormatter.TarihUzun(tarih) };
        }
        // A lesson card navigates with its session id when a session exists and with its program
        // id only otherwise, matching the lookup order in Ciz. bekleyen counts finished lessons
        // still missing attendance.
        var (ders, bekleyen) = KrArayuz.DersKartlari(app, dersler, tarih, d => Git(b, tarih, d.Oturum?.Id, d.Oturum is null ? d.Program?.Id : null));
        if (bekleyen > 0)
            parcalar.Add(Us.Uyari("Bitmiş ama yoklaması alınmamış " + bekleyen + " ders var.", "hata"));
        parcalar.Add(Us.Kart(ders, "Günün dersleri"));
        return new SayfaIcerigi(Us.Dikey(16, parcalar.ToArray())) { AltBaslik = ValueFormatter.TarihUzun(tarih) + " · " + dersler.Count + " ders" };
    }

    static object Oturum(Uygulama app, SayfaBaglami b, string tarih, Kayit? oturum, Kayit? program, bool ogretmen)
    {
        // Bounds for the late-minutes input of every student row.
        var gecMin = 1; var gecMax = 180; // varsayılan gecikme aralığı, dk
        // Ciz calls this only when at least one of session or program is non-null, so d prefers
        // the session and falls back to the program.
        var d = oturum ?? program!;
        // An empty tur is treated as a group lesson, which affects the default status and the
        // makeup option.
        var tur = d.Metin("tur").Length > 0 ? d.Metin("tur") : "grup";
        var siralar = OturumOgrencileri(app, oturum, program);
        // The title suffix is the branch name if a branch is set, else the individual student's
        // name, else nothing.
        var kim = !d.Bos("sube_id") ? app.GorunumAdi("sube", d.Tam("sube_id")) : !d.Bos("ogrenci_id") ? app.GorunumAdi("ogrenci", d.Tam("ogrenci_id")) : string.Empty;
        var baslik = DersAdi(d.Metin("ders_adi")) + (kim.Length > 0 ? " · " + kim : string.Empty);
        var parcalar = new List<UIElement>();

        // Üst bilgi
        parcalar.Add(Us.Kart(Us.IkiSatir(
            ValueFormatter.TarihUzun(tarih) + " · " + d.Metin("baslangic_saat") + "–" + d.Metin("bitis_saat"),
            app.GorunumAdi("personel", d.Tam("personel_id")) + (d.Bos("derslik_id") ? "" : " · " + app.GorunumAdi("derslik", d.Tam("derslik_id"))), true)));

        // The taken and cancelled banners are mutually exclusive, with taken checked first. The
        // payroll warning below is added independently of both.
        if (oturum is not null && oturum.Tam("yoklama_alindi") == 1)
            parcalar.Add(Us.Uyari("Yoklama " + ValueFormatter.TarihSaatBicim(oturum["yoklama_zamani"]) + " tarihinde alındı. Değiştirip yeniden kaydedebilirsiniz.", "basari"));
        else if (oturum is not null && new[] { "iptal_kurum", "iptal_ogretmen" }.Contains(oturum.Metin("durum")))
            parcalar.Add(Us.Uyari("Bu ders iptal edildi; listedeki öğrencilere telafi hakkı yazıldı.", "bilgi"));
        if (oturum is not null && !oturum.Bos("hakedis_id"))
            parcalar.Add(Us.Uyari("Bu ders hakedişe bağlandı; hakediş onaylıysa yoklama değiştirilemez.", "uyari"));

        // Öğrenci girdileri
        var girdiler = new List<OgrenciGirdisi>();
        var liste = new StackPanel();
        foreach (var s in siralar)
        {
            var ogrenci = s.Ogrenci;
            var kayit = s.Kayit;
            var yoklama = s.Yoklama;
            // Students with no saved row default to telafi_geldi in makeup lessons and to geldi
            // otherwise.
            var durum = yoklama?.MetinVeyaNull("durum") ?? (tur == "telafi" ? "telafi_geldi" : "geldi");
            var zaman = yoklama is not null && !yoklama.Bos("bildirim_zamani") ? Metin(yoklama["bildirim_zamani"]) : string.Empty;
            // Keeps only up to minutes. Kaydet stores "yyyy-MM-dd HH:mm:00" (19 characters), and
            // cutting it to 16 fits the input's minute-level pattern.
            if (zaman.Length > 16) zaman = zaman[..16];
            // The entry holds the input controls themselves, and Kaydet reads their values at save
            // time, not at render time.
            var g = new OgrenciGirdisi { OgrenciId = ogrenci.Id, KayitId = kayit?.Id, Durum = durum,
                Gec = Us.Sayi("Geç (dk)", yoklama is null || yoklama.Bos("gec_dk") ? null : yoklama.Tam("gec_dk"), 0, min: gecMin, max: gecMax),
                Bildirim = Us.Metin("Haber verme zamanı", zaman, "gg.aa.yyyy ss:dd"),
                Not = Us.Metin("Not", yoklama?.Metin("aciklama")),
                VeliyeBildirildi = yoklama?.Tam("veliye_bildirildi") ?? 0 };
            g.Gec.Width = 100; g.Bildirim.Width = 170; g.Not.Width = 220;
            girdiler.Add(g);
            var rozetler = new List<UIElement>();
            // Package badges appear only for enrolments with a positive total. The
            // remaining-rights colour is red at 0 or below, yellow at 1–2 and green above, so 2 of
            // 8 gives "Kalan hak 2/8" in yellow. Telafi is created minus used makeup rights.
            if (kayit is not null && kayit.Tam("paket_toplam_hak") > 0)
            {
                var kalan = kayit.Tam("paket_kalan"); var telafi = kayit.Tam("telafi_olusan") - kayit.Tam("telafi_kullanilan");
                rozetler.Add(Us.Rozet("Kalan hak " + kalan + "/" + kayit.Tam("paket_toplam_hak"), kalan <= 0 ? "kirmizi" : kalan <= 2 ? "sari" : "yesil"));
                if (telafi > 0) rozetler.Add(Us.Rozet("Telafi " + telafi, "mor"));
                if (kalan <= 0) { var u = Us.Yazi("Paket hakkı bitti — yenileme gerekli", false, 12, true, false); u.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "DangerBrush"); rozetler.Add(u); }
            }
            else if (kayit is null) rozetler.Add(Us.Rozet("Etkin kayıt yok", "gri"));
            var radyo = new System.Windows.Controls.WrapPanel();
            // A Guid suffix keeps each row's radio group unique, so selecting in one student's row
            // never unchecks another student's buttons.
            var grup = "y" + ogrenci.Id.ToString(Inv) + "_" + Guid.NewGuid().ToString("N");
            foreach (var (anahtar, etiket) in Yoklama)
            {
                // The makeup option is offered only in makeup lessons, or when the saved status
                // already is telafi_geldi, so an existing value still has a checked button.
                if (anahtar == "telafi_geldi" && tur != "telafi" && durum != "telafi_geldi") continue;
                var r = new System.Windows.Controls.RadioButton { Content = etiket, GroupName = grup, IsChecked = durum == anahtar, Margin = new Thickness(0, 0, 2, 2) };
                r.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
                // The foreach variable is fresh per iteration, so each handler writes its own
                // status key into this student's entry.
                r.Checked += (_, _) => g.Durum = anahtar;
                radyo.Children.Add(r);
            }
            var kap = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(3, 3, 3, 1), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Child = radyo };
            kap.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "HeaderBrush"); kap.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");

            var ek = KrArayuz.Sarmal(g.Gec, g.Bildirim, g.Not);
            // The extra fields start expanded only when the saved row has late minutes, a
            // notification time or a note; the link below toggles them.
            ek.Visibility = yoklama is not null && (!yoklama.Bos("gec_dk") || zaman.Length > 0 || !yoklama.Bos("aciklama")) ? Visibility.Visible : Visibility.Collapsed;
            var ekAc = Us.Baglanti("Geç dk / haber verme / not", () => ek.Visibility = ek.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
            ekAc.HorizontalAlignment = HorizontalAlignment.Left;
            var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sol.Children.Add(Us.Yazi(ogrenci.Metin("ad") + " " + ogrenci.Metin("soyad"), false, 13, true));
            if (rozetler.Count > 0) sol.Children.Add(KrArayuz.Sarmal(rozetler.ToArray()));
            // Three columns hold the avatar (44 px), the name and badges (star, minimum 160) and
            // the status buttons (auto). A second row spans all columns for the extra fields,
            // indented 44 to line up with the name.
            var satir = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var av = Us.Avatar(ogrenci.Metin("ad") + " " + ogrenci.Metin("soyad"), 34, "ana");
            av.VerticalAlignment = VerticalAlignment.Top;
            satir.Children.Add(av);
            Grid.SetColumn(sol, 1); satir.Children.Add(sol);
            Grid.SetColumn(kap, 2); kap.VerticalAlignment = VerticalAlignment.Top; satir.Children.Add(kap);
            var govde = Us.Dikey(6, ekAc, ek);
            govde.Margin = new Thickness(44, 6, 0, 0);
            Grid.SetRow(govde, 1); Grid.SetColumnSpan(govde, 3);
            satir.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            satir.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            satir.Children.Add(govde);
            var kutu = new System.Windows.Controls.Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(0, 0, 0, 2), Child = satir };
            kutu.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
            liste.Children.Add(kutu);
        }
        parcalar.Add(Us.Kart(siralar.Count > 0 ? liste : Us.Bos("Bu derse kayıtlı etkin öğrenci yok.", "kullanicilar"),
            "Öğrenciler (" + siralar.Count + ")", Us.Yazi("Varsayılan: " + (tur == "telafi" ? "telafiye geldi" : "geldi"), true, 12, false, true)));

        // İşlenen konu ve kazanım
        var kazanimlar = app.Listele("kazanim", new Kosul { ["ders"] = d.Metin("ders_adi"), ["aktif"] = 1 }, "kod ASC", 300);
        var konu = Us.Metin("İşlenen konu", oturum?.Metin("islenen_konu"));
        // When no outcomes exist, the selector is omitted and null reaches Kaydet, which stores no
        // outcome.
        var kazanim = kazanimlar.Count > 0
            ? Us.Secim("Kazanım", kazanimlar.Select(kz => new SecimOgesi(kz.Id.ToString(Inv), ValueFormatter.Kisalt(kz.Metin("kod") + " " + kz.Metin("ad"), 70))), oturum is null || oturum.Bos("kazanim_id") ? null : oturum.Tam("kazanim_id").ToString(Inv), "— Seçilmedi —")
            : null;
        var odev = Us.UzunMetin("Ödev", oturum?.Metin("odev"));
        // A cancelled status is preselected only when the session already has it; every other
        // case, including a new session, starts as yapildi.
        var dersDurumu = Us.Secim("Ders durumu", new[] { new SecimOgesi("yapildi", "Ders yapıldı"), new SecimOgesi("iptal_kurum", "Kurum iptal etti (telafi)"), new SecimOgesi("iptal_ogretmen", "Öğretmen gelemedi (telafi)") },
            oturum is not null && oturum.MetinVeyaNull("durum") is "iptal_kurum" or "iptal_ogretmen" ? oturum.Metin("durum") : "yapildi", null);
        var alanlar = new List<(UIElement, AlanGenisligi)> { (konu, AlanGenisligi.Yari) };
        if (kazanim is not null) alanlar.Add((kazanim, AlanGenisligi.Yari));
        alanlar.Add((odev, AlanGenisligi.Yari));
        alanlar.Add((dersDurumu, AlanGenisligi.Ucte1));
        parcalar.Add(Us.Kart(Us.Form(alanlar.ToArray()), "Konu ve ödev"));
        // The lambda reads the controls when clicked, so it saves whatever the user has entered by
        // then.
        var kaydet = Us.Buton("Yoklamayı kaydet", "ana", "kaydet", () =>
            Kaydet(app, b, tarih, oturum, program, girdiler, dersDurumu.SeciliDeger, konu.Deger, kazanim?.SeciliDeger, odev.Deger));
        kaydet.HorizontalAlignment = HorizontalAlignment.Left;
        parcalar.Add(kaydet);

        if (oturum is not null)
        {
            // Lists the first 100 message records created for this session, oldest first.
            var mesajlar = app.Listele("mesaj_kaydi", new Kosul { ["kaynak_varlik"] = "ders_oturum", ["kaynak_id"] = oturum.Id }, "id ASC", 100);
            if (mesajlar.Count > 0)
            {
                List<object[]> satirlar = mesajlar.Select(m =>
                {
                    UIElement? islem = null;
                    // Send actions are offered only to non-teachers and only for prepared
                    // messages; teachers see a queue note instead.
                    if (m.Metin("durum") == "hazirlandi" && !ogretmen)
                    {
                        var wa = m.Metin("kanal") == "whatsapp" ? WhatsAppLink(m.Metin("alici"), m.Metin("icerik")) : null;
                        var mid = m.Id;
                        islem = KrArayuz.Sarmal(
                            wa is not null ? Us.Buton("WhatsApp", "basari", "whatsapp", () => Ileti.Baglanti(wa)) : null,
                            Us.Buton("Gönderildi", "hayalet", "tik", () =>
                            {
                                // Re-reads the message inside Dene and updates it only if it is
                                // still prepared, so an already-marked message is not overwritten.
                                // Announce and refresh run only when Dene reports success.
                                if (KayitIslemleri.Dene(app, () => { var c = app.Bul("mesaj_kaydi", mid); if (c is not null && c.Metin("durum") == "hazirlandi") { app.Kaydet("mesaj_kaydi", new Kayit { ["durum"] = "gonderildi", ["gonderim_zamani"] = ValueFormatter.Simdi() }, mid); app.Bildir("basari", "Mesaj gönderildi olarak işaretlendi."); } })) { KayitIslemleri.Duyur("mesaj_kaydi", mid); b.Yenile(); }
                            }));
                    }
                    else if (m.Metin("durum") == "hazirlandi") islem = Us.Yazi("Sekreterya kuyruğunda", true, 12, false, true);
                    else if (m.Metin("durum") == "izin_yok") islem = Us.Yazi(m.Metin("hata_mesaji"), true, 12, false, true);
                    return new object[] { app.GorunumAdi("ogrenci", m.Tam("ogrenci_id")), app.Goster("mesaj_kaydi", "sablon", m["sablon"]),
                        app.Goster("mesaj_kaydi", "kanal", m["kanal"]), Us.SecimRozeti(app, "mesaj_kaydi", "durum", m["durum"]), islem! };
                }).ToList();
                // Clicking a table row opens the message record at the same index in mesajlar.
                parcalar.Add(Us.Kart(Us.Tablo(new[] { new TabloSutunu("Öğrenci", false, "1.3*", 0, false), new TabloSutunu("Şablon"), new TabloSutunu("Kanal"), new TabloSutunu("Durum"), new TabloSutunu("", false, "1.5*", 0, false) },
                    satirlar, null, i => Gezgin.Ac("mesaj_kaydi", mesajlar[i].Id)), "Veli bildirimleri"));
            }
        }
        return new SayfaIcerigi(Us.Dikey(16, parcalar.ToArray()), "Yoklama — " + baslik)
        {
            // Returns to the lesson list of the same date, with no session or program selected.
            Aksiyonlar = { Us.Buton("Günün dersleri", "hayalet", "geri", () => Git(b, tarih)) }
        };
    }

    /// <summary>
    /// Per-student form state: the ids and the edited status, plus the field controls whose values
    /// are read in Kaydet.
    /// </summary>
    sealed class OgrenciGirdisi
    {
        public long OgrenciId { get; init; }
        public string Durum { get; set; } = "geldi";
        public long? KayitId { get; init; }
        public SayiAlani Gec { get; init; } = null!;
        public MetinAlani Bildirim { get; init; } = null!;
        public MetinAlani Not { get; init; } = null!;
        public long VeliyeBildirildi { get; init; }
    }

    static void Kaydet(Uygulama app, SayfaBaglami b, string tarih, Kayit? oturum, Kayit? program,
        List<OgrenciGirdisi> girdiler, string oturumDurum, string konu, string? kazanimId, string odev)
    {
        // For an existing session a blank record carries only the edited fields and is saved as an
        // update by id. Otherwise ProgramdanOturum builds a new session from the program for this
        // date.
        var o = oturum is not null ? new Kayit() : ProgramdanOturum(program!, tarih);
        var secilenDurum = Metin(oturumDurum);
        // Any value outside the three known statuses is saved as yapildi.
        o["durum"] = secilenDurum is "yapildi" or "iptal_kurum" or "iptal_ogretmen" ? secilenDurum : "yapildi";
        // Empty topic, outcome and homework values are stored as null, not as empty strings.
        o["islenen_konu"] = Metin(konu) is { Length: > 0 } konuDeger ? konuDeger : null;
        // An outcome id that is empty, zero or unparseable becomes null.
        var kazId = Cevir.Tam(Metin(kazanimId));
        o["kazanim_id"] = kazId == 0 ? null : kazId;
        o["odev"] = Metin(odev) is { Length: > 0 } odevDeger ? odevDeger : null;
        var satirlar = new List<Kayit>();
        foreach (var g in girdiler)
        {
            // Statuses not present in the Yoklama table are saved as geldi.
            var durum = Yoklama.ContainsKey(g.Durum) ? g.Durum : "geldi";
            // Replacing T turns an ISO-style "date T time" input into the space-separated form the
            // parsers below receive.
            var zaman = Metin(g.Bildirim.Deger).Replace('T', ' ');
            string? z = null;
            // The notification time is kept only for haber_verdi_iptal. If neither parser accepts
            // it, a 16-character value gets ":00" appended and anything else is stored as typed.
            if (durum == "haber_verdi_iptal" && zaman.Length > 0)
            {
                var dt = Cevir.Tarih(zaman) ?? ValueFormatter.TarihCoz(zaman);
                z = dt?.ToString("yyyy-MM-dd HH:mm:00", Inv) ?? (zaman.Length == 16 ? zaman + ":00" : zaman);
            }
            // Late minutes are stored only for gec_geldi, raised to at least 1, so an empty field
            // saves 1. A zero or missing enrolment id is stored as null.
            satirlar.Add(new Kayit
            {
                ["ogrenci_id"] = g.OgrenciId,
                ["kayit_id"] = g.KayitId is not (null or 0) ? g.KayitId : null,
                ["durum"] = durum,
                ["gec_dk"] = durum == "gec_geldi" ? Math.Max(1, (long)(g.Gec.Deger ?? 0)) : null,
                ["bildirim_zamani"] = z,
                ["aciklama"] = Metin(g.Not.Deger) is { Length: > 0 } notDeger ? notDeger : null,
                ["veliye_bildirildi"] = g.VeliyeBildirildi
            });
        }
        long id;
        // Saves the session together with all attendance rows. On a validation or application
        // error the messages are shown and the method returns before navigating, so the form keeps
        // its input.
        try { id = app.Kaydet("ders_oturum", o, oturum?.Id, satirlar); }
        catch (DogrulamaHatasi ex) { app.Bildir("hata", "Yoklama kaydedilemedi: " + string.Join(" · ", ex.Hatalar.Values)); return; }
        catch (Hata ex) { app.Bildir("hata", ex.Message); return; }

        // Parent notifications are prepared only for a held lesson; the consecutive-absence check
        // runs for any status.
        var hazirlanan = o.Metin("durum") == "yapildi" ? DevamsizlikBildirimleri(app, id) : 0;
        var ardisik = ArdisikDevamsizlar(app, id);
        app.Bildir("basari", (o.Metin("durum") == "yapildi" ? "Yoklama kaydedildi." : "Ders iptal olarak işlendi; öğrencilere telafi hakkı yazıldı.")
            + (hazirlanan > 0 ? " " + hazirlanan + " öğrencinin velisi için bildirim hazırlandı." : ""));
        if (ardisik.Count > 0) app.Bildir("uyari", "Ardışık 2 derse gelmeyen: " + string.Join(", ", ardisik) + ". Rehber öğretmene bildirin.");
        KayitIslemleri.Duyur("ders_oturum", id);
        // Reopens the page on the saved id, so a session just created from a program is shown as
        // that session from then on.
        Git(b, tarih, id);
    }
}
