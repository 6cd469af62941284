/*
 * Builds a student's progress report from exam results, learning-outcome success, attendance and a
 * study plan, and offers a class-wide view of the same data. Hazirla runs the queries and turns
 * everything into preformatted strings in a Rapor. Ekran draws that Rapor as on-screen elements,
 * and Belge writes it to a document writer with escaping; each of them calls Hazirla itself, so
 * they always show the same content. Ciz is the page entry point: it reads the page parameters and
 * shows a single report with the approval editor, a class table, or a prompt. SubeBelgesi joins
 * the reports for a whole class, and VeliyeBildir only creates a parent message when the approval
 * date is not earlier than the latest exam.
 */
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static KursRota.CourseTools;

namespace KursRota;

/// <summary>Öğrenci ve şube gelişim raporu.</summary>
public static class GelisimSayfasi
{
    /// <summary>
    /// The disclaimer that is placed last, both on the screen and in the printed document.
    /// </summary>
    private const string Not =
        "Tahmini puan, kurum içi deneme sonuçlarından hesaplanan yaklaşık bir değerdir; resmi puan değildir. "
        + "Çalışma planı kural tabanlı öneridir, rehber öğretmenle birlikte uygulanmalıdır.";

    /// <summary>
    /// Each entry is a group key, its label and its badge tone. The array order sets the order of
    /// the groups in the report. The key is matched against what BasariSinifi returns. Ekran and
    /// Belge look labels up by key with First, so any key stored in Rapor.Kazanim must appear here.
    /// </summary>
    private static readonly (string k, string Ad, string Ton)[] Gruplar =
    [
        ("zayif", "Zayıf (< %50)", "kirmizi"),
        ("gelismeli", "Gelişmeli (%50–70)", "sari"),
        ("iyi", "İyi (≥ %70)", "yesil"),
    ];

    /// <summary>
    /// There are eight headers, matching the eight cells built for each result row in Hazirla.
    /// Callers right-align indexes 2–7 and bold index 2 (Net).
    /// </summary>
    private static readonly string[] NetBaslik =
        ["Tarih", "Deneme", "Net", "Şube ort.", "Kurum ort.", "Kurum sırası", "Tahmini puan", "Fark"];

    /// <summary>
    /// There are seven headers, matching the seven cells of each subject row for the latest exam.
    /// </summary>
    private static readonly string[] DersBaslik = ["Ders", "Soru", "D", "Y", "B", "Net", "Kurum ort."];

    /// <summary>
    /// There are four headers, matching the four cells Hazirla builds for each outcome in a group.
    /// </summary>
    private static readonly string[] KazanimBaslik = ["Ders", "Kazanım", "Doğru / soru", "Başarı"];

    /// <summary>
    /// There are six headers, matching the cells of each plan row; the day name comes from Gunler
    /// by index.
    /// </summary>
    private static readonly string[] PlanBaslik =
        ["Gün", "Ders", "Kazanım (başarı)", "Süre", "Soru hedefi", "Kaynak önerisi"];

    /// <summary>
    /// Holds every report value as ready-made text, so the screen and the document only lay the
    /// values out and never format them again.
    /// </summary>
    private sealed class Rapor
    {
        public readonly List<(string, string)> Bilgi = [];
        public readonly List<string[]> Netler = [];
        /// <summary>
        /// The bar-chart points: a unique label for each exam and its total net, in
        /// oldest-to-newest order.
        /// </summary>
        public readonly List<(string, double)> Grafik = [];
        /// <summary>
        /// The number of results actually loaded. It can be smaller than N, and zero switches both
        /// outputs to the "no results" message.
        /// </summary>
        public int SonucSayisi;
        public string? SonDeneme;
        public readonly List<string[]> DersNetleri = [];
        public readonly List<(string Grup, List<string[]> Satirlar)> Kazanim = [];
        /// <summary>
        /// The size of the exam window used in the outcome heading, shown even when the student has
        /// fewer results.
        /// </summary>
        public int N;
        public string Devam = "";
        public string DevamOran = "";
        public readonly List<string[]> Plan = [];
        public int PlanDk;
        public string RehberNotu = "—";
        public string Onay = "";
    }

