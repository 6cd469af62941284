using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace KursRota;

/// <summary>Deneme içe aktarma: önizleme/eşleştirme ve sınav analizi.</summary>
public static class DenemeIceAktarSayfasi
{
    /// <summary>
    /// Reads the named page parameter and converts it to a whole number. A missing or non-numeric
    /// value gives 0, and callers treat 0 as "no record".
    /// </summary>
    private static long Sayi(SayfaBaglami b, string ad) =>
        Cevir.SayisalMi(CourseTools.Metin(b.Al(ad))) ? Cevir.Tam(CourseTools.Metin(b.Al(ad)!)) : 0;

    /// <summary>
    /// Clears every page parameter, so format, template, pasted content and the preview flag are
    /// all dropped. It then keeps only the exam id and redraws the page. Because "onizle" is gone,
    /// the redraw lands on the analysis view. With 0 it lands on the bare selection screen.
    /// </summary>
    private static void Git(SayfaBaglami b, long denemeId)
    {
        // Clearing first matters: otherwise a leftover "onizle"=1 would reopen the preview after
        // saving or cancelling.
        b.Parametreler.Clear();
        if (denemeId != 0) b.Parametreler["deneme"] = denemeId.ToString(CourseTools.Inv);
        b.Yenile();
    }

    /// <summary>
    /// Entry point for the page. It works out which exam is open, then the file format and column
    /// template. It hands off to the preview when "onizle" is "1" and to the analysis otherwise.
    /// The format and template values either come from the preview button's parameters or fall back
    /// to what was saved on the exam.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        long id = Sayi(b, "deneme");
        // Fallback for when the page was opened with the generic "v"/"id" pair instead of the
        // "deneme" parameter.
        if (id == 0 && CourseTools.Metin(b.Al("v")) == "deneme_sinavi") id = Sayi(b, "id");
        var deneme = id != 0 ? app.Bul("deneme_sinavi", id) : null;

        // The selector lists at most 200 exams, newest first, labelled "date · name". The open
        // exam, if any, is preselected.
        var secimKutu = UiFactory.Secim(null, app.Listele("deneme_sinavi", new Kosul(), "tarih DESC",
                200).Select(d => new SecimOgesi(d.Id.ToString(CourseTools.Inv),
                $"{ValueFormatter.TarihBicim(d["tarih"])} · {d.Metin("ad")}")),
            deneme?.Id.ToString(CourseTools.Inv), "Deneme seçin");
        secimKutu.Width = 340;
        // The "Aç" button navigates through Git with the selected id, so any preview state is
        // discarded.
        var secimKart = UiFactory.Kart(UiFactory.Yatay(8, secimKutu,
            UiFactory.Buton("Aç", "ikincil", "ileri", () => Git(b, Cevir.Tam(secimKutu.SeciliDeger)))));
        // Without an exam, only the selector and an empty-state card are shown. Nothing below
        // runs.
        if (deneme == null)
            return UiFactory.Dikey(16, secimKart, UiFactory.Kart(UiFactory.Bos(
                "İçe aktarma ve analiz için bir deneme sınavı seçin.", "hedef")));

        var anahtar = CourseTools.Anahtar(app, deneme.Id);
        // The saved format defaults to "csv" when the exam has none recorded.
        string kayitliBicim = deneme.Metin("aktarma_bicimi").Length > 0 ? deneme.Metin("aktarma_bicimi") : "csv";
        // A format passed in the parameters wins over the saved one.
        string bicim = CourseTools.Metin(b.Al("bicim")) is { Length: > 0 } verilenBicim ? verilenBicim : kayitliBicim;
        // Any value other than "csv" or "txt" is forced to "csv". For example, "xlsx" becomes
        // "csv".
        if (bicim != "csv" && bicim != "txt") bicim = "csv";
        // Template priority: parameter first. Next comes the saved template, but only when the
        // saved format equals the chosen one. Otherwise a default is built from the format and the
        // answer-key question count. Example: saved format txt, chosen csv, so the default csv
        // template is used.
        string sablon = CourseTools.Metin(b.Al("sablon")) is { Length: > 0 } verilenSablon ? verilenSablon
            : (kayitliBicim == bicim && deneme.Metin("ice_aktarma_sablonu").Length > 0
                ? deneme.Metin("ice_aktarma_sablonu") : CourseTools.VarsayilanSablon(bicim, anahtar.Count));
        string icerik = b.Al("icerik") ?? string.Empty;

