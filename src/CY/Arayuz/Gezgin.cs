namespace CY.Arayuz;

/// <summary>Ekranlar arası gezinti; kabuk doldurur.</summary>
public static class Gezgin
{
    /// <summary>Kaydın ayrıntısını açar.</summary>
    public static void Ac(string varlik, long id) => throw new NotImplementedException();
    /// <summary>Yeni kayıt formu; kaydedilen kimlik ya da null.</summary>
    public static long? YeniKayit(string varlik, object? onDegerler) => throw new NotImplementedException();
    /// <summary>Sayfa açar.</summary>
    public static void Sayfa(string anahtar, object? parametreler = null) => throw new NotImplementedException();
    /// <summary>Süzgeçli liste açar.</summary>
    public static void Liste(string varlik, object? filtre) => throw new NotImplementedException();
}