    /// <summary>
    /// Collects all report data for one student. It makes several database calls: the result list,
    /// a class average for each result, a subject average for each subject of the latest exam,
    /// outcome records, attendance and the plan.
    /// </summary>
    private static Rapor Hazirla(Uygulama app, Kayit ogr)
    {
        var r = new Rapor();
        // The setting defaults to 5, and Math.Max raises zero or a negative value to 1, so the
        // LIMIT below is always at least 1.
        int n = Math.Max(1, (int)AyarTam(app, "analiz_deneme_sayisi", 5));
        r.N = n;
        long ogrId = ogr.Id;
        long? sube = OgrenciSubesi(app, ogrId);
        // Fetches the newest n results, ordered by exam date and then exam id so that exams on the
        // same date keep a stable order.
        var sonuclar = app.Db.Satirlar(
            "SELECT r.*, d.`ad` AS `deneme_ad`, d.`tarih` AS `deneme_tarih`, d.`ortalama_net` AS `kurum_ort`, " +
            "d.`katilan_sayisi` FROM `deneme_sonuc` r JOIN `deneme_sinavi` d ON d.`id` = r.`deneme_sinavi_id` " +
            "WHERE r.`ogrenci_id` = ? ORDER BY d.`tarih` DESC, d.`id` DESC LIMIT " + n, ogrId);
        // Reverses the list into oldest-first order for the table and chart, which makes
        // sonuclar[^1] the newest result.
        sonuclar.Reverse();

        r.Bilgi.Add(("Öğrenci", ogr.Metin("ad") + " " + ogr.Metin("soyad") + " (" + ogr.Metin("ogrenci_no") + ")"));
        r.Bilgi.Add(("Şube", sube is null ? "—" : app.GorunumAdi("sube", sube.Value)));
        r.Bilgi.Add(("Hedef sınav", app.Goster("ogrenci", "hedef_sinav", ogr["hedef_sinav"])));
        // An empty weekly hours field is shown as 10 hours.
        r.Bilgi.Add(("Haftalık çalışma",
            (ogr.Bos("haftalik_calisma_saati") ? 10 : ogr.Tam("haftalik_calisma_saati")) + " saat"));
        r.Bilgi.Add(("Rapor tarihi", ValueFormatter.TarihBicim(ValueFormatter.Bugun())));

        r.SonucSayisi = sonuclar.Count;
        foreach (var s in sonuclar)
        {
            // The class average is taken over all results of the same exam with the row's own
            // sube_id. A result without a sube_id gets no average and shows a dash.
            decimal? sube_ort = s.Bos("sube_id") ? null : app.Db.DegerOndalik(
                "SELECT AVG(`toplam_net`) FROM `deneme_sonuc` WHERE `deneme_sinavi_id` = ? AND `sube_id` = ?",
                s.Tam("deneme_sinavi_id"), s.Tam("sube_id"));
            // A positive difference gets an explicit "+". Zero gets no sign, and a null value
            // shows a dash.
            object? fark = s["onceki_net_farki"];
            r.Netler.Add([
                ValueFormatter.TarihBicim(s["deneme_tarih"]),
                s.Metin("deneme_ad"),
                ValueFormatter.SayiKisa(s["toplam_net"]),
                sube_ort is null ? "—" : ValueFormatter.SayiKisa(sube_ort),
                ValueFormatter.SayiKisa(s["kurum_ort"]),
                s.Metin("kurum_sira") + " / " + s.Tam("katilan_sayisi"),
                ValueFormatter.SayiKisa(s["tahmini_puan"]),
                fark is null ? "—" : (s.Ondalik("onceki_net_farki") > 0 ? "+" : "") + ValueFormatter.SayiKisa(fark),
            ]);
            // Aynı adlı denemelerin etiketleri tekrar etmesin.
            string etiket = ValueFormatter.Kisalt(s.Metin("deneme_ad"), 22);
            // Labels are cut to 22 characters. If a label is already in the chart, the exam date
            // is added to it; for example, a second exam with the same name becomes "name (date)".
            if (r.Grafik.Any(g => g.Item1 == etiket))
            {
                etiket += " (" + ValueFormatter.TarihBicim(s["deneme_tarih"]) + ")";
            }

            r.Grafik.Add((etiket, (double)s.Ondalik("toplam_net")));
        }

        // Son denemenin ders dağılımı.
        if (sonuclar.Count > 0)
        {
            // After the Reverse, the last element is the newest result, which is the exam shown in
            // the subject breakdown.
            var son = sonuclar[^1];
            r.SonDeneme = son.Metin("deneme_ad");
            foreach (var dr in app.Kalemler("deneme_sonuc", son.Id))
            {
                // The institution average for a subject is the mean net of that subject over every
                // result of the same exam.
                decimal kurumOrt = app.Db.DegerOndalik(
                    "SELECT AVG(x.`net`) FROM `deneme_sonuc_ders` x JOIN `deneme_sonuc` r ON r.`id` = x.`deneme_sonuc_id` " +
                    "WHERE r.`deneme_sinavi_id` = ? AND x.`ders` = ?", son.Tam("deneme_sinavi_id"), dr.Metin("ders"));
                r.DersNetleri.Add([
                    DersAdi(dr.Metin("ders")), dr.Metin("soru_sayisi"), dr.Metin("dogru"), dr.Metin("yanlis"),
                    dr.Metin("bos"), ValueFormatter.SayiKisa(dr["net"]), ValueFormatter.SayiKisa(kurumOrt),
                ]);
            }
        }

        // Kazanım başarısı — son n denemenin birleşimi.
        var basari = KazanimBasarisi(app, ogrId, n);
        // Outcome records are keyed by id so the grouping step can join them to the success
        // figures; an empty success map skips the query entirely.
        var kazanimlar = new Dictionary<long, Kayit>();
        if (basari.Count > 0)
        {
            // At most 500 outcome records are loaded for the ids that have success data. Any id
            // that is not returned is dropped later by the ContainsKey check.
            foreach (var k in app.Listele("kazanim",
                         new Kosul { ["id"] = basari.Keys.ToArray() }, null, 500))
            {
                kazanimlar[k.Id] = k;
            }
        }

        foreach (var (grup, _, _) in Gruplar)
        {
            // For each group, the outcomes in that class are sorted by ascending success, so the
            // weakest come first. The "iyi" group is cut to 6 and the others to 10; for example,
            // 14 weak outcomes show only the 10 weakest. Success is shown with one decimal.
            var satirlar = basari.Where(kv => BasariSinifi(kv.Value.Basari, kv.Value.Soru) == grup
                                                        && kazanimlar.ContainsKey(kv.Key))
                .Select(kv => (k: kazanimlar[kv.Key], b: kv.Value))
                .OrderBy(a => a.b.Basari)
                .Take(grup == "iyi" ? 6 : 10)
                .Select(a => new[]
                {
                    DersAdi(a.k.Metin("ders")), a.k.Metin("kod") + " " + a.k.Metin("ad"),
                    a.b.Dogru + " / " + a.b.Soru, "%" + ValueFormatter.SayiKisa(a.b.Basari, 1),
                })
                .ToList();
            // Empty groups are left out, so the outputs only print groups that have rows.
            if (satirlar.Count > 0)
            {
                r.Kazanim.Add((grup, satirlar));
            }
        }

        // Devam durumu.
        var dv = DevamOzetiAl(app, ogrId);
        // Attendance text: "geldi" includes make-up attendance and "izinli" includes
        // cancelled-with-notice lessons. The trailing separator is there because DevamOran is
        // appended right after it in both outputs.
        r.Devam = "Toplam " + dv.Toplam + " ders · geldi " + (dv["geldi"] + dv["telafi_geldi"]) +
                  " · geç " + dv["gec_geldi"] + " · gelmedi " + dv["gelmedi"] +
                  " · izinli " + (dv["izinli"] + dv["haber_verdi_iptal"]) + " · ";
        // The rate is kept apart from the counts so both outputs can emphasize it on its own.
        r.DevamOran = "devamsızlık oranı %" + ValueFormatter.SayiKisa(dv.Oran, 1);

        // Haftalık çalışma planı.
        var plan = CalismaPlani(app, ogr, basari);
        // Each plan item becomes a row; p.Gun indexes Gunler and the outcome's success is rounded
        // to a whole percent.
        foreach (var p in plan)
        {
            r.Plan.Add([
                Gunler[p.Gun], DersAdi(p.Ders),
                p.Kazanim.Metin("kod") + " " + p.Kazanim.Metin("ad") + " (%" + ValueFormatter.SayiKisa(p.Basari, 0) + ")",
                p.Sure + " dk", p.Soru.ToString(Inv), p.Kaynak,
            ]);
        }

        // The total planned minutes, shown under the plan table.
        r.PlanDk = plan.Sum(p => p.Sure);
        // An empty guidance note is shown as a dash.
        r.RehberNotu = ogr.Metin("rehber_notu").Length > 0 ? ogr.Metin("rehber_notu") : "—";
        // Without an approval date the text says approval is pending. Otherwise it shows the date
        // and, when it is stored, the name of the approving user.
        r.Onay = ogr.Bos("rapor_onay_tarihi")
            ? "Rehber öğretmen onayı bekliyor."
            : "Rehber onayı: " + ValueFormatter.TarihBicim(ogr["rapor_onay_tarihi"]) +
              (ogr.Bos("rapor_onaylayan") ? "" : " · " + app.KullaniciAdi(ogr.Tam("rapor_onaylayan")));
        return r;
    }