        if (CourseTools.Metin(b.Al("onizle")) == "1")
            return Onizleme(app, b, secimKart, deneme, anahtar, bicim, sablon, icerik);
        return Analiz(app, b, secimKart, deneme, anahtar, bicim, sablon);
    }

    // ÖNİZLEME/EŞLEŞTİRME

    private static object Onizleme(Uygulama app, SayfaBaglami b, System.Windows.UIElement secim,
        Kayit deneme, List<Kayit> anahtar, string bicim, string sablon, string icerik)
    {
        // Parses the pasted content into rows. Row index i is the shared key for eslesme, kutular
        // and rows below, so the three lists must stay in the same order.
        var satirlar = CourseTools.Ayristir(icerik, bicim, sablon);
        var ogrenciler = CourseTools.EslesmeListesi(app, deneme);
        // Each row's automatic match. Item1 is the matched student id, or null when nothing
        // matched.
        var eslesme = satirlar.Select(s => CourseTools.OgrenciEsle(s, ogrenciler)).ToList();
        // One option list, shared by every row's student box.
        var ogrSecim = ogrenciler.Select(o => new SecimOgesi(o.Id.ToString(CourseTools.Inv),
            $"{o.Metin("ad")} {o.Metin("soyad")} ({o.Metin("ogrenci_no")})")).ToList();

        // Each row's box is kept so the save handler can read the user's final choice at the same
        // index i.
        var kutular = new List<SecimAlani>();
        var rows = new List<object[]>();
        int eslesmeyen = 0;
        for (int i = 0; i < satirlar.Count; i++)
        {
            var s = satirlar[i];
            long? otomatik = eslesme[i].Item1;
            // Unmatched rows are counted for the warning banner at the top.
            if (otomatik == null) eslesmeyen++;
            // The box is preselected with the automatic match. No selection means the row will be
            // skipped on save.
            var kutu = UiFactory.Secim(null, ogrSecim, otomatik?.ToString(CourseTools.Inv), "— Atla —");
            kutu.MinWidth = 220;
            kutular.Add(kutu);
            // Answers are cut to 40 characters and shown in a monospaced font so answer positions
            // line up between rows.
            var cevapHucre = UiFactory.Yazi(ValueFormatter.Kisalt(s.Cevap, 40));
            cevapHucre.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            // Row cells: ordinal, number from the file, name (or TCKN when the name is empty),
            // answers, student box, badge. The badge shows the automatic result only, not later
            // manual changes.
            rows.Add(new object[]
            {
                (i + 1).ToString(CourseTools.Inv),
                s.No,
                s.Ad.Length > 0 ? s.Ad : s.Tckn,
                cevapHucre,
                kutu,
                otomatik != null ? UiFactory.Rozet("Eşleşti", "yesil", true) : UiFactory.Rozet("Bulunamadı", "kirmizi", true)
            });
        }

        // Save handler. It writes all results and the exam's format/template inside one
        // app.Db.Islem call. The success message is shown only when no exception escaped.
        var kaydet = UiFactory.Buton("Sonuçları içe aktar", "ana", "onay", () =>
        {
            int dolu = 0, atlanan = 0;
            try
            {
                app.Db.Islem(() =>
                {
                    // Each student can be written at most once per import. Example: rows 3 and 7
                    // both resolve to student 42, so row 3 is saved and row 7 counts as skipped.
                    var yazilan = new HashSet<long>();
                    for (int i = 0; i < satirlar.Count; i++)
                    {
                        var s = satirlar[i];
                        long? otomatik = eslesme[i].Item1;
                        string durum = "eslesti";
                        // The box value overrides the automatic match. If the user chose a
                        // different student, the status becomes "elle_eslesti". This also applies
                        // when there was no automatic match: null turns into 0, which differs from
                        // any chosen id.
                        long secilen = Cevir.Tam(kutular[i].SeciliDeger);
                        if (secilen != 0 && secilen != otomatik.GetValueOrDefault()) durum = "elle_eslesti";
                        // A cleared box gives 0, which turns into null, so the row is skipped even
                        // if it had matched automatically.
                        otomatik = secilen != 0 ? secilen : null;
                        if (otomatik == null || !yazilan.Add(otomatik.Value))
                        { atlanan++; continue; }
                        // Besides the answer string, the match status and the score read from the
                        // file are stored with each result.
                        CourseTools.SonucKaydet(app, deneme, otomatik.Value, s.Cevap,
                            new Kayit { ["eslesme_durumu"] = durum, ["dosya_puani"] = s.Puan });
                        dolu++;
                    }
                    // Saving the format and template on the exam makes them the defaults that Ciz
                    // picks up next time.
                    app.Kaydet("deneme_sinavi", new Kayit
                    {
                        ["aktarma_bicimi"] = bicim,
                        ["ice_aktarma_sablonu"] = sablon
                    }, deneme.Id);
                });
            }
            catch (DogrulamaHatasi h)
            {
                // Validation errors list each message joined with " · ". The page then returns to
                // analysis, and the pasted content is lost.
                app.Bildir("hata", "Aktarım tamamlanamadı: " + string.Join(" · ", h.Hatalar.Values));
                Git(b, deneme.Id); return;
            }
            catch (Hata h)
            {
                app.Bildir("hata", "Aktarım tamamlanamadı: " + h.Message);
                Git(b, deneme.Id); return;
            }
            // Example: 18 saved and 2 skipped gives "18 öğrencinin sonucu içe aktarıldı, 2 satır
            // atlandı. …". The skipped part is omitted when it is 0.
            app.Bildir("basari", dolu + " öğrencinin sonucu içe aktarıldı"
                + (atlanan > 0 ? ", " + atlanan + " satır atlandı" : "") + ". Sıralar ve kazanım analizi güncellendi.");
            KayitIslemleri.Duyur("deneme_sonuc");
            Git(b, deneme.Id);
        });

        // Six columns, in the same order as the cells built for each row above.
        var liste = UiFactory.Tablo(new[]
        {
            new TabloSutunu("#", false, "Auto"), new TabloSutunu("Dosyadaki no", false, "Auto"),
            new TabloSutunu("Ad / TCKN", false, "1.2*"), new TabloSutunu("Cevaplar", false, "1.4*"),
            new TabloSutunu("Öğrenci", false, "1.6*"), new TabloSutunu("", false, "Auto")
        }, rows);

        // Shows a warning when any row is unmatched and a success note otherwise. "Vazgeç" goes
        // back through Git without saving anything.
        return new SayfaIcerigi(UiFactory.Dikey(16, secim,
            eslesmeyen > 0
                ? UiFactory.Uyari(eslesmeyen + " satır öğrenciyle eşleşmedi; listeden seçin ya da atlayın.", "uyari")
                : UiFactory.Uyari("Tüm satırlar öğrenciyle eşleşti.", "basari"),
            UiFactory.Kart(UiFactory.GenisTablo(liste, minGenislik: 900), "Önizleme (" + satirlar.Count + " satır)",
                UiFactory.Yatay(6, UiFactory.Buton("Vazgeç", "hayalet", "geri", () => Git(b, deneme.Id)), kaydet))),
            "İçe aktarma önizleme — " + deneme.Metin("ad"));
    }

    // ANALİZ

    private static object Analiz(Uygulama app, SayfaBaglami b, System.Windows.UIElement secim,
        Kayit deneme, List<Kayit> anahtar, string bicim, string sablon)
    {
        var kart = new List<System.Windows.UIElement> { secim };
        // Results come sorted by institution rank and then id, at most 2000. This order is what
        // makes the later Take(15) the top fifteen.
        var sonuclar = app.Listele("deneme_sonuc", new Kosul { ["deneme_sinavi_id"] = deneme.Id },
            "kurum_sira ASC, id ASC", 2000);
        // The top-score statistic falls back to "—" when there are no results, because Max over an
        // empty list would throw.
        kart.Add(UiFactory.DengeliIzgara(new[]
        {
            UiFactory.Istatistik("Soru", anahtar.Count.ToString(CourseTools.Inv), "liste", "mavi",
                anahtar.Count(s => !s.Bos("kazanim_id")) + " tanesi kazanıma eşli"),
            UiFactory.Istatistik("Katılan", sonuclar.Count.ToString(CourseTools.Inv), "kullanicilar", "mor"),
            UiFactory.Istatistik("Ortalama net", ValueFormatter.SayiKisa(deneme["ortalama_net"], 2), "hedef", "yesil"),
            UiFactory.Istatistik("En yüksek net", sonuclar.Count > 0
                ? ValueFormatter.SayiKisa(sonuclar.Max(r => r.Ondalik("toplam_net")), 2) : "—", "yildiz", "turuncu")
        }));
        // An empty answer key leaves the import unusable. The preview button below refuses to run
        // in that case.
        if (anahtar.Count == 0)
            kart.Add(UiFactory.Uyari("Bu denemenin cevap anahtarı girilmemiş. Deneme kartını düzenleyip soru satırlarını (ders, soru no, doğru cevap, kazanım) girin.", "uyari"));

        var bicimSec = UiFactory.Secim("Dosya biçimi",
            new[] { new SecimOgesi("csv", "Yayınevi Excel / CSV"), new SecimOgesi("txt", "Optik okuyucu TXT (sabit genişlik)") }, bicim);
        var sablonKutu = UiFactory.Metin("Kolon şablonu", sablon);
        // A sample line built from the first 12 correct answers, shown in the content box as an
        // example of the expected layout.
        string ornekSoru = anahtar.Count > 0 ? string.Concat(anahtar.Take(12).Select(s => s.Metin("dogru_cevap"))) + "…" : string.Empty;
        var icerikKutu = UiFactory.UzunMetin("ya da dosya içeriğini yapıştırın",
            content: "OGR-2026-0005;Ada Tekin;" + ornekSoru);
        // Changing the format rebuilds the template. The saved template returns only if it belongs
        // to the newly chosen format.
        bicimSec.Degisti += (_, _) =>
        {
            string d = bicimSec.SeciliDeger ?? "csv";
            sablonKutu.Deger = DenemeSablonu(deneme, d, anahtar.Count);
        };

        // Reads the chosen file as bytes and decodes it through CourseTools.Utf8 into the content
        // box. Only IOException is caught and reported.
        var dosyaSec = UiFactory.Buton("Sonuç dosyası seç…", "ikincil", "yukle", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            { Filter = "Sonuç dosyası (*.csv;*.txt;*.dat)|*.csv;*.txt;*.dat|Tüm dosyalar (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            try { icerikKutu.Deger = CourseTools.Utf8(System.IO.File.ReadAllBytes(dlg.FileName)); }
            catch (System.IO.IOException ex) { app.Bildir("hata", "Dosya okunamadı: " + ex.Message); }
        });
        // The hint follows the format from the page state, not the live selector, so it changes
        // only after the page redraws.
        string ipucu = bicim == "txt"
            ? "Optik TXT: her satır sabit genişlikte. Şablon: alan=başlangıç kolonu,uzunluk (ör. " + CourseTools.VarsayilanSablon("txt", anahtar.Count) + "). Boşluk ya da * boş cevap sayılır."
            : "CSV / Excel (CSV olarak kaydedin): ayıraç ; , ya da sekme. Şablon: alan=kolon sırası (ör. " + CourseTools.VarsayilanSablon("csv", anahtar.Count) + "). Başlık satırı varsa atlanır. tckn alanı da kullanılabilir.";
        // Checks everything before going to the preview. It needs an answer key, and it parses
        // once so content yielding zero rows is rejected on the spot. Then it stores format,
        // template, content and "onizle"=1 as parameters and redraws, and Ciz routes to Onizleme.
        var onizle = UiFactory.Buton("Önizle ve eşleştir", "ana", "yukle", () =>
        {
            if (anahtar.Count == 0)
            { app.Bildir("hata", "Önce denemenin cevap anahtarını (soru, doğru cevap, kazanım) girin."); return; }
            // Anything the live selector holds other than "txt" is treated as "csv".
            string fmt = bicimSec.SeciliDeger == "txt" ? "txt" : "csv";
            // An empty template box falls back to the default for the chosen format and question
            // count.
            string secilenSablon = CourseTools.Metin(sablonKutu.Deger) is { Length: > 0 } s1 ? s1 : CourseTools.VarsayilanSablon(fmt, anahtar.Count);
            string ic = icerikKutu.Deger ?? string.Empty;
            if (CourseTools.Ayristir(ic, fmt, secilenSablon).Count == 0)
            { app.Bildir("uyari", "Dosyada okunabilir satır bulunamadı. Biçimi ve kolon şablonunu kontrol edin."); return; }
            b.Parametreler.Clear();
            b.Parametreler["deneme"] = deneme.Id.ToString(CourseTools.Inv);
            b.Parametreler["bicim"] = fmt;
            b.Parametreler["sablon"] = secilenSablon;
            b.Parametreler["icerik"] = ic;
            b.Parametreler["onizle"] = "1";
            b.Yenile();
        });
        onizle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        var yigin = UiFactory.Dikey(10,
            UiFactory.Form((bicimSec, 6), (sablonKutu, 6), (icerikKutu, 12)),
            KrArayuz.Sarmal(dosyaSec),
            UiFactory.Ipucu(ipucu + " Cevap dizisindeki sıra, cevap anahtarındaki satır sırasıdır."),
            onizle);
        // The re-score button appears only when results exist. It rescores every stored result
        // that has a non-empty answer string against the current key, passing the result's own id
        // so the existing record is updated.
        var yenile = sonuclar.Count > 0 ? UiFactory.Buton("Yeniden puanla", "hayalet", "yenile",
            () =>
            {
                int n = 0;
                // The success message and announcement only show when KayitIslemleri.Dene reports
                // success. The page is redrawn either way.
                if (KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
                {
                    foreach (var s in app.Listele("deneme_sonuc",
                        new Kosul { ["deneme_sinavi_id"] = deneme.Id }, "id ASC", 2000))
                    {
                        if (s.Metin("cevap_dizisi").Length == 0) continue;
                        CourseTools.SonucKaydet(app, deneme, s.Tam("ogrenci_id"), s.Metin("cevap_dizisi"),
                            new Kayit(), s.Id);
                        n++;
                    }
                })))
                {
                    app.Bildir("basari", n + " sonuç güncel cevap anahtarıyla yeniden puanlandı.");
                    KayitIslemleri.Duyur("deneme_sonuc");
                }
                Git(b, deneme.Id);
            }, "Cevap anahtarı değiştiyse kayıtlı cevap dizilerini yeniden puanlar") : null;
        kart.Add(UiFactory.Kart(yigin, "Sonuç dosyası yükle", yenile));
        string altBaslik = ValueFormatter.TarihBicim(deneme["tarih"]) + " · " + deneme.Metin("yayin");

        // With no results, the ranking, the map and the question analysis are all skipped.
        if (sonuclar.Count == 0)
            return new SayfaIcerigi(UiFactory.Dikey(16, kart.ToArray()), "Deneme — " + deneme.Metin("ad"))
            { AltBaslik = altBaslik };

        // Sınav sırası.
        var dersler = anahtar.Select(s => s.Metin("ders")).Distinct().ToList();
        // The first 15 results in rank order. The row-click handler indexes this same list.
        var ilk15 = sonuclar.Take(15).ToList();
        var siralamaRows = new List<object[]>();
        foreach (var d in ilk15)
        {
            // Nets per course from the result's line items. If a course appears more than once,
            // the last line's net is used.
            var dersNetleri = app.Kalemler("deneme_sonuc", d.Id).GroupBy(k => k.Metin("ders"))
                .ToDictionary(g => g.Key, g => g.Last()["net"]);
            var fark = d["onceki_net_farki"];
            var hucreler = new List<object?>
            {
                d.Metin("kurum_sira"),
                app.GorunumAdi("ogrenci", d.Tam("ogrenci_id")),
                d.Bos("sube_id") ? "—" : app.GorunumAdi("sube", d.Tam("sube_id"))
            };
            // One cell per course, in the same order as the course columns added to the header,
            // with "—" when the result has no net for that course.
            hucreler.AddRange(dersler.Select(ad => dersNetleri.TryGetValue(ad, out var nv) ? ValueFormatter.SayiKisa(nv, 2) : "—"));
            hucreler.Add(UiFactory.Kalin(ValueFormatter.SayiKisa(d["toplam_net"], 2)));
            hucreler.Add(ValueFormatter.SayiKisa(d["tahmini_puan"], 2));
            // Only positive differences get a "+". Zero shows green with no sign, and negatives
            // show red.
            hucreler.Add(fark != null ? UiFactory.Rozet((Cevir.Ondalik(fark) > 0 ? "+" : "") + ValueFormatter.SayiKisa(fark, 2),
                Cevir.Ondalik(fark) >= 0 ? "yesil" : "kirmizi", true) : "—");
            siralamaRows.Add(hucreler.ToArray());
        }
        var siralamaSutun = new List<TabloSutunu>
        {
            new TabloSutunu("Sıra", true), new TabloSutunu("Öğrenci", false, "1.5*"), new TabloSutunu("Şube", false)
        };
        siralamaSutun.AddRange(dersler.Select(ad => new TabloSutunu(CourseTools.DersAdi(ad), true)));
        siralamaSutun.AddRange(new[] { new TabloSutunu("Net", true), new TabloSutunu("Puan", true), new TabloSutunu("Fark", true) });
        // Clicking row i opens ilk15[i]. This works because rows were added in the same order.
        var siralamaTablo = UiFactory.Tablo(siralamaSutun, siralamaRows, onSec: i => Gezgin.Ac("deneme_sonuc", ilk15[i].Id));
        // The minimum width grows by 80 per course. Example: 4 courses gives 760 + 320 = 1080.
        kart.Add(UiFactory.Kart(UiFactory.GenisTablo(siralamaTablo, 760 + dersler.Count * 80),
            "Sıralama (ilk 15)",
            UiFactory.Buton("Tüm sonuçlar", "hayalet", "liste", () => Gezgin.Liste("deneme_sonuc", new { deneme_sinavi_id = deneme.Id }))));

        // Şube × kazanım başarı haritası.
        var kazanimAnahtar = new Dictionary<long, long>();
        // Maps question id to kazanım id. Questions with no kazanım, or with iptal = 1, are left
        // out of the map.
        foreach (var a in anahtar)
            if (!a.Bos("kazanim_id") && a.Tam("iptal") != 1) kazanimAnahtar[a.Id] = a.Tam("kazanim_id");
        // Nested counts: kazanım, then şube, then (questions asked, correct). The sorted set fixes
        // the şube column order by id, and şube 0 becomes the "Şubesiz" column.
        var haritaSS = new Dictionary<long, Dictionary<long, (long soru, long dogru)>>();
        var subeler = new SortedSet<long>();
        // Per-question (total, correct) across all results. These are counted even for cancelled
        // or unlinked questions.
        var soruOran = new Dictionary<long, (long toplam, long dogru)>();
        var yanlisDag = new Dictionary<long, Dictionary<char, int>>();
        foreach (var sonuc in sonuclar)
        {
            long sube = sonuc.Tam("sube_id");
            subeler.Add(sube);
            // Only dogru == 1 counts as correct. Example: question 5 correct in 2 of 3 results
            // gives (3, 2).
            foreach (var (soruId, dogru) in CourseTools.SoruSonuclariCoz(sonuc.Metin("soru_sonuclari")))
            {
                var so = soruOran.TryGetValue(soruId, out var x) ? x : (0L, 0L);
                soruOran[soruId] = (so.Item1 + 1, so.Item2 + (dogru == 1 ? 1 : 0));
                if (!kazanimAnahtar.TryGetValue(soruId, out long kz)) continue;
                if (!haritaSS.TryGetValue(kz, out var satir))
                    haritaSS[kz] = satir = new Dictionary<long, (long soru, long dogru)>();
                var hucre = satir.TryGetValue(sube, out var y) ? y : (0L, 0L);
                satir[sube] = (hucre.Item1 + 1, hucre.Item2 + (dogru == 1 ? 1 : 0));
            }
            // Hangi şıkkın yanlış işaretlendiği (cevap dizisinden) — soru bazında analiz kartı.
            string cevaplar = sonuc.Metin("cevap_dizisi").ToUpperInvariant();
            // Position i in the answer string is matched to key row i. Positions past the end of
            // the string count as blank.
            for (int i = 0; i < anahtar.Count; i++)
            {
                char c = i < cevaplar.Length ? cevaplar[i] : ' ';
                // Only letters A to E that differ from the correct answer are tallied. Blanks and
                // other marks are ignored.
                if (!"ABCDE".Contains(c) || c.ToString() == anahtar[i].Metin("dogru_cevap")) continue;
                if (!yanlisDag.TryGetValue(anahtar[i].Id, out var d))
                    yanlisDag[anahtar[i].Id] = d = new Dictionary<char, int>();
                d[c] = d.TryGetValue(c, out int n) ? n + 1 : 1;
            }
        }
        if (haritaSS.Count > 0)
        {
            // Loads only the kazanım records that have data, sorted by course and code. Every
            // loaded id is therefore a key of haritaSS.
            var kazanimlar = app.Listele("kazanim", new Kosul { ["id"] = haritaSS.Keys.ToArray() },
                "ders ASC, kod ASC", 500);
            var haritaSutun = new List<TabloSutunu> { new TabloSutunu("Kazanım", false, "3*") };
            haritaSutun.AddRange(subeler.Select(sb => new TabloSutunu(sb != 0 ? app.GorunumAdi("sube", sb) : "Şubesiz", true)));
            haritaSutun.Add(new TabloSutunu("Kurum", true));
            var haritaRows = new List<object[]>();
            foreach (var k in kazanimlar)
            {
                var ys = new List<object?>
                {
                    UiFactory.IkiSatir(k.Metin("kod") + " " + ValueFormatter.Kisalt(k.Metin("ad"), 60), CourseTools.DersAdi(k.Metin("ders")))
                };
                long tD = 0, tS = 0;
                foreach (long sb in subeler)
                {
                    // A şube with no answers for this kazanım gets null, which shows as "—".
                    var h = haritaSS[k.Id].TryGetValue(sb, out var hh) ? hh : ((long soru, long dogru)?)null;
                    ys.Add(PercentBadge(h));
                    // The institution column sums every şube. Example: (10 asked, 6 correct) plus
                    // (10, 9) gives (20, 15), which is 75%.
                    tD += h?.dogru ?? 0; tS += h?.soru ?? 0;
                }
                ys.Add(PercentBadge((tS, tD)));
                haritaRows.Add(ys.ToArray());
            }
            kart.Add(UiFactory.Kart(UiFactory.Dikey(8,
                UiFactory.GenisTablo(UiFactory.Tablo(haritaSutun, haritaRows), 600 + subeler.Count * 90),
                UiFactory.Ipucu("Kırmızı < %50 · sarı %50–70 · yeşil ≥ %70 (kazanıma eşli soruların doğru yüzdesi).")),
                "Şube × kazanım başarı haritası"));
        }
        else
            kart.Add(UiFactory.Uyari("Kazanım analizi için cevap anahtarındaki sorulara kazanım seçin ve sonuçları cevap dizisiyle içe aktarın (yalnızca D/Y/B sayıları girilen sonuçlarda kazanım analizi yapılamaz).", "bilgi"));

        // Analiz kartı: doğru oranı en düşük sorular; her birinin dersi, doğru cevabı,
        // en çok işaretlenen yanlış şıkkı ve kazanımı.
        var soruAnalizi = new List<(decimal oran, object[] cells)>();
        foreach (var s in anahtar)
        {
            // Questions with no recorded result are left out of the analysis.
            if (!soruOran.TryGetValue(s.Id, out var x) || x.toplam == 0) continue;
            // The wrong options are sorted by count, so element 0 is the most often marked wrong
            // letter.
            var secenekler = yanlisDag.TryGetValue(s.Id, out var d)
                ? d.OrderByDescending(kv => kv.Value).ToList()
                : new List<KeyValuePair<char, int>>();
            // Example: 3 correct out of 12 gives 25, shown with a red badge because the ratio is
            // below 0.5.
            decimal oran = (decimal)x.dogru / x.toplam * 100;
            soruAnalizi.Add((oran, new object[]
            {
                CourseTools.DersAdi(s.Metin("ders")) + " " + s.Metin("soru_no"),
                s.Metin("dogru_cevap"),
                secenekler.Count > 0 ? secenekler[0].Key + " (" + secenekler[0].Value + ")" : "—",
                s.Bos("kazanim_id") ? "—" : app.GorunumAdi("kazanim", s.Tam("kazanim_id")),
                UiFactory.Rozet("%" + ValueFormatter.SayiKisa(oran, 0), ((decimal)x.dogru / x.toplam) < 0.5m ? "kirmizi" : "yesil", true)
            }));
        }
        // Sorting ascending by rate and taking 10 keeps the least-answered-correctly questions.
        kart.Add(UiFactory.Kart(UiFactory.Tablo(new[]
        {
            new TabloSutunu("Soru", false), new TabloSutunu("Doğru", false),
            new TabloSutunu("En çok işaretlenen yanlış", false), new TabloSutunu("Kazanım", false, "*"),
            new TabloSutunu("Doğru %", true)
        }, soruAnalizi.OrderBy(x => x.oran).Take(10).Select(x => x.cells).ToList(),
            null, null, "Soru bazında veri yok.", true, null, true),
            "En çok yanlış yapılan 10 soru"));
        return new SayfaIcerigi(UiFactory.Dikey(16, kart.ToArray()), "Deneme — " + deneme.Metin("ad"))
        {
            // The wrong-answer coefficient is shown with up to 4 decimal places.
            AltBaslik = altBaslik + " · yanlış katsayısı " + ValueFormatter.SayiKisa(deneme["yanlis_katsayisi"], 4),
            Aksiyonlar = { UiFactory.Buton("Deneme kartı", "hayalet", "belge",
                () => Gezgin.Ac("deneme_sinavi", deneme.Id)) }
        };
    }

    // Kayıtlı şablon aynı biçim içinse o kullanılır, değilse varsayılan şablon üretilir.
    private static string DenemeSablonu(Kayit deneme, string bicim, int soru)
        => (deneme.Metin("aktarma_bicimi").Length > 0 ? deneme.Metin("aktarma_bicimi") : "csv") == bicim
           && deneme.Metin("ice_aktarma_sablonu").Length > 0
            ? deneme.Metin("ice_aktarma_sablonu") : CourseTools.VarsayilanSablon(bicim, soru);

    // Başarı haritası hücresi (ortak).
    internal static object PercentBadge((long soru, long dogru)? x)
    {
        // Null or zero asked gives "—", which also avoids dividing by zero.
        if (x == null || x.Value.soru == 0) return "—";
        decimal o = (decimal)x.Value.dogru / x.Value.soru * 100;
        // Example: 7 of 10 is 70, shown green. 6 of 10 is 60, shown yellow. 4 of 10 is 40, shown
        // red.
        return UiFactory.Rozet("%" + ValueFormatter.SayiKisa(o, 0), o < 50 ? "kirmizi" : o < 70 ? "sari" : "yesil", false);
    }
}
