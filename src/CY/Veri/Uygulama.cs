/*
 * Brings a database, a parsed sector definition, a session and behaviour hooks together, and
 * carries out record operations through them. The constructor parses the definition, opens the
 * database and adds any missing tables and columns, so the schema follows the definition. Bul and
 * Listele add virtual fields from Davranis. Kaydet and Sil run their hooks, validation, formulas
 * and numbering inside Db.Islem, and raise Bildirildi and Degisti only after that call returns.
 * Kimlik holds the signed-in user, checks table rights, and stores passwords as salted PBKDF2
 * hashes.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Bir kurumun açık veritabanı, tanımı, kimliği ve davranışları.</summary>
public sealed class Uygulama : IDisposable
{
    /// <summary>Veritabanı.</summary>
    public Veritabani Db { get; }
    /// <summary>Oturum ve haklar.</summary>
    public Kimlik Kimlik { get; }
    /// <summary>Sektör tanımı.</summary>
    public Tanim Tanim { get; }
    /// <summary>Sektör davranışları.</summary>
    public Davranis Davranis { get; }
    /// <summary>Dışa aktarılan dosyaların klasörü.</summary>
    public string DisaAktarmaKlasoru { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "KursRota");

    /// <summary>Bildirim: tür (basari, uyari, hata) ve ileti.</summary>
    public event Action<string, string>? Bildirildi;
    /// <summary>Bir kayıt değişti: tablo ve kimlik.</summary>
    public event Action<string, long?>? Degisti;
    /// <summary>Bir dosya hazırlandı; pencere açabilir.</summary>
    public event Action<string>? DosyaHazir;

    /// <summary>Veritabanı dosyasını açar, tanımdan eksik tablo ve sütunları kurar.</summary>
    public Uygulama(string dbYolu, string tanimJson, Davranis davranis)
    {
        // Tanim must be read before SemaKur runs, because SemaKur builds the tables from it;
        // Kimlik receives this instance so it can reach Tanim and Db later.
        Tanim = Tanim.Oku(tanimJson);
        Davranis = davranis;
        Db = new Veritabani(dbYolu);
        Kimlik = new Kimlik(this);
        SemaKur();
    }

    /// <summary>Kaynakları bırakır.</summary>
    public void Dispose() => Db.Dispose();

    void SemaKur()
    {
        // The user and settings tables come from the code itself rather than from the definition,
        // so they exist for every sector.
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad_soyad` TEXT, `eposta` TEXT UNIQUE, `sifre` TEXT, `rol` TEXT, `yonetici` INTEGER NOT NULL DEFAULT 0)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var (ad, v) in Tanim.Varliklar)
        {
            // A new table starts with only the id column; each defined field is then added by the
            // ALTER TABLE loop below.
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS {Veritabani.Ad(ad)} (`id` INTEGER PRIMARY KEY AUTOINCREMENT)");
            var var = Db.Sutunlar(ad);
            // Columns that already exist are skipped, so reopening a database adds only new
            // fields. Virtual fields never become columns.
            foreach (var alan in v.Alanlar.Values.Where(a => !a.Sanal && !var.Contains(a.Ad)))
            {
                Db.Sorgu($"ALTER TABLE {Veritabani.Ad(ad)} ADD COLUMN {Veritabani.Ad(alan.Ad)} {SutunTuru(alan.Tur)}");
            }
        }
    }

    /// <summary>
    /// Maps field types to SQL column types. For example, "bag" becomes INTEGER, "para" becomes
    /// REAL, and "tarih" falls through to TEXT.
    /// </summary>
    static string SutunTuru(string tur) => tur switch
    {
        "tam" or "bayrak" or "bag" => "INTEGER",
        "ondalik" or "para" or "oran" => "REAL",
        _ => "TEXT",
    };

    /// <summary>Tablo tanımı.</summary>
    public VarlikTanimi Varlik(string varlik) =>
        Tanim.Varliklar.TryGetValue(varlik, out var v) ? v : throw new Hata("Tanımsız tablo: " + varlik);

    /// <summary>Kaydı sanal alanlarıyla bulur.</summary>
    public Kayit? Bul(string varlik, long id) => BulHam(varlik, id) is { } k ? Sanallar(varlik, k) : null;

    /// <summary>
    /// Returns only the stored columns, with no virtual fields; GorunumAdi uses it for that reason.
    /// </summary>
    Kayit? BulHam(string varlik, long id) =>
        Db.Satir($"SELECT * FROM {Veritabani.Ad(Varlik(varlik).Ad)} WHERE `id` = ?", id);

    Kayit Sanallar(string varlik, Kayit k)
    {
        foreach (var alan in Varlik(varlik).Alanlar.Values.Where(a => a.Sanal))
        {
            // A virtual field gets a value only if Davranis registers a function for the (table,
            // field) pair; otherwise the record has no such key.
            if (Davranis.Sanallar.TryGetValue((varlik, alan.Ad), out var f)) k[alan.Ad] = f(k, this);
        }
        return k;
    }

    /// <summary>Koşula uyan kayıtları sanal alanlarıyla listeler.</summary>
    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sira = null, int? limit = null, int atla = 0)
    {
        var (where, p) = Nerede(varlik, kosul);
        // With no order given, rows come back in id order.
        var sql = $"SELECT * FROM {Veritabani.Ad(Varlik(varlik).Ad)}{where} ORDER BY {(string.IsNullOrWhiteSpace(sira) ? "`id` ASC" : sira)}";
        // In SQLite, LIMIT -1 means no limit, which allows an offset without a limit: atla=20 with
        // no limit gives "LIMIT -1 OFFSET 20".
        if (limit is not null || atla > 0) sql += $" LIMIT {limit ?? -1} OFFSET {atla}";
        return Db.Satirlar(sql, [.. p]).Select(k => Sanallar(varlik, k)).ToList();
    }

    /// <summary>Koşula uyan kayıt sayısı.</summary>
    public long Say(string varlik, Kosul? kosul = null)
    {
        var (where, p) = Nerede(varlik, kosul);
        // Uses the same Nerede filter as Listele, so the count matches the rows Listele would
        // return without paging.
        return Db.DegerTam($"SELECT COUNT(*) FROM {Veritabani.Ad(Varlik(varlik).Ad)}{where}", [.. p]);
    }

    (string, List<object?>) Nerede(string varlik, Kosul? kosul)
    {
        var v = Varlik(varlik);
        var parcalar = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, ham) in kosul ?? new Kosul())
        {
            // A key is split at its first space: "tutar >=" gives field "tutar" and operator ">=",
            // while a bare "durum" gets "=".
            var bol = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = bol[0];
            var op = bol.Length > 1 ? bol[1].Trim() : "=";
            // "id" is allowed even though it is not among the defined fields; any other unknown
            // field throws Hata before any SQL is built.
            if (alan != "id" && !v.Alanlar.ContainsKey(alan)) throw new Hata($"{varlik} tablosunda {alan} alanı yok.");
            // Only these six operators are accepted; anything else, such as "LIKE", throws.
            if (op is not ("=" or ">" or "<" or ">=" or "<=" or "!=")) throw new Hata("Geçersiz koşul: " + anahtar);
            var sutun = Veritabani.Ad(alan);
            // The marker value ":kullanici" is replaced by the signed-in user's id, or by 0 when
            // nobody is signed in, which matches no real user.
            var deger = ham is ":kullanici" ? Kimlik.Kullanici?.Id ?? 0L : ham;
            if (deger is null)
            {
                // A null value becomes IS NULL, or IS NOT NULL with "!=", because "= NULL" never
                // matches in SQL.
                parcalar.Add(sutun + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            }
            else if (deger is System.Collections.IEnumerable dizi and not string)
            {
                var ogeler = dizi.Cast<object?>().ToList();
                if (ogeler.Count == 0)
                {
                    // An empty list matches no rows for "=" and all rows for "!=", which avoids
                    // the invalid SQL "IN ()".
                    parcalar.Add(op == "!=" ? "1 = 1" : "1 = 0");
                    continue;
                }
                // A list value becomes IN or NOT IN with one placeholder per item; for example,
                // ["a","b"] gives `durum` IN (?, ?).
                parcalar.Add($"{sutun} {(op == "!=" ? "NOT IN" : "IN")} ({string.Join(", ", ogeler.Select(_ => "?"))})");
                p.AddRange(ogeler);
            }
            else
            {
                // "!=" also matches NULL columns; plain "col != ?" would leave out rows where the
                // field is empty.
                parcalar.Add(op == "!=" ? $"({sutun} != ? OR {sutun} IS NULL)" : $"{sutun} {op} ?");
                p.Add(deger);
            }
        }
        // All conditions are joined with AND; no conditions give an empty string, so the caller's
        // SQL has no WHERE.
        return (parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parcalar), p);
    }

    /// <summary>Kaydeder: birleştirme, varsayılanlar, kancalar, denetim, hesaplı alanlar, numara, alt satırlar; kimliği döner.</summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        // Default options mean validation is on and notifications are not suppressed.
        secenek ??= new KaydetSecenek();
        var v = Varlik(varlik);
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            Kayit k;
            // A positive id updates that record; a null, zero or negative id inserts a new one.
            if (id is > 0)
            {
                eski = Bul(varlik, id.Value) ?? throw new Hata($"{v.Tekil} bulunamadı (#{id}).");
                k = eski.Kopya();
                // The incoming fields overwrite a copy of the stored record, so fields the caller
                // left out keep their old values.
                foreach (var (ad, deger) in kayit) k[ad] = deger;
                k["id"] = id.Value;
            }
            else
            {
                k = kayit.Kopya();
                // On insert the id is dropped, so the database assigns a fresh one.
                k.Remove("id");
                VarsayilanlariDoldur(varlik, k);
            }
            // Child rows are copied, so the id and link values written into them below do not
            // change the caller's objects.
            var liste = kalemler?.Select(x => x.Kopya()).ToList();
            string? altTablo = v.Kalemler;
            // Given child rows are used for the formulas. On an update without them, the stored
            // child rows are loaded so that TOPLAM still sees them. Otherwise the list is empty.
            var altSatirlar = liste ?? (altTablo is not null && eski is not null ? Kalemler(varlik, eski.Id) : []);
            // Kanca güncel tutarları görsün diye hesap kancadan önce de yapılır; kancanın yazdıklarıyla sonra yinelenir.
            void Hesaplar()
            {
                if (liste is not null && altTablo is not null)
                {
                    foreach (var satir in liste)
                    {
                        VarsayilanlariDoldur(altTablo, satir);
                        Hesapla(Varlik(altTablo), satir, []);
                    }
                }
                Hesapla(v, k, altSatirlar);
            }
            Hesaplar();
            // The before hook may replace the record with the one it returns, and it sees the old
            // record (null on insert) and the new child rows.
            if (Davranis.KaydetOnceler.TryGetValue(varlik, out var once)) k = once(k, eski, this, liste);
            // With Denetim off only this validation is skipped; the hooks and formulas still run.
            if (secenek.Denetim) Denetle(v, k);
            Hesaplar();
            // Numbers are assigned only on insert and after the hook, so a number set by the hook
            // is kept.
            if (eski is null) Numarala(v, k);

            // Only stored fields present in the record are written; on update every merged field
            // is written again.
            var sutunlar = v.Alanlar.Values.Where(a => !a.Sanal && k.ContainsKey(a.Ad)).ToList();
            if (eski is null)
            {
                Db.Sorgu($"INSERT INTO {Veritabani.Ad(v.Ad)} ({string.Join(", ", sutunlar.Select(a => Veritabani.Ad(a.Ad)))}) VALUES ({string.Join(", ", sutunlar.Select(_ => "?"))})",
                    [.. sutunlar.Select(a => Saklanan(a, k[a.Ad]))]);
                // Reads the id the insert generated back from the same connection.
                k["id"] = Db.DegerTam("SELECT last_insert_rowid()");
            }
            else if (sutunlar.Count > 0)
            {
                Db.Guncelle(v.Ad, new Kayit(sutunlar.ToDictionary(a => a.Ad, a => Saklanan(a, k[a.Ad]))), eski.Id);
            }
            sonuc = k.Id;

            if (liste is not null && altTablo is not null)
            {
                var alt = Varlik(altTablo);
                var bag = varlik + "_id";
                // When child rows are given, all stored ones are deleted and the list is inserted
                // again; with kalemler null the stored rows stay as they are.
                Db.Sorgu($"DELETE FROM {Veritabani.Ad(altTablo)} WHERE {Veritabani.Ad(bag)} = ?", sonuc);
                foreach (var satir in liste)
                {
                    satir[bag] = sonuc;
                    var altSutunlar = alt.Alanlar.Values.Where(a => !a.Sanal && satir.ContainsKey(a.Ad)).ToList();
                    Db.Sorgu($"INSERT INTO {Veritabani.Ad(altTablo)} ({string.Join(", ", altSutunlar.Select(a => Veritabani.Ad(a.Ad)))}) VALUES ({string.Join(", ", altSutunlar.Select(_ => "?"))})",
                        [.. altSutunlar.Select(a => Saklanan(a, satir[a.Ad]))]);
                    satir["id"] = Db.DegerTam("SELECT last_insert_rowid()");
                }
            }
            // The after hook runs last inside Db.Islem, after the parent and child rows are
            // written, and it sees their ids.
            if (Davranis.KaydetSonralar.TryGetValue(varlik, out var sonra)) sonra(k, eski, this, liste);
        });
        // This runs only if Db.Islem returns normally; an exception from a hook or from validation
        // reaches the caller with no notice and no change event.
        if (!secenek.Sessiz)
        {
            Bildir("basari", $"{(v.Tekil.Length > 0 ? v.Tekil : varlik)} kaydedildi.");
            Duyur(varlik, sonuc);
        }
        return sonuc;
    }

    /// <summary>
    /// An empty string in a numeric, flag or link field is stored as null instead of "".
    /// </summary>
    static object? Saklanan(AlanTanimi alan, object? deger) =>
        deger is string s && s.Length == 0 && alan.Tur is "tam" or "bayrak" or "bag" or "ondalik" or "para" or "oran" ? null : deger;

    /// <summary>Yeni kayıtta boş alanlara tanımın ve davranışların varsayılanlarını yazar.</summary>
    public void VarsayilanlariDoldur(string varlik, Kayit k)
    {
        // Only fields that are empty (missing, null or "") are filled, so values from the caller
        // always win.
        foreach (var alan in Varlik(varlik).Alanlar.Values.Where(a => !a.Sanal))
        {
            if (!k.Bos(alan.Ad)) continue;
            object? deger = null;
            // A default computed by Davranis takes precedence over the definition's default; the
            // definition is used only when the function returns null.
            if (Davranis.Varsayilanlar.TryGetValue((varlik, alan.Ad), out var f)) deger = f(this);
            // "bugun" and "simdi" are replaced by the results of ValueFormatter.Bugun and
            // ValueFormatter.Simdi; any other default is copied as is.
            deger ??= alan.Varsayilan switch
            {
                "bugun" => ValueFormatter.Bugun(),
                "simdi" => ValueFormatter.Simdi(),
                var d => d,
            };
            if (deger is not null) k[alan.Ad] = deger;
        }
    }

    void Denetle(VarlikTanimi v, Kayit k)
    {
        // Errors are collected for all fields and thrown together, one message per field, so the
        // user sees every problem at once.
        var hatalar = new Dictionary<string, string>();
        foreach (var alan in v.Alanlar.Values.Where(a => !a.Sanal))
        {
            if (k.Bos(alan.Ad))
            {
                if (alan.Zorunlu) hatalar[alan.Ad] = alan.Etiket + " boş bırakılamaz.";
                continue;
            }
            if (alan.Secenekler is null || alan.Tur is not ("secim" or "coklu")) continue;
            // A multiple-choice value is split on commas and trimmed: "a, b," is checked as "a"
            // and "b". A single choice is checked whole.
            var degerler = alan.Tur == "coklu" ? k.Metin(alan.Ad).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0) : [k.Metin(alan.Ad)];
            if (degerler.FirstOrDefault(x => !alan.Secenekler.ContainsKey(x)) is { } yanlis)
            {
                hatalar[alan.Ad] = $"{alan.Etiket}: \"{yanlis}\" geçerli bir seçenek değil.";
            }
        }
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    void Hesapla(VarlikTanimi v, Kayit k, List<Kayit> altSatirlar)
    {
        foreach (var alan in v.Alanlar.Values.Where(a => a.Formul is { Length: > 0 } && !a.Sanal))
        {
            var deger = new Formul(alan.Formul!, k, altSatirlar).Hesap();
            // Each formula result is rounded away from zero to Basamak places, or 2 by default, so
            // 2.345 is stored as 2.35.
            k[alan.Ad] = Math.Round(deger, alan.Basamak ?? 2, MidpointRounding.AwayFromZero);
        }
    }

    void Numarala(VarlikTanimi v, Kayit k)
    {
        foreach (var alan in v.Alanlar.Values.Where(a => a.Numara is { Length: > 0 } && k.Bos(a.Ad)))
        {
            // "{yyyy}" is replaced first, so the year becomes part of the prefix and the count
            // restarts for each new prefix.
            var kalip = alan.Numara!.Replace("{yyyy}", Saat.Simdi.Year.ToString(CultureInfo.InvariantCulture));
            int ac = kalip.IndexOf('{'), kapa = kalip.IndexOf('}');
            var onEk = ac < 0 ? kalip : kalip[..ac];
            // The number of characters between the first braces sets the zero padding. For
            // example, "FT{0000}" gives prefix "FT", 4 digits and no suffix.
            int hane = ac < 0 ? 0 : kapa - ac - 1;
            var sonEk = ac < 0 ? "" : kalip[(kapa + 1)..];
            // The existing values with the same prefix are scanned after the prefix and suffix are
            // removed. If "FT0007" and "FT0012" exist, the largest is 12, and a part that does not
            // parse counts as 0.
            long enBuyuk = Db.Satirlar($"SELECT {Veritabani.Ad(alan.Ad)} AS n FROM {Veritabani.Ad(v.Ad)} WHERE substr({Veritabani.Ad(alan.Ad)}, 1, ?) = ?", onEk.Length, onEk)
                .Select(x => x.Metin("n")[onEk.Length..])
                .Select(x => x.Length >= sonEk.Length ? x[..(x.Length - sonEk.Length)] : x)
                .Select(x => long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .DefaultIfEmpty(0).Max();
            // The result continues the example as "FT0013". With no braces the width is 1, so the
            // number is appended straight after the whole pattern.
            k[alan.Ad] = onEk + (enBuyuk + 1).ToString(new string('0', Math.Max(hane, 1)), CultureInfo.InvariantCulture) + sonEk;
        }
    }

    /// <summary>Kaydı siler: SilOnce (Hata ile engeller), alt satırlar ve satır, SilSonra.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        Db.Islem(() =>
        {
            var k = Bul(varlik, id) ?? throw new Hata($"{v.Tekil} bulunamadı (#{id}).");
            // The before-delete hook can throw Hata to stop the deletion before any row is
            // removed.
            if (Davranis.SilOnceler.TryGetValue(varlik, out var once)) once(k, this);
            // Child rows, linked through the parent table name plus "_id", are deleted before the
            // parent row.
            if (v.Kalemler is { } alt) Db.Sorgu($"DELETE FROM {Veritabani.Ad(alt)} WHERE {Veritabani.Ad(varlik + "_id")} = ?", id);
            Db.Sorgu($"DELETE FROM {Veritabani.Ad(v.Ad)} WHERE `id` = ?", id);
            if (Davranis.SilSonralar.TryGetValue(varlik, out var sonra)) sonra(k, this);
        });
        Bildir("basari", $"{(v.Tekil.Length > 0 ? v.Tekil : varlik)} silindi.");
        Duyur(varlik, id);
    }

    /// <summary>Kaydın alt satırları, eklenme sırasıyla.</summary>
    public List<Kayit> Kalemler(string varlik, long id) =>
        Varlik(varlik).Kalemler is { } alt
            ? Db.Satirlar($"SELECT * FROM {Veritabani.Ad(alt)} WHERE {Veritabani.Ad(varlik + "_id")} = ? ORDER BY `id` ASC", id)
            : [];

    /// <summary>Kaydın görünen adı (tanımın kalıbıyla).</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var k = BulHam(varlik, id);
        if (k is null) return "#" + id;
        var kalip = Varlik(varlik).Gorunum;
        if (string.IsNullOrEmpty(kalip)) return "#" + id;
        // Each {field} is replaced by the stored text of that field; "{ad} {soyad}" with an empty
        // soyad gives "Ali" once trimmed, and an all-empty result falls back to "#id".
        var sonuc = System.Text.RegularExpressions.Regex.Replace(kalip, @"\{(\w+)\}", m => k.Metin(m.Groups[1].Value)).Trim();
        return sonuc.Length > 0 ? sonuc : "#" + id;
    }

    /// <summary>Değerin gösterimi: seçenek etiketi, bağlı kaydın adı ya da metni.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.Bos(deger)) return "";
        if (!Varlik(varlik).Alanlar.TryGetValue(alan, out var a)) return Cevir.Metin(deger);
        // For a field with options, each comma-separated key is replaced by its label; a key with
        // no label is shown as it is.
        if (a.Secenekler is { } secenekler)
        {
            return string.Join(", ", Cevir.Metin(deger).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                .Select(x => secenekler.TryGetValue(x, out var etiket) ? etiket : x));
        }
        if (a.Tur == "bag" && a.Bag is { } bag)
        {
            long id = Cevir.Tam(deger);
            // A link id of 0 shows as empty; links to "kullanici" use the user table, and links to
            // other tables use that table's display pattern.
            return id == 0 ? "" : bag == "kullanici" ? KullaniciAdi(id) : GorunumAdi(bag, id);
        }
        return Cevir.Metin(deger);
    }

    /// <summary>Genel ayar; yoksa varsayılan.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    /// <summary>Genel ayarı yazar; null siler.</summary>
    public void AyarYaz(string anahtar, string? deger)
    {
        // A null value deletes the setting; otherwise INSERT OR REPLACE overwrites any row with
        // the same key.
        if (deger is null) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, deger);
    }

    /// <summary>Sektör ayarı: saklanan "sektor_" + anahtar, yoksa tanımın varsayılanı, yoksa verilen; ayarın türüyle.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan)
    {
        Tanim.Ayarlar.TryGetValue(anahtar, out var tanim);
        // Stored sector settings use the prefix "sektor_", so they share the settings table with
        // general settings without clashing.
        object? deger = Ayar("sektor_" + anahtar);
        if (Cevir.Bos(deger)) deger = tanim?.Varsayilan;
        if (Cevir.Bos(deger)) return varsayilan;
        // The value is converted to the setting's defined type. For a "bayrak" setting stored as
        // "1" the result is true; a setting with no definition keeps its string.
        return tanim?.Tur switch
        {
            "bayrak" => deger is bool b ? b : Cevir.Metin(deger) is "1" or "true" or "True",
            "tam" => Cevir.Tam(deger),
            "ondalik" => Cevir.Ondalik(deger),
            _ => deger is string ? deger : Cevir.Metin(deger),
        };
    }

    /// <summary>Bildirim yapar (pencere gösterir).</summary>
    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);

    /// <summary>Öz test doğrulaması; tutmazsa Hata olmayan bir istisna atar.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        // TestHatasi does not derive from Hata, so handlers that catch only Hata do not catch a
        // failed self-test.
        if (!kosul) throw new TestHatasi(mesaj);
    }

    /// <summary>Kayıt değişikliğini duyurur (açık ekranlar yenilenir).</summary>
    public void Duyur(string varlik, long? id) => Degisti?.Invoke(varlik, id);

    /// <summary>Hazırlanan dosyayı bildirir; pencere açabilir.</summary>
    public void DosyaBildir(string yol)
    {
        Bildir("basari", "Dosya kaydedildi: " + yol);
        DosyaHazir?.Invoke(yol);
    }

    /// <summary>Kullanıcının adı; yoksa "".</summary>
    public string KullaniciAdi(long? id) =>
        id is null or 0 ? "" : Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", id.Value) ?? "";

    /// <summary>Parolası özetlenmiş kullanıcı oluşturur.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, bool yonetici = false)
    {
        // The email is trimmed and lower-cased before the check and the insert, so "A@x" and "a@x"
        // count as the same user; GirisYap normalises it the same way.
        eposta = eposta.Trim().ToLowerInvariant();
        if (adSoyad.Trim().Length == 0 || eposta.Length == 0 || sifre.Length == 0) throw new Hata("Ad, e-posta ve parola gerekli.");
        // The duplicate check gives a readable Hata here before the insert reaches the column's
        // UNIQUE constraint.
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) > 0) throw new Hata("Bu e-posta ile kayıtlı bir kullanıcı var.");
        Db.Sorgu("INSERT INTO `kullanici` (`ad_soyad`, `eposta`, `sifre`, `rol`, `yonetici`) VALUES (?, ?, ?, ?, ?)",
            adSoyad.Trim(), eposta, Kimlik.Ozet(sifre), rol, yonetici);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Tüm kullanıcılar.</summary>
    public List<Kullanici> Kullanicilar() =>
        Db.Satirlar("SELECT * FROM `kullanici` ORDER BY `id`").Select(Kimlik.Oku).ToList();
}

/// <summary>Başarısız öz test; Hata'dan türemez.</summary>
public sealed class TestHatasi : Exception
{
    /// <summary>İletili.</summary>
    public TestHatasi(string mesaj) : base(mesaj) { }
}

/// <summary>Çatının kullanıcısı.</summary>
public sealed record Kullanici(long Id, string AdSoyad, string Eposta, string Rol, bool Yonetici);

/// <summary>Oturum ve tablo hakları.</summary>
public sealed class Kimlik
{
    readonly Uygulama app;

    /// <summary>Uygulamanın kimliği.</summary>
    public Kimlik(Uygulama app) => this.app = app;

    /// <summary>Oturumdaki kullanıcı.</summary>
    public Kullanici? Kullanici { get; private set; }
    /// <summary>Rol ("" oturum yoksa).</summary>
    public string Rol => Kullanici?.Rol ?? "";
    /// <summary>Yönetici mi.</summary>
    public bool Yonetici => Kullanici?.Yonetici ?? false;
    /// <summary>Oturum açık mı.</summary>
    public bool Girisli => Kullanici is not null;

    /// <summary>Tabloda işlem hakkı: oturum yoksa ya da yöneticiyse her şey; yoksa rolün hakkı ("yaz" okumayı da kapsar, alt tablo üstünü izler).</summary>
    public bool Izin(string varlik, string islem)
    {
        // With nobody signed in, or for an administrator, every operation is allowed.
        if (Kullanici is null || Kullanici.Yonetici) return true;
        // A child table uses its parent's rights, so a role needs an entry only for the parent
        // table.
        if (app.Tanim.Varliklar.TryGetValue(varlik, out var v) && v.Ust is { } ust) varlik = ust;
        if (!app.Tanim.Roller.TryGetValue(Rol, out var rol) || !rol.Izinler.TryGetValue(varlik, out var hak)) return false;
        // "yaz" allows everything; "oku" allows only islem "oku"; a role or table without an entry
        // is denied.
        return hak == "yaz" || (hak == "oku" && islem == "oku");
    }

    /// <summary>Oturum yoksa, yöneticiyse ya da rolü bunlardan biriyse true.</summary>
    public bool RolIzinli(params string[] roller) => Kullanici is null || Kullanici.Yonetici || roller.Contains(Rol);

    /// <summary>Kimlikle oturum açar.</summary>
    public void OturumAc(long kullaniciId) =>
        Kullanici = app.Db.Satir("SELECT * FROM `kullanici` WHERE `id` = ?", kullaniciId) is { } k ? Oku(k) : throw new Hata("Kullanıcı bulunamadı.");

    /// <summary>Kullanıcıyla oturum açar.</summary>
    public void OturumAc(Kullanici kullanici) => Kullanici = kullanici;

    /// <summary>E-posta ve parolayla giriş; tutarsa oturum açılır.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        var k = app.Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ?", eposta.Trim().ToLowerInvariant());
        if (k is null || !Dogru(sifre, k.Metin("sifre"))) return false;
        Kullanici = Oku(k);
        return true;
    }

    /// <summary>Oturumu kapatır.</summary>
    public void Cikis() => Kullanici = null;

    /// <summary>
    /// Only a stored yonetici value of exactly 1 grants administrator rights.
    /// </summary>
    internal static Kullanici Oku(Kayit k) =>
        new(k.Id, k.Metin("ad_soyad"), k.Metin("eposta"), k.Metin("rol"), k.Tam("yonetici") == 1);

    /// <summary>
    /// The iteration count is written into each hash, so Dogru uses the count stored with the hash,
    /// and hashes made with a different count still verify.
    /// </summary>
    const int Tur = 60_000;

    internal static string Ozet(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, 32);
        // The stored form is "pbkdf2-sha256$iterations$salt$hash", with salt and hash encoded in
        // Base64.
        return $"pbkdf2-sha256${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    static bool Dogru(string sifre, string saklanan)
    {
        var p = saklanan.Split('$');
        // A stored value without exactly four '$' parts, or with a count that is not a number,
        // never matches.
        if (p.Length != 4 || !int.TryParse(p[1], out var tur)) return false;
        var beklenen = Convert.FromBase64String(p[3]);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), tur, HashAlgorithmName.SHA256, beklenen.Length);
        // FixedTimeEquals takes the same time wherever the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
    }
}