    /// <summary>
    /// Turns headers into columns: a column is right-aligned when its index is in sag, and column
    /// genis takes the remaining width ("*") while the others size to content. For example, with
    /// genis 1 in the net table, the exam name column stretches.
    /// </summary>
    private static TabloSutunu[] Sutunlar(string[] basliklar, int[] sag, int genis) =>
        [.. basliklar.Select((h, i) => new TabloSutunu(h, Array.IndexOf(sag, i) >= 0, i == genis ? "*" : "Auto"))];

    // kalin: kalın basılacak sütunun sırası (-1 = hiçbiri).
    private static UIElement Tablo(string[] basliklar, IEnumerable<string[]> satirlar, int[] sag, int genis, int kalin = -1)
        => UiFactory.Tablo(Sutunlar(basliklar, sag, genis),
            satirlar.Select(s => s.Select((h, i) => i == kalin ? (object)UiFactory.Kalin(h) : h).ToArray()).ToList(),
            null, null, "Kayıt bulunamadı.", true, null, true);

    /// <summary>Öğrenci raporunun ekrandaki gövdesi.</summary>
    public static UIElement Ekran(Uygulama app, Kayit ogr)
    {
        // Builds a fresh Rapor, so every render queries the database again.
        var r = Hazirla(app, ogr);
        var panel = new List<UIElement>
        {
            UiFactory.Kart(UiFactory.TanimListesi([.. r.Bilgi.Select(b => ((string, object?))(b.Item1, b.Item2))]), "Öğrenci"),
        };

        // Without results, the net chart and the subject table are both replaced by one message
        // card.
        if (r.SonucSayisi > 0)
        {
            // Chart and net table in one card; column 2, the student's net, is bold.
            panel.Add(UiFactory.Kart(UiFactory.Dikey(12,
                UiFactory.CubukGrafik(r.Grafik, "sayi", 160, "ana"),
                Tablo(NetBaslik, r.Netler, [2, 3, 4, 5, 6, 7], 1, 2)), "Deneme net gelişimi (son " + r.SonucSayisi + " deneme)"));
            // In the subject table the net column (index 5) is bold and the subject name column
            // stretches.
            panel.Add(UiFactory.Kart(Tablo(DersBaslik, r.DersNetleri, [1, 2, 3, 4, 5, 6], 0, 5), "Son deneme ders netleri — " + r.SonDeneme));
        }
        else
        {
            panel.Add(UiFactory.Kart(UiFactory.Yazi("Bu öğrencinin deneme sonucu yok.", false, 13, false, true), "Deneme net gelişimi"));
        }

        if (r.Kazanim.Count > 0)
        {
            var parcalar = new List<UIElement>();
            foreach (var (grup, satirlar) in r.Kazanim)
            {
                // Each group gets a badge with its label and tone above its table.
                var (_, ad, ton) = Gruplar.First(x => x.k == grup);
                parcalar.Add(UiFactory.Rozet(ad, ton, true));
                // The success column (index 3) is bold.
                parcalar.Add(Tablo(KazanimBaslik, satirlar, [2, 3], 1, 3));
            }

            panel.Add(UiFactory.Kart(UiFactory.Dikey(8, [.. parcalar]), "Kazanım başarısı (son " + r.N + " deneme)"));
        }
        else
        {
            // The message names the two cases in which no outcome data can exist.
            panel.Add(UiFactory.Kart(UiFactory.Yazi(
                "Kazanım eşleşmeli soru verisi yok (cevap anahtarında kazanım seçilmemiş ya da sonuç yalnızca D/Y/B olarak girilmiş).",
                false, 13, false, true), "Kazanım başarısı (son " + r.N + " deneme)"));
        }

        // The rate goes in as a separate segment with a true flag; the document version marks the
        // same text with "**".
        panel.Add(UiFactory.Kart(UiFactory.ZenginYazi([r.Devam, (r.DevamOran, true)]), "Devam durumu"));
        // An empty plan is replaced by general-revision advice; otherwise the table is shown with
        // the total minutes in a hint.
        panel.Add(UiFactory.Kart(r.Plan.Count == 0
                ? UiFactory.Yazi("Zayıf ya da gelişmeli kazanım bulunmadı; mevcut tempoyla genel tekrar önerilir.", false, 13, false, true)
                : UiFactory.Dikey(8, Tablo(PlanBaslik, r.Plan, [3, 4], 2),
                    UiFactory.Ipucu("Toplam " + r.PlanDk + " dakika. Öncelik = (100 − başarı) × kazanımın sınavda çıkma "
                             + "ağırlığı; en öncelikli 8 kazanım seçildi.")),
            "Haftalık kişisel çalışma planı"));
        panel.Add(UiFactory.Kart(UiFactory.Dikey(6, UiFactory.Yazi(r.RehberNotu, false, 13, false, true), UiFactory.Ipucu(r.Onay)),
            "Rehber öğretmen değerlendirmesi"));
        // The disclaimer comes last, as in the document.
        panel.Add(UiFactory.Ipucu(Not));
        return UiFactory.Dikey(16, [.. panel]);
    }

