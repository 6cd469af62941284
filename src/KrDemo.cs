/*
 * Seeds a course-centre database with demo data placed around today's date, so the data stays
 * relative to the day it is run. Yukle works strictly in order: term dates, settings and users;
 * then classrooms, staff, programs, branches and learning outcomes; then students with their
 * enrollments, weekly timetable rows, past sessions with attendance, payments, exams, pay
 * statements and messages. Each step stores new ids in local dictionaries keyed by short codes or
 * names, and later steps look those ids up, so reordering steps breaks the lookups. Most writes go
 * through the local Ekle helper, which forwards to app.Kaydet and is also given an id when a step
 * changes a record saved earlier.
 */
using System.Globalization;
using System.Text;
using CY.Veri;

namespace KursRota;

/// <summary>
/// Örnek veri ve "bugüne göre" senaryolar.
/// </summary>
public static class KrDemo
{
    /// <summary>
    /// The local helpers at the end read variables declared in this method (dl, pr, sb, og,
    /// paketKayit, programlar, kz, yapi, siklar). Each helper therefore only works once the
    /// dictionaries it reads have been filled; ProgramEkle, for example, needs og and paketKayit
    /// from the student loop.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Dates in this method are strings in the same yyyy-MM-dd form as donemBas, which is what
        // lets string.CompareOrdinal order them chronologically further down.
        string bugun = ValueFormatter.Bugun();

        // ===== Dönem =====
        DateTime haftaBasi = Saat.Bugun.AddDays(-(ValueFormatter.IsoGun(Saat.Bugun) - 1)), donemBasGunu = haftaBasi.AddDays(-35);
        // The term starts 35 days before the week start on the line above, which is today moved
        // back IsoGun − 1 days. With IsoGun between 1 and 7, today is 35 to 41 days after the
        // start, so the session loop's week counter (days / 7 + 1) puts today in week 6 and leaves
        // weeks 1 to 5 fully in the past.
        string donemBas = donemBasGunu.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The term ends 266 days (38 weeks) after it starts; branches and timetable rows use this
        // as their end date.
        string donemBit = ValueFormatter.TarihEkle(donemBas, 266, "day");
        DateTime baslangic = Cevir.Tarih(donemBas)!.Value;
        // Academic year label: a start in July or later belongs to the year beginning then, an
        // earlier start to the previous one. A September start in year Y gives "Y-(Y+1)", a March
        // start in year Y gives "(Y-1)-Y".
        int donemYil = baslangic.Month >= 7 ? baslangic.Year : baslangic.Year - 1;
        string donem = donemYil + "-" + (donemYil + 1);
        // Early-registration cutoff, 40 days before the term starts; it is saved as a setting
        // below, and enrollments with the early discount are dated on or before it.
        string erkenLimit = ValueFormatter.TarihEkle(donemBas, -40, "day");
        // First due date for group enrollments that pay in installments: two weeks into the term.
        string sonOdeme = ValueFormatter.TarihEkle(donemBas, 14, "day");

        // ===== Ayarlar =====
        app.AyarYaz("firma_adi", "Pusula Kurs ve Sanat Merkezi");
        // Saves the cutoff computed above so that the stored setting and the enrollment dates
        // generated below agree.
        app.AyarYaz("sektor_erken_kayit_son_tarih", erkenLimit);

        // User ids are kept for later links. The teacher and counsellor users are tied to staff
        // rows, the secretary and accountant appear as payment collectors, and the counsellor
        // approves the student report written near the end.
        long kMuhasebe = app.KullaniciOlustur("Elif Karaca", "muhasebe@demo.local", "Demo1234", "muhasebe");
        long kSekreter = app.KullaniciOlustur("Zeynep Arslan", "sekreter@demo.local", "Demo1234", "sekreter");
        long kRehber = app.KullaniciOlustur("Murat Öztürk", "rehber@demo.local", "Demo1234", "rehber");
        long kOgretmen = app.KullaniciOlustur("Selin Aydın", "ogretmen@demo.local", "Demo1234", "ogretmen");

        // ===== Derslikler =====
        Dictionary<string, long> dl = [];
        // Each tuple is one classroom; its short key (A1, DANS and so on) maps to the new id in
        // dl, which branches, timetable rows and the makeup session use to pick rooms.
        foreach ((string k, string ad, string tur, string kat, int kap, string? ek) in new (string, string, string, string, int, string?)[] {
            ("A1", "A1 Sınıfı", "sinif", "1. kat", 20, "akilli_tahta,projektor"),
            ("A2", "A2 Sınıfı", "sinif", "1. kat", 18, "akilli_tahta"),
            ("B1", "B1 Sınıfı", "sinif", "2. kat", 16, "projektor"),
            ("ETUT", "Etüt odası 1", "etut_odasi", "2. kat", 4, null),
            ("MUZIK", "Müzik odası", "muzik_odasi", "Zemin", 3, "piyano,ses_sistemi"),
            ("DANS", "Dans salonu", "dans_salonu", "Zemin", 16, "ayna_bar,ses_sistemi"),
        })
            dl[k] = Ekle("derslik", new() { ["ad"] = ad, ["tur"] = tur, ["kat"] = kat, ["kapasite"] = kap, ["ekipman"] = ek, ["aktif"] = 1 });

