/*
 * Implements the business rules of a course and private-lesson centre as static helpers over the
 * CY.Veri records (Kayit) and the Uygulama app object. The ...Once methods add missing fields to a
 * record through Tamamla, set defaults, validate the record and either return it or throw
 * CY.Veri.Hata to refuse it. The ...Sonra methods work from the stored row's Id and write derived
 * columns with direct Db updates. The main flows are: exam result files parsed, matched to
 * students and scored, then ranked; weekly programs turned into dated sessions whose attendance
 * drives package rights and teacher pay; enrollments priced into instalment plans; payments spread
 * over open instalments. OturumOnce and OturumSonra share data only through the per-thread Tampon
 * buffer, so they must run in that order on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace KursRota;

// Kurs ve özel ders merkezinin iş kuralları.
public static class CourseTools
{
    /// <summary>
    /// Every number and date written to text or parsed in this class goes through the invariant
    /// culture. Stored values therefore always use '.' as the decimal separator and yyyy-MM-dd
    /// dates, whatever the server's locale is.
    /// </summary>
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // --- Sabitler -----------------------------------------------------------

    // Program ve oturumlarda gün kodu ↔ görünen ad.
    public static readonly OrderedDictionary<string, string> Gunler = new()
    {
        ["pzt"] = "Pazartesi",
        ["sal"] = "Salı",
        ["car"] = "Çarşamba",
        ["per"] = "Perşembe",
        ["cum"] = "Cuma",
        ["cmt"] = "Cumartesi",
        ["paz"] = "Pazar",
    };

    /// <summary>
    /// The keys match Gunler. Gunler's key order, Monday first, is relied on elsewhere. GunKodu
    /// picks Keys.ElementAt(IsoGun - 1), so ISO day 3 gives "car". CalismaPlani cycles through the
    /// days in this order. DersOzeti reads this short form when it builds a weekday summary.
    /// </summary>
    public static readonly OrderedDictionary<string, string> GunKisa = new()
    {
        ["pzt"] = "Pzt",
        ["sal"] = "Sal",
        ["car"] = "Çar",
        ["per"] = "Per",
        ["cum"] = "Cum",
        ["cmt"] = "Cmt",
        ["paz"] = "Paz",
    };

    // Kurs dersleri
    public static readonly OrderedDictionary<string, string> Dersler = new()
    {
        ["turkce"] = "Türkçe",
        ["matematik"] = "Matematik",
        ["fen"] = "Fen bilimleri",
        ["inkilap"] = "T.C. İnkılap Tarihi",
        ["din"] = "Din kültürü",
        ["ingilizce"] = "İngilizce",
        ["fizik"] = "Fizik",
        ["kimya"] = "Kimya",
        ["biyoloji"] = "Biyoloji",
        ["tarih"] = "Tarih",
        ["cografya"] = "Coğrafya",
        ["felsefe"] = "Felsefe",
        ["sosyal"] = "Sosyal bilimler",
        ["almanca"] = "Almanca",
        ["piyano"] = "Piyano",
        ["gitar"] = "Gitar",
        ["keman"] = "Keman",
        ["bateri"] = "Bateri",
        ["san"] = "Şan",
        ["bale"] = "Bale",
        ["latin"] = "Latin dansları",
        ["modern_dans"] = "Modern dans",
        ["resim"] = "Resim",
        ["seramik"] = "Seramik",
        ["rehberlik"] = "Rehberlik",
        ["diger"] = "Diğer",
    };

    /// <summary>
    /// Program types that are billed and counted as packages of lesson rights. PaketYenile,
    /// KayitOnce and IadeHesapla switch to right-count accounting when a program's tur is in this
    /// list. OgrenciKaydi's SQL repeats the same two values as literals, so both must change
    /// together.
    /// </summary>
    public static readonly string[] PaketTurleri =
        ["grup_paket", "bireysel_paket"];

    /// <summary>
    /// Enrollment statuses that occupy a seat in a branch: KayitOnce counts these for capacity. For
    /// its duplicate check, KayitOnce adds "onay_bekliyor". SubeKayitli repeats the same pair
    /// literally in SQL.
    /// </summary>
    public static readonly string[] AktifKayit = ["aktif", "donduruldu"];

    /// <summary>
    /// Attendance codes with their labels. DevamOzeti seeds its counters from these keys, so every
    /// code reports 0 when absent. HakKurali decides for each code whether it uses a package right
    /// or creates a make-up.
    /// </summary>
    public static readonly OrderedDictionary<string, string> Yoklama = new()
    {
        ["geldi"] = "Geldi",
        ["gec_geldi"] = "Geç",
        ["gelmedi"] = "Gelmedi",
        ["izinli"] = "İzinli",
        ["haber_verdi_iptal"] = "Haber verdi",
        ["telafi_geldi"] = "Telafiye geldi",
    };

    /// <summary>
    /// Message template codes with their labels. MesajOnce uses the label as the subject prefix and
    /// falls back to the raw code for unknown templates. SablonMetni's switch must use the same
    /// codes to produce matching text.
    /// </summary>
    public static readonly OrderedDictionary<string, string> Sablonlar = new()
    {
        ["devamsizlik"] = "Devamsızlık",
        ["gec_kalma"] = "Geç kalma",
        ["taksit_yaklasan"] = "Taksit hatırlatma",
        ["taksit_gecikti"] = "Geciken taksit",
        ["deneme_sonucu"] = "Deneme sonucu",
        ["gelisim_raporu"] = "Gelişim raporu",
        ["ders_iptal"] = "Ders iptali",
        ["paket_bitiyor"] = "Paket bitiyor",
        ["telafi_randevu"] = "Telafi randevusu",
        ["genel_duyuru"] = "Genel duyuru",
        ["kampanya"] = "Kampanya / tanıtım",
    };

    // Kaydetme öncesi ile sonrası arasında liste aktarmak için iş parçacığı
    // başına tutulan tampon.
    static readonly ThreadLocal<Dictionary<string, List<long>>> TamponDeposu =
        new(() => []);

    // İndirim türü → oranın okunduğu ayar.
    private static readonly (string Tur, string Ayar)[] IndirimHaritasi =
    [
        ("kardes", "kardes_indirim_orani"),
        ("erken_kayit", "erken_kayit_orani"),
        ("pesin", "pesin_indirim_orani"),
        ("kampanya", "kampanya_indirim_orani"),
        ("personel_yakini", "personel_yakini_orani"),
    ];

    // --- Sayı / tarih yardımcıları -----------------------------------------

    public static decimal Yuvarla(decimal x, int basamak) =>
        Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps only the first ten characters, which is the date part of a "yyyy-MM-dd HH:mm:ss"
    /// stamp. Shorter strings pass through unchanged, and null or empty gives "". Callers use this
    /// to compare whole days ordinally.
    /// </summary>
    public static string Gun(string s) =>
        !string.IsNullOrEmpty(s) ? (s.Length >= 10 ? s[..10] : s) : string.Empty;

    /// <summary>
    /// Null and DBNull both become "" before conversion, so database nulls never show up as text.
    /// Other values are converted by Cevir.Metin and trimmed.
    /// </summary>
    public static string Metin(object? x) =>
        x is null || x is System.DBNull ? string.Empty : Cevir.Metin(x).Trim();

    /// <summary>
    /// Passes when no user is logged in (Kullanici is null) as well as for an administrator.
    /// KayitOnce uses it to allow over-capacity enrollment, and TahsilatOnce uses it for payment
    /// cancellation.
    /// </summary>
    public static bool Yetkili(Uygulama app) =>
        app.Kimlik.Kullanici is null || app.Kimlik.Yonetici;

    /// <summary>
    /// Thin pass-through to the sector setting lookup. The default is returned when the key is not
    /// configured.
    /// </summary>
    public static object? Ayar(Uygulama app, string k, object? varsayilan = null) =>
        app.SektorAyar(k, varsayilan);

    /// <summary>
    /// Reads a sector setting as a decimal through Cevir.Ondalik. Callers supply the fallback rate
    /// or amount.
    /// </summary>
    public static decimal AyarOndalik(Uygulama app, string k, decimal varsayilan) =>
        Cevir.Ondalik(app.SektorAyar(k, varsayilan));

    /// <summary>
    /// Boolean settings are mapped to 1 or 0 so callers can always compare with 1. Any other value
    /// is read a second time and converted with Cevir.Tam.
    /// </summary>
    public static long AyarTam(Uygulama app, string k, long varsayilan) =>
        app.SektorAyar(k, varsayilan) is bool b ? (b ? 1 : 0) : Cevir.Tam(app.SektorAyar(k, varsayilan));

    /// <summary>
    /// Reads a sector setting as text. The default is "" so callers can test Length to see whether
    /// it is set.
    /// </summary>
    public static string AyarMetin(Uygulama app, string k, string varsayilan = "") =>
        Cevir.Metin(app.SektorAyar(k, varsayilan));

    /// <summary>
    /// Builds a yyyy-MM-dd string in the current year of Saat.Bugun with a fixed month and day.
    /// </summary>
    public static string ErkenKayitVarsayilan() =>
        $"{Saat.Bugun.Year}-07-31";

    /// <summary>
    /// Null when no user is logged in. Otherwise this is the user's Id, which later goes into
    /// sender, approver and collector fields.
    /// </summary>
    public static long? Uid(Uygulama app) =>
        app.Kimlik.Kullanici?.Id;

    /// <summary>
    /// Teacher role test. ProgramOnce, HakedisOnce and OturumOnce use it to restrict or redirect
    /// edits.
    /// </summary>
    public static bool OgretmenMi(Uygulama app) =>
        app.Kimlik.Rol == "ogretmen";

    /// <summary>
    /// True when the current identity may read instalments ("taksit", "oku").
    /// </summary>
    public static bool ParaGorur(Uygulama app) =>
        app.Kimlik.Izin("taksit", "oku");

    /// <summary>
    /// Maps the logged-in user to their staff card, returning null when there is none.
    /// </summary>
    public static long? PersonelId(Uygulama app)
    {
        var uid = Uid(app);
        // A missing or zero user id cannot be linked to a staff card, so the query is skipped.
        if (uid is null or 0)
        {
            return null;
        }

        // The card linked through kullanici_id is looked up. If several cards carry the same user,
        // the lowest id wins.
        var pid = app.Db.DegerTam("SELECT `id` FROM `personel` WHERE `kullanici_id` = ? ORDER BY `id` LIMIT 1", uid.Value);
        // A zero result is treated as "no card". This lets OturumOnce refuse teachers who are not
        // linked to a card.
        return pid == 0 ? null : pid;
    }

    // Varlığın sanal olmayan alanlarından kayıtta bulunmayanları boş olarak ekler.
    public static Kayit Tamamla(Uygulama app, string v, Kayit k)
    {
        // Walks the entity's field definitions from app.Varlik. Afterwards every stored field
        // exists on the record, so the later code can read and test it as null.
        foreach (var (ad, tanim) in app.Varlik(v).Alanlar)
        {
            // Virtual fields are skipped because they are not stored. Keys that already exist keep
            // the caller's values, so only absent fields become null.
            if (!tanim.Sanal && !k.ContainsKey(ad))
            {
                k[ad] = null;
            }
        }

        return k;
    }

    /// <summary>
    /// Turns null, a comma-separated string, a string sequence or any other enumerable into a list
    /// of trimmed, non-empty items. "kardes, ,pesin" gives ["kardes","pesin"]. The string case must
    /// come before the IEnumerable case, because a string is itself enumerable and would otherwise
    /// be split into single characters.
    /// </summary>
    public static List<string> Liste(object? deger) =>
        (deger switch
        {
            null => [],
            string s => s.Split(','),
            IEnumerable<string> dizi => dizi,
            System.Collections.IEnumerable nesne => nesne.Cast<object>().Select(Cevir.Metin),
            _ => Cevir.Metin(deger).Split(','),
        }).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();

    /// <summary>
    /// Converts "H:MM" or "HH:MM" at the start of the text to minutes after midnight. Trailing
    /// seconds are ignored, so "14:30:00" gives 870. Null, empty or unmatched text gives 0.
    /// </summary>
    public static int ToMinutes(string saat)
    {
        if (string.IsNullOrEmpty(saat))
        {
            return 0;
        }

        var m = Regex.Match(saat, @"^(\d{1,2}):(\d{2})");
        return m.Success ? (int.Parse(m.Groups[1].Value, Inv) * 60) + int.Parse(m.Groups[2].Value, Inv) : 0;
    }

    /// <summary>
    /// Formats minutes after midnight as "HH:MM".
    /// </summary>
    public static string SaatMetni(int dk)
    {
        // Clamps the value to 0..1439 so the result stays within one day. A lesson end computed as
        // 1500 minutes becomes "23:59".
        dk = Math.Max(0, Math.Min(1439, dk));
        // For example, 870 gives "14:30": 870 / 60 = 14 and 870 % 60 = 30, both padded to two
        // digits.
        return $"{dk / 60:00}:{dk % 60:00}";
    }

    /// <summary>
    /// Returns the Gunler key for a date's weekday.
    /// </summary>
    public static string GunKodu(string tarih)
    {
        // A date that cannot be parsed falls back to today, so this always returns a valid key.
        var d = Cevir.Tarih(tarih) ?? Saat.Bugun;
        // ISO weekday 1 (Monday) maps to the first key "pzt", and 7 maps to "paz".
        return Gunler.Keys.ElementAt(ValueFormatter.IsoGun(d) - 1);
    }

    // Ay ekler; gün hedef ayın son gününü aşarsa ay sonuna çekilir.
    public static string AyEkle(string tarih, int ay)
    {
        // Expects yyyy-MM-dd, optionally with a time part, which Gun removes. Parts that are not
        // numbers make int.Parse throw.
        var s = Gun(tarih).Split('-');
        var y = int.Parse(s[0], Inv);
        var a = int.Parse(s[1], Inv);
        var g = int.Parse(s[2], Inv);
        // Counts months from year zero so adding months carries into years. Year Y, month 11, plus
        // 3 gives Y*12 + 10 + 3 = Y*12 + 13, which is year Y+1, month 2.
        var toplam = (y * 12) + (a - 1) + ay;
        (y, a) = (toplam / 12, (toplam % 12) + 1);
        // The day is clamped to the target month's length, so day 31 moved into a 30-day month
        // becomes day 30.
        var aySonGunu = DateTime.DaysInMonth(y, a);
        return $"{y:0000}-{a:00}-{Math.Min(g, aySonGunu):00}";
    }

    public static int? Yas(string dogum, string? bugun = null)
    {
        // Returns null when the birth date is missing or cannot be parsed. MesajIzin then treats
        // the age as unknown and does not require the student's own consent.
        if (string.IsNullOrEmpty(dogum))
        {
            return null;
        }

        // The birth date is cut to its date part before parsing, so stored timestamps are
        // accepted.
        var b = Cevir.Tarih(Gun(dogum));
        // The reference date is the argument, otherwise ValueFormatter.Bugun(), otherwise
        // Saat.Bugun when neither parses.
        var bugunT = Cevir.Tarih(bugun ?? ValueFormatter.Bugun()) ?? Saat.Bugun;
        if (b is null)
        {
            return null;
        }

        var yas = bugunT.Year - b.Value.Year;
        // If the birthday has not yet come in the reference year, one year is subtracted. Someone
        // born in late autumn is still one year younger in spring.
        if (bugunT.Month < b.Value.Month || (bugunT.Month == b.Value.Month && bugunT.Day < b.Value.Day))
        {
            yas--;
        }

        // Math.Abs makes a birth date later than the reference date also return a positive count.
        return Math.Abs(yas);
    }

    /// <summary>
    /// Known subject codes return their display name. Unknown codes come back unchanged and null
    /// gives "", so free-typed lesson names still display.
    /// </summary>
    public static string DersAdi(string? k) =>
        k is not null && Dersler.TryGetValue(k, out var ad) ? ad : k ?? string.Empty;

    /// <summary>
    /// Lowercases with ValueFormatter.TrKucuk and then removes everything that is not a letter or
    /// digit. "AB-12 c" becomes "ab12c". OgrenciEsle compares values in this form so spacing,
    /// punctuation and case do not matter.
    /// </summary>
    public static string Norm(string s) =>
        Regex.Replace(ValueFormatter.TrKucuk((s ?? string.Empty).Trim()), @"[^\p{L}\p{N}]+", string.Empty);

    /// <summary>
    /// Builds a chat link from the international form of the phone number with the message
    /// URL-escaped. It returns null when that form is shorter than 10 characters.
    /// </summary>
    public static string? WhatsAppLink(string tel, string metin)
    {
        var t = ValueFormatter.TelefonUluslararasi(tel ?? string.Empty);
        return t.Length < 10 ? null : $"https://wa.me/{t}?text={Uri.EscapeDataString(metin)}";
    }

    // Değer verilirse anahtarla saklar; verilmezse saklanan listeyi döndürüp
    // siler, yoksa boş liste döner.
    public static List<long> Tampon(string anahtar, List<long>? deger = null)
    {
        // TamponDeposu is ThreadLocal, so each thread has its own dictionary. Its factory always
        // creates one, so Value is never null.
        var sozluk = TamponDeposu.Value!;
        if (deger is not null)
        {
            // Storing overwrites any earlier list under the same key and returns the list that was
            // passed in.
            sozluk[anahtar] = deger;
            return deger;
        }

        if (!sozluk.TryGetValue(anahtar, out var liste))
        {
            // When nothing was stored, a new empty list is returned and nothing is added to the
            // dictionary.
            return [];
        }

        // Reading removes the entry. A second read returns an empty list, and a leftover list
        // cannot leak into a later save on the same thread.
        sozluk.Remove(anahtar);
        return liste;
    }

    /// <summary>
    /// The percent sign goes in front of the number, as in "%12", with the number formatted by
    /// ValueFormatter.SayiKisa.
    /// </summary>
    public static string Yuzde(object x, int basamak = 1) =>
        $"%{ValueFormatter.SayiKisa(x, basamak)}";

    /// <summary>
    /// Null and empty parts are dropped before joining, so the separator never appears twice in a
    /// row or at the ends.
    /// </summary>
    public static string Birlestir(string ayrac, IEnumerable<string> parcalar) =>
        string.Join(ayrac, parcalar.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>
    /// Date of the given number of days before Saat.Bugun, as yyyy-MM-dd.
    /// </summary>
    public static string GunOnce(int gun) =>
        Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Date of the given number of days after Saat.Bugun, as yyyy-MM-dd.
    /// </summary>
    public static string GunSonra(int gun) =>
        Saat.Bugun.AddDays(gun).ToString("yyyy-MM-dd", Inv);

    // Velinin ticari ileti, iletişim ve fotoğraf/video rızalarını denetler.
    // Öğrenci 18 yaşını doldurmuşsa akademik sonuç için öğrencinin ayrı
    // rızası gerekir.
    public static string? MesajIzin(Kayit veli, Kayit? ogr, string tur, string sablon, bool foto = false)
    {
        // The checks run in a fixed order and the first failure's message is returned; null means
        // the message may be sent. Commercial messages need the İYS commercial consent flag to
        // equal exactly 1.
        if (tur == "ticari" && veli.Tam("iys_ticari_onay") != 1)
        {
            return "Velinin İYS ticari ileti onayı yok; kampanya / tanıtım mesajı gönderilemez.";
        }

        // Informational messages need the KVKK communication consent flag to equal 1. Other types
        // skip this check.
        if (tur == "bilgilendirme" && veli.Tam("riza_iletisim") != 1)
        {
            return "Velinin KVKK iletişim rızası yok.";
        }

        // Only messages that carry photos or video check this consent flag.
        if (foto && veli.Tam("riza_foto_video") != 1)
        {
            return "Velinin fotoğraf / video paylaşım rızası yok.";
        }

        // Only the exam-result and progress-report templates need this check. When Yas returns
        // null, the lifted comparison null >= 18 is false, so a student without a birth date is
        // not blocked.
        if (ogr is not null && sablon is "deneme_sonucu" or "gelisim_raporu" &&
            Yas(ogr.MetinVeyaNull("dogum_tarihi")) >= 18 && ogr.Tam("ogrenci_rizasi_alindi") != 1)
        {
            return "Öğrenci 18 yaşını doldurdu; akademik sonucun veliye gönderilmesi için öğrencinin rızası gerekli.";
        }

        return null;
    }

    // Şablon metni: veli adı, öğrenci ve ek alanlarla hazır ileti.
    public static string SablonMetni(Uygulama app, string sablon, Kayit? ogr, Kayit? veli, IReadOnlyDictionary<string, string>? e = null)
    {
        // Reads an extra field and returns "" when it is missing, so unfilled placeholders become
        // blank text. The local function is only called after the e ??= line below, so e! is never
        // null when it runs.
        string E(string k) => e!.TryGetValue(k, out var v) ? v : string.Empty;
        e ??= new Dictionary<string, string>();
        // Uses the configured company name, or "Kurumumuz" when it is missing or empty.
        var firma = app.Ayar("firma_adi", (string?)null) is { Length: > 0 } f ? f : "Kurumumuz";
        // Uses the student's full name, or the generic "öğrenciniz" when no student record is
        // given.
        var ogrenci = ogr is not null ? $"{ogr.Metin("ad")} {ogr.Metin("soyad")}".Trim() : "öğrenciniz";
        // A null guardian, or a guardian without a name, is addressed as "Velimiz".
        var veliAd = veli?.MetinVeyaNull("ad_soyad") ?? "Velimiz";
        var head = $"Sayın {veliAd}, ";
        var ders = E("ders");
        // Chooses the text by template code. "genel_duyuru" and any unknown code fall to the last
        // branch, which uses the "metin" extra. "devamsizlik" uses today's date only when the
        // "tarih" key is absent, so a present but empty value stays blank. "deneme_sonucu" and
        // "paket_bitiyor" add their optional clause only when "sira" or "bitis" is non-empty.
        return sablon switch
        {
            "devamsizlik" => head + $"öğrenciniz {ogrenci} {(e.ContainsKey("tarih") ? E("tarih") : ValueFormatter.TarihBicim(ValueFormatter.Bugun()))} {E("saat")} {ders} dersine katılmamıştır. Bilginize sunarız. {firma}",
            "gec_kalma" => head + $"öğrenciniz {ogrenci} {E("tarih")} {E("saat")} {ders} dersine {Cevir.Tam(E("dk"))} dakika geç katılmıştır. {firma}",
            "taksit_yaklasan" => head + $"{E("vade")} vadeli {E("tutar")} tutarındaki taksitinizi hatırlatırız. {firma}",
            "taksit_gecikti" => head + $"{E("vade")} vadeli {E("tutar")} tutarındaki ödemeniz gecikmiştir. Bilgi için kurumumuzu arayabilirsiniz. {firma}",
            "deneme_sonucu" => head + $"öğrenciniz {ogrenci} {E("deneme")} denemesinde {E("net")} net yapmıştır{(Cevir.Bos(E("sira")) ? "" : $" (kurum sırası {E("sira")})")}. Ayrıntılı karne için rehber öğretmenimizle görüşebilirsiniz. {firma}",
            "gelisim_raporu" => head + $"öğrenciniz {ogrenci} için gelişim raporu ve haftalık çalışma planı hazırlanmıştır; rehber öğretmenimizden alabilirsiniz. {firma}",
            "ders_iptal" => head + $"{E("tarih")} {ders} dersi kurumumuz tarafından iptal edilmiştir; telafi dersi ayrıca bildirilecektir. {firma}",
            "paket_bitiyor" => head + $"öğrenciniz {ogrenci} için paketinizde {E("kalan")} ders hakkı kalmıştır{(Cevir.Bos(E("bitis")) ? "" : $", paket geçerliliği {E("bitis")} tarihinde dolacaktır")}. Yenileme için bize ulaşabilirsiniz. {firma}",
            "telafi_randevu" => head + $"öğrenciniz {ogrenci} için telafi dersi {E("tarih")} {E("saat")} saatine planlanmıştır. {firma}",
            "kampanya" => head + $"yeni dönem kayıtlarımız başladı; erken kayıtta indirim fırsatını kaçırmayın. {firma}",
            _ => head + (e.ContainsKey("metin") ? E("metin") : "kurumumuzdan bilgilendirme.").Trim() + " " + firma,
        };
    }

    public static Kayit MesajOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        // Fills every stored field first, so the Bos and Metin checks below work on a complete
        // record.
        m = Tamamla(app, "mesaj_kaydi", m);
        // Editing an existing message only stamps the sending time and blocks one status change.
        // Consent, recipient and content are not recomputed here.
        if (eski is not null)
        {
            // A message newly marked as sent without a time gets the current time.
            if (m.Metin("durum") == "gonderildi" && m.Bos("gonderim_zamani"))
            {
                m["gonderim_zamani"] = ValueFormatter.Simdi();
            }

            if (eski.Metin("durum") == "izin_yok" && m.Metin("durum") == "gonderildi")
            {
                // A message refused for missing consent cannot later be marked as sent.
                throw new CY.Veri.Hata("İzni olmayan mesaj gönderildi olarak işaretlenemez.");
            }

            return m;
        }

        // When no guardian was given for a new message, the student's guardian is used.
        var ogr = !m.Bos("ogrenci_id") ? app.Bul("ogrenci", m.Tam("ogrenci_id")) : null;
        if (m.Bos("veli_id") && ogr is not null && !ogr.Bos("veli_id"))
        {
            m["veli_id"] = ogr.Tam("veli_id");
        }

        var veli = !m.Bos("veli_id") ? app.Bul("veli", m.Tam("veli_id")) : null;
        if (veli is null)
        {
            // A new message must end up with a guardian, either given directly or taken from the
            // student.
            throw new CY.Veri.Hata("Mesaj için veli seçin.");
        }

        // An empty template becomes "genel_duyuru" and is written back so later steps see it.
        var sablon = m.Metin("sablon").Length > 0 ? m.Metin("sablon") : "genel_duyuru";
        m["sablon"] = sablon;
        if (sablon == "kampanya")
        {
            // The campaign template always becomes commercial, whatever was entered. MesajIzin
            // therefore always applies the İYS check to it.
            m["ileti_turu"] = "ticari";
        }

        if (m.Metin("ileti_turu").Length == 0)
        {
            // Any other message without a type is informational.
            m["ileti_turu"] = "bilgilendirme";
        }

        if (m.Metin("kanal").Length == 0)
        {
            // When no channel is set, the guardian's preferred channel is used, otherwise
            // "whatsapp".
            m["kanal"] = veli.Metin("tercih_kanal").Length > 0 ? veli.Metin("tercih_kanal") : "whatsapp";
        }

        // The "eposta" channel sends to the guardian's e-mail. Every other channel sends to the
        // phone number.
        m["alici"] = m.Metin("kanal") == "eposta" ? veli.Metin("eposta") : veli.Metin("telefon");
        if (m.Metin("tarih").Length == 0)
        {
            // A message without a date is dated now, and that date drives both the daily duplicate
            // check and the quiet-hours shift.
            m["tarih"] = ValueFormatter.Simdi();
        }

        // Aynı öğrenci + aynı şablon + aynı gün ikinci kez hazırlanmasın.
        string? hata;
        // A student can get only one message per template per calendar day of the message date.
        // Guardian-only messages and "genel_duyuru" are exempt. The refusal is thrown, and
        // DevamsizlikBildirimleri catches it to skip the row.
        if (ogr is not null && sablon != "genel_duyuru")
        {
            var gun = Gun(m.Metin("tarih"));
            if (app.Say("mesaj_kaydi", new Kosul
            {
                ["ogrenci_id"] = ogr.Id,
                ["sablon"] = sablon,
                ["tarih >="] = $"{gun} 00:00:00",
                ["tarih <="] = $"{gun} 23:59:59",
            }) > 0)
            {
                // The window covers 00:00:00 to 23:59:59 of the message's own day, not of today.
                throw new CY.Veri.Hata("Bu öğrenci için bugün aynı şablonla mesaj zaten hazırlanmış.");
            }
        }

        if (m.Bos("icerik"))
        {
            // Content is generated only when empty and without extras, so date, time and similar
            // placeholders come out blank. DevamsizlikBildirimleri passes its own content to avoid
            // this.
            m["icerik"] = SablonMetni(app, sablon, ogr, veli);
        }

        // Consent is checked after content, so refused messages still have their text stored.
        hata = MesajIzin(
            veli, ogr, m.Metin("ileti_turu"), sablon, m.Tam("foto_video") == 1);
        if (hata is not null)
        {
            // Missing consent comes first and wins over a missing recipient. Both outcomes keep
            // the reason in hata_mesaji.
            m["durum"] = "izin_yok";
            m["hata_mesaji"] = hata;
        }
        else if (m.Metin("alici").Length == 0)
        {
            // The guardian has no address for the chosen channel, for example no e-mail for
            // "eposta".
            m["durum"] = "hata";
            m["hata_mesaji"] = "Velinin bu kanal için iletişim bilgisi yok.";
        }
        else
        {
            // Only when there is a consent and a recipient does the message become ready;
            // "gonderildi" is kept if it was set explicitly.
            m["durum"] = m.Metin("durum") == "gonderildi" ? "gonderildi" : "hazirlandi";
            // Gece 21-08 arasındaki hatırlatmalar sabah 08:30'a kaydırılır.
            var simdi = Cevir.Tarih(m.Metin("tarih")) ?? Saat.Simdi;
            // The hour is taken from the message's own date, or from now when that does not parse.
            var saat = simdi.Hour;
            // The shift applies only to ready messages without a scheduled time, so times set by
            // the caller are kept.
            if (m.Bos("gonderim_zamani") && m.Metin("durum") == "hazirlandi" && (saat >= 21 || saat < 8))
            {
                // At 21:00 or later the message moves to 08:30 the next day; before 08:00 it moves
                // to 08:30 the same day. A message at 22:15 goes out the next morning, and one at
                // 06:00 goes out that morning.
                m["gonderim_zamani"] = simdi.AddDays(saat >= 21 ? 1 : 0).ToString("yyyy-MM-dd", Inv) + " 08:30:00";
            }
        }

        // Subject is the template label, or the raw code for unknown templates, followed by " · "
        // and the student's name, or the guardian's name when there is no student.
        var konuSablon = Sablonlar.TryGetValue(sablon, out var st) ? st : sablon;
        m["konu"] = konuSablon + (ogr is not null ? " · " + $"{ogr.Metin("ad")} {ogr.Metin("soyad")}".Trim() : " · " + veli.Metin("ad_soyad"));
        // A sender already on the record is kept. Otherwise it is the current user, which is null
        // when nobody is logged in.
        if (m["gonderen"] is null)
        {
            m["gonderen"] = Uid(app);
        }

        return m;
    }

    // --- Deneme / sınav sonucu puanlama altyapısı
    public static List<Kayit> Anahtar(Uygulama app, long denemeId) =>
        app.Db.Satirlar("SELECT * FROM `deneme_soru` WHERE `deneme_sinavi_id` = ? ORDER BY `id` ASC", denemeId);

    // net = doğru − (yanlış × katsayı).
    public sealed class DersPuani
    {
        /// <summary>
        /// Counts questions that were answered or left blank. With the "herkese_dogru" rule,
        /// cancelled questions also count here and as correct.
        /// </summary>
        public long Soru { get; set; }
        /// <summary>
        /// Correct answers, including cancelled questions credited under "herkese_dogru".
        /// </summary>
        public long Dogru { get; set; }
        /// <summary>
        /// Wrong answers; these reduce Net through the wrong-answer coefficient.
        /// </summary>
        public long Yanlis { get; set; }
        /// <summary>
        /// Anything other than A–E, including missing positions at the end of the answer string.
        /// </summary>
        public long Bos { get; set; }
        /// <summary>
        /// Set only after all questions are counted: Dogru - Yanlis × coefficient, rounded to 2
        /// places.
        /// </summary>
        public decimal Net { get; set; }
    }

    /// <summary>
    /// Holds one exam's scores per subject and in total, plus each question's outcome for the
    /// success analysis.
    /// </summary>
    public sealed class Puanlama
    {
        /// <summary>
        /// Keyed by subject code in the order subjects first appear in the answer key, which is
        /// ordered by question id.
        /// </summary>
        public OrderedDictionary<string, DersPuani> Dersler { get; } = [];
        /// <summary>
        /// Totals are sums of the subject counts, filled after the per-question loop.
        /// </summary>
        public long Dogru { get; set; }

        /// <summary>
        /// Total wrong answers across all subjects.
        /// </summary>
        public long Yanlis { get; set; }

        /// <summary>
        /// Total blanks across all subjects.
        /// </summary>
        public long Bos { get; set; }
        /// <summary>
        /// Sum of the already-rounded subject nets, rounded again. It can therefore differ slightly
        /// from rounding the raw total.
        /// </summary>
        public decimal Net { get; set; }

        // Soru kimliği → 1 doğru, 0 yanlış, −1 boş.
        public OrderedDictionary<long, int> Sorular { get; } = [];
    }

    public static Puanlama Puanla(IList<Kayit> anahtar, string cevap, decimal katsayi, string iptalKurali)
    {
        // Line breaks are removed and letters uppercased, so "abc" scores like "ABC". The string
        // is read by position: character k answers the k-th answer-key row.
        cevap = cevap.Replace("\r", string.Empty).Replace("\n", string.Empty).ToUpperInvariant();
        var p = new Puanlama();
        for (var k = 0; k < anahtar.Count; k++)
        {
            var s = anahtar[k];
            var ders = s.Metin("ders");
            if (!p.Dersler.TryGetValue(ders, out var d))
            {
                // A subject gets its counter the first time one of its questions is seen.
                p.Dersler[ders] = d = new DersPuani();
            }

            // When the answer string is shorter than the key, the missing positions are read as a
            // space and scored as blank.
            var c = k < cevap.Length ? cevap[k] : ' ';
            // Cancelled questions never enter Sorular, so they do not count in the success
            // analysis either.
            if (s.Tam("iptal") == 1)
            {
                // İptal sorusu: herkese doğru sayıldıysa soru sayısına girer.
                if (iptalKurali == "herkese_dogru")
                {
                    // Under "herkese_dogru" every student gets the cancelled question as correct.
                    // Under any other rule it is skipped entirely and lowers the question count.
                    d.Soru += 1;
                    d.Dogru += 1;
                }

                // Skips the answer check for cancelled questions whatever the rule.
                continue;
            }

            d.Soru += 1;
            // Any character outside A–E, such as a space, '*' or a digit, counts as blank, with
            // outcome -1.
            if (c is not ('A' or 'B' or 'C' or 'D' or 'E'))
            {
                // Blanks count toward the question total but do not change Net.
                d.Bos += 1;
                p.Sorular[s.Id] = -1;
            }
            else if (c.ToString() == s.Metin("dogru_cevap").ToUpperInvariant())
            {
                // The match against dogru_cevap ignores case, because both sides are uppercased.
                // Outcome 1.
                d.Dogru += 1;
                p.Sorular[s.Id] = 1;
            }
            else
            {
                // Any other A–E letter is wrong. Outcome 0.
                d.Yanlis += 1;
                p.Sorular[s.Id] = 0;
            }
        }

        foreach (var d in p.Dersler.Values)
        {
            // For example 18 correct and 6 wrong with coefficient 0.25 give 18 - 1.5 = 16.50. With
            // 0.3333 they give 18 - 1.9998 = 16.0002, which rounds to 16.00.
            d.Net = Yuvarla(d.Dogru - (d.Yanlis * katsayi), 2);
            p.Dogru += d.Dogru;
            p.Yanlis += d.Yanlis;
            p.Bos += d.Bos;
            p.Net += d.Net;
        }

        // Rounds the summed total net to 2 places.
        p.Net = Yuvarla(p.Net, 2);
        return p;
    }

    /// <summary>
    /// Writes Sorular as a JSON object keyed by question id, such as {"101":1,"102":-1}.
    /// SoruSonuclariCoz's object branch reads this form back.
    /// </summary>
    public static string SorularJson(Puanlama p) =>
        "{" + string.Join(",", p.Sorular.Select(kv => $"\"{kv.Key.ToString(Inv)}\":{kv.Value.ToString(Inv)}")) + "}";

    // Cevap dizisini puanlayıp ders kalemleriyle birlikte kaydeder; öğrencinin
    // bu denemede sonucu varsa o kayıt güncellenir.
    public static long SonucKaydet(
        Uygulama app,
        Kayit deneme,
        long ogrId,
        string cevap,
        Kayit? ek = null,
        long? id = null)
    {
        // The answer key is loaded in question-id order. That order defines which answer-string
        // position belongs to which question.
        var anahtar = Anahtar(app, deneme.Id);
        if (anahtar.Count == 0)
        {
            // An exam without an answer key cannot be scored.
            throw new CY.Veri.Hata("Denemenin cevap anahtarı girilmemiş.");
        }

        // Scores with the exam's own wrong-answer coefficient and cancelled-question rule.
        var p = Puanla(anahtar, cevap, deneme.Ondalik("yanlis_katsayisi"), deneme.Metin("iptal_soru_kurali"));
        // Each subject becomes a line row. Net is left out here; SonucOnce and SonucSonra compute
        // it.
        var dersler = p.Dersler.Select(kv => new Kayit
        {
            ["ders"] = kv.Key,
            ["soru_sayisi"] = kv.Value.Soru,
            ["dogru"] = kv.Value.Dogru,
            ["yanlis"] = kv.Value.Yanlis,
            ["bos"] = kv.Value.Bos,
        }).ToList();
        // Without an explicit id, an existing result for the same exam and student is updated
        // instead of adding a second one that SonucOnce would refuse.
        if (id is null)
        {
            var mevcut = app.Db.DegerTam("SELECT `id` FROM `deneme_sonuc` WHERE `deneme_sinavi_id` = ? AND `ogrenci_id` = ?", deneme.Id, ogrId);
            // A zero result means there is no earlier result, so a new record is saved.
            id = mevcut == 0 ? null : mevcut;
        }

        // Values in ek win: the computed fields below are added only where ek lacks the key.
        var kayit = (ek ?? new Kayit()).Kopya();
        foreach (var (k, v) in new Kayit
                 {
                     ["deneme_sinavi_id"] = deneme.Id, ["ogrenci_id"] = ogrId, ["cevap_dizisi"] = cevap,
                     ["soru_sonuclari"] = SorularJson(p),
                 })
        {
            if (!kayit.ContainsKey(k))
            {
                kayit[k] = v;
            }
        }

        // Saves the result with its subject rows and returns the result's id.
        return app.Kaydet("deneme_sonuc", kayit, id, dersler, KaydetSecenek.SessizSecenek);
    }

    public static Kayit DenemeOnce(Kayit d, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        d = Tamamla(app, "deneme_sinavi", d);
        // LGS exams get different defaults from every other exam type.
        var lgs = d.Metin("sinav_turu") == "lgs";
        if (d.Bos("yanlis_katsayisi"))
        {
            // With 0.3333, three wrong answers cost about one correct answer; every other exam
            // type uses 0.25, four wrong for one correct.
            d["yanlis_katsayisi"] = lgs ? 0.3333m : 0.25m;
        }

        // The base score defaults to 200 for LGS and 100 otherwise, and is added to the net-based
        // score in SonucOnce.
        if (Cevir.NullVeyaBos(d["taban_puan"]))
        {
            // Used only when the base score is null or empty, so an explicit 0 is kept.
            d["taban_puan"] = lgs ? 200 : 100;
        }

        if (d.Bos("net_katsayisi"))
        {
            // Default multiplier from net to estimated score, used in SonucOnce's tahmini_puan
            // formula.
            d["net_katsayisi"] = 3.3333m;
        }

        // Cevap anahtarında aynı ders ve soru numarası iki kez olamaz.
        if (kalemler is not null)
        {
            // The question count follows the answer-key rows whenever rows are supplied.
            d["soru_sayisi"] = kalemler.Count;
            var gorulen = new HashSet<string>();
            foreach (var s in kalemler)
            {
                // The key is subject plus question number, so two subjects may each have a
                // question 1, but one subject cannot have two.
                var anahtar = s.Metin("ders") + "#" + s.Metin("soru_no");
                if (!gorulen.Add(anahtar))
                {
                    throw new CY.Veri.Hata(
                        $"Cevap anahtarında aynı ders ve soru numarası iki kez var: {DersAdi(s.Metin("ders"))} {s.Metin("soru_no")}. soru.");
                }
            }
        }

        if (d.Metin("aktarma_bicimi").Length == 0)
        {
            // Empty import format defaults to "csv", which also chooses the default template
            // below.
            d["aktarma_bicimi"] = "csv";
        }

        if (d.Bos("ice_aktarma_sablonu"))
        {
            // The default template uses soru_sayisi, which was just set from the rows when rows
            // were given. The txt layout reserves that many characters for the answers.
            d["ice_aktarma_sablonu"] = VarsayilanSablon(
                d.Metin("aktarma_bicimi"), (int)d.Tam("soru_sayisi"));
        }

        return d;
    }

    public static Kayit SonucOnce(Kayit r, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        r = Tamamla(app, "deneme_sonuc", r);
        var deneme = !r.Bos("deneme_sinavi_id") ? app.Bul("deneme_sinavi", r.Tam("deneme_sinavi_id")) : null;
        if (deneme is null)
        {
            // A result must point to an existing exam, whose coefficients are needed below.
            throw new CY.Veri.Hata("Deneme sınavı seçin.");
        }

        // Only one result is allowed per exam and student. On edit, the record's own id is
        // excluded; a new record compares with id 0.
        if (app.Say("deneme_sonuc", new Kosul
        {
            ["deneme_sinavi_id"] = deneme.Id, ["ogrenci_id"] = r.Tam("ogrenci_id"), ["id !="] = eski?.Id ?? 0,
        }) > 0)
        {
            throw new CY.Veri.Hata("Bu öğrencinin bu denemede sonucu zaten var; mevcut sonucu düzenleyin.");
        }

        // Şube girilmediyse öğrencinin son kaydındaki şube alınır.
        if (r.Bos("sube_id") && !r.Bos("ogrenci_id"))
        {
            // A missing branch is taken from the student's latest enrollment with a branch, so
            // branch ranking in DenemeSirala can include the result.
            r["sube_id"] = OgrenciSubesi(app, r.Tam("ogrenci_id"));
        }

        // Totals are recomputed only when line rows are supplied. Otherwise the stored totals
        // stay.
        if (kalemler is not null)
        {
            // Uses the exam's wrong-answer coefficient for every subject.
            var k = deneme.Ondalik("yanlis_katsayisi");
            long dogru = 0, yanlis = 0, bos = 0;
            decimal net = 0;
            foreach (var s in kalemler)
            {
                dogru += s.Tam("dogru");
                yanlis += s.Tam("yanlis");
                bos += s.Tam("bos");
                // Each subject's net is rounded before summing, the same way Puanla works, so both
                // paths give the same total.
                net += Yuvarla(s.Tam("dogru") - (s.Tam("yanlis") * k), 2);
            }

            r["toplam_dogru"] = dogru;
            r["toplam_yanlis"] = yanlis;
            r["toplam_bos"] = bos;
            // Rounds the summed net to 2 places, like Puanla's total.
            r["toplam_net"] = Yuvarla(net, 2);
        }

        var dosyaPuani = r["dosya_puani"];
        // A score from the file overrides the formula, for example base 100 + net 60 × 3.3333 =
        // 299.998, rounded to 300.00.
        r["tahmini_puan"] = !Cevir.NullVeyaBos(dosyaPuani)
            ? Cevir.Ondalik(dosyaPuani)
            : Yuvarla(deneme.Ondalik("taban_puan") + (r.Ondalik("toplam_net") * deneme.Ondalik("net_katsayisi")), 2);
        // A result without a match status is marked as entered by hand. File imports set their own
        // status.
        if (r.Metin("eslesme_durumu").Length == 0)
        {
            r["eslesme_durumu"] = "elle_girildi";
        }

        return r;
    }

    // Ders netlerini yeniden hesaplar, denemeyi sıralar ve önceki denemeyle
    // farkı günceller.
    public static void SonucSonra(Kayit r, Kayit? eski, Uygulama app)
    {
        // Nothing to recompute when the exam no longer exists.
        var deneme = app.Bul("deneme_sinavi", r.Tam("deneme_sinavi_id"));
        if (deneme is null)
        {
            return;
        }

        // Uses the exam's current coefficient, so changing it and re-saving a result refreshes its
        // subject nets.
        var k = deneme.Ondalik("yanlis_katsayisi");
        foreach (var d in app.Db.Satirlar(
                     "SELECT `id`, `dogru`, `yanlis`, `net` FROM `deneme_sonuc_ders` WHERE `deneme_sonuc_id` = ?",
                     r.Id))
        {
            // Recomputes each subject row's net as correct - wrong × coefficient, rounded to 2
            // places.
            var net = Yuvarla(d.Tam("dogru") - (d.Tam("yanlis") * k), 2);
            // Writes only when the stored net is null or differs by more than 0.001, so unchanged
            // rows are not rewritten.
            if (d["net"] is null || Math.Abs(d.Ondalik("net") - net) > 0.001m)
            {
                app.Db.Guncelle("deneme_sonuc_ders", new Kayit { ["net"] = net }, d.Id);
            }
        }

        // Re-ranks every result of this exam, because one changed net can move the others.
        DenemeSirala(app, deneme.Id);
        // Refreshes this student's net changes across all exams of the same exam type.
        OncekiFark(app, r.Tam("ogrenci_id"), deneme.Metin("sinav_turu"));
        // If the result moved to another exam, the old exam is re-ranked too, so its ranks close
        // the gap.
        if (eski is not null && eski.Tam("deneme_sinavi_id") != r.Tam("deneme_sinavi_id"))
        {
            DenemeSirala(app, eski.Tam("deneme_sinavi_id"));
        }
    }

    /// <summary>
    /// Assigns institution and branch ranks to every result of one exam and updates the exam's
    /// summary.
    /// </summary>
    public static void DenemeSirala(Uygulama app, long denemeId)
    {
        // Highest net first; equal nets are ordered by estimated score, then id, so the order is
        // repeatable.
        var liste = app.Db.Satirlar(
            "SELECT `id`, `sube_id`, `toplam_net`, `tahmini_puan` FROM `deneme_sonuc` WHERE `deneme_sinavi_id` = ? ORDER BY `toplam_net` DESC, `tahmini_puan` DESC, `id` ASC",
            denemeId);
        // Competition ranking: tied results share a rank and the next rank skips, so nets 80, 80,
        // 75 get ranks 1, 1, 3.
        var kurum = 0;
        string? onceki = null;
        var dizi = 0;
        var sira = new Dictionary<long, (int Sira, int SubeSira, string? Eski)>();
        foreach (var r in liste)
        {
            dizi++;
            // Ties are found by comparing net and score formatted to two decimals, so 80.004 and
            // 80.00 count as equal.
            var anahtar = $"{r.Ondalik("toplam_net").ToString("0.00", Inv)}|{r.Ondalik("tahmini_puan").ToString("0.00", Inv)}";
            if (anahtar != onceki)
            {
                // A new key takes the running position as its rank. A repeated key keeps the
                // previous rank.
                kurum = dizi;
                onceki = anahtar;
            }

            var subeId = r.Tam("sube_id");
            // Each branch has its own running count, position and last key. The tuple is a value
            // copy, so it must be stored back after changing.
            var s = sira.TryGetValue(subeId, out var mevcut) ? mevcut : (0, 0, null);
            s.Sira++;
            if (s.Eski != anahtar)
            {
                // Within a branch the same competition rule applies, based only on that branch's
                // rows.
                s.SubeSira = s.Sira;
                s.Eski = anahtar;
            }

            sira[subeId] = s;
            // Results without a branch (id 0) still take part in institution ranking, but their
            // branch rank is stored as null.
            app.Db.Guncelle("deneme_sonuc", new Kayit { ["kurum_sira"] = kurum, ["sube_sira"] = subeId != 0 ? (object)s.SubeSira : null }, r.Id);
        }

        // Stores the participant count and the average net, rounded to 2 places, or null when
        // there are no results.
        var g = new Kayit { ["katilan_sayisi"] = liste.Count, ["ortalama_net"] = liste.Count > 0 ? Yuvarla(liste.Sum(r => r.Ondalik("toplam_net")) / liste.Count, 2) : null };
        var deneme = app.Bul("deneme_sinavi", denemeId);
        // The status moves to "sonuc_yuklendi" only from planned or applied, and only when at
        // least one result exists. Other statuses stay as they are.
        if (deneme is not null && liste.Count > 0 && deneme.Metin("durum") is "planlandi" or "uygulandi")
        {
            g["durum"] = "sonuc_yuklendi";
        }

        app.Db.Guncelle("deneme_sinavi", g, denemeId);
    }

    public static void OncekiFark(Uygulama app, long ogrId, string sinavTuru)
    {
        // The first result in time has no previous one and gets null.
        decimal? onceki = null;
        // Walks the student's results of one exam type in exam-date order, using exam id for equal
        // dates.
        foreach (var r in app.Db.Satirlar(
                     "SELECT r.`id`, r.`toplam_net` FROM `deneme_sonuc` r " +
                     "JOIN `deneme_sinavi` d ON d.`id` = r.`deneme_sinavi_id` " +
                     "WHERE r.`ogrenci_id` = ? AND d.`sinav_turu` = ? ORDER BY d.`tarih` ASC, d.`id` ASC",
                     ogrId, sinavTuru))
        {
            // Each result stores its net minus the previous result's net, so 60.00 followed by
            // 64.50 gives 4.50.
            app.Db.Guncelle("deneme_sonuc",
                new Kayit { ["onceki_net_farki"] = onceki is null ? null : (object?)Yuvarla(r.Ondalik("toplam_net") - onceki.Value, 2) }, r.Id);
            // The current net becomes the base for the next result.
            onceki = r.Ondalik("toplam_net");
        }
    }

    // --- Deneme sonuçları: içe aktarma
    //
    // Sonuçlar optik okuyucu ya da e-sınav sisteminin ürettiği dosyadan gelir;
    // buradaki kod o dosyayı okur ve satırları öğrencilere bağlar.
    //
    // Şablon: "alan=1,2;alan=3,2"  →  alan hangi sütun/konumda, kaç
    // karakter. Konumlar satır içinde 1 tabanlıdır.
    //
    // Alan adları: ogrenci_no tckn ad_soyad cevaplar puan
    public static string VarsayilanSablon(string bicim, int soru) =>
        bicim == "txt"
            ? "ogrenci_no=1,14;ad_soyad=15,25;cevaplar=40," + Math.Max(1, soru)
            : "ogrenci_no=1;ad_soyad=2;cevaplar=3;puan=4";

    /// <summary>
    /// Splits on ';' or newlines. Each part reads "name=start[,length]". Later duplicates of a name
    /// replace earlier ones.
    /// </summary>
    public static Dictionary<string, (int, int)> SablonCoz(string? s)
    {
        var sonuc = new Dictionary<string, (int, int)>();
        foreach (var parca in Regex.Split(s ?? string.Empty, @"[;\n]+"))
        {
            // Parts without '=' are ignored.
            if (!parca.Contains('='))
            {
                continue;
            }

            // Only the first '=' separates the name, so any later '=' stays in the value.
            var k = parca.IndexOf('=');
            var ad = parca[..k].Trim();
            // Each comma-separated number is converted with Cevir.Tam. "40,90" gives [40, 90].
            var deger = parca[(k + 1)..].Trim().Split(',').Select(x => (int)Cevir.Tam(x.Trim())).ToList();
            // Parts with an empty name or a start of 0 or less are dropped. A missing length is
            // stored as 0, which the txt reader takes as "to the end of the line".
            // "ogrenci_no=1,14;cevaplar=40" gives ogrenci_no (1,14) and cevaplar (40,0).
            if (ad.Length > 0 && deger.Count > 0 && deger[0] > 0)
            {
                sonuc[ad] = (deger[0], deger.Count > 1 ? deger[1] : 0);
            }
        }

        return sonuc;
    }

    public static string Utf8(byte[] b)
    {
        // Skips the three-byte UTF-8 byte order mark when present, so it does not reach the first
        // field.
        var baslangic = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
        try
        {
            // The strict decoder (throwOnInvalidBytes true) throws on invalid sequences instead of
            // inserting replacement characters. That exception triggers the fallbacks below.
            return new System.Text.UTF8Encoding(false, true).GetString(b, baslangic, b.Length - baslangic);
        }
        catch (System.Text.DecoderFallbackException)
        {
            // UTF-8 olmayan dosyalar Türkçe Windows kod sayfasıyla, o da
            // olmazsa Latin-1 ile okunur.
            try
            {
                // .NET kod sayfası kodlamalarını varsayılan olarak kaydetmez.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                // Code page 1254 is read with the provider registered just above.
                return System.Text.Encoding.GetEncoding(1254).GetString(b, baslangic, b.Length - baslangic);
            }
            catch (Exception)
            {
                // Latin-1 maps every byte to a character, so this last fallback always returns
                // text.
                return System.Text.Encoding.Latin1.GetString(b, baslangic, b.Length - baslangic);
            }
        }
    }

    /// <summary>
    /// Counts one character. Ayristir uses it to guess each line's separator.
    /// </summary>
    private static int KarakterSay(string s, char c) =>
        s.Count(x => x == c);

    /// <summary>
    /// Splits one CSV line on the given separator and handles quotes.
    /// </summary>
    public static List<string> CsvBol(string satir, char ayirac)
    {
        var sonuc = new List<string>();
        var b = new System.Text.StringBuilder();
        var tirnak = false;
        for (var k = 0; k < satir.Length; k++)
        {
            var c = satir[k];
            // Inside quotes, separators are kept as text.
            if (tirnak)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted field stands for one quote character, and
                    // the second quote is consumed.
                    if (k + 1 < satir.Length && satir[k + 1] == '"')
                    {
                        b.Append('"');
                        k++;
                    }
                    else
                    {
                        // A single quote closes the quoted part. Text after it is still added to
                        // the same field.
                        tirnak = false;
                    }
                }
                else
                {
                    b.Append(c);
                }
            }
            else if (c == '"' && b.Length == 0)
            {
                // A quote opens quoting only at the start of a field. A quote in the middle of a
                // field is kept as text.
                tirnak = true;
            }
            else if (c == ayirac)
            {
                // Ends the current field at an unquoted separator.
                sonuc.Add(b.ToString());
                b.Clear();
            }
            else
            {
                // Any other character is added to the current field.
                b.Append(c);
            }
        }

        // The last field is always added, so "a;;b" gives ["a","","b"] and an empty line gives
        // [""]. With ';', the line "x;y";z gives ["x;y","z"].
        sonuc.Add(b.ToString());
        return sonuc;
    }

    /// <summary>
    /// One parsed result-file line. Puan is null when the file has no numeric score.
    /// </summary>
    public sealed record DosyaSatiri(string No, string Tckn, string Ad, string Cevap, decimal? Puan);

    public static List<DosyaSatiri> Ayristir(string icerik, string bicim, string sablon)
    {
        // The template tells each field's position: a 1-based column for csv, or a 1-based start
        // and length for txt.
        var harita = SablonCoz(sablon);
        var sonuc = new List<DosyaSatiri>();
        // Only the first non-blank line can be taken as a header.
        var baslik = true;
        if (icerik.StartsWith('\uFEFF'))
        {
            // Removes a byte order mark that survived decoding as U+FEFF.
            icerik = icerik[1..];
        }

        // Accepts CRLF, CR and LF line endings, even mixed in one file.
        foreach (var satir in Regex.Split(icerik, @"\r\n|\r|\n"))
        {
            // Blank and whitespace-only lines are skipped and do not end the header check.
            if (satir.Trim().Length == 0)
            {
                continue;
            }

            // Reads a named field from the current line. It returns "" for a field that is not in
            // the template or lies beyond the line.
            Func<string, string> al;
            if (bicim == "txt")
            {
                // TXT: konumlar satır içinde 1 tabanlı.
                al = k =>
                {
                    // Returns "" for a field that is not in the template.
                    if (!harita.TryGetValue(k, out var v))
                    {
                        return string.Empty;
                    }

                    // Converts the 1-based start to an index, with a floor at 0.
                    var bas = Math.Max(0, v.Item1 - 1);
                    // A start beyond a short line gives an empty field.
                    if (bas >= satir.Length)
                    {
                        return string.Empty;
                    }

                    // Length 0 means the rest of the line. Otherwise the text is cut to what the
                    // line holds: "ad_soyad=15,25" on a 30-character line gives characters 15 to
                    // 30.
                    return v.Item2 <= 0 ? satir[bas..] : satir.Substring(bas, Math.Min(v.Item2, satir.Length - bas));
                };
            }
            else
            {
                // Guesses the separator for each line: ';' unless the line has more commas, and
                // tab when tabs outnumber the chosen one. "12,AB,CD" has two commas and no
                // semicolon, so it splits on ','.
                var ayirac = KarakterSay(satir, ';') >= KarakterSay(satir, ',') ? ';' : ',';
                if (KarakterSay(satir, '\t') > KarakterSay(satir, ayirac))
                {
                    ayirac = '\t';
                }

                // Splits the line on the guessed separator, with CsvBol handling quoted fields.
                var kol = CsvBol(satir, ayirac);
                // The column is 1-based. A column beyond the line's field count gives "".
                al = k => harita.TryGetValue(k, out var v) && v.Item1 - 1 < kol.Count ? kol[v.Item1 - 1].Trim() : string.Empty;
                // Only the first non-blank csv line is checked for header words. txt files have no
                // header check.
                if (baslik && Regex.IsMatch(satir, @"cevap|ogrenci|öğrenci|numara", RegexOptions.IgnoreCase))
                {
                    // After the header is found, the flag is cleared so later lines with these
                    // words are kept.
                    baslik = false;
                    continue;
                }
            }

            // The first data line also ends the header check, so later lines containing "numara"
            // are not mistaken for headers.
            baslik = false;
            // Answers keep their spacing, because spaces are blank answers by position. They are
            // uppercased below.
            var cevap = al("cevaplar");
            // A decimal comma becomes a dot, so a score written as "312,5" can parse.
            var puan = al("puan").Trim().Replace(',', '.');
            var no = al("ogrenci_no").Trim();
            var tckn = al("tckn").Trim();
            var ad = al("ad_soyad").Trim();
            // Rows without a number, TC id or name are dropped, because they cannot be matched to
            // a student.
            if (no.Length == 0 && tckn.Length == 0 && ad.Length == 0)
            {
                continue;
            }

            // A non-numeric or empty score gives null, so SonucOnce then uses the formula instead.
            sonuc.Add(new DosyaSatiri(no, tckn, ad, cevap.ToUpperInvariant(),
                Cevir.SayisalMi(puan) ? Cevir.Ondalik(puan) : (decimal?)null));
        }

        return sonuc;
    }

    // --- Sınav sonucu dosyası öğrenci eşleştirme
    //
    // Önce öğrenci numarası, sonra TC kimlik, sonra ad soyad denenir.

    public static List<Kayit> EslesmeListesi(Uygulama app, Kayit deneme)
    {
        // Maps the exam type to the target exams of the students who should take it. TYT and AYT
        // both map to "tyt_ayt", YDT also allows "tyt_ayt", and unknown types apply no filter.
        string[]? sinav = deneme.Metin("sinav_turu") switch
        {
            "lgs" => ["lgs"],
            "tyt" => ["tyt_ayt"],
            "ayt" => ["tyt_ayt"],
            "ydt" => ["ydt", "tyt_ayt"],
            "ara_sinif" => ["ara_sinif"],
            _ => null,
        };
        // Only enrolled or frozen students are candidates.
        var kosul = new Kosul { ["durum"] = new[] { "kayitli", "donduruldu" } };
        if (sinav is not null)
        {
            // Adds the target-exam filter only when the exam type is known.
            kosul["hedef_sinav"] = sinav;
        }

        // Hedef sınav filtresiyle kimse bulunmazsa tüm kayıtlı öğrenciler alınır.
        var liste = app.Listele("ogrenci", kosul, "ad ASC, soyad ASC", 2000);
        // When the filter finds nobody, the list is rebuilt without the target-exam filter.
        return liste.Count > 0
            ? liste
            : app.Listele("ogrenci", new Kosul { ["durum"] = new[] { "kayitli", "donduruldu" } }, "ad ASC, soyad ASC", 2000);
    }

    public static (long? OgrId, string Durum) OgrenciEsle(DosyaSatiri s, IEnumerable<Kayit> ogrenciler)
    {
        // The list is materialized once, because it may be scanned up to three times.
        var liste = ogrenciler as IList<Kayit> ?? ogrenciler.ToList();
        // The file number is normalized for comparison with normalized stored numbers.
        var no = Norm(s.No);
        // A digits-only copy lets "No: 0123" match a stored "0123".
        var noRakam = Regex.Replace(s.No ?? string.Empty, @"\D", string.Empty);
        // The TC id keeps only its digits, so spaces or dashes in the file do not matter.
        var tckn = Regex.Replace(s.Tckn ?? string.Empty, @"\D", string.Empty);
        // The name is normalized so letter case and spacing do not matter.
        var ad = Norm(s.Ad);
        // The student number is tried first, then the TC id, then the name; the first student that
        // matches is returned.
        if (no.Length > 0)
        {
            foreach (var o in liste)
            {
                var ogrNo = o.Metin("ogrenci_no");
                // A match needs equal normalized numbers, or equal digit strings of at least 3
                // digits, so very short numbers do not collide.
                if (Norm(ogrNo) == no ||
                    (noRakam.Length >= 3 && Regex.Replace(ogrNo, @"\D", string.Empty) == noRakam))
                {
                    return (o.Id, "eslesti");
                }
            }
        }

        // The TC id is tried only when exactly 11 digits remain, and it is compared with the
        // stored value as written.
        if (tckn.Length == 11)
        {
            foreach (var o in liste)
            {
                if (o.Metin("tckn") == tckn)
                {
                    return (o.Id, "eslesti");
                }
            }
        }

        if (ad.Length > 0)
        {
            foreach (var o in liste)
            {
                // The name matches in either order, first name then surname or surname then first
                // name, after normalizing both sides.
                if (Norm(o.Metin("ad") + o.Metin("soyad")) == ad ||
                    Norm(o.Metin("soyad") + o.Metin("ad")) == ad)
                {
                    return (o.Id, "eslesti");
                }
            }
        }

        // The status is always "eslesti" or "bulunamadi". A null id goes with "bulunamadi".
        return (null, "bulunamadi");
    }

    // Soru sonuçları JSON'u: nesne biçiminde soru kimliği → durum, dizi
    // biçiminde sıra → durum.
    public static List<(long Soru, int Durum)> SoruSonuclariCoz(string? json)
    {
        // Returns an empty list for missing input and for JSON that does not parse.
        var sonuc = new List<(long, int)>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return sonuc;
        }

        try
        {
            // JsonDocument.Parse throws JsonException on invalid text. The catch below turns that
            // into an empty result.
            using var dok = JsonDocument.Parse(json);
            // The object form, written by SorularJson, gives each question id and its outcome.
            if (dok.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var ozellik in dok.RootElement.EnumerateObject())
                {
                    // The value's raw text, such as "-1", is converted like the id.
                    sonuc.Add((Cevir.Tam(ozellik.Name), (int)Cevir.Tam(ozellik.Value.GetRawText())));
                }
            }
            else if (dok.RootElement.ValueKind == JsonValueKind.Array)
            {
                // The array form has no ids, so the position starting at 0 is used as the key.
                // BasariTopla only counts such positions if they equal a question id.
                var i = 0;
                foreach (var eleman in dok.RootElement.EnumerateArray())
                {
                    sonuc.Add((i++, (int)Cevir.Tam(eleman.GetRawText())));
                }
            }
        }
        catch (JsonException)
        {
        }

        return sonuc;
    }

    /// <summary>
    /// One learning outcome's totals: questions seen, correct answers, and success in percent with
    /// one decimal.
    /// </summary>
    public sealed record KazanimBasari(long Soru, long Dogru, decimal Basari);

    // Bir öğrencinin son N denemedeki kazanım başarısı.
    public static OrderedDictionary<long, KazanimBasari> KazanimBasarisi(
        Uygulama app, long ogrId, int? n = null)
    {
        // The window is the argument or the "analiz_deneme_sayisi" setting (default 5), but at
        // least 1.
        var adet = Math.Max(1, n ?? (int)AyarTam(app, "analiz_deneme_sayisi", 5));
        // Takes the student's latest results that have question outcomes, newest exam first. The
        // count is an int, so it can be placed directly into LIMIT.
        var sonuclar = app.Db.Satirlar(
            "SELECT r.`soru_sonuclari`, r.`deneme_sinavi_id` FROM `deneme_sonuc` r " +
            "JOIN `deneme_sinavi` d ON d.`id` = r.`deneme_sinavi_id` " +
            "WHERE r.`ogrenci_id` = ? AND r.`soru_sonuclari` IS NOT NULL " +
            "ORDER BY d.`tarih` DESC, d.`id` DESC LIMIT " + adet,
            ogrId);
        // Groups those results' question outcomes by learning outcome.
        return BasariTopla(app, sonuclar);
    }

    // Sonuç satırlarındaki soru sonuçlarını deneme_soru.kazanim_id ile
    // kazanımlara toplar; iptal edilen ve kazanımsız sorular sayılmaz.
    public static OrderedDictionary<long, KazanimBasari> BasariTopla(
        Uygulama app, IEnumerable<Kayit> sonuclar)
    {
        // The input is read once into a list, because it is walked twice.
        var liste = sonuclar.ToList();
        // Collects the distinct exam ids so one query can load all of their questions.
        var denemeler = liste.Select(s => s.Tam("deneme_sinavi_id")).Distinct().ToList();
        var soruKazanim = new Dictionary<long, long>();
        // Skips the query when there are no results, because an empty IN list would not be valid
        // SQL.
        if (denemeler.Count > 0)
        {
            // The IN list is built from numeric exam ids.
            foreach (var s in app.Db.Satirlar(
                         "SELECT `id`, `kazanim_id`, `iptal` FROM `deneme_soru` WHERE `deneme_sinavi_id` IN (" +
                         string.Join(",", denemeler) + ")"))
            {
                // Only questions that are not cancelled and have an outcome enter the map, so the
                // others are never counted.
                if (!s.Bos("kazanim_id") && s.Tam("iptal") != 1)
                {
                    soruKazanim[s.Id] = s.Tam("kazanim_id");
                }
            }
        }

        var toplam = new OrderedDictionary<long, (long Soru, long Dogru)>();
        foreach (var r in liste)
        {
            var sonuc = SoruSonuclariCoz(r.Metin("soru_sonuclari"));
            foreach (var (soruId, durum) in sonuc)
            {
                // Questions missing from the map are skipped, so cancelled questions, questions
                // without an outcome and unknown ids are left out.
                if (!soruKazanim.TryGetValue(soruId, out var kazanim) || kazanim == 0)
                {
                    continue;
                }

                // Each recorded outcome counts one question for its learning outcome. Only outcome
                // 1 adds a correct answer, so blank (-1) and wrong (0) count as attempts.
                var m = toplam.TryGetValue(kazanim, out var eski) ? eski : (0L, 0L);
                toplam[kazanim] = (m.Item1 + 1, m.Item2 + (durum == 1 ? 1 : 0));
            }
        }

        var basarilar = new OrderedDictionary<long, KazanimBasari>();
        foreach (var (kazanim, (soru, dogru)) in toplam)
        {
            // Success is correct / questions × 100, rounded to one decimal, so 7 of 9 gives 77.8.
            // Math.Max guards against division by zero.
            basarilar[kazanim] = new KazanimBasari(soru, dogru,
                Yuvarla((decimal)dogru / Math.Max(1, soru) * 100, 1));
        }

        return basarilar;
    }

    /// <summary>
    /// Fewer than 2 questions gives "yetersiz" whatever the rate. Otherwise below 50 is "zayif", 50
    /// to just under 70 is "gelismeli", and 70 or more is "iyi".
    /// </summary>
    public static string BasariSinifi(decimal basari, long soru) =>
        soru < 2 ? "yetersiz" : basari < 50 ? "zayif" : basari < 70 ? "gelismeli" : "iyi";

    /// <summary>
    /// One study-plan line: day code, subject, learning outcome, its success, minutes, suggested
    /// question count and suggested source.
    /// </summary>
    public sealed record PlanSatiri(
        string Gun, string Ders, Kayit? Kazanim, decimal Basari, int Sure, int Soru, string Kaynak);

    // Zayıf kazanımları önem ağırlıklı (çıkma ağırlığı × eksik başarı) sıralar,
    // haftalık çalışma süresini bu ağırlıklara göre oranlayarak günlere dağıtır.
    public static List<PlanSatiri> CalismaPlani(Uygulama app, Kayit ogr, OrderedDictionary<long, KazanimBasari> basari)
    {
        // Without success data there is nothing to plan.
        if (basari.Count == 0)
        {
            return [];
        }

        var kazanimlar = new Dictionary<long, Kayit>();
        // Loads the learning outcomes for all ids at once, up to 500 records.
        foreach (var k in app.Listele("kazanim", new Kosul { ["id"] = basari.Keys.ToArray() }, null, 500))
        {
            kazanimlar[k.Id] = k;
        }

        var adaylar = new List<(Kayit Kazanim, decimal Basari, decimal Skor)>();
        foreach (var (id, b) in basari)
        {
            // Ids with no learning-outcome record are dropped.
            if (!kazanimlar.TryGetValue(id, out var k))
            {
                continue;
            }

            var sinif = BasariSinifi(b.Basari, b.Soru);
            // Only weak and developing outcomes enter the plan. "iyi" and "yetersiz" ones are left
            // out.
            if (sinif is "zayif" or "gelismeli")
            {
                // A missing exam weight counts as 1. Any weight below 0.5 is raised to 0.5 in the
                // score below.
                var agirlik = k.Bos("cikma_agirligi") ? 1m : k.Ondalik("cikma_agirligi");
                // The score is the missing success times the weight: success 40 with weight 2
                // gives 60 × 2 = 120, and with weight 0.2 it gives 60 × 0.5 = 30.
                adaylar.Add((k, b.Basari, (100m - b.Basari) * Math.Max(0.5m, agirlik)));
            }
        }

        // Keeps the eight highest scores.
        adaylar = [.. adaylar.OrderByDescending(a => a.Skor).Take(8)];
        if (adaylar.Count == 0)
        {
            return [];
        }

        // Weekly time is the student's hours (default 10, at least 1) in minutes, so the default
        // gives 600.
        var haftalikDk = Math.Max(1, ogr.Bos("haftalik_calisma_saati") ? 10 : ogr.Tam("haftalik_calisma_saati")) * 60;
        // The total of the scores divides the weekly time in proportion to each score.
        var skorToplam = adaylar.Sum(a => a.Skor);
        // Guards the division below against a zero total.
        skorToplam = skorToplam == 0 ? 1 : skorToplam;
        // The daily cap is the setting (default 120) but never below 30 minutes.
        var azami = Math.Max(30, AyarTam(app, "gunluk_azami_dk", 120));
        // Questions per minute (default 0.5) turn each line's minutes into a suggested question
        // count.
        var soruHizi = AyarOndalik(app, "dk_basina_soru", 0.5m);
        // Days in Gunler order, Monday first, so the plan fills from the start of the week.
        var gunler = Gunler.Keys.ToList();
        var gunSure = gunler.ToDictionary(g => g, _ => 0L);
        var gun = 0;
        var sonuc = new List<PlanSatiri>();
        foreach (var a in adaylar)
        {
            // Minutes are the smaller of the score's share (weekly × score / total, at least 30)
            // and twice the recommended time (default 60, at least 30), rounded to a multiple of
            // 15. A 240-minute share with a 120 cap gives 120. A 37-minute share gives 37 / 15 ≈
            // 2.47, which rounds to 2 and gives 30.
            var dk = (int)(Yuvarla(
                Math.Min(Math.Max(30, ((a.Kazanim.Bos("onerilen_calisma_dk") ? 60 : a.Kazanim.Tam("onerilen_calisma_dk")) * 2)),
                    Math.Max(30, (haftalikDk * a.Skor) / skorToplam)) / 15, 0) * 15);
            // Counts the days tried so the search ends after a full week.
            var dongu = 0;
            // Starting from the current day, skips days this item would push over the cap. After
            // seven tries it stops on the day it started from even if that day is full.
            while (gunSure[gunler[gun % 7]] + dk > azami && dongu < 7)
            {
                gun++;
                dongu++;
            }

            // The chosen day for this item, wrapped to the week with % 7.
            var gunAdi = gunler[gun % 7];
            gunSure[gunAdi] += dk;
            // Moves the pointer past the chosen day so the next item starts on the following day,
            // spreading items across the week.
            gun++;
            // 90 minutes at 0.5 questions per minute gives 45 questions.
            sonuc.Add(new PlanSatiri(gunAdi, a.Kazanim.Metin("ders"), a.Kazanim, a.Basari, dk,
                (int)Yuvarla(dk * soruHizi, 0), a.Kazanim.Metin("kaynak_onerisi")));
        }

        // Sorts lines by weekday. The sort is stable, so items on the same day keep their score
        // order.
        return [.. sonuc.OrderBy(p => gunler.IndexOf(p.Gun))];
    }

    // --- Ders programı ve oturumlar
    public static long DersSuresi(Uygulama app, object? subeId)
    {
        // The lesson length comes from the branch's course program.
        if (!Cevir.Bos(subeId))
        {
            var s = app.Db.DegerTam(
                "SELECT p.`ders_suresi_dk` FROM `sube` s JOIN `kurs_programi` p ON p.`id` = s.`kurs_programi_id` WHERE s.`id` = ?",
                Cevir.Tam(subeId));
            // A length of 0 or a missing program falls through to the default.
            if (s > 0)
            {
                return s;
            }
        }

        // Without a usable branch, a lesson lasts 40 minutes.
        return 40;
    }

    public static string DersOzeti(Uygulama app, Kayit x, bool gunlu = false)
    {
        // Names the branch, otherwise the student, otherwise nothing.
        var kim = !x.Bos("sube_id") ? app.GorunumAdi("sube", x.Tam("sube_id"))
            : !x.Bos("ogrenci_id") ? app.GorunumAdi("ogrenci", x.Tam("ogrenci_id")) : string.Empty;
        // The weekly form starts with the short day and start time. The dated form starts with the
        // formatted date and start time. Then come the lesson name and " · " with the branch or
        // student, for example "Sal 17:00 Matematik · …".
        return $"{(gunlu ? (GunKisa.TryGetValue(x.Metin("gun"), out var gd) ? gd : string.Empty) + " " + x.Metin("baslangic_saat") + " " : !x.Bos("tarih") ? ValueFormatter.TarihBicim(x.Metin("tarih")) + " " + x.Metin("baslangic_saat") + " " : string.Empty)}{DersAdi(x.Metin("ders_adi"))}{(kim.Length > 0 ? " · " + kim : string.Empty)}".Trim();
    }

    /// <summary>
    /// Lists every resource the two lessons share, such as teacher, room, branch or student. A
    /// resource counts only when it is set on the first record. Null means nothing is shared.
    /// </summary>
    public static string? CakismaNedeni(Uygulama app, Kayit a, Kayit b)
    {
        var nedenler = new List<string>();
        if (!a.Bos("personel_id") && a.Tam("personel_id") == b.Tam("personel_id"))
        {
            nedenler.Add($"öğretmen ({app.GorunumAdi("personel", a.Tam("personel_id"))})");
        }

        if (!a.Bos("derslik_id") && a.Tam("derslik_id") == b.Tam("derslik_id"))
        {
            nedenler.Add($"derslik ({app.GorunumAdi("derslik", a.Tam("derslik_id"))})");
        }

        if (!a.Bos("sube_id") && a.Tam("sube_id") == b.Tam("sube_id"))
        {
            nedenler.Add("şube");
        }

        if (!a.Bos("ogrenci_id") && a.Tam("ogrenci_id") == b.Tam("ogrenci_id"))
        {
            nedenler.Add("öğrenci");
        }

        // Several shared resources are joined with commas into one reason.
        return nedenler.Count > 0 ? string.Join(", ", nedenler) : null;
    }

    /// <summary>
    /// Uses the stored summary, or the lesson name when there is no summary, in conflict messages.
    /// </summary>
    private static string OzetVeyaDers(Kayit m) =>
        m.Metin("ozet").Length > 0 ? m.Metin("ozet") : DersAdi(m.Metin("ders_adi"));

    // Aynı gün saatleri örtüşen ve geçerlilik aralıkları kesişen derslerde
    // öğretmen, derslik, şube ya da öğrenci çakışmasını arar.
    public static string? ProgramCakisma(Uygulama app, Kayit p, long haric = 0)
    {
        // Minutes after midnight for this lesson's start and end, compared with each other lesson
        // below.
        var bas = ToMinutes(p.Metin("baslangic_saat"));
        var bit = ToMinutes(p.Metin("bitis_saat"));
        // Only active lessons on the same weekday are compared. The record's own id is excluded,
        // and a new record passes 0.
        foreach (var o in app.Db.Satirlar(
                     "SELECT * FROM `ders_programi` WHERE `gun` = ? AND `aktif` = 1 AND `id` <> ?",
                     p.Metin("gun"), haric))
        {
            // The intervals are half-open: a lesson ending at 10:40 and one starting at 10:40 do
            // not overlap.
            if (bas >= ToMinutes(o.Metin("bitis_saat")) || bit <= ToMinutes(o.Metin("baslangic_saat")))
            {
                continue;
            }

            // Validity dates are compared as yyyy-MM-dd text, and an empty bound means open-ended.
            var pGecBas = p.Metin("gecerlilik_baslangic");
            var pGecBit = p.Metin("gecerlilik_bitis");
            var oGecBas = o.Metin("gecerlilik_baslangic");
            var oGecBit = o.Metin("gecerlilik_bitis");
            // This lesson's validity ends before the other's begins, so they never run in the same
            // weeks.
            if (pGecBit.Length > 0 && oGecBas.Length > 0 && string.CompareOrdinal(pGecBit, oGecBas) < 0)
            {
                continue;
            }

            // This lesson starts after the other has ended.
            if (pGecBas.Length > 0 && oGecBit.Length > 0 && string.CompareOrdinal(pGecBas, oGecBit) > 0)
            {
                continue;
            }

            // The first lesson that overlaps in time and shares a resource produces the message.
            // Later ones are not checked.
            var neden = CakismaNedeni(app, p, o);
            if (neden is not null)
            {
                return $"Program çakışması: {(Gunler.TryGetValue(o.Metin("gun"), out var gun) ? gun : o.Metin("gun"))} {o.Metin("baslangic_saat")}–{o.Metin("bitis_saat")} saatindeki «{OzetVeyaDers(o)}» dersiyle aynı {neden}.";
            }
        }

        return null;
    }

    /// <summary>
    /// Like ProgramCakisma but for dated sessions, so no validity check is needed. Cancelled
    /// sessions never conflict.
    /// </summary>
    public static string? OturumCakisma(Uygulama app, Kayit o, long haric = 0)
    {
        var bas = ToMinutes(o.Metin("baslangic_saat"));
        var bit = ToMinutes(o.Metin("bitis_saat"));
        foreach (var d in app.Db.Satirlar(
                     "SELECT * FROM `ders_oturum` WHERE `tarih` = ? AND `id` <> ? AND `durum` NOT IN ('iptal_kurum','iptal_ogretmen')",
                     o.Metin("tarih"), haric))
        {
            // Uses the same half-open rule: back-to-back sessions do not conflict.
            if (bas >= ToMinutes(d.Metin("bitis_saat")) || bit <= ToMinutes(d.Metin("baslangic_saat")))
            {
                continue;
            }

            // Reports the first overlapping session that shares a resource.
            var neden = CakismaNedeni(app, o, d);
            if (neden is not null)
            {
                return $"Ders çakışması: {ValueFormatter.TarihBicim(o.Metin("tarih"))} {d.Metin("baslangic_saat")}–{d.Metin("bitis_saat")} saatindeki «{OzetVeyaDers(d)}» dersiyle aynı {neden}.";
            }
        }

        return null;
    }

    public static Kayit ProgramOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        p = Tamamla(app, "ders_programi", p);
        // Teachers cannot change the weekly program.
        if (OgretmenMi(app))
        {
            throw new CY.Veri.Hata("Haftalık programı rehber öğretmen ya da sekreterya düzenler.");
        }

        // The lesson type defaults to "grup". MetinVeyaNull may also return "", which the next
        // check covers.
        var tur = p.MetinVeyaNull("tur") ?? "grup";
        if (tur.Length == 0)
        {
            tur = "grup";
        }

        // The student is taken from the enrollment when only the enrollment is given.
        if (!p.Bos("kayit_id") && p.Bos("ogrenci_id"))
        {
            var o = app.Db.DegerTam("SELECT `ogrenci_id` FROM `kayit` WHERE `id` = ?", p.Tam("kayit_id"));
            // No student found means the field stays null.
            p["ogrenci_id"] = o == 0 ? null : o;
        }

        if (tur == "grup" && p.Bos("sube_id"))
        {
            // A group lesson must have a branch.
            throw new CY.Veri.Hata("Grup dersi için şube seçin.");
        }

        if (tur != "grup" && p.Bos("ogrenci_id") && p.Bos("sube_id"))
        {
            // Individual lessons and study sessions need a student or a branch.
            throw new CY.Veri.Hata("Bireysel ders ve etüt için öğrenci ya da şube seçin.");
        }

        if (tur == "bireysel")
        {
            // Individual lessons drop the branch, so DersSuresi falls back to its default length
            // and conflict checks ignore the branch.
            p["sube_id"] = null;
        }

        // Bitiş girilmediyse şubenin ders süresiyle hesaplanır.
        if (p.Bos("bitis_saat") || ToMinutes(p.Metin("bitis_saat")) <= ToMinutes(p.Metin("baslangic_saat")))
        {
            // A missing or non-increasing end time is replaced by start + lesson length. 17:00
            // with a 40-minute lesson gives "17:40".
            var bas = p.Metin("baslangic_saat");
            // A missing start time is read as "00:00".
            p["bitis_saat"] = SaatMetni(ToMinutes(bas.Length > 0 ? bas : "00:00") + (int)DersSuresi(app, p["sube_id"]));
        }

        // Conflicts are checked only for active lessons. A null aktif counts as active.
        if ((p["aktif"] is null ? 1 : p.Tam("aktif")) == 1)
        {
            var c = ProgramCakisma(app, p, eski?.Id ?? 0);
            if (c is not null)
            {
                // The conflict message from ProgramCakisma becomes the refusal.
                throw new CY.Veri.Hata(c);
            }
        }

        // The summary includes the weekday, because programs repeat weekly.
        p["ozet"] = DersOzeti(app, p, true);
        return p;
    }

    // Programdan verilen tarih için oturum kaydı hazırlar.
    public static Kayit ProgramdanOturum(Kayit p, string tarih) => new()
    {
        ["tarih"] = tarih,
        ["ders_programi_id"] = p.Id,
        ["tur"] = p.Metin("tur") is "bireysel" or "etut" ? p.Metin("tur") : "grup",
        ["sube_id"] = p.Bos("sube_id") ? null : p.Tam("sube_id"),
        ["ogrenci_id"] = p.Bos("ogrenci_id") ? null : p.Tam("ogrenci_id"),
        ["ders_adi"] = p["ders_adi"],
        ["personel_id"] = p["personel_id"],
        ["derslik_id"] = p.Bos("derslik_id") ? null : p.Tam("derslik_id"),
        ["baslangic_saat"] = p["baslangic_saat"],
        ["bitis_saat"] = p["bitis_saat"],
    };

    /// <summary>
    /// When several sessions exist for one program and date, the one with the lowest id is
    /// returned.
    /// </summary>
    public static Kayit? OturumBul(Uygulama app, long programId, string tarih)
    {
        var id = app.Db.DegerTam(
            "SELECT `id` FROM `ders_oturum` WHERE `ders_programi_id` = ? AND `tarih` = ? ORDER BY `id` LIMIT 1",
            programId, tarih);
        // A zero id means no session has been opened for that date.
        return id == 0 ? null : app.Bul("ders_oturum", id);
    }

    public static Kayit OturumOnce(Kayit o, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        o = Tamamla(app, "ders_oturum", o);
        // A session linked to an approved or paid teacher pay record cannot be changed.
        if (eski is not null && !eski.Bos("hakedis_id"))
        {
            var hakedis = app.Bul("ogretmen_hakedis", eski.Tam("hakedis_id"));
            if (hakedis is not null && hakedis.Metin("durum") is "onaylandi" or "odendi")
            {
                throw new CY.Veri.Hata($"Bu ders oturumu onaylanmış hakedişe ({hakedis.Metin("hakedis_no")}) bağlı; değiştirilemez. Önce hakedişi iptal edin.");
            }
        }

        // The pay link is always copied from the stored row and never taken from input.
        // HakedisSonra alone sets and clears it.
        o["hakedis_id"] = eski is not null && !eski.Bos("hakedis_id") ? eski.Tam("hakedis_id") : null;
        // Teachers can only work on their own sessions.
        if (OgretmenMi(app))
        {
            var pid = PersonelId(app);
            if (pid is null)
            {
                // A teacher without a linked staff card is refused.
                throw new CY.Veri.Hata("Kullanıcınız bir öğretmen kartına bağlı değil; yönetici personel kartındaki \"Program kullanıcısı\" alanını doldurmalı.");
            }

            if (eski is not null && eski.Tam("personel_id") != pid.Value)
            {
                // When editing, the stored session must belong to this teacher.
                throw new CY.Veri.Hata("Yalnızca kendi derslerinizin yoklamasını alabilirsiniz.");
            }

            // New sessions are always assigned to the teacher who saves them.
            o["personel_id"] = pid;
        }

        // Boş alanlar bağlı programdan doldurulur.
        if (!o.Bos("ders_programi_id"))
        {
            // Empty fields are filled from the linked program. Values entered on the session are
            // kept.
            var prog = app.Bul("ders_programi", o.Tam("ders_programi_id"));
            if (prog is not null)
            {
                foreach (var alan in new[] { "sube_id", "ogrenci_id", "personel_id", "derslik_id", "ders_adi", "baslangic_saat", "bitis_saat" })
                {
                    if (o.Bos(alan) && !prog.Bos(alan))
                    {
                        // Copies one program field into the session.
                        o[alan] = prog[alan];
                    }
                }
            }
        }

        // The end time follows the same rule as ProgramOnce: start + lesson length when missing or
        // not after the start.
        if (o.Bos("bitis_saat") || ToMinutes(o.Metin("bitis_saat")) <= ToMinutes(o.Metin("baslangic_saat")))
        {
            var bas = o.Metin("baslangic_saat");
            // A missing start time is read as "00:00".
            o["bitis_saat"] = SaatMetni(ToMinutes(bas.Length > 0 ? bas : "00:00") + (int)DersSuresi(app, o["sube_id"]));
        }

        // The session's length in minutes: 17:00 to 17:40 gives 40. Teacher pay and the refund
        // calculation use it.
        o["sure_dk"] = ToMinutes(o.Metin("bitis_saat")) - ToMinutes(o.Metin("baslangic_saat"));
        // An empty status counts as "planlandi" for the checks below.
        var durum = o.Metin("durum").Length > 0 ? o.Metin("durum") : "planlandi";
        // Cancelled and undated sessions are not checked for conflicts.
        if (durum is not ("iptal_kurum" or "iptal_ogretmen") && !o.Bos("tarih"))
        {
            var c = OturumCakisma(app, o, eski?.Id ?? 0);
            if (c is not null)
            {
                // The conflict message from OturumCakisma becomes the refusal.
                throw new CY.Veri.Hata(c);
            }
        }

        // Attendance counts are recomputed only when attendance rows are supplied.
        if (kalemler is not null)
        {
            // Attendance counts as taken only when rows exist and the session is held.
            o["yoklama_alindi"] = kalemler.Count > 0 && durum == "yapildi" ? 1 : 0;
            // Counts the rows marked absent.
            o["gelmeyen_sayisi"] = kalemler.Count(s => s.Metin("durum") == "gelmedi");
        }

        // The attendance time is stamped once, the first time attendance counts as taken.
        if (durum == "yapildi" && o.Tam("yoklama_alindi") == 1 && o.Bos("yoklama_zamani"))
        {
            o["yoklama_zamani"] = ValueFormatter.Simdi();
        }

        // The summary uses the date form, not the weekday form.
        o["ozet"] = DersOzeti(app, o);

        // Kayıttan sonra çıkarılan öğrencilerin paketleri de yenilensin diye
        // eski yoklamaların kayıtları saklanır.
        if (eski is not null)
        {
            // Before saving, buffers the distinct enrollments from the stored attendance rows.
            // OturumSonra reads them back under the same key, so packages of students removed from
            // the list are recalculated too.
            Tampon("oturum" + eski.Id, app.Db.KolonTam(
                "SELECT DISTINCT `kayit_id` FROM `yoklama` WHERE `ders_oturum_id` = ? AND `kayit_id` IS NOT NULL",
                eski.Id));
        }

        return o;
    }

    // Öğrencinin oturuma karşılık gelen kaydı: önce programın kaydı, sonra
    // şubedeki kayıt, son olarak etkin paket kaydı.
    public static long? OgrenciKaydi(Uygulama app, long ogrId, Kayit o)
    {
        // The enrollment is searched in order: the program's enrollment if it belongs to this
        // student, then the latest enrollment in the branch, then the latest active package
        // enrollment.
        if (!o.Bos("ders_programi_id"))
        {
            // The join makes sure the program's enrollment belongs to this student.
            var k = app.Db.DegerTam(
                "SELECT p.`kayit_id` FROM `ders_programi` p JOIN `kayit` k ON k.`id` = p.`kayit_id` WHERE p.`id` = ? AND k.`ogrenci_id` = ?",
                o.Tam("ders_programi_id"), ogrId);
            if (k != 0)
            {
                return k;
            }
        }

        if (!o.Bos("sube_id"))
        {
            // Completed enrollments still match here, so past sessions can be linked.
            var k = app.Db.DegerTam(
                "SELECT `id` FROM `kayit` WHERE `ogrenci_id` = ? AND `sube_id` = ? AND `durum` IN ('aktif','donduruldu','tamamlandi') ORDER BY `id` DESC LIMIT 1",
                ogrId, o.Tam("sube_id"));
            if (k != 0)
            {
                return k;
            }
        }

        // Used for package lessons whose session has no program or branch link.
        var pk = app.Db.DegerTam(
            "SELECT k.`id` FROM `kayit` k JOIN `kurs_programi` p ON p.`id` = k.`kurs_programi_id` " +
            "WHERE k.`ogrenci_id` = ? AND k.`durum` IN ('aktif','donduruldu') AND p.`tur` IN ('grup_paket','bireysel_paket') ORDER BY k.`id` DESC LIMIT 1",
            ogrId);
        // No matching enrollment gives null, and the attendance row stays unlinked.
        return pk == 0 ? null : pk;
    }

    // Oturum kaydedildikten sonra yoklamalar kayıtlara bağlanır, eşiği aşan
    // gecikmeler "geç geldi" olur ve ilgili paketler yeniden hesaplanır.
    public static void OturumSonra(Kayit o, Kayit? eski, Uygulama app)
    {
        var oturumId = o.Id;
        // Late minutes above this setting (default 10) turn "geldi" into "gec_geldi".
        var gecEsik = AyarTam(app, "gec_esik_dk", 10);
        // For edits, takes and clears the enrollments OturumOnce buffered. New sessions start with
        // an empty list.
        var onceKayit = eski is not null ? Tampon("oturum" + oturumId, null) : [];
        // Reads the saved attendance rows of this session.
        foreach (var y in app.Db.Satirlar("SELECT * FROM `yoklama` WHERE `ders_oturum_id` = ?", oturumId))
        {
            // Holds only the columns that change, so unchanged rows are not written.
            var g = new Kayit();
            // An attendance row without an enrollment is linked to one found by OgrenciKaydi.
            if (y.Bos("kayit_id") && !y.Bos("ogrenci_id"))
            {
                var k = OgrenciKaydi(app, y.Tam("ogrenci_id"), o);
                if (k is not null)
                {
                    g["kayit_id"] = k;
                    // Also set on the local row so the package step below includes it.
                    y["kayit_id"] = k;
                }
            }

            // With the default threshold of 10, 12 minutes late becomes "gec_geldi" and exactly 10
            // stays "geldi".
            if (y.Metin("durum") == "geldi" && y.Tam("gec_dk") > gecEsik)
            {
                g["durum"] = "gec_geldi";
            }

            // Writes the row only when something changed.
            if (g.Count > 0)
            {
                app.Db.Guncelle("yoklama", g, y.Id);
            }

            if (!y.Bos("kayit_id"))
            {
                // Collects every linked enrollment so its package can be recalculated.
                onceKayit.Add(y.Tam("kayit_id"));
            }
        }

        // Distinct makes sure each enrollment is recalculated only once, even when it appears in
        // both the old and new lists.
        foreach (var k in onceKayit.Distinct().ToList())
        {
            PaketYenile(app, k);
        }
    }

    // Bir yoklama satırının paket hakkına etkisi.
    public static (int Hak, int Iptal, int Telafi, int Telafiden) HakKurali(
        Kayit s, Kayit prog, long telafiOlan)
    {
        // Returns (right used, make-up created, make-up right spent, make-up lesson attended) for
        // one attendance row, based first on the session's status.
        var odurum = s.Metin("oturum_durum");
        if (odurum is "iptal_kurum" or "iptal_ogretmen")
        {
            // A cancelled session costs no right and gives a make-up.
            return (0, 1, 0, 0);
        }

        if (odurum != "yapildi")
        {
            // Sessions not yet held have no effect.
            return (0, 0, 0, 0);
        }

        switch (s.Metin("durum"))
        {
            // Attending, even late, uses one right.
            case "geldi" or "gec_geldi": return (1, 0, 0, 0);
            case "telafi_geldi":
                // Attending a make-up does not use a regular right. It is counted as a make-up
                // lesson attended.
                return (0, 0, 0, 1);
            case "gelmedi":
                // Absence without notice uses a right only when the program says so.
                return (prog.Tam("gelmeyen_hak_duser") == 1 ? 1 : 0, 0, 0, 0);
            case "izinli":
                // An excused absence gives a make-up instead of using a right.
                return (0, 1, 0, 0);
            case "haber_verdi_iptal":
            {
                var saat = s.Metin("baslangic_saat");
                // The lesson start is built from date and start time. A missing time counts as
                // 00:00.
                var dersBaslangic = Cevir.Tarih(s.Metin("tarih") + " " + (saat.Length > 0 ? saat : "00:00"));
                var bildirim = s.Bos("bildirim_zamani") ? null : Cevir.Tarih(s.Metin("bildirim_zamani"));
                // The notice time needed, in hours, defaults to 24 when the program leaves it
                // null.
                var esik = prog["iptal_bildirim_saat"] is null ? 24 : prog.Tam("iptal_bildirim_saat");
                // Enough notice, with fewer make-ups created so far than the program allows, gives
                // a make-up. Otherwise a right is used. With 24 hours required, a notice 30 hours
                // ahead gives a make-up and one 5 hours ahead uses a right.
                return bildirim is not null && dersBaslangic is not null && (dersBaslangic.Value - bildirim.Value).TotalSeconds >= esik * 3600 && telafiOlan < prog.Tam("telafi_hakki")
                    ? (0, 1, 1, 0)
                    : (1, 0, 0, 0);
            }
            // Unknown attendance codes have no effect.
            default: return (0, 0, 0, 0);
        }
    }

    public static void PaketYenile(Uygulama app, long kayitId)
    {
        var kayit = app.Bul("kayit", kayitId);
        if (kayit is null)
        {
            // Nothing to recalculate when the enrollment no longer exists.
            return;
        }

        var prog = app.Bul("kurs_programi", kayit.Tam("kurs_programi_id"));
        // Only package programs use rights. For other programs every row gets zero flags.
        var paket = prog is not null && PaketTurleri.Contains(prog.Metin("tur"));
        // Sorted by time, because make-ups are limited: earlier notices use the allowance first.
        var yoklamalar = app.Db.Satirlar(
            "SELECT y.`id`, y.`durum`, y.`bildirim_zamani`, y.`hak_dustu`, y.`telafi_olustu`, " +
            "o.`tarih`, o.`baslangic_saat`, o.`durum` AS `oturum_durum` FROM `yoklama` y " +
            "JOIN `ders_oturum` o ON o.`id` = y.`ders_oturum_id` WHERE y.`kayit_id` = ? " +
            "ORDER BY o.`tarih` ASC, o.`baslangic_saat` ASC, y.`id` ASC",
            kayitId);
        // Running totals across the enrollment's attendance, in time order.
        long kullan = 0, iptal = 0, telafiOlan = 0, telafiKul = 0;
        foreach (var s in yoklamalar)
        {
            // The count of make-ups so far is passed in, so HakKurali can stop granting them at
            // the limit.
            var (hak, iptl, telafi, telafiden) = paket ? HakKurali(s, prog!, telafiOlan) : (0, 0, 0, 0);
            kullan += hak;
            iptal += iptl;
            telafiOlan += telafi;
            telafiKul += telafiden;
            // The row flags are rewritten only when they differ from the stored ones.
            if (s.Tam("hak_dustu") != hak || s.Tam("telafi_olustu") != iptl)
            {
                app.Db.Guncelle("yoklama", new Kayit { ["hak_dustu"] = hak, ["telafi_olustu"] = iptl }, s.Id);
            }
        }

        if (paket)
        {
            // The enrollment's package counters are replaced with the recalculated totals.
            app.Db.Guncelle("kayit", new Kayit
            {
                ["paket_kullanilan"] = kullan,
                ["paket_kalan"] = kayit.Tam("paket_toplam_hak") - kullan,
                ["telafi_olusan"] = iptal,
                ["telafi_kullanilan"] = telafiKul,
            }, kayitId);
        }
    }

    // Günün oturumları ile henüz oturumu açılmamış programlı dersleri
    // başlangıç saatine göre birlikte listeler.
    public static List<DersOgesi> GununDersleri(Uygulama app, string tarih, long? personelId = null)
    {
        // The optional teacher filter is added to both queries. Each parameter array must add the
        // teacher id to match it.
        var ek = personelId is not null ? " AND `personel_id` = ?" : string.Empty;
        var sonuc = new List<DersOgesi>();
        // Programs that already have a session on this date are listed only through that session.
        var programli = new HashSet<long>();
        // The date parameter, plus the teacher id when the filter is used.
        var oturumParametre = personelId is not null ? new object[] { tarih, personelId.Value } : new object[] { tarih };
        foreach (var o in app.Db.Satirlar("SELECT * FROM `ders_oturum` WHERE `tarih` = ?" + ek + " ORDER BY `baslangic_saat`", oturumParametre))
        {
            if (!o.Bos("ders_programi_id"))
            {
                // Records the program so its planned row is not listed a second time.
                programli.Add(o.Tam("ders_programi_id"));
            }

            // Sessions are listed whatever their status, cancelled ones included.
            sonuc.Add(new DersOgesi(o, null));
        }

        // The weekday of the date selects the programs that run on it.
        var gun = GunKodu(tarih);
        // The order matches the placeholders: day, date for the start bound, date for the end
        // bound, then the optional teacher id.
        var programParametre = personelId is not null ? new object[] { gun, tarih, tarih, personelId.Value } : new object[] { gun, tarih, tarih };
        // Active programs valid on the date. A null validity bound means open-ended.
        var sql = "SELECT * FROM `ders_programi` WHERE `gun` = ? AND `aktif` = 1 AND (`gecerlilik_baslangic` IS NULL OR `gecerlilik_baslangic` <= ?) AND (`gecerlilik_bitis` IS NULL OR `gecerlilik_bitis` >= ?)" + ek;
        foreach (var p in app.Db.Satirlar(sql, programParametre))
        {
            // Skips programs that already have a session on this date.
            if (programli.Contains(p.Id))
            {
                continue;
            }

            // Branch lessons are left out when the branch is missing or closed, or when the date
            // is outside the branch's start and end.
            if (!p.Bos("sube_id"))
            {
                var sube = app.Bul("sube", p.Tam("sube_id"));
                if (sube is null || sube.Metin("durum") == "kapandi" ||
                    (sube.Metin("baslangic").Length > 0 && string.CompareOrdinal(sube.Metin("baslangic"), tarih) > 0) ||
                    (sube.Metin("bitis").Length > 0 && string.CompareOrdinal(sube.Metin("bitis"), tarih) < 0))
                {
                    continue;
                }
            }

            // Programs without a session on this date appear as planned rows.
            sonuc.Add(new DersOgesi(null, p));
        }

        // Sorted by start time text. The ordinal comparison follows time order for zero-padded
        // "HH:MM" values.
        return [.. sonuc.OrderBy(d => d.Source.Metin("baslangic_saat"), StringComparer.Ordinal)];
    }

    public static (string Durum, string Renk) DersDurumu(DersOgesi d, string tarih)
    {
        // Programs without a session have no status of their own, so they go straight to the time
        // checks.
        var o = d.Oturum;
        if (o is not null && o.Metin("durum") is "iptal_kurum" or "iptal_ogretmen")
        {
            // A cancelled session is shown grey.
            return ("İptal (telafi)", "gri");
        }

        if (o is not null && o.Tam("yoklama_alindi") == 1)
        {
            // A session with attendance taken is shown green.
            return ("Yoklama alındı", "yesil");
        }

        // Now as "yyyy-MM-dd HH:mm", so it compares as text with date + " " + time.
        var simdi = Saat.Simdi.ToString("yyyy-MM-dd HH:mm", Inv);
        // Finished and no attendance taken: shown red.
        if (string.CompareOrdinal(tarih + " " + d.Source.Metin("bitis_saat"), simdi) < 0)
        {
            return ("Yoklama alınmadı", "kirmizi");
        }

        // Started and not finished: shown as in class.
        if (string.CompareOrdinal(tarih + " " + d.Source.Metin("baslangic_saat"), simdi) <= 0)
        {
            return ("Derste", "sari");
        }

        // Not started yet: shown as coming up.
        return ("Sırada", "mavi");
    }

    // Oturumun yoklama listesi: bireysel derste öğrencinin kendisi, grup
    // dersinde şubenin etkin kayıtları, ayrıca yoklaması alınmış diğerleri.
    public static List<OturumOgrencisi> OturumOgrencileri(Uygulama app, Kayit? oturum, Kayit? program)
    {
        // Uses the session when present, otherwise the program, otherwise an empty record.
        var kaynak = oturum ?? program ?? new Kayit();
        // Attendance rows keyed by student. A student with two rows keeps the later one.
        var yoklamalar = new Dictionary<long, Kayit>();
        if (oturum is not null)
        {
            foreach (var y in app.Kalemler("ders_oturum", oturum.Id))
            {
                yoklamalar[y.Tam("ogrenci_id")] = y;
            }
        }

        var liste = new List<(long OgrId, long? KayitId)>();
        // Individual lessons list only their own student.
        if (!kaynak.Bos("ogrenci_id"))
        {
            var ogrId = kaynak.Tam("ogrenci_id");
            // The program's enrollment is preferred; otherwise OgrenciKaydi finds one.
            var kayitId = program is not null && !program.Bos("kayit_id") ? program.Tam("kayit_id") : OgrenciKaydi(app, ogrId, kaynak);
            liste.Add((ogrId, kayitId));
        }
        else if (!kaynak.Bos("sube_id"))
        {
            // Group lessons list the branch's active enrollments in id order.
            foreach (var k in app.Db.Satirlar(
                         "SELECT `id`, `ogrenci_id` FROM `kayit` WHERE `sube_id` = ? AND `durum` = 'aktif' ORDER BY `id`",
                         kaynak.Tam("sube_id")))
            {
                var oid = k.Tam("ogrenci_id");
                // A student enrolled twice is listed once, with the enrollment that has the
                // highest id.
                var i = liste.FindIndex(l => l.OgrId == oid);
                if (i >= 0)
                {
                    liste[i] = (oid, k.Id);
                }
                else
                {
                    liste.Add((oid, k.Id));
                }
            }
        }

        // Students with attendance who are not on the roster are added with their recorded
        // enrollment, such as make-up guests or students who have since left.
        foreach (var (oid, y) in yoklamalar)
        {
            if (liste.All(l => l.OgrId != oid))
            {
                liste.Add((oid, y.Bos("kayit_id") ? (long?)null : y.Tam("kayit_id")));
            }
        }

        var sonuc = new List<OturumOgrencisi>();
        foreach (var (oid, kayitId) in liste)
        {
            // Ids without a student record are dropped.
            var ogr = app.Bul("ogrenci", oid);
            if (ogr is null)
            {
                continue;
            }

            // Enrollment ids of 0 or null give no enrollment record.
            sonuc.Add(new OturumOgrencisi(
                ogr,
                kayitId.GetValueOrDefault() != 0 ? app.Bul("kayit", kayitId!.Value) : null,
                yoklamalar.TryGetValue(oid, out var yoklama) ? yoklama : null));
        }

        // Sorted by lowercased full name.
        return [.. sonuc.OrderBy(s => ValueFormatter.TrKucuk(s.Ogrenci.Metin("ad") + " " + s.Ogrenci.Metin("soyad")), StringComparer.Ordinal)];
    }

    // Gelmeyen ve geç gelen öğrencilerin velilerine bildirim hazırlar;
    // hazırlanan bildirim sayısını döndürür.
    public static int DevamsizlikBildirimleri(Uygulama app, long oturumId)
    {
        var oturum = app.Bul("ders_oturum", oturumId);
        if (oturum is null)
        {
            // Returns 0 when the session does not exist.
            return 0;
        }

        var sayi = 0;
        foreach (var y in app.Kalemler("ders_oturum", oturumId))
        {
            // Only absent or late students are notified. The flag keeps them from being notified
            // twice.
            if (y.Metin("durum") is not ("gelmedi" or "gec_geldi") || y.Tam("veliye_bildirildi") == 1)
            {
                continue;
            }

            var ogr = app.Bul("ogrenci", y.Tam("ogrenci_id"));
            // The guardian comes from the student's record. Students without one are skipped.
            var veli = ogr is not null && !ogr.Bos("veli_id") ? app.Bul("veli", ogr.Tam("veli_id")) : null;
            if (veli is null)
            {
                continue;
            }

            // Absence uses the "devamsizlik" template and lateness uses "gec_kalma".
            var sablon = y.Metin("durum") == "gelmedi" ? "devamsizlik" : "gec_kalma";
            long mesajId;
            try
            {
                // The content is built here with date, time, lesson and late minutes. The message
                // is saved with the session as its source.
                mesajId = app.Kaydet("mesaj_kaydi", new Kayit
                {
                    ["ogrenci_id"] = ogr!.Id,
                    ["veli_id"] = veli.Id,
                    ["sablon"] = sablon,
                    ["ileti_turu"] = "bilgilendirme",
                    ["kaynak_varlik"] = "ders_oturum",
                    ["kaynak_id"] = oturumId,
                    ["icerik"] = SablonMetni(app, sablon, ogr, veli, new Dictionary<string, string>
                    {
                        ["tarih"] = ValueFormatter.TarihBicim(oturum.Metin("tarih")),
                        ["saat"] = oturum.Metin("baslangic_saat"),
                        ["ders"] = DersAdi(oturum.Metin("ders_adi")),
                        ["dk"] = y.Tam("gec_dk").ToString(Inv),
                    }),
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            catch (CY.Veri.Hata)
            {
                // A refused message, such as a same-day duplicate, skips this student without
                // stopping the others.
                continue;
            }

            var mesaj = app.Bul("mesaj_kaydi", mesajId);
            // Only messages that end up ready count and set the flag. Messages with "izin_yok" or
            // "hata" stay unflagged, so a later run tries again.
            if (mesaj is not null && mesaj.Metin("durum") == "hazirlandi")
            {
                app.Db.Guncelle("yoklama", new Kayit { ["veliye_bildirildi"] = 1 }, y.Id);
                sayi++;
            }
        }

        return sayi;
    }

    // Bu derse ve bir önceki yapılan dersine gelmeyen öğrenciler.
    public static List<string> ArdisikDevamsizlar(Uygulama app, long oturumId)
    {
        // An empty list when the session does not exist.
        var oturum = app.Bul("ders_oturum", oturumId);
        if (oturum is null)
        {
            return [];
        }

        var sonuc = new List<string>();
        foreach (var y in app.Kalemler("ders_oturum", oturumId))
        {
            // Only absent students are checked.
            if (y.Metin("durum") != "gelmedi")
            {
                continue;
            }

            // Finds the student's most recent held session before this one, by date and then start
            // time, in any lesson. This session's own row is excluded by id.
            var onceki = app.Db.DegerMetin(
                "SELECT y.`durum` FROM `yoklama` y JOIN `ders_oturum` o ON o.`id` = y.`ders_oturum_id` " +
                "WHERE y.`ogrenci_id` = ? AND o.`durum` = 'yapildi' AND o.`id` <> ? " +
                "AND (o.`tarih` < ? OR (o.`tarih` = ? AND o.`baslangic_saat` < ?)) " +
                "ORDER BY o.`tarih` DESC, o.`baslangic_saat` DESC LIMIT 1",
                y.Tam("ogrenci_id"), oturumId, oturum.Metin("tarih"), oturum.Metin("tarih"), oturum.Metin("baslangic_saat"));
            // Absent here and in the previous session: listed by display name.
            if (onceki == "gelmedi")
            {
                sonuc.Add(app.GorunumAdi("ogrenci", y.Tam("ogrenci_id")));
            }
        }

        return sonuc;
    }

    public static DevamOzeti DevamOzetiAl(Uygulama app, long ogrId, string? bas = null)
    {
        // Dates are counted from the start date only when one is given.
        var tarihli = !string.IsNullOrEmpty(bas);
        // Counts the student's attendance rows per status in held sessions only.
        var sql = "SELECT y.`durum`, COUNT(*) AS `n` FROM `yoklama` y JOIN `ders_oturum` o ON o.`id` = y.`ders_oturum_id` " +
                  "WHERE y.`ogrenci_id` = ? AND o.`durum` = 'yapildi'" +
                  (tarihli ? " AND o.`tarih` >= ?" : string.Empty) + " GROUP BY y.`durum`";
        var ozet = new DevamOzeti();
        // The parameters match the placeholders: student id, plus the start date when given.
        var parametre = tarihli ? new object[] { ogrId, bas! } : new object[] { ogrId };
        foreach (var r in app.Db.Satirlar(sql, parametre))
        {
            // Status codes not in Yoklama are added as new keys, so they still count in Toplam.
            ozet.Sayilar[r.Metin("durum")] = r.Tam("n");
        }

        return ozet;
    }

    // --- Öğretmen hakedişi

    // Dönemdeki yapılmış ve hakedişe bağlanmamış derslerden kalem üretir:
    // grup ve etüt saat üzerinden, bireysel dersler öğrenci başına.
    public static List<Kayit> HakedisKalemleri(Uygulama app, Kayit p, string bas, string bit)
    {
        // Minutes in one lesson hour (default 40, at least 1) divide session minutes into pay
        // hours.
        var dersSaati = Math.Max(1, AyarTam(app, "ders_saati_dk", 40));
        // These pay types use commission for package students.
        var primli = p.Metin("calisma_tipi") is "prim_usulu" or "sabit_arti_prim";
        // Setting (default 1): a no-show that still used the student's right is paid to the
        // teacher.
        var gelmeyeneOde = AyarTam(app, "gelmeyen_derste_ogretmene_ode", 1) == 1;
        var sonuc = new List<Kayit>();
        // Held sessions of this teacher in the period, including both ends, that are not yet on a
        // pay record.
        foreach (var o in app.Db.Satirlar(
                     "SELECT * FROM `ders_oturum` WHERE `personel_id` = ? AND `durum` = 'yapildi' AND `hakedis_id` IS NULL AND `tarih` >= ? AND `tarih` <= ? ORDER BY `tarih` ASC, `baslangic_saat` ASC",
                     p.Id, bas, bit))
        {
            // Uses the stored summary, or the date with the lesson name.
            var ozet = o.Metin("ozet").Length > 0 ? o.Metin("ozet") : ValueFormatter.TarihBicim(o.Metin("tarih")) + " " + DersAdi(o.Metin("ders_adi"));
            // Group and study sessions pay by the hour, one line per session. Individual and
            // make-up sessions pay per student, one line per attendance row.
            if (o.Metin("tur") is not ("bireysel" or "telafi"))
            {
                var etut = o.Metin("tur") == "etut";
                sonuc.Add(new Kayit
                {
                    ["ders_oturum_id"] = o.Id,
                    ["tarih"] = o["tarih"],
                    ["tur"] = etut ? "etut" : "grup",
                    ["aciklama"] = $"{ozet} ({o.Tam("sure_dk")} dk)",
                    ["sure_saat"] = Yuvarla((decimal)o.Tam("sure_dk") / dersSaati, 2),
                    ["birim_ucret"] = etut ? p.Ondalik("etut_saati_ucreti") : p.Ondalik("ders_saati_ucreti"),
                });
                // A group or study session line is complete; attendance is not needed.
                continue;
            }

            // Individual and make-up sessions are paid per student from the attendance rows.
            foreach (var y in app.Db.Satirlar("SELECT * FROM `yoklama` WHERE `ders_oturum_id` = ? ORDER BY `id`", o.Id))
            {
                // Regular, late and make-up attendance all count as attended.
                var geldi = y.Metin("durum") is "geldi" or "gec_geldi" or "telafi_geldi";
                // A no-show is paid only when the setting is on and the student's right was used.
                if (!geldi && !(gelmeyeneOde && y.Tam("hak_dustu") == 1))
                {
                    continue;
                }

                var ogrAdi = app.GorunumAdi("ogrenci", y.Tam("ogrenci_id"));
                var ekNot = geldi ? string.Empty : ", habersiz gelmedi";
                var kayit = !y.Bos("kayit_id") ? app.Bul("kayit", y.Tam("kayit_id")) : null;
                decimal ucret;
                string aciklama;
                // Commission needs a package enrollment with at least one right.
                if (primli && kayit is not null && kayit.Tam("paket_toplam_hak") > 0)
                {
                    // Per-lesson price is (course total − discount) / rights. 12000 − 1200 over 24
                    // rights gives 450.00.
                    var dersBasi = Yuvarla(Math.Max(0m, kayit.Ondalik("kurs_ucreti_toplam") - kayit.Ondalik("indirim_tutari")) / kayit.Tam("paket_toplam_hak"), 2);
                    // Commission is that price × rate / 100, so 450 at 40 gives 180.00.
                    ucret = Yuvarla(dersBasi * p.Ondalik("prim_orani") / 100, 2);
                    aciklama = $"{ozet} · {ogrAdi} (prim {ValueFormatter.ParaBicim(dersBasi, "₺")} × %{ValueFormatter.SayiKisa(p["prim_orani"], 4)}{ekNot})";
                }
                else
                {
                    // Otherwise the teacher's fixed individual lesson fee is paid.
                    ucret = p.Ondalik("bireysel_ders_ucreti");
                    aciklama = $"{ozet} · {ogrAdi}" + (ekNot.Length > 0 ? " (" + ekNot.TrimStart(',', ' ') + ")" : string.Empty);
                }

                // Each paid student is one line of one unit.
                sonuc.Add(new Kayit
                {
                    ["ders_oturum_id"] = o.Id,
                    ["tarih"] = o["tarih"],
                    ["tur"] = "bireysel",
                    ["aciklama"] = aciklama,
                    ["sure_saat"] = 1,
                    ["birim_ucret"] = ucret,
                });
            }
        }

        return sonuc;
    }

    public static Kayit HakedisOnce(Kayit h, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        h = Tamamla(app, "ogretmen_hakedis", h);
        // Teachers cannot edit pay records.
        if (OgretmenMi(app))
        {
            throw new CY.Veri.Hata("Hakediş kaydını öğretmen değiştiremez.");
        }

        var personel = !h.Bos("personel_id") ? app.Bul("personel", h.Tam("personel_id")) : null;
        // An invalid period (not yyyy-MM) is taken from the start date, or from the current month.
        if (!Regex.IsMatch(h.Metin("donem_ay"), @"^\d{4}-\d{2}$"))
        {
            // Keeps at most seven characters, which is the yyyy-MM part of a yyyy-MM-dd date.
            h["donem_ay"] = !h.Bos("baslangic")
                ? h.Metin("baslangic")[..Math.Min(7, h.Metin("baslangic").Length)]
                : Saat.Simdi.ToString("yyyy-MM", Inv);
        }

        if (h.Bos("baslangic"))
        {
            // The start defaults to the first of the period month.
            h["baslangic"] = h.Metin("donem_ay") + "-01";
        }

        if (h.Bos("bitis"))
        {
            // The end defaults to the last day of the start month. An unreadable start uses
            // today's month.
            var b = Cevir.Tarih(h.Metin("baslangic")) ?? Saat.Bugun;
            h["bitis"] = new DateTime(b.Year, b.Month, DateTime.DaysInMonth(b.Year, b.Month)).ToString("yyyy-MM-dd", Inv);
        }

        // Approved and paid count as locked in the checks below.
        string[] onayli = ["onaylandi", "odendi"];
        // An empty status counts as a draft.
        var durum = h.Metin("durum").Length > 0 ? h.Metin("durum") : "taslak";
        // The amounts of an approved or paid record are frozen unless the record is being
        // cancelled. Differences up to 0.009 are ignored.
        if (eski is not null && onayli.Contains(eski.Metin("durum")) && durum != "iptal")
        {
            foreach (var alan in new[] { "sabit_ucret", "ek_odeme", "avans_kesinti", "ders_ucreti_toplam" })
            {
                if (Math.Abs(eski.Ondalik(alan) - h.Ondalik(alan)) > 0.009m)
                {
                    // Refuses a change of a frozen amount.
                    throw new CY.Veri.Hata("Onaylanmış hakedişin tutarları değiştirilemez; önce durumunu \"İptal\" yapıp yeniden oluşturun.");
                }
            }
        }

        // A paid record cannot change status, not even to cancelled.
        if (eski is not null && eski.Metin("durum") == "odendi" && durum != "odendi")
        {
            throw new CY.Veri.Hata("Ödenmiş hakediş geri alınamaz.");
        }

        if (personel is not null)
        {
            // The fixed salary defaults to the card's monthly amount for salaried and
            // salary-plus-commission teachers. Other types get 0.
            if (Cevir.NullVeyaBos(h["sabit_ucret"]))
            {
                h["sabit_ucret"] = personel.Metin("calisma_tipi") is "kadrolu" or "sabit_arti_prim"
                    ? personel.Ondalik("aylik_sabit_ucret")
                    : 0m;
            }

            // The IBAN is copied from the staff card on every save, so it follows card changes.
            h["iban"] = personel["iban"];
        }

        // Only one record that is not cancelled is allowed per teacher and period. A record's own
        // id is excluded on edit.
        if (durum != "iptal" && app.Say("ogretmen_hakedis", new Kosul
        {
            ["personel_id"] = h.Tam("personel_id"),
            ["donem_ay"] = h.Metin("donem_ay"),
            ["durum !="] = "iptal",
            ["id !="] = eski?.Id ?? 0,
        }) > 0)
        {
            throw new CY.Veri.Hata($"Bu öğretmen için {h.Metin("donem_ay")} dönemi hakedişi zaten var.");
        }

        // Totals are recomputed only when lines are supplied.
        if (kalemler is not null)
        {
            decimal grup = 0, etut = 0;
            long bireysel = 0;
            foreach (var k in kalemler)
            {
                if (k.Metin("tur") == "etut")
                {
                    // Study lines add their hours.
                    etut += k.Ondalik("sure_saat");
                }
                else if (k.Metin("tur") == "bireysel")
                {
                    // Individual lines count lessons, not hours.
                    bireysel++;
                }
                else
                {
                    // All other lines add group hours.
                    grup += k.Ondalik("sure_saat");
                }

                // A line's session must not already be on another record that is not cancelled.
                if (!k.Bos("ders_oturum_id") && durum != "iptal")
                {
                    var baska = app.Db.DegerTam("SELECT `hakedis_id` FROM `ders_oturum` WHERE `id` = ?", k.Tam("ders_oturum_id"));
                    // A link to this same record is allowed.
                    if (baska != 0 && (eski is null || baska != eski.Id))
                    {
                        var diger = app.Bul("ogretmen_hakedis", baska);
                        if (diger is not null && diger.Metin("durum") != "iptal")
                        {
                            throw new CY.Veri.Hata($"Kalemdeki ders oturumu başka bir hakedişte ({diger.Metin("hakedis_no")}) zaten var.");
                        }
                    }
                }
            }

            // Group hours, rounded to 2 places.
            h["grup_ders_saati"] = Yuvarla(grup, 2);
            // Study hours, rounded to 2 places.
            h["etut_saati"] = Yuvarla(etut, 2);
            h["bireysel_ders_sayisi"] = bireysel;
        }

        // Runs only when the status newly becomes approved or paid.
        if (onayli.Contains(durum) && (eski is null || !onayli.Contains(eski.Metin("durum"))))
        {
            // A logged-in user who is not an administrator cannot approve. When nobody is logged
            // in, the check is skipped.
            if (app.Kimlik.Girisli && !app.Kimlik.Yonetici)
            {
                throw new CY.Veri.Hata("Hakedişi yalnızca yönetici onaylar.");
            }

            // The approver is the current user, or null when nobody is logged in.
            h["onaylayan"] = Uid(app);
        }

        if (durum == "odendi" && h.Bos("odeme_tarihi"))
        {
            // A paid record without a payment date gets today.
            h["odeme_tarihi"] = ValueFormatter.Bugun();
        }

        // Stores the status after its default was applied.
        h["durum"] = durum;
        return h;
    }

    // Oturumların hakediş bağını kalemlere göre yeniden kurar.
    public static void HakedisSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        var id = h.Id;
        // First clears every session link to this record, so lines removed since the last save
        // free their sessions.
        app.Db.Sorgu("UPDATE `ders_oturum` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", id);
        if (h.Metin("durum") == "iptal")
        {
            // A cancelled record keeps no sessions.
            return;
        }

        // Sessions named in the record's current lines, each once.
        foreach (var oturumId in app.Db.KolonTam(
                     "SELECT DISTINCT `ders_oturum_id` FROM `hakedis_kalem` WHERE `ogretmen_hakedis_id` = ? AND `ders_oturum_id` IS NOT NULL",
                     id))
        {
            // Links only sessions that have no link. A session claimed by another record keeps
            // that link.
            app.Db.Sorgu("UPDATE `ders_oturum` SET `hakedis_id` = ? WHERE `id` = ? AND `hakedis_id` IS NULL", id, oturumId);
        }
    }

    // --- Kayıt, indirim ve ödeme planı

    public static decimal IndirimOrani(Uygulama app, object? turler, decimal ozel = 0m)
    {
        // Starts from the custom rate and adds the configured rate of each discount type.
        var oran = ozel;
        foreach (var tur in Liste(turler))
        {
            // An unknown type finds the default tuple, whose null Ayar means it is ignored.
            var ayar = IndirimHaritasi.FirstOrDefault(x => x.Tur == tur).Ayar;
            if (ayar is not null)
            {
                // A type whose setting is missing adds 0.
                oran += AyarOndalik(app, ayar, 0m);
            }
        }

        // Clamps to 0 up to the configured maximum (default 40) and rounds to 2 places. 10 + 5 + a
        // custom 30 = 45 becomes 40.
        return Yuvarla(Math.Min(AyarOndalik(app, "azami_indirim_orani", 40m), Math.Max(0m, oran)), 2);
    }

    // İndirim yalnız kurs ücreti kalemlerine, burs indirim sonrası tutara
    // uygulanır; KDV net tutarın içinden ayrılır.
    public static KayitHesabi KayitHesap(IEnumerable<Kayit> kalemler, decimal indirimOrani, decimal bursOrani, decimal kdvOrani)
    {
        // Two running totals: all lines, and only the course-fee lines that discounts apply to.
        decimal kurs = 0, liste = 0;
        foreach (var k in kalemler)
        {
            // A line's amount is "tutar" when present. Otherwise it is quantity × unit price, with
            // quantity 1 when null.
            var tutar = k["tutar"] is not null
                ? k.Ondalik("tutar")
                : (k["miktar"] is null ? 1m : k.Ondalik("miktar")) * k.Ondalik("birim_fiyat");
            tutar = Yuvarla(tutar, 2);
            liste += tutar;
            // Lines without a type count as course fee.
            if ((k.MetinVeyaNull("kalem_turu") ?? "kurs_ucreti") == "kurs_ucreti")
            {
                kurs += tutar;
            }
        }

        // List 10000 with 9000 of course fees and a 10% discount gives an indirim of 900.
        var indirim = Yuvarla(kurs * indirimOrani / 100, 2);
        // Scholarship applies after the discount: 20% of 8100 is 1620.
        var burs = Yuvarla((kurs - indirim) * bursOrani / 100, 2);
        // Net is list − discount − scholarship: 10000 − 900 − 1620 = 7480.
        var net = Yuvarla(liste - indirim - burs, 2);
        // VAT is taken out of the net: 7480 × 10 / 110 = 680.00. The returned Indirim is the
        // discount and scholarship together.
        return new KayitHesabi(Yuvarla(liste, 2), Yuvarla(kurs, 2), Yuvarla(indirim + burs, 2), net,
            Yuvarla(net * kdvOrani / (100 + kdvOrani), 2));
    }

    /// <summary>
    /// Only secretaries need approval: for any scholarship, or for a rate above their limit (0.0001
    /// tolerance).
    /// </summary>
    public static bool OnayGerekli(string rol, decimal oran, decimal burs, decimal limit) =>
        rol == "sekreter" && (oran > limit + 0.0001m || burs > 0);

    public static List<Kayit> TaksitTablosu(decimal net, decimal pesinat, int n, string? ilkVade, string tarih)
    {
        var tablo = new List<Kayit>();
        // A down payment becomes row 0, due on the enrollment date.
        if (pesinat > 0)
        {
            tablo.Add(new Kayit
            {
                ["sira_no"] = 0, ["aciklama"] = "Peşinat", ["vade_tarihi"] = tarih, ["tutar"] = Yuvarla(pesinat, 2),
            });
        }

        // What remains after the down payment is split into instalments.
        var kalan = Yuvarla(net - pesinat, 2);
        // Nothing left means no instalments.
        if (kalan <= 0)
        {
            return tablo;
        }

        // The first due date defaults to one month after the enrollment date.
        var ilk = string.IsNullOrEmpty(ilkVade) ? AyEkle(tarih, 1) : ilkVade;
        // With no instalment count, the rest is one payment.
        if (n <= 0)
        {
            tablo.Add(new Kayit
            {
                ["sira_no"] = 1, ["aciklama"] = "Kalan ödeme", ["vade_tarihi"] = ilk, ["tutar"] = kalan,
            });
            return tablo;
        }

        // Taksitler tam sayıya yuvarlanır, artan son taksite eklenir.
        var taksit = Math.Floor(kalan / n);
        // When the remainder is smaller than the count, whole-unit rounding gives 0, so
        // instalments use 2-decimal amounts instead.
        if (taksit <= 0)
        {
            taksit = Yuvarla(kalan / n, 2);
        }

        // Instalments are due monthly from the first date. 1000 over 3 gives 333, 333, 334,
        // because the last one takes the rounding remainder.
        for (var i = 1; i <= n; i++)
        {
            tablo.Add(new Kayit
            {
                ["sira_no"] = i,
                ["aciklama"] = $"{i}. taksit",
                ["vade_tarihi"] = AyEkle(ilk, i - 1),
                ["tutar"] = i == n ? Yuvarla(kalan - (taksit * (n - 1)), 2) : taksit,
            });
        }

        return tablo;
    }

    // Ödeme planını belirleyen alanların imzası; değişince plan yeniden kurulur.
    public static string PlanImza(Kayit k) =>
        string.Join("|",
            k.Ondalik("net_tutar").ToString("0.00", Inv),
            k.Ondalik("pesinat").ToString("0.00", Inv),
            k.Tam("taksit_sayisi").ToString(Inv),
            k.Metin("ilk_vade"),
            k.Metin("tarih"));

    /// <summary>
    /// The branch of the student's latest active, frozen or completed enrollment that has one.
    /// </summary>
    public static long? OgrenciSubesi(Uygulama app, long ogrId)
    {
        var s = app.Db.DegerTam(
            "SELECT `sube_id` FROM `kayit` WHERE `ogrenci_id` = ? AND `sube_id` IS NOT NULL AND `durum` IN ('aktif','donduruldu','tamamlandi') ORDER BY `id` DESC LIMIT 1",
            ogrId);
        // A zero result means the student has no such enrollment.
        return s == 0 ? null : s;
    }

    /// <summary>
    /// Counts a branch's active and frozen enrollments.
    /// </summary>
    public static long SubeKayitli(Uygulama app, long subeId) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `kayit` WHERE `sube_id` = ? AND `durum` IN ('aktif','donduruldu')", subeId);

    /// <summary>
    /// Returns a when non-empty, otherwise b, otherwise "".
    /// </summary>
    private static string Ya(string a, string? b) =>
        !string.IsNullOrEmpty(a) ? a : b ?? string.Empty;

    public static Kayit KayitOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        k = Tamamla(app, "kayit", k);
        // Lines are the ones passed in, otherwise the stored lines on edit, otherwise none.
        kalemler ??= eski is not null ? app.Kalemler("kayit", eski.Id) : new List<Kayit>();
        var ogr = !k.Bos("ogrenci_id") ? app.Bul("ogrenci", k.Tam("ogrenci_id")) : null;
        // The payer defaults to the student's guardian.
        if (k.Bos("odeyen_veli_id") && ogr is not null && !ogr.Bos("veli_id"))
        {
            k["odeyen_veli_id"] = ogr.Tam("veli_id");
        }

        var sube = !k.Bos("sube_id") ? app.Bul("sube", k.Tam("sube_id")) : null;
        var prog = !k.Bos("kurs_programi_id") ? app.Bul("kurs_programi", k.Tam("kurs_programi_id")) : null;
        // A missing program is taken from the branch and written back.
        if (prog is null && sube is not null)
        {
            prog = app.Bul("kurs_programi", sube.Tam("kurs_programi_id"));
            k["kurs_programi_id"] = prog?.Id;
        }

        // The branch must belong to the chosen program.
        if (sube is not null && prog is not null && sube.Tam("kurs_programi_id") != prog.Id)
        {
            throw new CY.Veri.Hata($"Seçilen şube ({sube.Metin("kod")}) bu kurs programına ait değil.");
        }

        // An empty date becomes today and is written back.
        var tarih = Ya(k.Metin("tarih"), ValueFormatter.Bugun());
        k["tarih"] = tarih;
        // Period, start and end come from the branch unless given.
        if (sube is not null)
        {
            k["donem"] = Ya(k.Metin("donem"), sube.Metin("donem"));
            k["baslangic"] = Ya(k.Metin("baslangic"), sube.MetinVeyaNull("baslangic"));
            k["bitis"] = Ya(k.Metin("bitis"), sube.MetinVeyaNull("bitis"));
            if (k.Metin("bitis").Length == 0)
            {
                // An empty end becomes null.
                k["bitis"] = null;
            }
        }

        // Without a branch start, the enrollment date is the start.
        k["baslangic"] = Ya(k.Metin("baslangic"), tarih);
        // Package programs fill in the number of rights and the expiry.
        if (prog is not null && PaketTurleri.Contains(prog.Metin("tur")))
        {
            if (k.Bos("paket_toplam_hak"))
            {
                k["paket_toplam_hak"] = prog.Tam("paket_ders_sayisi");
            }

            if (k.Bos("paket_bitis") && !prog.Bos("paket_gecerlilik_gun"))
            {
                // Expiry is the start plus the program's validity days.
                k["paket_bitis"] = ValueFormatter.TarihEkle(k.Metin("baslangic"), (int)prog.Tam("paket_gecerlilik_gun"), "day");
            }
        }

        // Counters are stored as integers.
        foreach (var alan in new[] { "paket_toplam_hak", "paket_kullanilan", "telafi_olusan", "telafi_kullanilan" })
        {
            k[alan] = k.Tam(alan);
        }

        // The MEB flag is copied from the program, or 0 without one.
        k["meb_onayli"] = prog is not null ? prog.Tam("meb_onayli") : 0;
        // VAT comes from the program when set, otherwise the setting (default 10).
        var kdv = prog is not null && prog["kdv_orani"] is not null ? prog.Ondalik("kdv_orani") : AyarOndalik(app, "kdv_orani", 10m);
        var turler = Liste(k["indirim_turleri"]);
        // The early-enrollment deadline from settings. An empty value disables the check.
        var erkenSon = AyarMetin(app, "erken_kayit_son_tarih");
        var eskiTurler = eski is not null ? Liste(eski["indirim_turleri"]) : new List<string>();
        // Only a newly added early discount is checked against the deadline, so existing ones stay
        // valid on later edits.
        if (turler.Contains("erken_kayit") && !eskiTurler.Contains("erken_kayit") && erkenSon.Length > 0 &&
            string.CompareOrdinal(tarih, erkenSon) > 0)
        {
            throw new CY.Veri.Hata($"Erken kayıt indirimi son tarihi ({ValueFormatter.TarihBicim(erkenSon)}) geçti; bu kayda erken kayıt indirimi uygulanamaz.");
        }

        var taksitSayisi = (int)k.Tam("taksit_sayisi");
        var azamiTaksit = AyarTam(app, "azami_taksit", 10);
        // The instalment count must be 0 up to the setting (default 10).
        if (taksitSayisi < 0 || taksitSayisi > azamiTaksit)
        {
            throw new CY.Veri.Hata($"Taksit sayısı 0 ile {azamiTaksit} arasında olmalı.");
        }

        // The cash discount is only for payment in one go, so no instalments.
        if (turler.Contains("pesin") && taksitSayisi > 0)
        {
            throw new CY.Veri.Hata("Peşin ödeme indirimi yalnızca taksitsiz (tek seferde) ödenen kayıtlarda uygulanır; taksit sayısını 0 yapın.");
        }

        // The rate comes from the discount types and custom rate, capped by IndirimOrani.
        var oran = IndirimOrani(app, turler, k.Ondalik("ozel_indirim_orani"));
        // Scholarship is clamped to 0..100.
        var burs = Math.Max(0m, Math.Min(100m, k.Ondalik("burs_orani")));
        // Totals are computed from the lines with the rate, scholarship and VAT found above.
        var hesap = KayitHesap(kalemler, oran, burs, kdv);
        k["indirim_orani"] = oran;
        k["burs_orani"] = burs;
        k["liste_toplam"] = hesap.Liste;
        k["kurs_ucreti_toplam"] = hesap.Kurs;
        k["indirim_tutari"] = hesap.Indirim;
        k["net_tutar"] = hesap.Net;
        k["kdv_tutari"] = hesap.Kdv;
        if (turler.Contains("pesin"))
        {
            // A cash-discount enrollment pays the whole net as its down payment.
            k["pesinat"] = hesap.Net;
        }

        // The down payment is rounded and never negative.
        k["pesinat"] = Yuvarla(Math.Max(0m, k.Ondalik("pesinat")), 2);
        // Amounts over the net by up to 0.004 are allowed for rounding.
        if (k.Ondalik("pesinat") > hesap.Net + 0.004m)
        {
            throw new CY.Veri.Hata($"Peşinat, net sözleşme tutarından ({ValueFormatter.ParaBicim(hesap.Net, "₺")}) büyük olamaz.");
        }

        if (taksitSayisi > 0 && k.Bos("ilk_vade"))
        {
            // An instalment plan without a first due date uses one month after the date.
            k["ilk_vade"] = AyEkle(tarih, 1);
        }

        // An empty status counts as active.
        var durum = Ya(k.Metin("durum"), "aktif");
        // Pending approval counts as active for the duplicate check.
        var etkin = AktifKayit.Concat(new[] { "onay_bekliyor" }).ToArray();
        // The record's own id, excluded from the counts; a new record uses 0.
        var haric = eski?.Id ?? 0;
        // Runs when the record becomes effective or changes branch, and only when it has a
        // student.
        if (etkin.Contains(durum) &&
            (eski is null || !etkin.Contains(eski.Metin("durum")) || eski.Tam("sube_id") != k.Tam("sube_id")) &&
            !k.Bos("ogrenci_id"))
        {
            // Same branch, or without a branch the same program.
            var kosul = new Kosul { ["ogrenci_id"] = k.Tam("ogrenci_id"), ["durum"] = etkin, ["id !="] = haric };
            if (sube is not null)
            {
                kosul["sube_id"] = sube.Id;
            }
            else
            {
                kosul["kurs_programi_id"] = k.Tam("kurs_programi_id");
            }

            if (app.Say("kayit", kosul) > 0)
            {
                // Refuses a second effective enrollment of the student in the same branch or
                // program.
                throw new CY.Veri.Hata($"Öğrencinin bu {(sube is not null ? "şubede" : "programda")} zaten etkin bir kaydı var.");
            }

            // Capacity counts active and frozen enrollments, not pending ones.
            if (sube is not null && sube.Tam("kapasite") > 0)
            {
                var dolu = app.Say("kayit", new Kosul { ["sube_id"] = sube.Id, ["durum"] = AktifKayit, ["id !="] = haric });
                // Only users passing Yetkili may enroll over capacity.
                if (dolu >= sube.Tam("kapasite") && !Yetkili(app))
                {
                    throw new CY.Veri.Hata($"Şube kontenjanı dolu ({dolu}/{sube.Tam("kapasite")}). Kontenjan aşımını yalnızca yönetici yapabilir.");
                }
            }
        }

        // Sekreterin sınırı aşan indirimi ya da bursu yönetici onayına düşer.
        if (durum == "aktif" &&
            OnayGerekli(app.Kimlik.Rol, oran, burs, AyarOndalik(app, "sekreter_indirim_limiti", 15m)) &&
            (eski is null || eski.Metin("durum") != "aktif" ||
             Math.Abs(eski.Ondalik("indirim_orani") - oran) > 0.001m ||
             Math.Abs(eski.Ondalik("burs_orani") - burs) > 0.001m))
        {
            // The record waits for approval when it is new, newly active or its rates changed.
            durum = "onay_bekliyor";
        }

        // Approving a pending record stores who approved it and when.
        if (eski is not null && eski.Metin("durum") == "onay_bekliyor" && durum == "aktif")
        {
            // The approver is the current user, or null when nobody is logged in.
            k["onaylayan"] = Uid(app);
            k["onay_zamani"] = ValueFormatter.Simdi();
        }

        k["durum"] = durum;
        // A record that has left cannot be reopened.
        if (eski is not null && eski.Metin("durum") == "ayrildi" && durum != "ayrildi")
        {
            throw new CY.Veri.Hata("Ayrılma işlemi yapılmış kayıt yeniden açılamaz; yeni kayıt oluşturun.");
        }

        // Runs only on the change to "ayrildi".
        if (durum == "ayrildi" && (eski is null || eski.Metin("durum") != "ayrildi"))
        {
            // The leave date defaults to today.
            k["ayrilma_tarihi"] = Ya(k.Metin("ayrilma_tarihi"), ValueFormatter.Bugun());
            // A copy gets the id, so IadeHesapla can look up payments; for a new record the id is
            // 0.
            var kopya = k.Kopya();
            if (!kopya.ContainsKey("id"))
            {
                kopya["id"] = haric;
            }

            // Stores refund, debt and breakdown on the record.
            var iade = IadeHesapla(app, kopya, kalemler, prog);
            k["iade_tutari"] = iade.Iade;
            k["ayrilma_borcu"] = iade.Borc;
            k["iade_dokumu"] = iade.Dokum;
        }

        return k;
    }

    // Ayrılmada kullanım oranı paket hakkından, yapılan ders saatinden ya da
    // geçen günden bulunur; hak edilen tutara kesinti eklenir.
    public static IadeHesabi IadeHesapla(Uygulama app, Kayit k, IEnumerable<Kayit> kalemler, Kayit? prog)
    {
        // The refund works from the net contract amount.
        var net = k.Ondalik("net_tutar");
        decimal materyal = 0;
        // Lines whose type is not course fee count as materials.
        foreach (var x in kalemler)
        {
            if ((x.MetinVeyaNull("kalem_turu") ?? "kurs_ucreti") != "kurs_ucreti")
            {
                materyal += x.Ondalik("tutar");
            }
        }

        // A setting (default 0) decides whether materials are refunded.
        var materyalIade = AyarTam(app, "materyal_iade_edilir", 0) == 1;
        // Without material refunds, materials are taken out of the base.
        var matrah = materyalIade ? net : Math.Max(0m, net - materyal);
        // The leave date defaults to today.
        var ayrilma = Ya(k.Metin("ayrilma_tarihi"), ValueFormatter.Bugun());
        // The start falls back to the enrollment date.
        var baslangic = Ya(k.Metin("baslangic"), k.Metin("tarih"));
        decimal oran;
        string kullanim;
        // Package programs use rights used out of total rights, capped at 1.
        if (prog is not null && PaketTurleri.Contains(prog.Metin("tur")))
        {
            var toplamHak = Math.Max(0, k.Tam("paket_toplam_hak"));
            // No rights gives a usage of 0.
            oran = toplamHak > 0 ? Math.Min(1m, (decimal)k.Tam("paket_kullanilan") / toplamHak) : 0m;
            kullanim = $"Kullanılan ders hakkı: {k.Tam("paket_kullanilan")} / {toplamHak}";
        }
        else if (string.CompareOrdinal(ayrilma, baslangic) < 0)
        {
            oran = 0m;
            kullanim = "Kurs başlamadan ayrılma";
        }
        else
        {
            // The lesson length defaults to 40, also when the program has 0.
            var sure = prog is not null ? prog.Tam("ders_suresi_dk") : 40;
            var dersDk = Math.Max(1, sure == 0 ? 40 : sure);
            // Total minutes are total lesson hours × lesson length.
            var toplamDk = prog is not null ? prog.Tam("toplam_ders_saati") * dersDk : 0;
            // With a branch and known total, usage is held minutes out of total minutes.
            if (toplamDk > 0 && !k.Bos("sube_id"))
            {
                // Minutes of held branch sessions from start to leave, both included.
                var yapilan = app.Db.DegerTam(
                    "SELECT COALESCE(SUM(`sure_dk`),0) FROM `ders_oturum` WHERE `sube_id` = ? AND `durum` = 'yapildi' AND `tarih` >= ? AND `tarih` <= ?",
                    k.Tam("sube_id"), baslangic, ayrilma);
                // Usage is capped at 1.
                oran = Math.Min(1m, (decimal)yapilan / toplamDk);
                kullanim = $"Yapılan ders: {ValueFormatter.SayiKisa((decimal)yapilan / dersDk, 1)} saat / {prog!.Tam("toplam_ders_saati")} saat";
            }
            else
            {
                // Otherwise usage is elapsed days out of total days. Without an end date the total
                // runs to the leave date, so usage is 1.
                var bitis = Ya(k.Metin("bitis"), ayrilma);
                var toplamGun = Math.Max(1, ValueFormatter.GunFarki(baslangic, bitis));
                var gecen = Math.Max(0, ValueFormatter.GunFarki(baslangic, ayrilma));
                oran = Math.Min(1m, (decimal)gecen / toplamGun);
                kullanim = $"Geçen gün: {gecen} / {toplamGun}";
            }
        }

        // Deduction rate from the setting (default 10).
        var kesintiOrani = AyarOndalik(app, "iade_kesinti_orani", 10m);
        // The deduction is a percentage of the base.
        var kesinti = Yuvarla(matrah * kesintiOrani / 100, 2);
        // Owed = base × usage + deduction + materials that are not refunded, capped at the net.
        // With net 10000, 1000 of materials, usage 0.25 and a 10% deduction: 2250 + 900 + 1000 =
        // 4150.
        var hak = Math.Min(net, Yuvarla((matrah * oran) + kesinti + (materyalIade ? 0m : materyal), 2));
        // Paid is the sum of instalment payments that are not cancelled, looked up only when the
        // record has an id.
        var odenen = k.Tam("id") != 0
            ? app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `kayit_id` = ? AND `durum` <> 'iptal'", k.Tam("id"))
            : 0m;
        // Refund is paid − owed, floored at 0, so paying 6000 against 4150 gives 1850.
        var iade = Yuvarla(Math.Max(0m, odenen - hak), 2);
        // Debt is owed − paid, floored at 0.
        var borc = Yuvarla(Math.Max(0m, hak - odenen), 2);
        // One line per item. Null items, such as materials when there are none, are dropped.
        var dokum = string.Join("\n", new string?[]
        {
            "Net sözleşme tutarı: " + ValueFormatter.ParaBicim(net, "₺"),
            materyal > 0 ? $"Kitap / materyal ({(materyalIade ? "iade hesabına dahil" : "iade edilmez")}): " + ValueFormatter.ParaBicim(materyal, "₺") : null,
            "İade matrahı: " + ValueFormatter.ParaBicim(matrah, "₺"),
            kullanim + " → kullanım oranı %" + ValueFormatter.SayiKisa(oran * 100, 1),
            "Kullanım karşılığı: " + ValueFormatter.ParaBicim(Yuvarla(matrah * oran, 2), "₺"),
            "Kesinti (%" + ValueFormatter.SayiKisa(kesintiOrani, 4) + "): " + ValueFormatter.ParaBicim(kesinti, "₺"),
            "Hak edilen toplam: " + ValueFormatter.ParaBicim(hak, "₺"),
            "Ödenen toplam: " + ValueFormatter.ParaBicim(odenen, "₺"),
            iade > 0 ? "Veliye iade edilecek: " + ValueFormatter.ParaBicim(iade, "₺") : "Kalan borç: " + ValueFormatter.ParaBicim(borc, "₺"),
        }.Where(x => !string.IsNullOrEmpty(x)));
        return new IadeHesabi(oran, hak, odenen, iade, borc, kesinti, dokum);
    }

    public static void KayitSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // The saved enrollment's id.
        var id = k.Id;
        // The current instalments.
        var taksitler = app.Listele("taksit", new Kosul { ["kayit_id"] = id }, "sira_no ASC, id ASC", null);
        // The amount collected so far blocks plan changes.
        var tahsil = taksitler.Sum(t => t.Ondalik("odenen"));
        var durum = k.Metin("durum");
        // Effective enrollments keep their plan in step with the record.
        if (durum is "aktif" or "donduruldu" or "tamamlandi")
        {
            var imza = PlanImza(k);
            if (taksitler.Count == 0)
            {
                // Builds the first plan when there is none.
                PlanOlustur(app, k);
            }
            else if (imza != k.Metin("plan_imza"))
            {
                // A plan whose inputs changed is rebuilt only when nothing has been collected yet.
                if (tahsil > 0)
                {
                    throw new CY.Veri.Hata("Tahsilatı alınmış kaydın ödeme planı değiştirilemez (net tutar, peşinat, taksit sayısı ya da ilk vade). Gerekirse taksitleri tek tek düzenleyin.");
                }

                // Deletes the old plan before building the new one.
                app.Db.Sorgu("DELETE FROM `taksit` WHERE `kayit_id` = ?", id);
                PlanOlustur(app, k);
            }
        }
        else if (durum == "iptal" && (eski is null || eski.Metin("durum") != "iptal"))
        {
            // An enrollment with collected payments cannot be cancelled.
            if (tahsil > 0)
            {
                throw new CY.Veri.Hata("Tahsilatı olan kayıt iptal edilemez; \"Ayrıldı\" durumuyla iade hesabı yapın.");
            }

            // Cancelling the enrollment cancels its instalments.
            app.Db.Sorgu("UPDATE `taksit` SET `durum` = 'iptal' WHERE `kayit_id` = ?", id);
        }
        else if (durum == "ayrildi" && (eski is null || eski.Metin("durum") != "ayrildi"))
        {
            // Leaving closes the instalments and adds the leave debt.
            AyrilmaKapat(app, k, taksitler);
        }

        // Every save brings the student's status into line with their enrollments.
        OgrenciDurumEsitle(app, k.Tam("ogrenci_id"));
    }

    public static void PlanOlustur(Uygulama app, Kayit k)
    {
        var ilkVade = k.Metin("ilk_vade");
        // Builds the plan from the record's net, down payment, count, first due date and date.
        foreach (var t in TaksitTablosu(k.Ondalik("net_tutar"), k.Ondalik("pesinat"), (int)k.Tam("taksit_sayisi"),
                     ilkVade.Length > 0 ? ilkVade : null, k.Metin("tarih")))
        {
            t["kayit_id"] = k.Id;
            // Each instalment row is saved quietly with Denetim off.
            app.Kaydet("taksit", t, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        }

        // Stores the plan's inputs, so KayitSonra can see later changes.
        app.Db.Guncelle("kayit", new Kayit { ["plan_imza"] = PlanImza(k) }, k.Id);
    }

    // Açık taksitler kapatılır: kısmi ödenenler ödenen tutara indirilir,
    // hiç ödenmeyenler iptal edilir; ayrılma borcu yeni taksit olur.
    public static void AyrilmaKapat(Uygulama app, Kayit k, List<Kayit> taksitler)
    {
        // Tracks the highest sequence number, so the leave debt comes after it.
        long sonSira = 0;
        foreach (var t in taksitler)
        {
            sonSira = Math.Max(sonSira, t.Tam("sira_no"));
            // Cancelled and paid instalments are left alone.
            if (t.Metin("durum") == "iptal" || t.Ondalik("kalan") <= 0)
            {
                continue;
            }

            // Partly paid ones shrink to the paid amount and are closed.
            if (t.Ondalik("odenen") > 0)
            {
                app.Db.Guncelle("taksit", new Kayit
                {
                    ["tutar"] = t.Ondalik("odenen"), ["kalan"] = 0, ["durum"] = "odendi", ["notlar"] = "Ayrılma ile kapatıldı",
                }, t.Id);
            }
            else
            {
                // Unpaid ones are cancelled.
                app.Db.Guncelle("taksit", new Kayit { ["durum"] = "iptal", ["notlar"] = "Ayrılma ile iptal edildi" }, t.Id);
            }
        }

        // A leave debt becomes a new instalment due on the leave date.
        if (k.Ondalik("ayrilma_borcu") > 0)
        {
            app.Kaydet("taksit", new Kayit
            {
                ["kayit_id"] = k.Id,
                ["sira_no"] = sonSira + 1,
                ["aciklama"] = "Ayrılma borcu",
                ["vade_tarihi"] = k.MetinVeyaNull("ayrilma_tarihi"),
                ["tutar"] = k.Ondalik("ayrilma_borcu"),
            }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        }
    }

    public static void OgrenciDurumEsitle(Uygulama app, long ogrId)
    {
        // Nothing to do when the student no longer exists.
        var ogr = app.Bul("ogrenci", ogrId);
        if (ogr is null)
        {
            return;
        }

        // Counts active, frozen and pending enrollments.
        var etkin = app.Say("kayit", new Kosul
        {
            ["ogrenci_id"] = ogrId, ["durum"] = new[] { "aktif", "donduruldu", "onay_bekliyor" },
        });
        string? yeni = null;
        // A candidate, former or graduated student with an effective enrollment becomes enrolled.
        if (etkin > 0 && ogr.Metin("durum") is "aday" or "ayrildi" or "mezun")
        {
            yeni = "kayitli";
        }
        else if (etkin == 0 && ogr.Metin("durum") == "kayitli" &&
                 app.Say("kayit", new Kosul { ["ogrenci_id"] = ogrId, ["durum"] = "ayrildi" }) > 0)
        {
            // An enrolled student with no effective enrollment and at least one that has left
            // becomes "ayrildi". Other statuses are left as they are.
            yeni = "ayrildi";
        }

        if (yeni is not null)
        {
            // Writes the status only when it changes.
            app.Db.Guncelle("ogrenci", new Kayit { ["durum"] = yeni }, ogrId);
        }
    }

    public static OrderedDictionary<string, string> IndirimOnerileri(Uygulama app, Kayit k)
    {
        // Keyed by discount type, in the order the suggestions are found.
        var oneriler = new OrderedDictionary<string, string>();
        // The payer, or the student's guardian when no payer is set.
        var veliId = k.Tam("odeyen_veli_id");
        if (veliId == 0 && !k.Bos("ogrenci_id"))
        {
            veliId = app.Db.DegerTam("SELECT `veli_id` FROM `ogrenci` WHERE `id` = ?", k.Tam("ogrenci_id"));
        }

        // A sibling is another student's active or frozen enrollment paid by the same guardian.
        if (veliId != 0 && app.Db.DegerTam(
                "SELECT COUNT(*) FROM `kayit` WHERE `odeyen_veli_id` = ? AND `durum` IN ('aktif','donduruldu') AND `ogrenci_id` <> ? AND `id` <> ?",
                veliId, k.Tam("ogrenci_id"), k.Tam("id")) > 0)
        {
            // The rate shown comes from the setting (default 10).
            oneriler["kardes"] = $"Aynı velinin etkin kaydı olan başka çocuğu var: kardeş indirimi (%{ValueFormatter.SayiKisa(Ayar(app, "kardes_indirim_orani", 10), 4)})";
        }

        // The early deadline from settings. An empty value gives no suggestion.
        var son = AyarMetin(app, "erken_kayit_son_tarih");
        var tarih = Ya(k.Metin("tarih"), ValueFormatter.Bugun());
        // On or before the deadline, compared as yyyy-MM-dd text.
        if (son.Length > 0 && string.CompareOrdinal(tarih, son) <= 0)
        {
            oneriler["erken_kayit"] = $"Kayıt tarihi erken kayıt son gününden ({ValueFormatter.TarihBicim(son)}) önce: erken kayıt indirimi (%{ValueFormatter.SayiKisa(Ayar(app, "erken_kayit_orani", 10), 4)})";
        }

        return oneriler;
    }

    // --- Taksit ve tahsilat

    public static string TaksitDurum(decimal tutar, decimal odenen, string? vade, string? bugun = null)
    {
        // Counts as paid when the remaining amount is at most 0.004.
        if (Yuvarla(tutar - odenen, 2) <= 0.004m)
        {
            return "odendi";
        }

        // Overdue when the due date is before today, comparing the date parts as text.
        if (!string.IsNullOrEmpty(vade) && string.CompareOrdinal(Gun(vade), bugun ?? ValueFormatter.Bugun()) < 0)
        {
            return "gecikti";
        }

        // Otherwise partly paid or waiting.
        return odenen > 0 ? "kismi" : "bekliyor";
    }

    public static Kayit TaksitOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        t = Tamamla(app, "taksit", t);
        // Student and payer are copied from the enrollment.
        var kayit = !t.Bos("kayit_id") ? app.Bul("kayit", t.Tam("kayit_id")) : null;
        if (kayit is not null)
        {
            t["ogrenci_id"] = kayit["ogrenci_id"];
            t["veli_id"] = kayit["odeyen_veli_id"];
        }

        // Ödenen tutar yalnız tahsilat dağıtımıyla değişir.
        t["odenen"] = eski is not null ? Yuvarla(eski.Ondalik("odenen"), 2) : 0m;
        // The amount may not go below the amount already paid, with 0.004 tolerance.
        if (t.Ondalik("tutar") + 0.004m < t.Ondalik("odenen"))
        {
            throw new CY.Veri.Hata($"Taksit tutarı ödenen tutardan ({ValueFormatter.ParaBicim(t.Ondalik("odenen"), "₺")}) az olamaz.");
        }

        // A cancel request needs nothing paid, unless the instalment is already cancelled.
        if (t.Metin("durum") == "iptal")
        {
            if (t.Ondalik("odenen") > 0 && (eski is null || eski.Metin("durum") != "iptal"))
            {
                throw new CY.Veri.Hata("Ödemesi alınmış taksit iptal edilemez.");
            }
        }
        else
        {
            // Any other status is recomputed, whatever was entered.
            t["durum"] = TaksitDurum(t.Ondalik("tutar"), t.Ondalik("odenen"), t.MetinVeyaNull("vade_tarihi"));
        }

        if (t.Metin("aciklama").Length == 0)
        {
            // Row 0 is labelled as the down payment, others as "N. taksit".
            t["aciklama"] = t.Tam("sira_no") == 0 ? "Peşinat" : $"{t.Tam("sira_no")}. taksit";
        }

        return t;
    }

    public static void TaksitOdenenEkle(Uygulama app, Kayit t, decimal miktar)
    {
        // Adds a payment (negative when reversing). The paid amount never goes below 0.
        var odenen = Yuvarla(Math.Max(0m, t.Ondalik("odenen") + miktar), 2);
        // Writes the new remaining amount and status. A cancelled instalment stays cancelled.
        app.Db.Guncelle("taksit", new Kayit
        {
            ["odenen"] = odenen,
            ["kalan"] = Yuvarla(t.Ondalik("tutar") - odenen, 2),
            ["durum"] = t.Metin("durum") == "iptal" ? "iptal" : TaksitDurum(t.Ondalik("tutar"), odenen, t.MetinVeyaNull("vade_tarihi")),
        }, t.Id);
    }

    /// <summary>
    /// Marks waiting or partly paid instalments with a remaining amount and a past due date as
    /// overdue. Rows that are already overdue are not changed here.
    /// </summary>
    public static void GecikmeGuncelle(Uygulama app) =>
        app.Db.Sorgu(
            "UPDATE `taksit` SET `durum` = 'gecikti' WHERE `durum` IN ('bekliyor','kismi') AND `kalan` > 0 AND `vade_tarihi` < ?",
            ValueFormatter.Bugun());

    /// <summary>
    /// The guardian's remaining balance on instalments that are not cancelled, optionally only the
    /// overdue ones.
    /// </summary>
    public static decimal VeliBorc(Uygulama app, long veliId, bool gecikenler = false)
    {
        var sql = "SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `veli_id` = ? AND `durum` <> 'iptal' AND `kalan` > 0" +
                  (gecikenler ? " AND `vade_tarihi` < ?" : string.Empty);
        // The parameters match the placeholders: guardian id, plus today for the overdue filter.
        return gecikenler
            ? app.Db.DegerOndalik(sql, veliId, ValueFormatter.Bugun())
            : app.Db.DegerOndalik(sql, veliId);
    }

    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // Fills every stored field so the checks below can use Bos and Metin.
        t = Tamamla(app, "tahsilat", t);
        // On edit only cancellation is allowed.
        if (eski is not null)
        {
            // A cancelled payment cannot be reopened. A null iptal counts as still cancelled.
            if (eski.Tam("iptal") == 1 && (t["iptal"] is null ? 1 : t.Tam("iptal")) == 0)
            {
                throw new CY.Veri.Hata("İptal edilmiş tahsilat yeniden açılamaz; yeni tahsilat girin.");
            }

            // Guardian, enrollment, amount and method are fixed after saving.
            foreach (var alan in new[] { "veli_id", "kayit_id", "tutar", "odeme_yontemi" })
            {
                var a = eski[alan];
                var b = t[alan];
                // Values count as equal when their text matches or their numbers differ by less
                // than 0.001, so "100" equals "100.00".
                var ayni = Cevir.Metin(a) == Cevir.Metin(b) ||
                           (Cevir.SayisalMi(a) && Cevir.SayisalMi(b) && Math.Abs(Cevir.Ondalik(a) - Cevir.Ondalik(b)) < 0.001m);
                if (!ayni)
                {
                    throw new CY.Veri.Hata("Tahsilatın veli, kayıt, tutar ve ödeme yöntemi değiştirilemez; tahsilatı iptal edip yenisini girin.");
                }
            }

            // Only on cancellation.
            if (t.Tam("iptal") == 1 && eski.Tam("iptal") == 0)
            {
                // Cancellation needs Yetkili or the accounting role.
                if (!Yetkili(app) && app.Kimlik.Rol != "muhasebe")
                {
                    throw new CY.Veri.Hata("Tahsilat iptalini yalnızca yönetici ve muhasebe yapabilir.");
                }

                // An empty cancellation reason becomes "Belirtilmedi", and the time is stamped.
                t["iptal_nedeni"] = Ya(t.Metin("iptal_nedeni"), "Belirtilmedi");
                t["iptal_zamani"] = ValueFormatter.Simdi();
            }

            return t;
        }

        // A new payment is never saved as cancelled.
        t["iptal"] = 0;
        if (!t.Bos("kayit_id"))
        {
            // The payer and student come from the enrollment.
            var kayit = app.Bul("kayit", t.Tam("kayit_id"));
            if (kayit is not null)
            {
                t["veli_id"] = !kayit.Bos("odeyen_veli_id") ? kayit["odeyen_veli_id"] : t["veli_id"];
                t["ogrenci_id"] = kayit["ogrenci_id"];
            }
        }

        // The guardian can also come from the student.
        if (t.Bos("veli_id") && !t.Bos("ogrenci_id"))
        {
            var veliId = app.Db.DegerTam("SELECT `veli_id` FROM `ogrenci` WHERE `id` = ?", t.Tam("ogrenci_id"));
            t["veli_id"] = veliId == 0 ? null : veliId;
        }

        if (t.Bos("veli_id"))
        {
            // A payment needs a payer.
            throw new CY.Veri.Hata("Tahsilat için veli (ödeme yapan) seçin.");
        }

        // Paying from the advance balance needs enough balance.
        if (t.Metin("odeme_yontemi") == "avans_mahsup")
        {
            var bakiye = app.Db.DegerOndalik("SELECT COALESCE(`avans_bakiye`,0) FROM `veli` WHERE `id` = ?", t.Tam("veli_id"));
            if (t.Ondalik("tutar") > bakiye + 0.004m)
            {
                throw new CY.Veri.Hata($"Velinin avans bakiyesi ({ValueFormatter.ParaBicim(bakiye, "₺")}) yetersiz.");
            }
        }

        if (t["tahsil_eden"] is null)
        {
            // The collector is the current user.
            t["tahsil_eden"] = Uid(app);
        }

        return t;
    }

    // Tahsilatı vadesi en eski açık taksitlerden başlayarak dağıtır; artan
    // tutar velinin avans bakiyesine aktarılır.
    public static void TahsilatDagit(Uygulama app, Kayit t)
    {
        // Open instalments: not cancelled and with something remaining.
        var kosul = new Kosul { ["durum !="] = "iptal", ["kalan >"] = 0 };
        // With an enrollment only its instalments count. Otherwise the guardian's, optionally
        // narrowed to one student.
        if (!t.Bos("kayit_id"))
        {
            kosul["kayit_id"] = t.Tam("kayit_id");
        }
        else
        {
            kosul["veli_id"] = t.Tam("veli_id");
            if (!t.Bos("ogrenci_id"))
            {
                kosul["ogrenci_id"] = t.Tam("ogrenci_id");
            }
        }

        // The amount still to place.
        var kalan = Yuvarla(t.Ondalik("tutar"), 2);
        var dagitim = new List<(long Id, decimal Tutar)>();
        var ozet = new List<string>();
        // Oldest due date first, then sequence, then id.
        foreach (var tk in app.Listele("taksit", kosul, "vade_tarihi ASC, sira_no ASC, id ASC", null))
        {
            // Stops when the amount runs out.
            if (kalan <= 0)
            {
                break;
            }

            // Each instalment gets as much as it needs, up to what is left.
            var pay = Yuvarla(Math.Min(kalan, tk.Ondalik("kalan")), 2);
            // An instalment with nothing remaining is passed over.
            if (pay <= 0)
            {
                continue;
            }

            // Adds the share to the instalment's paid amount and status.
            TaksitOdenenEkle(app, tk, pay);
            dagitim.Add((tk.Id, pay));
            // A readable line for each share.
            ozet.Add($"{app.GorunumAdi("kayit", tk.Tam("kayit_id"))} · {tk.Metin("aciklama")} (vade {ValueFormatter.TarihBicim(tk.Metin("vade_tarihi"))}): {ValueFormatter.ParaBicim(pay, "₺")}");
            // Subtracts the share from what is left.
            kalan = Yuvarla(kalan - pay, 2);
        }

        // The leftover goes to the advance balance. A payment from the advance first takes the
        // whole amount out of it: paying 500 from the advance with 300 used gives −500 + 200 =
        // −300.
        var avansFark = Yuvarla((t.Metin("odeme_yontemi") == "avans_mahsup" ? -t.Ondalik("tutar") : 0m) + kalan, 2);
        if (Math.Abs(avansFark) > 0.0001m)
        {
            // Applies the change to the guardian's advance balance.
            app.Db.Sorgu("UPDATE `veli` SET `avans_bakiye` = COALESCE(`avans_bakiye`,0) + ? WHERE `id` = ?", avansFark, t.Tam("veli_id"));
        }

        if (kalan > 0)
        {
            // The summary reports the amount moved to the advance.
            ozet.Add("Velinin avans bakiyesine aktarılan: " + ValueFormatter.ParaBicim(kalan, "₺"));
        }

        // Stored as [[instalment id, amount], ...] for DagitimCoz and TahsilatGeriAl.
        var json = "[" + string.Join(",", dagitim.Select(d => $"[{d.Id.ToString(Inv)},{Cevir.OndalikMetin(d.Tutar)}]")) + "]";
        // Stores the distribution, its summary and the amount moved to the advance.
        app.Db.Guncelle("tahsilat", new Kayit
        {
            ["dagitim"] = json,
            ["dagitim_ozeti"] = ozet.Count > 0 ? string.Join("\n", ozet) : "Açık taksit yok",
            ["avansa_aktarilan"] = kalan,
        }, t.Id);
    }

    public static void TahsilatGeriAl(Uygulama app, Kayit t)
    {
        // Takes each recorded share back off its instalment.
        foreach (var (taksitId, tutar) in DagitimCoz(t.Metin("dagitim")))
        {
            var tk = app.Bul("taksit", taksitId);
            if (tk is not null)
            {
                // Instalments deleted since then are skipped.
                TaksitOdenenEkle(app, tk, -tutar);
            }
        }

        // Reverses the advance change. In the example above: 500 − 200 = +300.
        var fark = Yuvarla((t.Metin("odeme_yontemi") == "avans_mahsup" ? t.Ondalik("tutar") : 0m) - t.Ondalik("avansa_aktarilan"), 2);
        if (Math.Abs(fark) > 0.0001m)
        {
            app.Db.Sorgu("UPDATE `veli` SET `avans_bakiye` = COALESCE(`avans_bakiye`,0) + ? WHERE `id` = ?", fark, t.Tam("veli_id"));
        }

        // Clears the stored distribution fields.
        app.Db.Guncelle("tahsilat", new Kayit
        {
            ["dagitim"] = "[]",
            ["dagitim_ozeti"] = "İptal edildi; dağıtılan tutarlar taksitlerden geri alındı.",
            ["avansa_aktarilan"] = 0,
        }, t.Id);
    }

    // Dağıtım JSON'u: [[taksit_id, tutar], ...]
    public static List<(long Taksit, decimal Tutar)> DagitimCoz(string? json)
    {
        // An empty list for missing or invalid JSON.
        var sonuc = new List<(long, decimal)>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return sonuc;
        }

        try
        {
            using var dok = JsonDocument.Parse(json);
            // A root that is not an array gives an empty list.
            if (dok.RootElement.ValueKind != JsonValueKind.Array)
            {
                return sonuc;
            }

            foreach (var e in dok.RootElement.EnumerateArray())
            {
                // Items with fewer than two values are skipped. Extra values are ignored.
                if (e.ValueKind == JsonValueKind.Array && e.GetArrayLength() >= 2)
                {
                    // Reads the instalment id and the amount.
                    sonuc.Add((Cevir.Tam(e[0].GetRawText()), Cevir.Ondalik(e[1].GetRawText())));
                }
            }
        }
        catch (JsonException)
        {
        }

        return sonuc;
    }

    // --- Veri tipleri

    public sealed record DersOgesi(Kayit? Oturum, Kayit? Program)
    {
        /// <summary>
        /// The session when present, otherwise the program. Callers rely on at least one being set.
        /// </summary>
        public Kayit Source => (Oturum ?? Program)!;
    }

    /// <summary>
    /// A student on the session list with their enrollment and attendance row, either of which may
    /// be null.
    /// </summary>
    public sealed record OturumOgrencisi(CY.Veri.Kayit Ogrenci, CY.Veri.Kayit? Kayit, CY.Veri.Kayit? Yoklama);

    /// <summary>
    /// Attendance counts per status for one student.
    /// </summary>
    public sealed class DevamOzeti
    {
        /// <summary>
        /// The total across all statuses, including extra codes added by DevamOzetiAl.
        /// </summary>
        public long Toplam => Sayilar.Values.Sum();

        /// <summary>
        /// The share of absences in percent with one decimal: 3 of 40 gives 7.5. An empty total
        /// gives 0.
        /// </summary>
        public decimal Oran => Toplam <= 0 ? 0m : Yuvarla((decimal)this["gelmedi"] / Toplam * 100, 1);

        /// <summary>
        /// Unknown statuses read as 0.
        /// </summary>
        public long this[string d] => Sayilar.TryGetValue(d, out var n) ? n : 0;

        /// <summary>
        /// Seeded from the Yoklama codes.
        /// </summary>
        public Dictionary<string, long> Sayilar { get; } = Yoklama.Keys.ToDictionary(k => k, _ => 0L);
    }

    /// <summary>
    /// Totals from KayitHesap. Indirim includes the scholarship.
    /// </summary>
    public sealed record KayitHesabi(decimal Liste, decimal Kurs, decimal Indirim, decimal Net, decimal Kdv);

    /// <summary>
    /// IadeHesapla's result: usage, owed, paid, refund, debt, deduction and breakdown text.
    /// </summary>
    public sealed record IadeHesabi(
        decimal Oran, decimal Hak, decimal Odenen, decimal Iade, decimal Borc, decimal Kesinti, string Dokum);
}