    /// <summary>Öğrencinin rapor belgesini verilen yazıcıya basar.</summary>
    public static void Belge(BelgeYazici b, Uygulama app, Kayit ogr)
    {
        // Writes the same sections as Ekran in the same order, using the writer's "**" bold
        // marker. Text values are escaped with BelgeBicim.Kacis so their own characters are not
        // read as markup.
        var r = Hazirla(app, ogr);
        // The info values are escaped here; table rows are escaped by ToBoldRows.
        b.TanimTablosu([.. r.Bilgi.Select(x => (x.Item1, BelgeBicim.Kacis(x.Item2)))]);

        if (r.SonucSayisi > 0)
        {
            b.Kutu("Deneme net gelişimi (son " + r.SonucSayisi + " deneme)",
                k => k.Tablo(NetBaslik, ToBoldRows(r.Netler, kalin: 2), [2, 3, 4, 5, 6, 7]));
            // SonDeneme is always set when results exist; the ?? only satisfies its nullable type.
            b.Kutu("Son deneme ders netleri — " + BelgeBicim.Kacis(r.SonDeneme ?? ""),
                k => k.Tablo(DersBaslik, ToBoldRows(r.DersNetleri, kalin: 5), [1, 2, 3, 4, 5, 6]));
        }
        else
        {
            // With no results, a single text box stands in for both tables.
            b.Kutu("Deneme net gelişimi", "Bu öğrencinin deneme sonucu yok.");
        }

        // This box is always written, holding either the message or one labelled table per group.
        b.Kutu("Kazanım başarısı (son " + r.N + " deneme)", k =>
        {
            if (r.Kazanim.Count == 0)
            {
                k.Paragraf("Kazanım eşleşmeli soru verisi yok (cevap anahtarında kazanım seçilmemiş ya da sonuç yalnızca D/Y/B olarak girilmiş).");
            }

            foreach (var (grup, satirlar) in r.Kazanim)
            {
                var (_, ad, _) = Gruplar.First(x => x.k == grup);
                // Group labels come from the Gruplar constants and are wrapped in the bold marker
                // without escaping.
                k.Paragraf("**" + ad + "**");
                k.Tablo(KazanimBaslik, ToBoldRows(satirlar, kalin: 3), [2, 3]);
            }
        });

        // Only the rate is wrapped in bold markers, which is why Devam ends with a separator.
        b.Kutu("Devam durumu", r.Devam + "**" + r.DevamOran + "**");
        b.Kutu("Haftalık kişisel çalışma planı", k =>
        {
            if (r.Plan.Count == 0)
            {
                k.Paragraf("Zayıf ya da gelişmeli kazanım bulunmadı; mevcut tempoyla genel tekrar önerilir.");
                // Returning here leaves out the table and the total line.
                return;
            }

            // The plan table has no bold column.
            k.Tablo(PlanBaslik, ToBoldRows(r.Plan), [3, 4]);
            k.Paragraf("Toplam " + r.PlanDk + " dakika. Öncelik = (100 − başarı) × kazanımın sınavda çıkma "
                       + "ağırlığı; en öncelikli 8 kazanım seçildi.", kucuk: true);
        });
        b.Kutu("Rehber öğretmen değerlendirmesi", k =>
        {
            // The guidance note is free text typed by users, so it is escaped.
            k.Paragraf(BelgeBicim.Kacis(r.RehberNotu));
            k.Paragraf(r.Onay, kucuk: true);
        });
        b.Not(Not);
        // Ends with signature lines for the guidance teacher and the parent.
        b.Imzalar("Rehber öğretmen", "Veli");
    }

