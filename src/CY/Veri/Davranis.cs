using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektör paketinin kancalarını toplar; veri çatısı ve kabuk okur.</summary>
public sealed class Davranis
{
    /// <summary>(tablo, alan) → sanal alan hesabı.</summary>
    public Dictionary<(string Varlik, string Alan), Func<Kayit, Uygulama, object?>> Sanallar { get; } = new();
    /// <summary>Tablo → ayrıntı ekranı paneli.</summary>
    public Dictionary<string, Func<Kayit, Uygulama, object?>> DetayEkleri { get; } = new();
    /// <summary>Tablo → liste satır tonu.</summary>
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    /// <summary>(tablo, alan) → yeni kayıt varsayılanı.</summary>
    public Dictionary<(string Varlik, string Alan), Func<Uygulama, object?>> Varsayilanlar { get; } = new();
    /// <summary>Tablo → kaydetmeden önce.</summary>
    public Dictionary<string, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>> KaydetOnceler { get; } = new();
    /// <summary>Tablo → kaydettikten sonra.</summary>
    public Dictionary<string, Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> KaydetSonralar { get; } = new();
    /// <summary>Tablo → form açılmadan önce.</summary>
    public Dictionary<string, Func<Kayit, Uygulama, long?, Kayit>> FormOnceler { get; } = new();
    /// <summary>Tablo → silmeden önce (Hata ile engeller).</summary>
    public Dictionary<string, Action<Kayit, Uygulama>> SilOnceler { get; } = new();
    /// <summary>Tablo → sildikten sonra.</summary>
    public Dictionary<string, Action<Kayit, Uygulama>> SilSonralar { get; } = new();
    /// <summary>Tablo → liste ekranı koşulu.</summary>
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    /// <summary>Sıra → pano parçası.</summary>
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    /// <summary>Anahtar → rapor.</summary>
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new();
    /// <summary>Belge → basılabilirlik koşulu.</summary>
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    /// <summary>Belge → yazıcı.</summary>
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = new();
    /// <summary>Anahtar → sayfa.</summary>
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    /// <summary>Demo veri yükleyicileri.</summary>
    public List<Action<Uygulama>> DemoYukleyiciler { get; } = new();
    /// <summary>Öz testler.</summary>
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = new();

    /// <summary>Sanal alan kaydeder.</summary>
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> f) => Sanallar[(varlik, alan)] = f;
    /// <summary>Ayrıntı paneli kaydeder.</summary>
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> f) => DetayEkleri[varlik] = f;
    /// <summary>Satır tonu kaydeder.</summary>
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[varlik] = f;
    /// <summary>Alan varsayılanı kaydeder.</summary>
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> f) => Varsayilanlar[(varlik, alan)] = f;
    /// <summary>Kaydetme öncesi kancası.</summary>
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => KaydetOnceler[varlik] = f;
    /// <summary>Kaydetme sonrası kancası.</summary>
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => KaydetSonralar[varlik] = f;
    /// <summary>Form öncesi kancası.</summary>
    public void FormOnce(string varlik, Func<Kayit, Uygulama, long?, Kayit> f) => FormOnceler[varlik] = f;
    /// <summary>Silme öncesi kancası.</summary>
    public void SilOnce(string varlik, Action<Kayit, Uygulama> f) => SilOnceler[varlik] = f;
    /// <summary>Silme sonrası kancası.</summary>
    public void SilSonra(string varlik, Action<Kayit, Uygulama> f) => SilSonralar[varlik] = f;
    /// <summary>Liste koşulu kaydeder.</summary>
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> f) => ListeKosullari[varlik] = f;
    /// <summary>Pano parçası kaydeder.</summary>
    public void PanoOzel(int sira, Func<Uygulama, object?> f) => Panolar[sira] = f;
    /// <summary>Rapor kaydeder.</summary>
    public void Rapor(string anahtar, Func<Uygulama, SayfaBaglami, object?> f) => Raporlar[anahtar] = f;
    /// <summary>Belge koşulu kaydeder.</summary>
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;
    /// <summary>Belge yazıcısı kaydeder.</summary>
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> f) => BelgeYazicilari[belge] = f;
    /// <summary>Sayfa kaydeder.</summary>
    public void Sayfa(string anahtar, Func<Uygulama, SayfaBaglami, object?> f) => Sayfalar[anahtar] = f;
    /// <summary>Demo yükleyici kaydeder.</summary>
    public void Demo(Action<Uygulama> f) => DemoYukleyiciler.Add(f);
    /// <summary>Öz test kaydeder.</summary>
    public void Test(string ad, Action<Uygulama> f) => Testler.Add((ad, f));
}
