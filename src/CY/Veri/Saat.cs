namespace CY.Veri;

/// <summary>Uygulamanın tek saat kaynağı: bugünün tarihi ve şu anki yerel zaman.</summary>
public static class Saat
{
    /// <summary>Bugünün tarihi (saat kısmı 00:00).</summary>
    public static DateTime Bugun => DateTime.Today;

    /// <summary>Şu anki yerel tarih ve saat.</summary>
    public static DateTime Simdi => DateTime.Now;
}