    /// <summary>Belge için hücreleri kaçışlanmış satırlar; kalin sırasındaki hücre kalın basılır.</summary>
    internal static IEnumerable<IReadOnlyList<string>> ToBoldRows(IEnumerable<string[]> l, int kalin = -1) =>
        l.Select(s => s.Select((h, i) => i == kalin ? "**" + BelgeBicim.Kacis(h) + "**" : BelgeBicim.Kacis(h)).ToArray());

    /// <summary>
    /// Returns the parameter as a long when it is numeric and 0 otherwise; callers treat 0 as "not
    /// given".
    /// </summary>
    private static long Sayi(SayfaBaglami b, string ad)
        => Cevir.SayisalMi(Metin(b.Al(ad))) ? Cevir.Tam(Metin(b.Al(ad))) : 0;

    /// <summary>
    /// Clears every page parameter before setting one, so opening a student drops the class and the
    /// reverse. If deger is 0 nothing is set; for example, Git(b, "sube", 0) leads to the empty
    /// prompt page.
    /// </summary>
    private static void Git(SayfaBaglami b, string? ad = null, long deger = 0)
    {
        b.Parametreler.Clear();
        if (ad is not null && deger != 0)
        {
            b.Parametreler[ad] = deger.ToString(Inv);
        }

        b.Yenile();
    }

