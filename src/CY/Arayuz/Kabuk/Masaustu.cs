namespace CY.Arayuz;

/// <summary>WPF masaüstü kabuğu.</summary>
public static class Masaustu
{
    /// <summary>Pencereli programı çalıştırır.</summary>
    public static int Calistir(ArayuzSektoru sektor) => throw new NotImplementedException();
    /// <summary>Ekran senaryolarını PNG olarak çizer.</summary>
    public static int EkranlariCiz(ArayuzSektoru sektor, string klasor) => throw new NotImplementedException();
}
