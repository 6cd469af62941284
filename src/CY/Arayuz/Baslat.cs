using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın başlangıcı: masaüstü, öz test ya da ekran görüntüleri.</summary>
public static class Baslat
{
    /// <summary>Argümanlara göre kipi seçer; çıkış kodu döner.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (args.Length > 0 && args[0] == "--test") return TestleriCalistir(sektor, Console.Out);
        if (args.Length > 1 && args[0] == "--ekran") return Masaustu.EkranlariCiz(sektor, args[1]);
        return Masaustu.Calistir(sektor);
    }

    /// <summary>Kurumun varsayılan veritabanı dosyası (yerel uygulama verisi altında).</summary>
    public static string VarsayilanDbYolu(ArayuzSektoru sektor) => throw new NotImplementedException();

    /// <summary>Sektörün tanımı ve davranışlarıyla veritabanını açar.</summary>
    public static Uygulama UygulamaAc(ArayuzSektoru sektor, string dbYolu) => throw new NotImplementedException();

    /// <summary>Taze veritabanına demo verisini kurar: kurum adı, yönetici hesabı, demo yükleyiciler.</summary>
    public static Uygulama DemoKur(ArayuzSektoru sektor, string dbYolu, string yoneticiEposta = "yonetici@demo.example", string yoneticiSifre = "demo1234") => throw new NotImplementedException();

    /// <summary>Öz testleri taze demo veritabanında çalıştırır.</summary>
    public static int TestleriCalistir(ArayuzSektoru sektor, TextWriter cikti) => throw new NotImplementedException();
}