    /// <summary>
    /// The page chooses its view in this order: a single student when one is found, otherwise a
    /// class that exists, otherwise a selection prompt.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        long ogrId = Sayi(b, "ogrenci");
        // A generic "id" parameter is accepted as the student id when the view parameter names the
        // student entity.
        if (ogrId == 0 && Metin(b.Al("v")) == "ogrenci")
        {
            ogrId = Sayi(b, "id");
        }

        long secili_sube = Sayi(b, "sube");
        // An id of 0 or an unknown id leaves ogr null, and the page then falls through to the
        // class or prompt view.
        var ogr = ogrId == 0 ? null : app.Bul("ogrenci", ogrId);
        // Guidance teachers can edit and approve even without the general permission from Yetkili.
        bool yetkili = Yetkili(app) || app.Kimlik.Rol == "rehber";

        // The picker lists students with status kayitli or donduruldu, sorted by name, up to 2000,
        // and preselects the open student.
        var ogrSec = UiFactory.Secim(null, app.Listele("ogrenci", new Kosul { ["durum"] = new[] { "kayitli", "donduruldu" } }, "ad ASC, soyad ASC", 2000)
            .Select(o => new SecimOgesi(o.Id.ToString(Inv), o.Metin("ad") + " " + o.Metin("soyad"))), ogr?.Id.ToString(Inv), "Öğrenci seçin");
        ogrSec.Width = 260;

        var subeler = app.Listele("sube", new Kosul { ["durum !="] = "kapandi" }, "kod ASC", 200);
        // The class picker is preselected only when no student report is open.
        var subeSec = UiFactory.Secim(null, subeler.Select(s => new SecimOgesi(s.Id.ToString(Inv), s.Metin("kod") + (s.Metin("ad").Length > 0 ? " · " + s.Metin("ad") : ""))),
            secili_sube != 0 && ogr is null ? secili_sube.ToString(Inv) : null, "Şube seçin (toplu)");
        subeSec.Width = 300;

        var secim = UiFactory.Kart(KrArayuz.Sarmal(ogrSec, UiFactory.Buton("Raporu aç", "ikincil", "grafik", () => Git(b, "ogrenci", Cevir.Tam(ogrSec.SeciliDeger))), subeSec,
            UiFactory.Buton("Şube listesi", "ikincil", "kullanicilar", () => Git(b, "sube", Cevir.Tam(subeSec.SeciliDeger)))));

        if (ogr is not null)
        {
            var panel = new List<UIElement> { secim, Ekran(app, ogr) };
            // The note editor and approval button are only built for authorized users.
            if (yetkili)
            {
                var not = UiFactory.UzunMetin("Rehber öğretmen notu (rapora basılır)", ogr.Metin("rehber_notu"));
                var onay = UiFactory.Buton("Notu kaydet ve raporu onayla", "ana", "onay", () =>
                {
                    // Permission is checked again when the button is clicked, not only when the
                    // page is drawn.
                    if (!Yetkili(app) && app.Kimlik.Rol != "rehber")
                    {
                        app.Bildir("hata", "Gelişim raporunu yalnızca rehber öğretmen onaylar."); return;
                    }

                    // One save stores the note (null when empty), today as the approval date and
                    // the current user as approver, replacing any earlier approval. The change is
                    // only announced and the page refreshed when Dene returns true.
                    if (KayitIslemleri.Dene(app, () =>
                    {
                        app.Kaydet("ogrenci", new Kayit
                        {
                            ["rehber_notu"] = Metin(not.Deger) is { Length: > 0 } g ? g : null,
                            ["rapor_onay_tarihi"] = ValueFormatter.Bugun(),
                            ["rapor_onaylayan"] = Uid(app),
                        }, ogr.Id);
                        app.Bildir("basari", "Rapor onaylandı; veliye gönderilebilir.");
                    }))
                    {
                        KayitIslemleri.Duyur("ogrenci", ogr.Id);
                        b.Yenile();
                    }
                });
                onay.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Add(UiFactory.Kart(UiFactory.Dikey(10, not, onay), "Rehber onayı"));
            }

            return new SayfaIcerigi(UiFactory.Dikey(16, [.. panel]), "Gelişim raporu — " + ogr.Metin("ad") + " " + ogr.Metin("soyad"))
            {
                Aksiyonlar =
                {
                    UiFactory.Buton("A4 yazdır", "ikincil", "yazdir", () =>
                    {
                        // Builds a new writer, fills it through Belge and exports it as a PDF
                        // named after the student and today's date.
                        var y = BelgeServisi.Yazici(app, "Öğrenci gelişim raporu", ogr.Metin("ad") + " " + ogr.Metin("soyad"), null, DateTime.Today);
                        Belge(y, app, ogr);
                        DisaAktar.Pdf(app, y, "Gelişim raporu - " + ogr.Metin("ad") + " " + ogr.Metin("soyad") + " - " + ValueFormatter.Bugun());
                    }),
                    UiFactory.Buton("Veliye bildir", "hayalet", "mesaj", () =>
                    {
                        // The announce and refresh run after VeliyeBildir returns, including when
                        // it refused because of a missing approval.
                        VeliyeBildir(app, ogr.Id);
                        KayitIslemleri.Duyur("mesaj_kaydi", 0);
                        b.Yenile();
                    }),
                },
            };
        }

