namespace CY.Arayuz;

/// <summary>Ekranlar arası gezinti; açık ana pencereye yönlenir (pencere yoksa bir şey yapmaz).</summary>
public static class Gezgin
{
    /// <summary>Kaydın ayrıntısını açar.</summary>
    public static void Ac(string varlik, long id) => KabukAlani.Gecerli?.Ac(varlik, id);
    /// <summary>Yeni kayıt formu (ön değerler anonim nesnenin özelliklerinden); kaydedilen kimlik ya da null.</summary>
    public static long? YeniKayit(string varlik, object? onDegerler) => KabukAlani.Gecerli?.YeniKayit(varlik, onDegerler);
    /// <summary>Sayfa açar; parametreler metne çevrilir.</summary>
    public static void Sayfa(string anahtar, object? parametreler = null) => KabukAlani.Gecerli?.Sayfa(anahtar, parametreler);
    /// <summary>Süzgeçli liste açar (özellik adı = alan, değeri = aranan).</summary>
    public static void Liste(string varlik, object? filtre) => KabukAlani.Gecerli?.Liste(varlik, filtre);
}
