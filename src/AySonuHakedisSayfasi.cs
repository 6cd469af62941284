/*
 * Builds the month-end teacher payroll page for one month. The month comes from the page's "ay"
 * parameter, or else the previous month. For each active teacher or guide it loads any
 * non-cancelled saved record and the lesson items for the month, then shows a preview table with
 * totals. Teachers without a record get a checkbox, and Olustur saves drafts for the checked ones
 * in one database transaction. Aktarim exports the month's approved and paid records as CSV.
 * Changing the month or creating drafts rewrites the context's parameters and reloads the page
 * through Yenile.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace KursRota;

public static class AySonuHakedisSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        string ay = CourseTools.Metin(b.Al<string>("ay", null));
        // The pattern only requires four digits, a dash and two digits, so an empty or malformed
        // value falls back to the previous calendar month.
        if (!Regex.IsMatch(ay, @"^\d{4}-\d{2}$"))
        {
            // If today is 15 March, AddDays(1 - 15) gives 1 March and AddMonths(-1) gives 1
            // February, so ay becomes that year's "-02".
            DateTime onceki = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1);
            ay = onceki.ToString("yyyy-MM", CourseTools.Inv);
        }
        string bas = ay + "-01";
        DateTime baslangic = Cevir.Tarih(bas) ?? Saat.Bugun;
        // bitis is the month's last day: for February 2024, DaysInMonth gives 29, so bit is
        // "2024-02-29" and bas is "2024-02-01".
        DateTime bitis = new(baslangic.Year, baslangic.Month, DateTime.DaysInMonth(baslangic.Year, baslangic.Month));
        string bit = bitis.ToString("yyyy-MM-dd", CourseTools.Inv);
        string donemEtiket = ValueFormatter.AyAdi(baslangic.Month) + " " + baslangic.Year.ToString(CourseTools.Inv);

        var satirlar = new List<Satir>();
        // Reads up to 500 active personnel whose gorev is ogretmen or rehber, in name order.
        foreach (Kayit p in app.Listele("personel",
                     new Kosul { { "aktif", 1 }, { "gorev", new[] { "ogretmen", "rehber" } } },
                     "ad_soyad ASC", 500))
        {
            // Records with durum 'iptal' are ignored, so a teacher whose record was cancelled
            // appears again as not yet created.
            Kayit? mevcut = app.Db.Satir(
                "SELECT * FROM `ogretmen_hakedis` WHERE `personel_id` = ? AND `donem_ay` = ? AND `durum` <> 'iptal' LIMIT 1",
                p.Id, ay);
            var kalemler = CourseTools.HakedisKalemleri(app, p, bas, bit);
            string calisma = p.Metin("calisma_tipi");
            // Fixed monthly pay counts only for the kadrolu and sabit_arti_prim work types; every
            // other type gets 0.
            decimal sabit = calisma is "kadrolu" or "sabit_arti_prim" ? p.Ondalik("aylik_sabit_ucret") : 0m;
            // A teacher is left out only when all three are empty: no lesson items, no saved
            // record and no positive fixed pay.
            if (kalemler.Count == 0 && mevcut is null && sabit <= 0m)
            {
                continue; // gösterilecek bir şey yok
            }
            satirlar.Add(new Satir(p, mevcut, kalemler, sabit));
        }

        // Dönem seçimi: son 12 ay.
        var donemler = new List<SecimOgesi>();
        DateTime buAyBasi = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
        for (int i = 0; i < 12; i++)
        {
            DateTime d = buAyBasi.AddMonths(-i);
            donemler.Add(new SecimOgesi(d.ToString("yyyy-MM", CourseTools.Inv), ValueFormatter.AyAdi(d.Month) + " " + d.Year.ToString(CourseTools.Inv)));
        }
        // A chosen month older than the last twelve is appended with its own label so the dropdown
        // can still show it as selected.
        if (donemler.All(d => d.Deger != ay))
        {
            donemler.Add(new SecimOgesi(ay, donemEtiket));
        }

        var aySec = UiFactory.Secim(null, donemler, ay);
        aySec.Width = 200;

        var donemSecim = UiFactory.Kart(UiFactory.Yatay(8,
            aySec,
            UiFactory.Buton("Hesapla", "ikincil", "hesap", () =>
            {
                // All parameters are cleared first, so after the reload only the chosen month
                // remains.
                b.Parametreler.Clear();
                b.Parametreler["ay"] = aySec.SeciliDeger;
                b.Yenile();
            })));

        // The export uses the month the page was drawn for, not a value picked in the dropdown but
        // not yet applied with Hesapla.
        var aktarim = UiFactory.Buton("Muhasebe aktarımı (CSV)", "hayalet", "indir", () => Aktarim(app, ay),
            "Bu dönemin onaylı ve ödenmiş hakedişleri");

        if (satirlar.Count == 0)
        {
            return new SayfaIcerigi(UiFactory.Dikey(16, donemSecim,
                    UiFactory.Kart(UiFactory.Bos($"{donemEtiket} için hakedişe girecek ders bulunamadı.", "hesap"))))
            { Aksiyonlar = { aktarim } };
        }

        var secimler = new Dictionary<long, CheckBox>();
        var veri = new List<object?[]>();
        decimal toplam = 0;
        foreach (Satir q in satirlar)
        {
            decimal grup = 0, etut = 0, dersUcreti = 0;
            int bireysel = 0;
            foreach (Kayit k in q.Kalemler)
            {
                // Each item's hours times unit rate goes through CourseTools.Yuvarla to 2 places
                // before it is added, so the rounding is applied per item, not to the sum.
                dersUcreti += CourseTools.Yuvarla(k.Ondalik("sure_saat") * k.Ondalik("birim_ucret"), 2);
                // Etut and group columns sum hours, while bireysel counts lessons. Any type other
                // than etut or bireysel is counted as group hours.
                if (k.Metin("tur") == "etut")
                {
                    etut += k.Ondalik("sure_saat");
                }
                else if (k.Metin("tur") == "bireysel")
                {
                    bireysel++;
                }
                else
                {
                    grup += k.Ondalik("sure_saat");
                }
            }
            // An existing record's stored total wins over the live preview, so the Toplam column
            // shows what was saved, not the recomputed dersUcreti plus fixed salary; new lessons added
            // after the record was created do not change it.
            decimal hakedis = q.Mevcut?.Ondalik("toplam_hakedis") ?? dersUcreti + q.Sabit;
            // The footer total adds stored totals and live previews together, depending on whether
            // each teacher already has a record.
            toplam += hakedis;

            UIElement durum;
            if (q.Mevcut is not null)
            {
                long hid = q.Mevcut.Id;
                var yigin = new StackPanel();
                yigin.Children.Add(KrArayuz.Sarmal(
                    UiFactory.Baglanti(q.Mevcut.Metin("hakedis_no"), () => Gezgin.Ac("ogretmen_hakedis", hid)),
                    UiFactory.SecimRozeti(app, "ogretmen_hakedis", "durum", q.Mevcut["durum"])));
                // Items still returned for a teacher who already has a record are shown as a red
                // count of lessons not included in it.
                if (q.Kalemler.Count > 0)
                {
                    var uyari = UiFactory.Yazi(q.Kalemler.Count + " yeni ders hakedişe girmedi", false, 11.5, false, true);
                    uyari.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    yigin.Children.Add(uyari);
                }
                durum = yigin;
            }
            else
            {
                durum = UiFactory.Rozet("Oluşturulmadı", "sari");
            }

            CheckBox? kutu = null;
            // Only teachers without a record get a checkbox, checked by default. The others get an
            // empty-string cell in that column.
            if (q.Mevcut is null)
            {
                kutu = new CheckBox { IsChecked = true, ToolTip = "Seç" };
                secimler[q.Personel.Id] = kutu;
            }

            // The ten cells must stay in the same order as the ten columns in sutunlar and the ten
            // entries of the footer row.
            veri.Add(new object?[]
            {
                kutu ?? (object)string.Empty,
                q.Personel.Metin("ad_soyad"),
                app.Goster("personel", "calisma_tipi", q.Personel["calisma_tipi"]),
                ValueFormatter.SayiKisa(grup, 2),
                ValueFormatter.SayiKisa(etut, 2),
                bireysel.ToString(CourseTools.Inv),
                ValueFormatter.ParaBicim(q.Sabit),
                ValueFormatter.ParaBicim(dersUcreti),
                UiFactory.Kalin(ValueFormatter.ParaBicim(hakedis)),
                durum
            });
        }

        var sutunlar = new[]
        {
            new TabloSutunu("", false, "34"),
            new TabloSutunu("Öğretmen", false, "1.5*"),
            new TabloSutunu("Çalışma tipi", false, "1.3*"),
            new TabloSutunu("Grup saat", true),
            new TabloSutunu("Etüt saat", true),
            new TabloSutunu("Bireysel ders", true),
            new TabloSutunu("Sabit", true),
            new TabloSutunu("Ders + prim", true),
            new TabloSutunu("Toplam", true),
            new TabloSutunu("Hakediş", false, "1.4*")
        };

        var olustur = UiFactory.Buton("Seçililer için taslak hakediş oluştur", "ana", "onay",
            () => Olustur(app, b, ay, bas, bit, satirlar, secimler));

        // The footer fills only the Toplam column, with the summed hakedis values.
        var tablo = UiFactory.Tablo(sutunlar, veri, toplamSatiri: new object?[]
        {
            null, "Toplam", null, null, null, null, null, null, ValueFormatter.ParaBicim(toplam), null
        });

        // The ders_saati_dk setting, defaulting to 40, is used here only in the hint text.
        var dersDk = CourseTools.AyarTam(app, "ders_saati_dk", 40);

        return new SayfaIcerigi(UiFactory.Dikey(16,
                donemSecim,
                UiFactory.Kart(UiFactory.GenisTablo(tablo, 1080), donemEtiket + " önizleme", olustur),
                UiFactory.Ipucu("Ders saati = oturum süresi / " + dersDk + " dk. " +
                         "Bireysel paket derslerinde prim usulü öğretmene (kurs net ücreti ÷ paket hakkı) × " +
                         "prim oranı ödenir; habersiz gelmeyip hakkı düşen derste ödeme ayara bağlıdır. " +
                         "Öğretmen iptal ettiği dersler ödenmez. Brüt–net bordro hesaplanmaz; " +
                         "onaylanan hakedişler CSV ile bordro / muhasebe programına aktarılır.")))
        { Aksiyonlar = { aktarim } };
    }

    /// <summary>
    /// One preview row: the person, their saved record or null, the month's lesson items, and the
    /// fixed pay counted for the preview.
    /// </summary>
    private sealed record Satir(Kayit Personel, Kayit? Mevcut, List<Kayit> Kalemler, decimal Sabit);

    private static void Olustur(Uygulama app, SayfaBaglami b, string ay, string bas, string bit,
        List<Satir> satirlar, Dictionary<long, CheckBox> secimler)
    {
        // The checked teacher ids are read when the button is clicked, not when the page is drawn.
        var secili = secimler.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToHashSet();
        int olusan = 0;
        // Every save runs inside one app.Db.Islem call wrapped by KayitIslemleri.Dene. When Dene
        // returns false, the page is reloaded and no notification or broadcast is made.
        if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (Satir q in satirlar)
                {
                    // Skips unchecked teachers and any teacher with a saved record, so a second
                    // draft is not added for the same month.
                    if (!secili.Contains(q.Personel.Id) || q.Mevcut is not null)
                    {
                        continue;
                    }
                    // Each draft gets the month and its first and last day. Its items are the
                    // Kopya() results of the preview's items and are saved with the silent option.
                    app.Kaydet("ogretmen_hakedis", new Kayit
                    {
                        ["personel_id"] = q.Personel.Id,
                        ["donem_ay"] = ay,
                        ["baslangic"] = bas,
                        ["bitis"] = bit,
                        ["durum"] = "taslak",
                        ["aciklama"] = "Ay sonu toplu hakediş (yoklamadan)"
                    }, kalemler: q.Kalemler.Select(k => k.Kopya()).ToList(), secenek: KaydetSecenek.SessizSecenek);
                    olusan++;
                }
            })))
        {
            b.Yenile();
            return;
        }
        // A zero count is reported as nothing having been selected.
        app.Bildir(olusan > 0 ? "basari" : "uyari",
            olusan > 0 ? olusan + " öğretmen için taslak hakediş oluşturuldu. Kontrol edip yöneticiye onaylatın."
                      : "Hakediş oluşturmak için en az bir öğretmen seçin.");
        KayitIslemleri.Duyur("ogretmen_hakedis");
        if (olusan > 0)
        {
            // After creating drafts, the page moves to the record list filtered to this month;
            // otherwise it only reloads.
            Gezgin.Liste("ogretmen_hakedis", new { donem_ay = ay });
        }
        else
        {
            b.Yenile();
        }
    }

    /// <summary>Dönemin onaylı/ödenmiş hakedişlerini bordro ve muhasebe programının içe aktarabileceği CSV olarak verir.</summary>
    public static void Aktarim(Uygulama app, string ay)
    {
        string[] basliklar =
        [
            "Hakediş no", "Dönem", "Öğretmen", "TCKN", "IBAN", "Çalışma tipi",
            "Grup ders saati", "Etüt saati", "Bireysel ders", "Sabit ücret", "Ders ücreti + prim",
            "Ek ödeme", "Avans kesintisi", "Toplam hakediş", "Durum", "Ödeme tarihi"
        ];
        var satirlar = new List<IReadOnlyList<object?>>();
        // Reads up to 1000 records for the month with durum onaylandi or odendi, in id order.
        foreach (Kayit h in app.Listele("ogretmen_hakedis",
                     new Kosul { { "donem_ay", ay }, { "durum", new[] { "onaylandi", "odendi" } } },
                     "id ASC", 1000))
        {
            // The person is looked up for each record. If none is found, the name and TCKN cells
            // become empty strings.
            Kayit? p = app.Bul("personel", h.Tam("personel_id"));
            satirlar.Add(new object?[]
            {
                h.Metin("hakedis_no"), h.Metin("donem_ay"), p?.Metin("ad_soyad") ?? "", p?.Metin("tckn") ?? "", h.Metin("iban"),
                app.Goster("personel", "calisma_tipi", p?["calisma_tipi"]),
                ValueFormatter.SayiKisa(h["grup_ders_saati"], 2), ValueFormatter.SayiKisa(h["etut_saati"], 2), h.Tam("bireysel_ders_sayisi").ToString(CourseTools.Inv),
                FormatAmount(h["sabit_ucret"]), FormatAmount(h["ders_ucreti_toplam"]), FormatAmount(h["ek_odeme"]), FormatAmount(h["avans_kesinti"]), FormatAmount(h["toplam_hakedis"]),
                app.Goster("ogretmen_hakedis", "durum", h["durum"]), ValueFormatter.TarihBicim(h["odeme_tarihi"])
            });
        }
        // The file and title are built from the month, for example "hakedis-2024-02".
        DisaAktar.Tablo(app, "hakedis-" + ay, "Hakediş " + ay, basliklar, satirlar);
    }

    internal static string FormatAmount(object? x)
    {
        // Rounds to two places and prints with a comma decimal mark and no thousands separator:
        // 1234.5 becomes "1234.50" and then "1234,50".
        return CourseTools.Yuvarla(Cevir.Ondalik(x), 2).ToString("0.00", CourseTools.Inv).Replace('.', ',');
    }
}