        // Şube toplu görünümü.
        if (secili_sube != 0 && app.Bul("sube", secili_sube) is not null)
        {
            // ogrenciler and satirlar are always appended together, so row index i in the click
            // handler maps to ogrenciler[i].
            var ogrenciler = new List<Kayit>();
            var satirlar = new List<object[]>();
            // Enrollments of the class with status aktif or donduruldu, in enrollment-id order.
            foreach (var k in app.Db.Satirlar("SELECT k.`ogrenci_id` FROM `kayit` k WHERE k.`sube_id` = ? AND " +
                     "k.`durum` IN ('aktif','donduruldu') ORDER BY k.`id`", secili_sube))
            {
                var o = app.Bul("ogrenci", k.Tam("ogrenci_id"));
                if (o is null)
                {
                    // An enrollment whose student no longer exists is skipped, which keeps both
                    // lists aligned.
                    continue;
                }

                ogrenciler.Add(o);
                // The newest result by exam date, or null when the student has none, in which case
                // three cells show dashes.
                var s = app.Db.Satir("SELECT r.`toplam_net`, r.`onceki_net_farki`, r.`sube_sira` FROM `deneme_sonuc` r " +
                    "JOIN `deneme_sinavi` d ON d.`id` = r.`deneme_sinavi_id` WHERE r.`ogrenci_id` = ? " +
                    "ORDER BY d.`tarih` DESC LIMIT 1", o.Id);
                // The weakness count uses the helper's default exam range, which reads the same
                // analiz_deneme_sayisi setting as n in the single report.
                int zayif = KazanimBasarisi(app, o.Id).Values.Count(x => BasariSinifi(x.Basari, x.Soru) == "zayif");
                // The attendance summary supplies the absence rate for the row.
                var dv = DevamOzetiAl(app, o.Id);
                // Cells mix plain text and badge elements, which is why rows are object arrays.
                satirlar.Add([
                    o.Metin("ad") + " " + o.Metin("soyad"),
                    s is null ? "—" : ValueFormatter.SayiKisa(s["toplam_net"]),
                    s is null || s["onceki_net_farki"] is null ? "—" : ValueFormatter.SayiKisa(s["onceki_net_farki"]),
                    s is null ? "—" : s.Metin("sube_sira"),
                    zayif > 0 ? UiFactory.Rozet(zayif.ToString(Inv), "kirmizi") : "0",
                    "%" + ValueFormatter.SayiKisa(dv.Oran, 1),
                    !o.Bos("rapor_onay_tarihi")
                        ? UiFactory.Rozet("Onaylı " + ValueFormatter.TarihBicim(o["rapor_onay_tarihi"]), "yesil")
                        : UiFactory.Rozet("Onay bekliyor", "sari"),
                ]);
            }

            // Clicking a row opens that student's report through Git.
            var p = UiFactory.Tablo(
                [new TabloSutunu("Öğrenci", false, "2*"), new TabloSutunu("Son net", true), new TabloSutunu("Fark", true),
                 new TabloSutunu("Şube sırası", true), new TabloSutunu("Zayıf kazanım", true),
                 new TabloSutunu("Devamsızlık", true), new TabloSutunu("Rapor")],
                satirlar, null, i => Git(b, "ogrenci", ogrenciler[i].Id), "Şubede etkin öğrenci yok.", true, null, false);
            // The class view has no page title of its own; the class name is the card heading.
            return new SayfaIcerigi(UiFactory.Dikey(16, secim,
                UiFactory.Kart(UiFactory.GenisTablo(p, 760), app.GorunumAdi("sube", secili_sube))), null)
            {
                Aksiyonlar =
                {
                    UiFactory.Buton("Şubenin tüm raporlarını yazdır", "ana", "yazdir", () => SubeYazdir(app, secili_sube)),
                },
            };
        }

