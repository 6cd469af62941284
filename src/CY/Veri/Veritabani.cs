/*
 * Wraps one SQLite connection so callers pass plain .NET values with "?" placeholders and get rows
 * back as Kayit objects keyed by column name. Every query helper goes through Komut, which turns
 * each "?" into a numbered parameter and attaches the open transaction, so statements run inside
 * an Islem body join it. Islem keeps a depth counter: only the outermost call begins, commits or
 * rolls back, and nested calls just run their body.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite veritabanı: "?" yer tutucuları sırayla bağlanır, işlemler iç içe geçebilir.</summary>
public sealed class Veritabani : IDisposable
{
    /// <summary>
    /// The single connection, opened in the constructor and closed by Dispose; every command is
    /// created on it.
    /// </summary>
    readonly SqliteConnection baglanti;
    /// <summary>
    /// The open transaction while an Islem body runs, otherwise null; Komut copies it into each new
    /// command.
    /// </summary>
    SqliteTransaction? islem;
    /// <summary>
    /// Nesting depth of Islem calls; 0 means no transaction is open.
    /// </summary>
    int derinlik;

    /// <summary>Dosyayı açar (yoksa oluşturur).</summary>
    public Veritabani(string dosya)
    {
        // The parent folder is created first, because SQLite creates a missing database file but
        // not missing folders.
        var klasor = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dosya));
        if (!string.IsNullOrEmpty(klasor)) System.IO.Directory.CreateDirectory(klasor);
        // With pooling off, Dispose closes the file instead of keeping the connection in a pool.
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        baglanti.Open();
        // Foreign-key enforcement is switched off for this connection, so SQLite does not check
        // references between tables on writes.
        Sorgu("PRAGMA foreign_keys = OFF");
    }

    /// <summary>İlk satır; yoksa null.</summary>
    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    /// <summary>Tüm satırlar.</summary>
    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var okuyucu = komut.ExecuteReader();
        var sonuc = new List<Kayit>();
        while (okuyucu.Read())
        {
            var k = new Kayit();
            for (int i = 0; i < okuyucu.FieldCount; i++) k[okuyucu.GetName(i)] = Oku(okuyucu.GetValue(i));
            sonuc.Add(k);
        }
        return sonuc;
    }

    /// <summary>İlk değer tam sayı; yoksa 0.</summary>
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    /// <summary>İlk değer ondalık; yoksa 0.</summary>
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>İlk değer metin; yoksa null.</summary>
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } d ? Cevir.Metin(d) : null;

    /// <summary>İlk sütunun tam sayıları.</summary>
    public List<long> KolonTam(string sql, params object?[] p) =>
        Satirlar(sql, p).Select(k => Cevir.Tam(k.Values.FirstOrDefault())).ToList();

    /// <summary>Komut çalıştırır; etkilenen satır sayısı.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Tablodaki satırın verilen alanlarını doğrudan günceller (kanca ve formül çalışmaz).</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        if (degerler.Count == 0) return;
        var alanlar = degerler.Keys.ToList();
        // Keys are read once into a list, so the SET order matches the bound values: keys a and b
        // give UPDATE `t` SET `a` = ?, `b` = ? WHERE `id` = ?, with the id bound last.
        Sorgu($"UPDATE {Ad(tablo)} SET {string.Join(", ", alanlar.Select(a => Ad(a) + " = ?"))} WHERE `id` = ?",
            [.. alanlar.Select(a => degerler[a]), id]);
    }

    /// <summary>İşlem içinde çalıştırır; içteki çağrı dıştakine katılır, herhangi bir istisna hepsini geri alır.</summary>
    public void Islem(Action govde)
    {
        // In a nested call the body runs in the outer transaction, and any exception reaches the
        // outermost call, which rolls everything back.
        if (derinlik > 0)
        {
            derinlik++;
            try { govde(); }
            finally { derinlik--; }
            return;
        }
        // The transaction is stored in the field before the body runs, so every command the body
        // creates is attached to it.
        islem = baglanti.BeginTransaction();
        derinlik = 1;
        try
        {
            govde();
            islem.Commit();
        }
        catch
        {
            islem.Rollback();
            throw;
        }
        finally
        {
            // The field and depth are reset after commit or rollback, so the next Islem starts a
            // new transaction.
            islem.Dispose();
            islem = null;
            derinlik = 0;
        }
    }

    /// <summary>Tablonun sütun adları.</summary>
    public HashSet<string> Sutunlar(string tablo) =>
        Satirlar($"PRAGMA table_info({Ad(tablo)})").Select(k => k.Metin("name")).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bağlantıyı kapatır.</summary>
    public void Dispose() => baglanti.Dispose();

    /// <summary>Tablo ya da sütun adını ters tırnakla yazar.</summary>
    public static string Ad(string ad) => "`" + ad.Replace("`", "") + "`";

    /// <summary>
    /// ExecuteScalar returns the first column of the first row; no row and SQL NULL both come back
    /// as null.
    /// </summary>
    object? Deger(string sql, object?[] p)
    {
        using var komut = Komut(sql, p);
        return Oku(komut.ExecuteScalar());
    }

    SqliteCommand Komut(string sql, object?[] p)
    {
        var komut = baglanti.CreateCommand();
        komut.Transaction = islem;
        // Each "?" outside quotes becomes @p0, @p1 and so on in order; inside quotes only the same
        // quote character ends the section, so 'a?b' and `col?` stay as they are.
        var metin = new StringBuilder(sql.Length + 8);
        char tirnak = '\0';
        int sira = 0;
        foreach (var c in sql)
        {
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?')
            {
                metin.Append("@p").Append(sira++);
                continue;
            }
            metin.Append(c);
        }
        komut.CommandText = metin.ToString();
        // One parameter per placeholder: one missing an argument is bound to NULL, and extra
        // arguments are ignored.
        for (int i = 0; i < sira; i++) komut.Parameters.AddWithValue("@p" + i, Yaz(i < p.Length ? p[i] : null));
        return komut;
    }

    /// <summary>
    /// Maps values to SQLite types: bool to 1 or 0, decimal and float to double, DateTime and
    /// unlisted types to text through Cevir.Metin, null to DBNull.
    /// </summary>
    static object Yaz(object? deger) => deger switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        float f => (double)f,
        DateTime t => Cevir.Metin(t),
        string or long or int or double or short or byte or byte[] => deger,
        _ => Cevir.Metin(deger),
    };

    /// <summary>
    /// The read side of Yaz: doubles come back as decimal, so 12.5m stored as REAL reads as 12.5m.
    /// </summary>
    static object? Oku(object? deger) => deger switch
    {
        null or DBNull => null,
        double d => (decimal)d,
        _ => deger,
    };
}
