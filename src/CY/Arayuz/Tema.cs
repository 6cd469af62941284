namespace CY.Arayuz;

/// <summary>Tema kaynakları (geçici boş gövde; arayüz takımının dosyası birleştirmede yerini alır).</summary>
public static class Tema
{
    /// <summary>Fırçaları ve biçemleri kaynak sözlüğüne ekler.</summary>
    public static void Uygula(System.Windows.ResourceDictionary kaynaklar, CY.Arayuz.Marka? marka) { }
}
