using System.IO;
namespace CY.Veri;

/// <summary>Bir kurumun açık veritabanı, tanımı, kimliği ve davranışları.</summary>
public sealed partial class Uygulama : IDisposable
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

    /// <summary>Veritabanı dosyasını açar, tanımdan şemayı kurar.</summary>
    public Uygulama(string dbYolu, string tanimJson, Davranis davranis)
    {
        throw new NotImplementedException();
    }

    /// <summary>Kaynakları bırakır.</summary>
    public void Dispose() => Db.Dispose();

    /// <summary>Kaydı bulur.</summary>
    public Kayit? Bul(string varlik, long id) => throw new NotImplementedException();
    /// <summary>Kayıtları listeler.</summary>
    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sira = null, int? limit = null, int atla = 0) => throw new NotImplementedException();
    /// <summary>Koşula uyan kayıt sayısı.</summary>
    public long Say(string varlik, Kosul? kosul = null) => throw new NotImplementedException();
    /// <summary>Kaydeder; kimliği döner.</summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null) => throw new NotImplementedException();
    /// <summary>Kaydı siler.</summary>
    public void Sil(string varlik, long id) => throw new NotImplementedException();
    /// <summary>Kaydın alt satırları.</summary>
    public List<Kayit> Kalemler(string varlik, long id) => throw new NotImplementedException();
    /// <summary>Tablo tanımı.</summary>
    public VarlikTanimi Varlik(string varlik) => throw new NotImplementedException();
    /// <summary>Kaydın görünen adı.</summary>
    public string GorunumAdi(string varlik, long id) => throw new NotImplementedException();
    /// <summary>Seçenek değerinin etiketi.</summary>
    public string Goster(string varlik, string alan, object? deger) => throw new NotImplementedException();
    /// <summary>Genel ayar.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null) => throw new NotImplementedException();
    /// <summary>Genel ayarı yazar.</summary>
    public void AyarYaz(string anahtar, string? deger) => throw new NotImplementedException();
    /// <summary>Sektör ayarı.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan) => throw new NotImplementedException();
    /// <summary>Bildirim yapar.</summary>
    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);
    /// <summary>Öz test doğrulaması.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new TestHatasi(mesaj);
    }
    /// <summary>Kullanıcının adı.</summary>
    public string KullaniciAdi(long? id) => throw new NotImplementedException();
    /// <summary>Kullanıcı oluşturur.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, bool yonetici = false) => throw new NotImplementedException();
    /// <summary>Kullanıcılar.</summary>
    public List<Kullanici> Kullanicilar() => throw new NotImplementedException();
    /// <summary>Kayıt değişikliğini duyurur.</summary>
    public void Duyur(string varlik, long? id) => Degisti?.Invoke(varlik, id);
    /// <summary>Hazırlanan dosyayı bildirir.</summary>
    public void DosyaBildir(string yol)
    {
        Bildir("basari", "Dosya kaydedildi: " + yol);
        DosyaHazir?.Invoke(yol);
    }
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
    /// <summary>Oturumdaki kullanıcı.</summary>
    public Kullanici? Kullanici { get; private set; }
    /// <summary>Rol ("" oturum yoksa).</summary>
    public string Rol => Kullanici?.Rol ?? "";
    /// <summary>Yönetici mi.</summary>
    public bool Yonetici => Kullanici?.Yonetici ?? false;
    /// <summary>Oturum açık mı.</summary>
    public bool Girisli => Kullanici is not null;
    /// <summary>Tabloda işlem hakkı.</summary>
    public bool Izin(string varlik, string islem) => throw new NotImplementedException();
    /// <summary>Rol bunlardan biri mi.</summary>
    public bool RolIzinli(params string[] roller) => throw new NotImplementedException();
    /// <summary>Kimlikle oturum açar.</summary>
    public void OturumAc(long kullaniciId) => throw new NotImplementedException();
    /// <summary>Kullanıcıyla oturum açar.</summary>
    public void OturumAc(Kullanici kullanici) => Kullanici = kullanici;
    /// <summary>E-posta ve parolayla giriş.</summary>
    public bool GirisYap(string eposta, string sifre) => throw new NotImplementedException();
    /// <summary>Oturumu kapatır.</summary>
    public void Cikis() => Kullanici = null;
}

/// <summary>SQLite veritabanı.</summary>
public sealed class Veritabani : IDisposable
{
    /// <summary>İlk satır.</summary>
    public Kayit? Satir(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>Tüm satırlar.</summary>
    public List<Kayit> Satirlar(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>İlk değer tam sayı; yoksa 0.</summary>
    public long DegerTam(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>İlk değer ondalık; yoksa 0.</summary>
    public decimal DegerOndalik(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>İlk değer metin; yoksa null.</summary>
    public string? DegerMetin(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>İlk sütunun tam sayıları.</summary>
    public List<long> KolonTam(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>Komut çalıştırır; etkilenen satır sayısı.</summary>
    public int Sorgu(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>Doğrudan günceller.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id) => throw new NotImplementedException();
    /// <summary>İç içe geçebilen işlem.</summary>
    public void Islem(Action govde) => throw new NotImplementedException();
    /// <summary>Bağlantıyı kapatır.</summary>
    public void Dispose() { }
}
