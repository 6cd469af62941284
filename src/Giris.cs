using CY.Arayuz;
using CY.Veri;

namespace KursRota
{
    /// <summary>KursRota ana giriş sınıfı</summary>
    public static class Giris
    {
        /// <summary>Uygulama giriş noktası</summary>
        [System.STAThread]
        public static int Main(string[] args)
        {
            // Hands the sector instance and raw arguments to the shared startup; its exit code
            // becomes the process exit code.
            return Baslat.Calistir(new KursRotaSektoru(), args);
        }
    }
}