        // With no valid student or class, only the pickers and a prompt are shown.
        return UiFactory.Dikey(16, secim,
            UiFactory.Kart(UiFactory.Bos("Rapor için bir öğrenci ya da veli toplantısı için bir şube seçin.", "grafik"), null));
    }

    // ---------------------------------------------------------------- Belge paketi

    /// <summary>Şubeye ait etkin öğrencilerin raporları tek belgede.</summary>
    public static BelgeYazici SubeBelgesi(Uygulama app, long subeId)
    {
        // Builds one document holding the reports of every current student in the class.
        var y = BelgeServisi.Yazici(app, "Şube gelişim raporları", app.GorunumAdi("sube", subeId), null, DateTime.Today);
        // Uses the same enrollment filter and order as the class table.
        var liste = app.Db.KolonTam("SELECT `ogrenci_id` FROM `kayit` WHERE `sube_id` = ? AND " +
            "`durum` IN ('aktif','donduruldu') ORDER BY `id`", subeId);
        // A page break goes before each report except the first. If no student is written, ilk
        // stays true and a message is written instead.
        bool ilk = true;
        foreach (long id in liste)
        {
            if (app.Bul("ogrenci", id) is not { } o)
            {
                continue;
            }

            if (!ilk)
            {
                y.SayfaSonu();
            }

            ilk = false;
            // Each report starts with a section titled with the student's name.
            y.Bolum(o.Metin("ad") + " " + o.Metin("soyad"));
            Belge(y, app, o);
        }

        if (ilk)
        {
            y.Paragraf("Şubede etkin öğrenci yok.");
        }

        return y;
    }

    /// <summary>
    /// Builds the class document and exports it as a PDF named after the class and today's date.
    /// </summary>
    private static void SubeYazdir(Uygulama app, long subeId)
        => DisaAktar.Pdf(app, SubeBelgesi(app, subeId),
            "Şube gelişim raporları - " + app.GorunumAdi("sube", subeId) + " - " + ValueFormatter.Bugun());

    /// <summary>
    /// Son denemeden sonra onaylanmış raporu veliye bildirmek için mesaj kaydı oluşturur.
    /// </summary>
    public static void VeliyeBildir(Uygulama app, long ogrId)
    {
        // Returns silently when the student no longer exists.
        var o = app.Bul("ogrenci", ogrId);
        if (o is null)
        {
            return;
        }

        // Date of the student's latest exam as text, or an empty string when there are no results.
        string sonDeneme = app.Db.DegerMetin(
            "SELECT MAX(d.`tarih`) FROM `deneme_sonuc` r JOIN `deneme_sinavi` d " +
            "ON d.`id` = r.`deneme_sinavi_id` WHERE r.`ogrenci_id` = ?", o.Id) ?? "";
        // Refuses when there is no approval, or when the approval date sorts before the latest
        // exam date. The comparison is ordinal text, so an approval on the exam day counts as
        // equal and passes. With no results, an approval is all that is needed.
        if (o.Bos("rapor_onay_tarihi")
            || (sonDeneme.Length > 0 && string.CompareOrdinal(o.Metin("rapor_onay_tarihi"), sonDeneme) < 0))
        {
            app.Bildir("hata", "Rapor rehber öğretmen tarafından (son denemeden sonra) onaylanmadan veliye gönderilemez.");
            return;
        }

        try
        {
            // Saves a parent-message record with the progress report template, linked back to the
            // student, using the silent save option.
            long id = app.Kaydet("mesaj_kaydi", new Kayit
            {
                ["ogrenci_id"] = o.Id, ["sablon"] = "gelisim_raporu", ["ileti_turu"] = "bilgilendirme",
                ["kaynak_varlik"] = "ogrenci", ["kaynak_id"] = o.Id,
            }, null, null, KaydetSecenek.SessizSecenek);
            var mesaj = app.Bul("mesaj_kaydi", id);
            // The record is read back after saving: status "hazirlandi" is reported as success,
            // and any other status as a warning with the record's error text.
            app.Bildir(mesaj.Metin("durum") == "hazirlandi" ? "basari" : "uyari",
                mesaj.Metin("durum") == "hazirlandi"
                ? "Veli bildirimi hazırlandı (Veli mesaj kaydı)."
                : "Mesaj gönderilemez: " + mesaj.Metin("hata_mesaji"));
        }
        catch (Hata h)
        {
            // Only Hata exceptions are caught and shown; any other exception reaches the caller.
            app.Bildir("hata", h.Message);
        }
    }

}