        // ===== Personel =====
        Dictionary<string, long> pr = [];
        // izinGun is the number of days from today to the work-permit end date: a negative value
        // gives a date already passed, and null leaves both permit fields empty. kul links a staff
        // row to a login user and is set on two rows.
        var personeller = new (string k, string ad, string gorev, string brans, string tip, decimal dersU, decimal etutU, decimal bireyselU, decimal prim, decimal aylik, string renk, int? izinGun, long? kul)[]
        {
            ("selin","Selin Aydın","ogretmen","matematik","ders_ucretli",450,350,0,0,0,"#2563eb",20,kOgretmen),
            ("kemal","Kemal Yıldız","ogretmen","turkce","ders_ucretli",420,330,0,0,0,"#dc2626",210,null),
            ("ayse","Ayşe Demir","ogretmen","fen,fizik","ders_ucretli",430,340,0,0,0,"#16a34a",45,null),
            ("burak","Burak Şahin","ogretmen","ingilizce","kadrolu",0,0,0,0,32000,"#9333ea",300,null),
            ("hakan","Hakan Çelik","ogretmen","inkilap,din","ders_ucretli",400,320,0,0,0,"#ea580c",-5,null),
            ("deniz","Deniz Kaya","ogretmen","piyano,gitar","prim_usulu",0,0,0,40,0,"#db2777",null,null),
            ("ece","Ece Yalçın","ogretmen","bale,modern_dans","sabit_arti_prim",300,0,0,30,9000,"#0891b2",null,null),
            ("murat","Murat Öztürk","rehber","rehberlik","kadrolu",0,0,0,0,30000,"#475569",400,kRehber),
        };
        // Pay fields are zero where the working type does not use them. ders_ucretli uses the
        // hourly rates, kadrolu the monthly fixed pay, prim_usulu the rate alone, and
        // sabit_arti_prim both the fixed pay and the rate. Group lessons are paid by the hour for
        // every type, so Ece also has an hourly rate.
        foreach ((string k, string ad, string gorev, string brans, string tip, decimal dU, decimal eU, decimal bU, decimal prim, decimal aylik, string renk, int? izinGun, long? kul) in personeller)
            pr[k] = Ekle("personel", new() {
                ["ad_soyad"] = ad, ["tckn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["eposta"] = Demo.Eposta(ad),
                ["gorev"] = gorev, ["brans"] = brans, ["calisma_tipi"] = tip, ["ders_saati_ucreti"] = dU, ["etut_saati_ucreti"] = eU,
                ["bireysel_ders_ucreti"] = bU, ["prim_orani"] = prim, ["aylik_sabit_ucret"] = aylik,
                ["iban"] = Demo.Iban(), ["renk"] = renk, ["kullanici_id"] = kul, ["aktif"] = 1, ["ise_baslama"] = Demo.Tarih(-1500, -200),
                ["calisma_izni_no"] = izinGun != null ? "ÇİB-" + Demo.Sayi(100000, 999999) : null,
                ["calisma_izni_bitis"] = izinGun != null ? ValueFormatter.TarihEkle(bugun, izinGun.Value, "day") : null
            });

        // ===== Kurs programları =====
        Dictionary<string, long> kp = [];
        // Pricing data per program key, read when each enrollment's invoice lines are built; Paket
        // is true for programs that define a lesson count.
        Dictionary<string, ProgBilgi> fiyatlar = [];
        var kursProgramlari = new (string key, string kod, string ad, string tur, string kategori, int meb, decimal fiyat, int? toplamSaat, int haftalikSaat, int sureDk, int? paketDers, int? gecerlilikGun, int? telafi, (string, string, decimal)[] ekler)[]
        {
            ("lgs","LGS-8","LGS 8. Sınıf Hazırlık","donemlik_grup","lgs",1,42000,480,12,40,null,null,null,new (string, string, decimal)[]{("kitap_seti","LGS kitap seti",3500),("deneme_paketi","Yıllık deneme paketi (12 deneme)",1800)}),
            ("yks","YKS-SAY","YKS Sayısal (TYT-AYT)","donemlik_grup","yks",1,52000,600,14,40,null,null,null,new (string, string, decimal)[]{("kitap_seti","TYT-AYT kitap seti",4200),("deneme_paketi","Deneme paketi",2400)}),
            ("ara","ARA-7","7. Sınıf Destek Programı","donemlik_grup","ara_sinif",1,26000,300,6,40,null,null,null,new (string, string, decimal)[]{("kitap_seti","Destek kitap seti",2200)}),
            ("ing","ING-A2","İngilizce A2 (Yetişkin)","donemlik_grup","yabanci_dil",1,12000,96,4,80,null,null,null,new (string, string, decimal)[]{("materyal","Ders kitabı ve çalışma kitabı",900)}),
            ("bale","BALE-16","Bale Çocuk Grubu (16 ders / 2 ay)","grup_paket","dans",0,4800,null,2,45,16,70,2,new (string, string, decimal)[]{("kostum","Bale kıyafeti ve ayakkabı",650)}),
            ("piyano","PYN-8","Piyano 8 Ders Paketi","bireysel_paket","muzik",0,6400,null,1,40,8,60,2,Array.Empty<(string, string, decimal)>()),
            ("gitar","GTR-12","Gitar 12 Ders Paketi","bireysel_paket","muzik",0,8400,null,1,40,12,90,3,Array.Empty<(string, string, decimal)>()),
        };
        // Package programs (those with a lesson count) get a 24-hour cancellation notice and the
        // package description. Term programs leave that field null and get the term description.
        // Every program gets a VAT rate of 10.
        foreach (var prg in kursProgramlari)
        {
            kp[prg.key] = Ekle("kurs_programi", new() {
                ["kod"] = prg.kod, ["ad"] = prg.ad, ["tur"] = prg.tur, ["kategori"] = prg.kategori, ["meb_onayli"] = prg.meb,
                ["liste_fiyati"] = prg.fiyat, ["kdv_orani"] = 10,
                ["toplam_ders_saati"] = prg.toplamSaat, ["haftalik_ders_saati"] = prg.haftalikSaat, ["ders_suresi_dk"] = prg.sureDk,
                ["paket_ders_sayisi"] = prg.paketDers, ["paket_gecerlilik_gun"] = prg.gecerlilikGun,
                ["telafi_hakki"] = prg.telafi, ["iptal_bildirim_saat"] = prg.paketDers.HasValue ? 24 : null, ["gelmeyen_hak_duser"] = 1,
                ["aktif"] = 1,
                ["aciklama"] = prg.paketDers.HasValue ? "Haftada belirli gün ve saatte ders. En geç 24 saat önce haber verilen derste telafi hakkı doğar." : "Dönem boyu haftalık ders programı, deneme sınavları ve rehberlik görüşmeleri dahildir."
            });
            fiyatlar[prg.key] = new ProgBilgi(prg.ad, prg.fiyat, prg.ekler, prg.paketDers.HasValue);
        }

        // ===== Şubeler =====
        Dictionary<string, long> sb = [];
        // Every branch runs for the whole term and has the same counsellor. prog and dlk are keys
        // into kp and dl, so an unknown key throws KeyNotFoundException.
        foreach ((string kod, string ad, string prog, int kap, string dlk, string gunler) in new[] {
            ("LGS-8A","LGS 8-A Hafta içi","lgs",18,"A1","pzt,car,cum"),
            ("LGS-8B","LGS 8-B Hafta sonu","lgs",16,"A2","cmt,paz"),
            ("YKS-12S","YKS 12 Sayısal","yks",16,"B1","sal,per,cmt"),
            ("ARA-7A","7. Sınıf Destek A","ara",14,"A2","sal,per"),
            ("ING-A2-AK","İngilizce A2 Akşam","ing",12,"B1","pzt,car"),
            ("BALE-C1","Bale Çocuk Salı-Perşembe","bale",12,"DANS","sal,per"),
        })
            sb[kod] = Ekle("sube", new() {
                ["kod"] = kod, ["ad"] = ad, ["kurs_programi_id"] = kp[prog], ["donem"] = donem,
                ["baslangic"] = donemBas, ["bitis"] = donemBit, ["kapasite"] = kap, ["derslik_id"] = dl[dlk],
                ["rehber_personel_id"] = pr["murat"], ["gunler"] = gunler, ["durum"] = "acik"
            });

        // ===== Kazanımlar =====
        Dictionary<string, List<long>> kz = [];
        // Study-source suggestions; one is picked at random for each learning outcome.
        string[] kaynakOnerileri = ["Konu anlatım föyü + 40 soruluk tarama testi","Video ders + yaprak test (2 adet)","Soru bankası ilgili bölüm, 30 soru","Kurum etüt föyü ve çözümlü örnekler"];
        var kazanimlar = new (string ders, (string kod, string ad, int agirlik)[] liste)[] {
            ("matematik", new[]{("M.8.1.1","Çarpanlar ve katlar (EBOB-EKOK)",4),("M.8.1.2","Üslü ifadeler",4),("M.8.1.3","Kareköklü ifadeler",5),("M.8.1.4","Veri analizi",3),("M.8.1.5","Basit olayların olma olasılığı",3),("M.8.2.1","Cebirsel ifadeler ve özdeşlikler",4),("M.8.2.2","Doğrusal denklemler",4),("M.8.2.3","Eşitsizlikler",3),("M.8.3.1","Üçgenler",4),("M.8.3.2","Eşlik ve benzerlik",3)}),
            ("turkce", new[]{("T.8.1","Sözcükte anlam",4),("T.8.2","Cümlede anlam",4),("T.8.3","Paragrafta anlam",5),("T.8.4","Fiilimsiler",3),("T.8.5","Cümlenin ögeleri",3),("T.8.6","Yazım kuralları ve noktalama",3)}),
            ("fen", new[]{("F.8.1","Mevsimler ve iklim",3),("F.8.2","DNA ve genetik kod",4),("F.8.3","Basınç",4),("F.8.4","Madde ve endüstri",4),("F.8.5","Basit makineler",3),("F.8.6","Enerji dönüşümleri ve çevre bilimi",3)}),
            ("inkilap", new[]{("İTA.8.1","Bir kahraman doğuyor",3),("İTA.8.2","Milli uyanış: bağımsızlık yolunda atılan adımlar",4),("İTA.8.3","Ya istiklal ya ölüm",4)}),
            ("din", new[]{("DKAB.8.1","Kader inancı",3),("DKAB.8.2","Zekât ve sadaka",3)}),
            ("ingilizce", new[]{("E8.1","Friendship",3),("E8.2","Teen life",3),("E8.3","In the kitchen",3)}),
        };
        // Outcome ids are collected per subject in kz in list order. Exams assign questions to
        // these ids by position, and sessions pick one at random. Subjects with no entry here
        // (fizik, bale, piyano, gitar) get no outcome on their sessions.
        foreach ((string dersAd, (string kod, string ad, int agirlik)[] liste) in kazanimlar)
        {
            kz[dersAd] = [];
            for (int i = 0; i < liste.Length; i++)
            {
                var (kod, ad, agirlik) = liste[i];
                // The unit label is the 1-based position in the list. Outcomes with a weight of 4
                // or more get 75 suggested minutes and the rest get 60, so weight 5 gives 75 and
                // weight 3 gives 60.
                kz[dersAd].Add(Ekle("kazanim", new() {
                    ["kod"] = kod, ["sinav_turu"] = "lgs", ["ders"] = dersAd, ["ad"] = ad, ["unite"] = (i + 1) + ". ünite",
                    ["cikma_agirligi"] = agirlik, ["onerilen_calisma_dk"] = agirlik >= 4 ? 75 : 60,
                    ["kaynak_onerisi"] = Demo.Sec(kaynakOnerileri), ["aktif"] = 1
                }));
            }
        }

        // ===== Veliler =====
        Dictionary<string, long> veliler = [];
        // Parent ids by full name, filled by VeliEkle, so a parent listed for two children is
        // created only once.
        string[] meslekler = ["Öğretmen","Mühendis","Esnaf","Memur","Hemşire","Muhasebeci","Serbest meslek","Ev hanımı","Tekstil işletmecisi","Bankacı"];
        // Student ids by name. Candidates are keyed by first name only and enrolled students by
        // "first last", and all later lookups use these exact keys.
        Dictionary<string, long> og = [];

        // ===== Aday öğrenciler =====
        string[] adayOkullar = ["Nilüfer Ortaokulu","Osmangazi Anadolu Lisesi","Hürriyet İlkokulu","Özlüce Ortaokulu"];
        // Prospective students only, saved with status aday and no parent or enrollment. takipGun
        // sets the follow-up date relative to today, so -1 is already overdue and 0 is due today.
        foreach ((string ad, string soyad, string cins, string sinif, string hedef, string kaynak, int takipGun, string gorusmeNotu) in new[] {
            ("Efe","Toprak","erkek","s8","lgs","sosyal_medya",-1,"Annesi aradı; hafta sonu grubunu soruyor."),
            ("Elif Nur","Yavuz","kiz","s7","ara_sinif","tavsiye",0,"Matematik desteği istiyor, deneme dersine çağrıldı."),
            ("Kaan","Bulut","erkek","s11","tyt_ayt","web",2,"Ücret ve taksit bilgisi verildi, babasıyla görüşecek."),
            ("Sude","Avcı","kiz","ilkokul","muzik","el_ilani",5,"Piyano deneme dersi için gün bekliyor."),
        })
            og[ad] = Ekle("ogrenci", new() {
                ["ad"] = ad, ["soyad"] = soyad, ["cinsiyet"] = cins, ["sinif_seviyesi"] = sinif, ["hedef_sinav"] = hedef, ["durum"] = "aday",
                ["aday_kaynak"] = kaynak, ["aday_takip_tarihi"] = ValueFormatter.TarihEkle(bugun, takipGun, "day"), ["aday_gorusme_notu"] = gorusmeNotu,
                ["okul"] = Demo.Sec(adayOkullar)
            });

        // ===== Öğrenciler ve kayıtlar =====
        string[] okullar = ["Nilüfer Ortaokulu","Ertuğrulgazi Ortaokulu","Bursa Anadolu Lisesi","Osmangazi Fen Lisesi","Hürriyet İlkokulu","Özlüce Ortaokulu","Mudanya Anadolu Lisesi"];
        string[] kaynaklar = ["tavsiye","sosyal_medya","web","eski_ogrenci","el_ilani"];
        // Maps each branch code to its program key for pricing group enrollments. A Yer value that
        // is neither one of these codes nor an instrument key would throw here.
        Dictionary<string, string> subeProgram = new() { ["LGS-8A"] = "lgs", ["LGS-8B"] = "lgs", ["YKS-12S"] = "yks", ["ARA-7A"] = "ara", ["ING-A2-AK"] = "ing", ["BALE-C1"] = "bale" };
        // Per student: enrollment, parent and student ids, enrollment date and status. Used for
        // payments, the leaving step and messages.
        Dictionary<string, KayitBilgi> kayitlar = [];
        // Active students per branch together with their enrollment date; a student joins a branch
        // session only on or after that date.
        Dictionary<string, List<(long OgrId, long KayitId, string Tarih)>> subeOgrenciler = [];
        // Active individual-package enrollments keyed by "first last", read by timetable rows,
        // attendance and the makeup session.
        Dictionary<string, (long OgrId, long KayitId, string Program)> paketKayit = [];
        (long Ogr, long KayitId)? ayrilmaBilgisi = null;
        // For each definition, creates the parent (or reuses one), the student and one enrollment
        // with invoice lines. It then files the enrollment under its branch or its package for the
        // session loop.
        foreach (OgrenciTanimi o in OgrenciListesi())
        {
            long vId = VeliEkle(o.Veli, o.Yakinlik, o.Riza, o.Iys);
            // Birth dates are today minus the given age and a further random 20 to 330 days,
            // except for one entry matched by first name, which is fixed at 18 years and 40 days
            // back. Phones are set only from age 12, schools stay empty for adults, and weekly
            // study hours come from {8, 10, 12, 14} for exam-track targets and are 4 otherwise.
            long ogrId = Ekle("ogrenci", new() {
                ["ad"] = o.Ad, ["soyad"] = o.Soyad, ["cinsiyet"] = o.Cins, ["sinif_seviyesi"] = o.Sinif, ["hedef_sinav"] = o.Hedef,
                ["yks_alani"] = o.Yks, ["veli_id"] = vId, ["tckn"] = Demo.Tckn(),
                ["dogum_tarihi"] = o.Ad == "Ahmet" ? Saat.Bugun.AddYears(-18).AddDays(-40).ToString("yyyy-MM-dd", Inv) : DogumHesapla(o.Yas),
                ["telefon"] = o.Yas >= 12 ? Demo.Telefon() : null,
                ["okul"] = o.Sinif == "yetiskin" ? null : Demo.Sec(okullar),
                ["haftalik_calisma_saati"] = o.Hedef is "lgs" or "tyt_ayt" ? Demo.Sec(new long[]{8,10,12,14}) : 4L,
                ["aday_kaynak"] = Demo.Sec(kaynaklar), ["durum"] = "aday",
                ["ogrenci_rizasi_alindi"] = 0
            });
            string anahtar = o.Ad + " " + o.Soyad;
            og[anahtar] = ogrId;
            // Yer holds either a branch code or, for instrument lessons, the program key itself,
            // so individual enrollments have no branch.
            bool bireysel = o.Yer is "piyano" or "gitar";
            string? subeKod = bireysel ? null : o.Yer;
            string progKod = bireysel ? o.Yer : subeProgram[o.Yer];
            // When Hak is set, the course line below is priced pro rata against eight lessons,
            // Fiyat × Hak / 8 rounded to 2 places: the 6400 piano package with Hak 6 becomes 4800.
            ProgBilgi progBilgi = fiyatlar[progKod];
            // Fiyat = programın listesi + ek kalemleri; üst üste biner.
            List<Kayit> kalemler = [new() { ["kalem_turu"] = "kurs_ucreti", ["aciklama"] = progBilgi.Ad, ["miktar"] = 1, ["birim_fiyat"] = o.Hak != null ? CourseTools.Yuvarla(progBilgi.Fiyat * o.Hak.Value / 8, 2) : progBilgi.Fiyat }];
            // Program extras are added as separate lines at their list price unless their key
            // appears in Haric; the entry that excludes kostum gets no costume line.
            foreach ((string key, string etiket, decimal fiyat) in progBilgi.Ekler)
            {
                if (o.Haric.Contains(key))
                    continue;

                kalemler.Add(new() { ["kalem_turu"] = key, ["aciklama"] = etiket, ["miktar"] = 1, ["birim_fiyat"] = fiyat });
            }

            // Copies the discount list, so adding "pesin" below never writes into the shared Erken
            // array or into a definition's own array.
            List<string> uygunIndirim = o.Indirim.ToList();
            // Eight installments unless set. With 0 installments the whole net amount becomes the
            // down payment and no first due date is set.
            int taksit = o.Taksit ?? 8;
            if (o.Pesin)
                uygunIndirim.Add("pesin");

            // Enrollment date: late enrollees get six days before today, early-discount ones 0 to
            // 25 days before the cutoff, and all others 3 to 35 days before the term start. For
            // branch students this date decides from which day they appear in attendance.
            string kayitTarihi = o.GecKayit ? ValueFormatter.TarihEkle(bugun, -6, "day")
                : uygunIndirim.Contains("erken_kayit") ? ValueFormatter.TarihEkle(erkenLimit, -(int)Demo.Sayi(0, 25), "day")
                : ValueFormatter.TarihEkle(donemBas, -(int)Demo.Sayi(3, 35), "day");
            // The rate is built from the collected discount kinds plus Ozel (0 when unset).
            // KayitHesap then applies it, together with the scholarship and a rate of 10, to the
            // invoice lines.
            decimal indirimOrani = CourseTools.IndirimOrani(app, uygunIndirim, o.Ozel ?? 0);
            CourseTools.KayitHesabi kh = CourseTools.KayitHesap(kalemler, indirimOrani, o.Burs ?? 0, 10);
            // With installments, the down payment is 50% of net for packages and 20% otherwise,
            // rounded to whole hundreds with midpoints away from zero. A group net of 41,730 gives
            // 8,346, which becomes 8,300; a package net of 4,850 gives 2,425, which becomes 2,400.
            decimal pesinAt = taksit > 0 ? Math.Round(kh.Net * (progBilgi.Paket ? 0.5m : 0.2m) / 100, 0, MidpointRounding.AwayFromZero) * 100 : kh.Net;
            // Only packages get a start date: the term start, or three weeks earlier for one entry
            // matched by first name.
            string? paketBaslangic = progBilgi.Paket ? (o.Ad == "Ayla" ? ValueFormatter.TarihEkle(donemBas, -21, "day") : donemBas) : null;
            bool mebKapsaminda = progKod is "lgs" or "yks" or "ara" or "ing";
            // MEBBIS entry is flagged only for the four term programs, never for late enrollments,
            // and otherwise only when Demo.Olasilik(85) returns true.
            int mebbis = mebKapsaminda && !o.GecKayit && Demo.Olasilik(85) ? 1 : 0;
            // Only "aktif" enrollments are marked as signed, placed into sessions and given
            // payments below.
            string durumKayit = o.Durum ?? "aktif"; // burada 'aktif' veya 'onay_bekliyor'

            // ilk_vade with installments: packages and late enrollments fall due 30 days after
            // enrolling, and other group enrollments on sonOdeme. notlar is set only for a
            // scholarship of 100 or more; a null Burs compares false, so it gets no note.
            long kayitId = Ekle("kayit", new() {
                ["tarih"] = kayitTarihi, ["ogrenci_id"] = ogrId, ["odeyen_veli_id"] = vId, ["kurs_programi_id"] = kp[progKod],
                ["sube_id"] = subeKod != null ? sb[subeKod] : null,
                ["baslangic"] = paketBaslangic,
                ["indirim_turleri"] = string.Join(",", uygunIndirim.Distinct()), ["ozel_indirim_orani"] = o.Ozel,
                ["burs_orani"] = o.Burs ?? 0, ["pesinat"] = pesinAt, ["taksit_sayisi"] = taksit,
                ["ilk_vade"] = taksit > 0 ? (progBilgi.Paket || o.GecKayit ? ValueFormatter.TarihEkle(kayitTarihi, 30, "day") : sonOdeme) : null,
                ["paket_toplam_hak"] = o.Hak,
                ["durum"] = durumKayit,
                ["sozlesme_imzali"] = durumKayit == "aktif" ? 1 : 0,
                ["mebbis_girildi"] = mebbis,
                ["mebbis_giris_tarihi"] = mebbis == 1 ? ValueFormatter.TarihEkle(kayitTarihi, (int)Demo.Sayi(1, 4), "day") : null,
                ["notlar"] = o.Burs >= 100 ? "Ücretsiz öğrenci kontenjanı (başarı bursu)." : null
            }, kalemler);
            kayitlar[anahtar] = new(kayitId, vId, ogrId, kayitTarihi, durumKayit);

            // Programa ekleme (aktif öğrenciler)
            if (durumKayit == "aktif")
            {
                // Pending enrollments go into neither list, so they get no attendance rows.
                if (subeKod != null)
                {
                    // Creates the branch list on first use and assigns it to the out variable in
                    // the same step.
                    if (!subeOgrenciler.TryGetValue(subeKod, out List<(long OgrId, long KayitId, string Tarih)>? sKayitlari))
                        subeOgrenciler[subeKod] = sKayitlari = [];

                    sKayitlari.Add((ogrId, kayitId, kayitTarihi));
                }
                else
                {
                    // The key is "first last", the same form that ProgramEkle and the attendance
                    // loop use for individual lessons.
                    paketKayit[anahtar] = (ogrId, kayitId, progKod);
                }
            }

            // If several entries were marked, only the last one would be kept.
            if (o.Ayrilacak)
                ayrilmaBilgisi = (ogrId, kayitId);
        }
        // The leaving student still attends sessions on this day but not after it. The enrollment
        // is closed with this date only after payments have been created.
        string ayrilmaTarihi = ValueFormatter.TarihEkle(bugun, -10, "day");

        // ===== Ders programı =====
        List<ProgSatiri> programlar = [];
        // Timetable rows must come after the student loop, because individual rows look up og and
        // paketKayit by name. In the rows below, no teacher and no room has two overlapping slots
        // on the same day.
        ProgramEkle("pzt", "17:00", "17:40", "matematik", "selin", "A1", "LGS-8A");
        ProgramEkle("pzt", "17:50", "18:30", "turkce", "kemal", "A1", "LGS-8A");
        ProgramEkle("car", "17:00", "17:40", "fen", "ayse", "A1", "LGS-8A");
        ProgramEkle("car", "17:50", "18:30", "matematik", "selin", "A1", "LGS-8A");
        ProgramEkle("cum", "17:00", "17:40", "ingilizce", "burak", "A1", "LGS-8A");
        ProgramEkle("cum", "17:50", "18:30", "inkilap", "hakan", "A1", "LGS-8A");
        ProgramEkle("cmt", "10:00", "10:40", "matematik", "selin", "A2", "LGS-8B");
        ProgramEkle("cmt", "10:50", "11:30", "turkce", "kemal", "A2", "LGS-8B");
        ProgramEkle("cmt", "11:40", "12:20", "fen", "ayse", "A2", "LGS-8B");
        ProgramEkle("paz", "10:00", "10:40", "matematik", "selin", "A2", "LGS-8B");
        ProgramEkle("paz", "10:50", "11:30", "inkilap", "hakan", "A2", "LGS-8B");
        ProgramEkle("paz", "11:40", "12:20", "ingilizce", "burak", "A2", "LGS-8B");
        ProgramEkle("sal", "17:00", "17:40", "matematik", "selin", "B1", "YKS-12S");
        ProgramEkle("sal", "17:50", "18:30", "fizik", "ayse", "B1", "YKS-12S");
        ProgramEkle("per", "17:00", "17:40", "turkce", "kemal", "B1", "YKS-12S");
        ProgramEkle("cmt", "14:00", "14:40", "matematik", "selin", "B1", "YKS-12S");
        ProgramEkle("sal", "16:00", "16:40", "matematik", "selin", "A2", "ARA-7A");
        ProgramEkle("per", "16:00", "16:40", "fen", "ayse", "A2", "ARA-7A");
        ProgramEkle("pzt", "19:00", "20:20", "ingilizce", "burak", "B1", "ING-A2-AK");
        ProgramEkle("car", "19:00", "20:20", "ingilizce", "burak", "B1", "ING-A2-AK");
        ProgramEkle("sal", "17:00", "17:45", "bale", "ece", "DANS", "BALE-C1");
        ProgramEkle("per", "17:00", "17:45", "bale", "ece", "DANS", "BALE-C1");
        // Individual rows name the student as "first last"; when that student has an active
        // package, the row also carries the enrollment id.
        ProgramEkle("pzt", "16:00", "16:40", "piyano", "deniz", "MUZIK", null, "bireysel", "Deniz Yalın");
        ProgramEkle("car", "16:00", "16:40", "piyano", "deniz", "MUZIK", null, "bireysel", "Can Özer");
        ProgramEkle("cmt", "12:00", "12:40", "piyano", "deniz", "MUZIK", null, "bireysel", "Ayla Sarı");
        ProgramEkle("per", "18:00", "18:40", "gitar", "deniz", "MUZIK", null, "bireysel", "Arda Er");
        ProgramEkle("cum", "18:00", "18:40", "gitar", "deniz", "MUZIK", null, "bireysel", "Bora Uslu");
        // One-to-one study session for a branch student. That student is not in paketKayit, so the
        // row gets no enrollment id, while the attendance loop falls back to the student's branch
        // enrollment.
        ProgramEkle("cum", "15:30", "16:10", "matematik", "selin", "ETUT", null, "etut", "Kerem Arslan");

        // ===== Ders oturumları ve yoklama =====
        Dictionary<string, string[]> planGorev = new()
        {
            ["matematik"] = new[]{"Üslü ifadelerde işlemler","Kareköklü sayılarda çarpma","EBOB-EKOK problemleri","Doğrusal denklem grafikleri","Olasılık soru çözümü"},
            ["turkce"] = new[]{"Paragrafta ana düşünce","Fiilimsiler tekrar","Cümlenin ögeleri","Sözcükte anlam testi"},
            ["fen"] = new[]{"Mevsimlerin oluşumu","DNA ve genetik kod","Katı basıncı deneyleri","Asit ve bazlar"},
            ["fizik"] = new[]{"Vektörler","Hareket grafikleri"},
            ["inkilap"] = new[]{"Mustafa Kemal'in çocukluğu","Kuvayımilliye"},
            ["ingilizce"] = new[]{"Friendship: making plans","Teen life vocabulary","Present perfect"},
            ["bale"] = new[]{"Barre çalışması","Plié ve tendu","Koreografi provası"},
            ["piyano"] = new[]{"Do majör gam","Czerny etüt","İki el koordinasyonu"},
            ["gitar"] = new[]{"Akor geçişleri","Ritim kalıpları"}
        };
        string dun = ValueFormatter.TarihEkle(bugun, -1, "day");
        // Dünün son dersi yoklaması alınmamış, planlandı durumunda bırakılır.
        ProgSatiri? dununSonSatiri = null;
        // Finds yesterday's row with the latest start time, since zero-padded "HH:mm" strings
        // compare ordinally in time order. If yesterday has no rows, nothing is held back.
        foreach (ProgSatiri s in programlar)
        {
            if (s.Gun != CourseTools.GunKodu(dun)) continue;
            if (dununSonSatiri == null || string.CompareOrdinal(s.Bas, dununSonSatiri.Bas) > 0) dununSonSatiri = s;
        }
        // Ids of sessions held in the last three days, passed to DevamsizlikBildirimleri once all
        // sessions exist.
        List<long> yapilanlar = [];
        // Walks every day from the term start up to yesterday, so today and later days get no
        // sessions.
        for (string t = donemBas; string.CompareOrdinal(t, bugun) < 0; t = ValueFormatter.TarihEkle(t, 1, "day"))
        {
            // Week counter starting at 1: days 0 to 6 after the term start are week 1, days 7 to
            // 13 are week 2, and so on.
            string gunKodu = CourseTools.GunKodu(t); int hafta = ValueFormatter.GunFarki(donemBas, t) / 7 + 1;
            foreach (ProgSatiri s in programlar)
            {
                if (s.Gun != gunKodu) continue;
                // Builds the session for date t from the saved timetable row, then overrides its
                // status, topic, outcome and homework.
                Kayit oturum = CourseTools.ProgramdanOturum(app.Bul("ders_programi", s.Id)!, t);
                oturum["durum"] = "yapildi";
                // Topic comes from the subject's plan list, or is "Genel tekrar" when the subject
                // has no list.
                oturum["islenen_konu"] = Demo.Sec(planGorev.TryGetValue(s.Ders, out string[]? gr) ? gr : new[] { "Genel tekrar" });
                if (kz.TryGetValue(s.Ders, out List<long>? ks)) oturum["kazanim_id"] = Demo.Sec(ks);
                // Homework is set only for the three core subjects, and only when
                // Demo.Olasilik(60) is true.
                if (s.Ders is "matematik" or "turkce" or "fen" && Demo.Olasilik(60))
                    oturum["odev"] = "Föydeki " + Demo.Sayi(20, 40) + " soruyu çözün.";

                // Fixed cancellations: the ballet class on Tuesday of week 2 and one teacher's
                // Friday lessons in week 3. These sessions still receive attendance rows below.
                if (s.Sube == "BALE-C1" && gunKodu == "sal" && hafta == 2)
                    oturum["durum"] = "iptal_kurum";
                if (s.Ogretmen == "hakan" && gunKodu == "cum" && hafta == 3)
                    oturum["durum"] = "iptal_ogretmen";
                // True only for yesterday's latest row. Its topic and homework are cleared and,
                // below, no attendance rows are written for it.
                bool sonGunSatiri = dununSonSatiri != null && t == dun && s.Id == dununSonSatiri.Id;
                if (sonGunSatiri) { oturum["durum"] = "planlandi"; oturum["islenen_konu"] = null; oturum["odev"] = null; }

                // Branch sessions take the students enrolled on or before t, dropping the leaving
                // student on days after ayrilmaTarihi.
                List<(long OgrId, long? KayitId)> katilimcilar = [];
                if (s.Sube != null)
                {
                    if (subeOgrenciler.TryGetValue(s.Sube, out List<(long OgrId, long KayitId, string Tarih)>? subeKayitlari))
                    {
                        foreach (var (o, kId, tarihKayit) in subeKayitlari)
                        {
                            if (string.CompareOrdinal(t, tarihKayit) < 0) continue;
                            if (ayrilmaBilgisi != null && o == ayrilmaBilgisi.Value.Ogr && string.CompareOrdinal(t, ayrilmaTarihi) > 0) continue;
                            katilimcilar.Add((o, kId));
                        }
                    }
                }
                else
                {
                    // Individual sessions take the package enrollment if one exists. Otherwise
                    // they take the named student, with that student's other enrollment id if any,
                    // which is how the study-room row gets its enrollment.
                    if (s.Ogrenci != null && paketKayit.TryGetValue(s.Ogrenci, out var paket)) katilimcilar.Add((paket.OgrId, paket.KayitId));
                    else if (s.Ogrenci != null) katilimcilar.Add((og[s.Ogrenci], kayitlar.TryGetValue(s.Ogrenci, out KayitBilgi? kb) ? kb.Id : null));
                }

                List<Kayit> yokl = [];
                if (!sonGunSatiri)
                {
                    foreach (var (oId, kId) in katilimcilar)
                    {
                        // Random status from pick: up to 85 present, 86 to 91 absent, 92 to 95
                        // late, 96 to 98 excused, and anything higher cancelled with notice.
                        long pick = Demo.Sayi(1, 100);
                        string durum = pick <= 85 ? "geldi" : pick <= 91 ? "gelmedi" : pick <= 95 ? "gec_geldi" : pick <= 98 ? "izinli" : "haber_verdi_iptal";
                        // Scripted cases keyed by OgrenciId, which returns 0 for an unknown name,
                        // so the check then simply fails. One student is absent for the last six
                        // days, one piano student cancels with notice in week 2 and attends
                        // otherwise, and one guitar student misses week 3. Three other package
                        // students never get notice or excused statuses.
                        if (oId == OgrenciId("Yusuf Demir") && string.CompareOrdinal(t, ValueFormatter.TarihEkle(bugun, -6, "day")) >= 0)
                            durum = "gelmedi";
                        if (oId == OgrenciId("Can Özer")) durum = hafta == 2 ? "haber_verdi_iptal" : "geldi";
                        if (oId == OgrenciId("Bora Uslu")) durum = hafta == 3 ? "gelmedi" : "geldi";
                        if (oId == OgrenciId("Ayla Sarı") || oId == OgrenciId("Deniz Yalın") || oId == OgrenciId("Arda Er"))
                            durum = durum is "haber_verdi_iptal" or "izinli" ? "geldi" : durum;

                        // A cancellation with notice records a notice time of 10:30 two days
                        // before the lesson.
                        string? bildZamani = durum == "haber_verdi_iptal" ? ValueFormatter.TarihEkle(t, -2, "day") + " 10:30:00" : null;
                        yokl.Add(new()
                        {
                            ["ogrenci_id"] = oId, ["kayit_id"] = kId, ["durum"] = durum,
                            ["gec_dk"] = durum == "gec_geldi" ? Demo.Sayi(12, 25) : null, ["bildirim_zamani"] = bildZamani
                        });
                    }
                }

                // Saves the session with its attendance rows. Only sessions dated today − 3 or
                // later that ended as yapildi are queued for absence notifications.
                long oturumId = Ekle("ders_oturum", oturum, yokl);
                if (string.CompareOrdinal(t, ValueFormatter.TarihEkle(bugun, -3, "day")) >= 0 && oturum.Metin("durum") == "yapildi") yapilanlar.Add(oturumId);

                // Telafi örneği: haber verilerek iptal edilen piyano dersi iki gün sonra telafi edilir.
                if (s.Ogrenci == "Can Özer" && hafta == 2 && string.CompareOrdinal(ValueFormatter.TarihEkle(t, 2, "day"), bugun) < 0)
                {
                    // Runs for the piano student's week-2 row, the one cancelled with notice
                    // above, and only if the day two days later is before today. The makeup is its
                    // own session at 17:00, with a telafi_geldi attendance row against the package
                    // enrollment.
                    Ekle("ders_oturum", new() {
                        ["tarih"] = ValueFormatter.TarihEkle(t, 2, "day"), ["baslangic_saat"] = "17:00", ["bitis_saat"] = "17:40", ["tur"] = "telafi", ["ders_adi"] = "piyano",
                        ["personel_id"] = pr["deniz"], ["derslik_id"] = dl["MUZIK"], ["ogrenci_id"] = og["Can Özer"],
                        ["durum"] = "yapildi", ["islenen_konu"] = "Telafi: Czerny etüt"
                    }, [new() { ["ogrenci_id"] = og["Can Özer"], ["kayit_id"] = paketKayit["Can Özer"].KayitId, ["durum"] = "telafi_geldi" }]);
                }
            }
        }
        // Runs only after every session is saved, with one call per queued session id.
        foreach (long yapilanId in yapilanlar) CourseTools.DevamsizlikBildirimleri(app, yapilanId);

        // ===== Tahsilatlar =====
        string[] odemeYontemleri = ["nakit","kredi_karti","kredi_karti","havale_eft"];
        // Students who pay only installment 0 and then stop, so their later dues stay open.
        string[] aksamayla = ["Yusuf Demir","Ömer Polat","Alp Doğan","Mira Ateş"];
        // Payments are made only for enrollments created as active; pending ones are skipped. The
        // leaving student was still active at this point, so it also has payments.
        foreach ((string ad, KayitBilgi k) in kayitlar)
        {
            if (k.Durum != "aktif") continue;
            // Installments are read in sequence order, and the first future due date ends the
            // loop. Later ones then stay unpaid.
            foreach (Kayit taksitKaydi in app.Listele("taksit", new Kosul { ["kayit_id"] = k.Id, ["durum !="] = "iptal" }, "sira_no ASC", null, 0))
            {
                if (string.CompareOrdinal(taksitKaydi.Metin("vade_tarihi"), bugun) > 0)
                    break; // gelecek taksitler ödenmemiş kalsın

                // After installment 0, listed students stop paying. Every other student stops when
                // Demo.Olasilik(12) is true at any later installment, and one miss ends that
                // student's payments.
                if (taksitKaydi.Tam("sira_no") > 0 && aksamayla.Contains(ad)) break;
                if (taksitKaydi.Tam("sira_no") > 0 && Demo.Olasilik(12)) break;

                // Installment 0 is paid on its due date and later ones 0 to 4 days after it, but
                // never after today: a due date two days ago plus 4 days is moved back to today.
                string od = ValueFormatter.TarihEkle(taksitKaydi.Metin("vade_tarihi"), taksitKaydi.Tam("sira_no") == 0 ? 0 : (int)Demo.Sayi(0, 4), "day");
                string tarihTaksit = string.CompareOrdinal(bugun, od) < 0 ? bugun : od;
                // A payment is invoiced only if it is dated more than seven days ago. The invoice
                // number is "EAR", the current year and nine random digits.
                bool faturali = string.CompareOrdinal(tarihTaksit, ValueFormatter.TarihEkle(bugun, -7, "day")) < 0;
                Ekle("tahsilat", new() {
                    ["tarih"] = tarihTaksit, ["veli_id"] = k.Veli, ["kayit_id"] = k.Id, ["tutar"] = taksitKaydi.Ondalik("tutar"),
                    ["odeme_yontemi"] = Demo.Sec(odemeYontemleri), ["tahsil_eden"] = Demo.Sec(new[] { kSekreter, kMuhasebe }),
                    ["fatura_kesildi"] = faturali ? 1 : 0,
                    ["fatura_no"] = faturali ? "EAR" + Saat.Simdi.Year.ToString(Inv) + Demo.Sayi(100000000, 999999999) : null
                });
            }
        }
        // Havale: Ahmet tüm taksitleri ödemiş
        Ekle("tahsilat", new() { ["tarih"] = ValueFormatter.TarihEkle(bugun, -4, "day"), ["veli_id"] = kayitlar["Ahmet Yılmaz"].Veli, ["tutar"] = 45000, ["odeme_yontemi"] = "havale_eft", ["banka_ref"] = "EFT " + Demo.Sayi(1000000, 9999999), ["tahsil_eden"] = kMuhasebe, ["aciklama"] = "Kalan tüm taksitler peşin ödendi." });
        // Tahsilatın iptali örneği
        long iptalTahsilatId = Ekle("tahsilat", new() { ["tarih"] = ValueFormatter.TarihEkle(bugun, -2, "day"), ["veli_id"] = kayitlar["Duru Öztürk"].Veli, ["kayit_id"] = kayitlar["Duru Öztürk"].Id, ["tutar"] = 5000, ["odeme_yontemi"] = "nakit", ["tahsil_eden"] = kSekreter });
        // Passing iptalTahsilatId updates the payment saved on the line above, setting the cancel
        // flag and a reason.
        Ekle("tahsilat", new() { ["iptal"] = 1, ["iptal_nedeni"] = "Yanlış veliye girildi" }, null, iptalTahsilatId);
        // Ayrılma: Berat Aydın
        if (ayrilmaBilgisi.HasValue)
        {
            // The enrollment is closed only after payments were created, so it was still active
            // when its installments were paid.
            Ekle("kayit", new() { ["durum"] = "ayrildi", ["ayrilma_tarihi"] = ayrilmaTarihi, ["notlar"] = "Aile başka şehre taşındı; yazılı ayrılma dilekçesi alındı." }, null, ayrilmaBilgisi.Value.KayitId);
        }

        // ===== Denemeler =====
        (string Ders, int Sayi)[] yapi = [("turkce",10),("matematik",10),("fen",10),("inkilap",5),("din",5),("ingilizce",5)];
        // Each exam has 45 questions: 10 each for Turkish, maths and science, and 5 each for the
        // other three subjects. Every answer is one of these four letters.
        string[] siklar = ["A", "B", "C", "D"];
        // Only the two applied exams go into denemeler and receive answers. The third is planned a
        // week ahead and stays without results.
        long[] denemeler =
        [
            DenemeOlustur("LGS Genel Deneme 1", ValueFormatter.TarihEkle(donemBas, 6, "day"), "Kurum içi", "uygulandi"),
            DenemeOlustur("LGS Genel Deneme 2", ValueFormatter.TarihEkle(donemBas, 20, "day"), "İl geneli ortak deneme", "uygulandi")
        ];
        DenemeOlustur("LGS Genel Deneme 3", ValueFormatter.TarihEkle(bugun, 7, "day"), "Yayınevi deneme", "planlandi");

        // Öğrenciler
        List<(string Ad, OgrBilgi Bilgi)> ogrListe = [];
        // Twelve branch students each get one profile used for both exams. Every learning outcome
        // is weak when Demo.Olasilik(25) is true, and Yetenek is 0.45 plus a random number of
        // hundredths, at most 0.87.
        foreach (string isim in new[] { "Ece Yıldırım","Mert Kaya","Zeynep Aksoy","Emir Çelik","Elif Şahin","Yusuf Demir","Asya Koç","Kerem Arslan","Ömer Polat","Duru Öztürk","Berat Aydın","Nehir Güneş" })
        {
            HashSet<long> zayif = [];
            foreach (var (_, list) in kz) foreach (long id in list) if (Demo.Olasilik(25)) zayif.Add(id);
            ogrListe.Add((isim, new OgrBilgi(og[isim], 0.45 + Demo.Sayi(0, 42) / 100.0, zayif)));
        }
        for (int sira = 0; sira < denemeler.Length; sira++)
        {
            Kayit deneme = app.Bul("deneme_sinavi", denemeler[sira])!;
            // Answer-key rows from CourseTools.Anahtar; the answer string built below has one
            // character per row, in this order.
            List<Kayit> soruAnahtar = CourseTools.Anahtar(app, denemeler[sira]);
            foreach ((string ad, OgrBilgi bilgi) in ogrListe)
            {
                // İkinci denemede Berat'ın cevabı yok.
                if (sira == 1 && ad == "Berat Aydın")
                    continue;

                StringBuilder cevap = new();
                foreach (Kayit s in soruAnahtar)
                {
                    // Success chance is Yetenek plus 0.05 per later exam, minus 0.3 on a weak
                    // outcome. For Yetenek 0.60 in the second exam on a weak outcome it is 0.35: a
                    // roll of 0.30 is correct, 0.40 falls in the next 0.12 and stays blank, and
                    // 0.50 gives a random wrong letter.
                    double basari = bilgi.Yetenek + (sira * 0.05) - (bilgi.Zayif.Contains(s.Tam("kazanim_id")) ? 0.3 : 0);
                    double rnd = Demo.Sayi(1, 100) / 100.0;
                    if (rnd <= basari) cevap.Append(s.Metin("dogru_cevap"));
                    else if (rnd <= basari + 0.12) cevap.Append(' '); // boş
                    else cevap.Append(Demo.Sec(siklar.Where(x => x != s.Metin("dogru_cevap")).ToList()));
                }
                // Results are marked as matched, and only those from the first exam are marked as
                // sent to parents.
                CourseTools.SonucKaydet(app, deneme, bilgi.Id, cevap.ToString(), new() { ["eslesme_durumu"] = "eslesti", ["veliye_gonderildi"] = sira == 0 ? 1 : 0 });
            }
        }

        // Rehber notu
        Ekle("ogrenci", new() { ["rehber_notu"] = "Paragraf ve kareköklü ifadelerde belirgin ilerleme var. Fen bilimlerinde basınç konusunu etütte tekrar edeceğiz; haftalık plana düzenli uyması bekleniyor.", ["rapor_onay_tarihi"] = bugun, ["rapor_onaylayan"] = kRehber }, null, og["Ece Yıldırım"]);

        // --- Hakedişler ---
        DateTime oncekiAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1);
        // Previous calendar month: oncekiAy is the first of this month minus one month, and the
        // end is one day before the first of this month. Run on 15 March, this gives 1 February to
        // the last day of February.
        string donemAy = oncekiAy.ToString("yyyy-MM", Inv), ayBasi = donemAy + "-01", aySonu = oncekiAy.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv);
        // Pay statements for four teachers, built from their previous-month lesson items; a
        // teacher with no items gets none. Each starts as taslak and moves one step at a time to
        // approved and then paid. The payment date is five days after month end, but not after
        // today.
        foreach ((string k, string hedefDurum) in new[] { ("selin", "odendi"), ("kemal", "onaylandi"), ("deniz", "onaylandi"), ("ece", "taslak") })
        {
            Kayit personel = app.Bul("personel", pr[k])!;
            List<Kayit> kalemler = CourseTools.HakedisKalemleri(app, personel, ayBasi, aySonu);
            if (kalemler.Count == 0) continue;
            // Only one teacher gets an extra payment, of 750.
            long hakId = Ekle("ogretmen_hakedis", new() { ["personel_id"] = personel.Id, ["donem_ay"] = donemAy, ["baslangic"] = ayBasi, ["bitis"] = aySonu, ["durum"] = "taslak", ["aciklama"] = "Ay sonu toplu hakediş (yoklamadan)", ["ek_odeme"] = k == "selin" ? 750 : 0 }, kalemler);
            if (hedefDurum != "taslak")
            {
                Ekle("ogretmen_hakedis", new() { ["durum"] = "onaylandi" }, null, hakId);
            }
            if (hedefDurum == "odendi")
            {
                string odemeTarihi = ValueFormatter.TarihEkle(aySonu, 5, "day");
                Ekle("ogretmen_hakedis", new() { ["durum"] = "odendi", ["odeme_tarihi"] = string.CompareOrdinal(odemeTarihi, bugun) < 0 ? odemeTarihi : bugun }, null, hakId);
            }
        }

        // --- Hazırlanmış mesajların gönderimi ---
        bool ilk = true;
        // Takes up to 100 prepared messages in id order, whichever earlier steps created, and
        // marks all but the first as sent with the current time.
        foreach (Kayit m in app.Listele("mesaj_kaydi", new Kosul { ["durum"] = "hazirlandi" }, "id ASC", 100, 0))
        {
            if (!ilk) // ilki hazırlanmış olarak kalsın
                Ekle("mesaj_kaydi", new() { ["durum"] = "gonderildi", ["gonderim_zamani"] = ValueFormatter.Simdi() }, null, m.Id);
            ilk = false;
        }
        // Bir taksit gecikmiş Ömer ve Alp için hatırlatıcı
        foreach (string isim in new[] { "Ömer Polat", "Alp Doğan" })
        {
            // For the two students who stopped after installment 0, finds the earliest installment
            // with status gecikti by direct SQL; without one, no reminder is written.
            KayitBilgi k = kayitlar[isim];
            Kayit? gecikenTaksit = app.Db.Satir("SELECT * FROM `taksit` WHERE `kayit_id` = ? AND `durum` = 'gecikti' ORDER BY `vade_tarihi` LIMIT 1", k.Id);
            if (gecikenTaksit == null) continue;
            Kayit? v = app.Bul("veli", k.Veli);
            long mId = Ekle("mesaj_kaydi", new()
            {
                ["ogrenci_id"] = k.Ogr, ["veli_id"] = k.Veli, ["sablon"] = "taksit_gecikti", ["ileti_turu"] = "bilgilendirme",
                ["kaynak_varlik"] = "taksit", ["kaynak_id"] = gecikenTaksit.Id,
                ["icerik"] = CourseTools.SablonMetni(app, "taksit_gecikti", null, v, new Dictionary<string, string> { ["vade"] = ValueFormatter.TarihBicim(gecikenTaksit["vade_tarihi"]), ["tutar"] = ValueFormatter.ParaBicim(gecikenTaksit["kalan"], "₺") })
            });
            // Stamps the reminder time directly through app.Db rather than through Kaydet. Only
            // the first student's message is then marked sent; the second keeps the status it was
            // created with.
            app.Db.Guncelle("taksit", new Kayit { ["son_hatirlatma"] = ValueFormatter.Simdi() }, gecikenTaksit.Id);
            if (isim == "Ömer Polat")
            {
                // gonderildi durumuna çek
                Ekle("mesaj_kaydi", new() { ["durum"] = "gonderildi" }, null, mId);
            }
        }
        // Four standalone messages follow: a campaign, an exam result with a fixed net, a
        // package-ending notice whose remaining count is read from the enrollment row, and an
        // announcement saved as already sent by e-mail.
        Ekle("mesaj_kaydi", new() { ["veli_id"] = kayitlar["İrem Çınar"].Veli, ["ogrenci_id"] = kayitlar["İrem Çınar"].Ogr, ["sablon"] = "kampanya", ["icerik"] = "Yeni dönem YKS yaz kampı kayıtları başladı; erken kayıtta %10 indirim." });
        Ekle("mesaj_kaydi", new() { ["veli_id"] = kayitlar["Ahmet Yılmaz"].Veli, ["ogrenci_id"] = kayitlar["Ahmet Yılmaz"].Ogr, ["sablon"] = "deneme_sonucu", ["icerik"] = CourseTools.SablonMetni(app, "deneme_sonucu", app.Bul("ogrenci", kayitlar["Ahmet Yılmaz"].Ogr), app.Bul("veli", kayitlar["Ahmet Yılmaz"].Veli), new Dictionary<string, string> { ["deneme"] = "TYT kurum denemesi", ["net"] = "78,25" }) });
        Ekle("mesaj_kaydi", new() { ["veli_id"] = kayitlar["Ayla Sarı"].Veli, ["ogrenci_id"] = kayitlar["Ayla Sarı"].Ogr, ["sablon"] = "paket_bitiyor", ["kanal"] = "whatsapp", ["icerik"] = CourseTools.SablonMetni(app, "paket_bitiyor", app.Bul("ogrenci", kayitlar["Ayla Sarı"].Ogr), app.Bul("veli", kayitlar["Ayla Sarı"].Veli), new Dictionary<string, string> { ["kalan"] = app.Db.DegerTam("SELECT `paket_kalan` FROM `kayit` WHERE `id` = ?", kayitlar["Ayla Sarı"].Id).ToString(Inv) }) });
        Ekle("mesaj_kaydi", new() { ["veli_id"] = kayitlar["Mira Ateş"].Veli, ["sablon"] = "genel_duyuru", ["kanal"] = "eposta", ["durum"] = "gonderildi", ["icerik"] = "Sayın velimiz, yıl sonu gösterisi provaları Kasım ayında başlayacaktır." });

        // ===== Yardımcılar =====
        string DogumHesapla(int yas)
            => Saat.Bugun.AddYears(-yas).AddDays(-Demo.Sayi(20, 330)).ToString("yyyy-MM-dd", Inv);

        // Every write through this helper passes KaydetSecenek.SessizSecenek. Child rows (invoice
        // lines, attendance, answer keys, pay items) are handed over as a list together with their
        // parent. Callers pass an id only to change a record saved earlier.
        long Ekle(string tablo, Kayit veri, IEnumerable<Kayit>? altKayitlar = null, long? id = null)
            => app.Kaydet(tablo, veri, id, altKayitlar?.ToList(), KaydetSecenek.SessizSecenek);

        // Returns the existing id when the same full name was added before, so the first call's
        // relation and consent values win. Contact consent defaults to 1, and IYS consent is
        // random when not given.
        long VeliEkle(string adSoyad, string yakinlik, int? riza, int? iys)
        {
            if (veliler.TryGetValue(adSoyad, out long mevcutId)) return mevcutId;
            long id = Ekle("veli", new() {
                ["ad_soyad"] = adSoyad, ["yakinlik"] = yakinlik, ["tckn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(),
                ["telefon2"] = Demo.Olasilik(40) ? Demo.Telefon() : null, ["eposta"] = Demo.Eposta(adSoyad),
                ["meslek"] = Demo.Sec(meslekler), ["adres"] = Demo.Adres("Bursa"),
                ["tercih_kanal"] = Demo.Olasilik(80) ? "whatsapp" : "eposta",
                ["kvkk_aydinlatma_tarihi"] = ValueFormatter.TarihEkle(bugun, -(int)Demo.Sayi(40, 120), "day"),
                ["riza_iletisim"] = riza ?? 1, ["riza_foto_video"] = Demo.Olasilik(65) ? 1 : 0,
                ["iys_ticari_onay"] = iys ?? (Demo.Olasilik(55) ? 1 : 0), ["iys_onay_tarihi"] = ValueFormatter.TarihEkle(bugun, -(int)Demo.Sayi(40, 120), "day")
            });
            veliler[adSoyad] = id; return id;
        }

        // Adds a timetable row valid for the whole term and records it in programlar for the
        // session loop. The enrollment id is set only for a student with an active package.
        void ProgramEkle(string gun, string bas, string bit, string ders, string ogretmen, string? derslik, string? sube, string tur = "grup", string? ogrenci = null)
        {
            long? kId = ogrenci != null && paketKayit.TryGetValue(ogrenci, out var paket) ? paket.KayitId : null;
            long dId = Ekle("ders_programi", new() {
                ["tur"] = tur, ["gun"] = gun, ["baslangic_saat"] = bas, ["bitis_saat"] = bit, ["ders_adi"] = ders,
                ["personel_id"] = pr[ogretmen], ["derslik_id"] = derslik != null ? dl[derslik] : null,
                ["sube_id"] = sube != null ? sb[sube] : null, ["ogrenci_id"] = ogrenci != null ? og[ogrenci] : null, ["kayit_id"] = kId,
                ["gecerlilik_baslangic"] = donemBas, ["gecerlilik_bitis"] = donemBit, ["aktif"] = 1
            });
            programlar.Add(new ProgSatiri(dId, gun, sube, ogrenci, ogretmen, ders, tur, bas));
        }

        // Returns 0 when the name is not in og.
        long OgrenciId(string ad) => og.TryGetValue(ad, out long v) ? v : 0;

        // Builds an exam with its answer key. Each question gets a random correct letter and an
        // outcome taken round-robin from the subject's list, (s − 1) % count. With 6 Turkish
        // outcomes, question 7 maps back to the first; with 3 history outcomes, questions 4 and 5
        // map to the first two. Every subject in yapi needs an entry in kz.
        long DenemeOlustur(string ad, string tarih, string yayin, string durum)
        {
            List<Kayit> cozum = [];
            foreach (var (ders, sayi) in yapi)
            {
                int kzSay = kz[ders].Count;
                for (int s = 1; s <= sayi; s++)
                {
                    cozum.Add(new() { ["ders"] = ders, ["soru_no"] = s, ["dogru_cevap"] = Demo.Sec(siklar), ["kazanim_id"] = kz[ders][(s - 1) % kzSay], ["iptal"] = 0 });
                }
            }
            return Ekle("deneme_sinavi", new() { ["ad"] = ad, ["yayin"] = yayin, ["sinav_turu"] = "lgs", ["tarih"] = tarih, ["durum"] = durum, ["aktarma_bicimi"] = "csv" }, cozum);
        }
    }

    /// <summary>
    /// Yer is a branch code or an instrument program key. The init properties set discounts,
    /// installments, scholarship, consent, status and package size for each entry.
    /// </summary>
    private static IEnumerable<OgrenciTanimi> OgrenciListesi() // 'ayrilacak': Berat, 'gecKayit': Nehir
    {
        // A scholarship of 100 also adds the free-place note to the enrollment.
        int tamBurs = 100, yarimBurs = 50, ozelIndirim = 25;
        return
        [
            new OgrenciTanimi("Ece","Yıldırım","kiz","s8","lgs",13,"Ayşe Yıldırım","anne","LGS-8A"),
            new OgrenciTanimi("Mert","Kaya","erkek","s8","lgs",13,"Hasan Kaya","baba","LGS-8A"){Indirim=Erken},
            new OgrenciTanimi("Zeynep","Aksoy","kiz","s8","lgs",13,"Fatma Aksoy","anne","LGS-8A"){Indirim=Erken,Taksit=0,Pesin=true},
            new OgrenciTanimi("Emir","Çelik","erkek","s8","lgs",13,"Murat Çelik","baba","LGS-8A"){Burs=tamBurs},
            new OgrenciTanimi("Elif","Şahin","kiz","s8","lgs",14,"Gül Şahin","anne","LGS-8A"){Riza=0},
            new OgrenciTanimi("Yusuf","Demir","erkek","s8","lgs",13,"Ahmet Demir","baba","LGS-8A"){Indirim=Erken},
            new OgrenciTanimi("Asya","Koç","kiz","s8","lgs",13,"Seda Koç","anne","LGS-8A"){Indirim=Erken},
            new OgrenciTanimi("Kerem","Arslan","erkek","s8","lgs",13,"Burcu Arslan","anne","LGS-8A"){Burs=yarimBurs},
            new OgrenciTanimi("Ömer","Polat","erkek","s8","lgs",13,"Kemal Polat","baba","LGS-8B"),
            new OgrenciTanimi("Duru","Öztürk","kiz","s8","lgs",13,"Esra Öztürk","anne","LGS-8B"){Indirim=Erken},
            new OgrenciTanimi("Berat","Aydın","erkek","s8","lgs",13,"Serkan Aydın","baba","LGS-8B"){Ayrilacak=true},
            new OgrenciTanimi("Nehir","Güneş","kiz","s8","lgs",13,"Hülya Güneş","anne","LGS-8B"){GecKayit=true},
            new OgrenciTanimi("Eymen","Kurt","erkek","s8","lgs",13,"Levent Kurt","baba","LGS-8B"){Ozel=ozelIndirim,Durum="onay_bekliyor"},
            new OgrenciTanimi("Ahmet","Yılmaz","erkek","s12","tyt_ayt",18,"Mehmet Yılmaz","baba","YKS-12S"){Yks="sayisal"},
            new OgrenciTanimi("Selin","Erdoğan","kiz","s12","tyt_ayt",17,"Canan Erdoğan","anne","YKS-12S"){Yks="sayisal",Indirim=Erken},
            new OgrenciTanimi("Burak","Tekin","erkek","s12","tyt_ayt",17,"Okan Tekin","baba","YKS-12S"){Yks="sayisal"},
            new OgrenciTanimi("İrem","Çınar","kiz","s12","tyt_ayt",17,"Derya Çınar","anne","YKS-12S"){Yks="sayisal",Iys=0},
            new OgrenciTanimi("Defne","Kaya","kiz","s7","ara_sinif",12,"Hasan Kaya","baba","ARA-7A"){Indirim=new[]{"kardes"}},
            new OgrenciTanimi("Alp","Doğan","erkek","s7","ara_sinif",12,"Nur Doğan","anne","ARA-7A"),
            new OgrenciTanimi("Lina","Bozkurt","kiz","s7","ara_sinif",12,"Pınar Bozkurt","anne","ARA-7A"){Indirim=Erken},
            new OgrenciTanimi("Gökhan","Uçar","erkek","yetiskin","yabanci_dil",34,"Gökhan Uçar","kendisi","ING-A2-AK"){Taksit=3},
            new OgrenciTanimi("Seda","Kılıç","kiz","yetiskin","yabanci_dil",29,"Seda Kılıç","kendisi","ING-A2-AK"){Taksit=0,Pesin=true},
            new OgrenciTanimi("Tuba","Aslan","kiz","yetiskin","yabanci_dil",41,"Tuba Aslan","kendisi","ING-A2-AK"){Taksit=3,Indirim=new[]{"personel_yakini"}},
            new OgrenciTanimi("Ada","Koç","kiz","ilkokul","dans",8,"Seda Koç","anne","BALE-C1"){Indirim=new[]{"kardes"},Taksit=1},
            new OgrenciTanimi("Mira","Ateş","kiz","ilkokul","dans",7,"Elif Ateş","anne","BALE-C1"){Taksit=1},
            new OgrenciTanimi("Ela","Turan","kiz","ilkokul","dans",9,"Merve Turan","anne","BALE-C1"){Taksit=0},
            new OgrenciTanimi("Nil","Kara","kiz","ilkokul","dans",8,"Aslı Kara","anne","BALE-C1"){Taksit=1,Haric=new[]{"kostum"}},
            new OgrenciTanimi("Deniz","Yalın","erkek","s5","muzik",10,"Oya Yalın","anne","piyano"){Taksit=1},
            new OgrenciTanimi("Can","Özer","erkek","s6","muzik",11,"Tolga Özer","baba","piyano"){Taksit=0},
            new OgrenciTanimi("Ayla","Sarı","kiz","s9","muzik",15,"Sevgi Sarı","anne","piyano"){Taksit=0,Hak=6},
            new OgrenciTanimi("Arda","Er","erkek","s10","muzik",16,"Cem Er","baba","gitar"){Taksit=2},
            new OgrenciTanimi("Bora","Uslu","erkek","yetiskin","muzik",24,"Bora Uslu","kendisi","gitar"){Taksit=0},
        ];
    }

    // ===== Yardımcılar =====
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Shared discount list; Yukle copies it before adding to it.
    /// </summary>
    private static readonly string[] Erken = new[] { "erken_kayit" };

    /// <summary>
    /// Program name, list price, extras as (key, label, price), and whether the program is a lesson
    /// package.
    /// </summary>
    private sealed record ProgBilgi(string Ad, decimal Fiyat, (string Id, string Etiket, decimal Tutar)[] Ekler, bool Paket);
    /// <summary>
    /// Enrollment id, paying parent, student, enrollment date and status, keyed by full name in
    /// Yukle.
    /// </summary>
    private sealed record KayitBilgi(long Id, long Veli, long Ogr, string Tarih, string Durum);
    /// <summary>
    /// Timetable row data; Bas is the start time, compared as a string to find yesterday's last
    /// lesson.
    /// </summary>
    private sealed record ProgSatiri(long Id, string Gun, string? Sube, string? Ogrenci, string Ogretmen, string Ders, string Tur, string Bas);
    /// <summary>
    /// Exam profile: ability between 0.45 and 0.87, and the set of weak outcome ids.
    /// </summary>
    private sealed record OgrBilgi(long Id, double Yetenek, HashSet<long> Zayif);
    /// <summary>
    /// Positional fields give the student, age, parent name and relation, and where the student
    /// studies.
    /// </summary>
    private sealed record OgrenciTanimi(
        string Ad, string Soyad, string Cins, string Sinif, string Hedef, int Yas, string Veli, string Yakinlik, string Yer)
    {
        /// <summary>
        /// Discount kinds; "pesin" is added on top when Pesin is set.
        /// </summary>
        public string[] Indirim { get; init; } = [];
        /// <summary>
        /// Null means 8 installments; 0 means everything is paid as the down payment.
        /// </summary>
        public int? Taksit { get; init; }
        public bool Pesin { get; init; }
        /// <summary>
        /// Scholarship rate; null is passed on as 0.
        /// </summary>
        public decimal? Burs { get; init; }
        /// <summary>
        /// Null gives contact consent 1, and only when the parent is created.
        /// </summary>
        public int? Riza { get; init; }
        /// <summary>
        /// Null makes IYS consent random, and only when the parent is created.
        /// </summary>
        public int? Iys { get; init; }
        /// <summary>
        /// Excludes the student from branch sessions after ayrilmaTarihi and closes the enrollment
        /// at the end.
        /// </summary>
        public bool Ayrilacak { get; init; }
        /// <summary>
        /// Dates the enrollment six days ago, uses a 30-day first due date and skips the MEBBIS
        /// flag.
        /// </summary>
        public bool GecKayit { get; init; }
        /// <summary>
        /// Extra discount rate passed to IndirimOrani; null is passed as 0.
        /// </summary>
        public decimal? Ozel { get; init; }
        /// <summary>
        /// Null means "aktif"; any other value leaves the enrollment unsigned, unscheduled and
        /// unpaid.
        /// </summary>
        public string? Durum { get; init; }
        public string? Yks { get; init; }
        /// <summary>
        /// Extra keys to leave out of the invoice lines.
        /// </summary>
        public string[] Haric { get; init; } = [];
        /// <summary>
        /// Lesson count for a pro-rata course price against eight lessons.
        /// </summary>
        public int? Hak { get; init; }
    }
}
