using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CY.Arayuz;

/// <summary>
/// Eşit genişlikte hücrelerden ızgara. Sutun &gt; 0 ise sütun sayısı sabittir; 0 ise genişliğe sığan sütun
/// sayısı seçilip satırlar dengelenir (ör. 4 öğe: 4, 2+2 ya da 1 sütun; hiçbir zaman 3+1).
/// Bir satırdaki hücreler o satırın en uzun öğesi kadar yüksektir.
/// </summary>
internal sealed class IzgaraPanel : Panel
{
    /// <summary>Sabit sütun sayısı; 0 = dengeli.</summary>
    public int Sutun { get; init; }
    /// <summary>Hücreler arası boşluk.</summary>
    public double Aralik { get; init; }
    /// <summary>Dengeli düzende bir hücrenin en az genişliği.</summary>
    public double EnAzHucre { get; init; } = 200;

    private int SutunSayisi(double genislik)
    {
        var n = InternalChildren.Count;
        if (Sutun > 0)
        {
            return Sutun;
        }

        if (n == 0)
        {
            return 1;
        }

        var sigan = double.IsInfinity(genislik) ? n : Math.Clamp((int)((genislik + Aralik) / (EnAzHucre + Aralik)), 1, n);
        var satir = (n + sigan - 1) / sigan;
        return (n + satir - 1) / satir;
    }

    private double HucreGenisligi(double genislik, int sutun) =>
        Math.Max(0, (genislik - Aralik * (sutun - 1)) / sutun);

    // Satır satır en büyük istenen yükseklikler.
    private List<double> SatirYukseklikleri(int sutun)
    {
        var yukseklikler = new List<double>();
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            if (i % sutun == 0)
            {
                yukseklikler.Add(0);
            }

            yukseklikler[^1] = Math.Max(yukseklikler[^1], InternalChildren[i].DesiredSize.Height);
        }

        return yukseklikler;
    }

    protected override Size MeasureOverride(Size kullanilabilir)
    {
        var sutun = SutunSayisi(kullanilabilir.Width);
        var hucre = double.IsInfinity(kullanilabilir.Width) ? double.PositiveInfinity : HucreGenisligi(kullanilabilir.Width, sutun);
        double enGenis = 0;
        foreach (UIElement oge in InternalChildren)
        {
            oge.Measure(new Size(hucre, double.PositiveInfinity));
            enGenis = Math.Max(enGenis, oge.DesiredSize.Width);
        }

        var satirlar = SatirYukseklikleri(sutun);
        var yukseklik = satirlar.Sum() + Aralik * Math.Max(0, satirlar.Count - 1);
        var genislik = double.IsInfinity(kullanilabilir.Width) ? enGenis * sutun + Aralik * (sutun - 1) : kullanilabilir.Width;
        return new Size(genislik, yukseklik);
    }

    protected override Size ArrangeOverride(Size son)
    {
        var sutun = SutunSayisi(son.Width);
        var hucre = HucreGenisligi(son.Width, sutun);
        var satirlar = SatirYukseklikleri(sutun);
        double y = 0;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var satir = i / sutun;
            if (i > 0 && i % sutun == 0)
            {
                y += satirlar[satir - 1] + Aralik;
            }

            InternalChildren[i].Arrange(new Rect(i % sutun * (hucre + Aralik), y, hucre, satirlar[satir]));
        }

        return son;
    }
}

/// <summary>Yalnızca yatay kayan kutu; fare tekerleğini dıştaki (dikey) kaydırıcıya bırakır.</summary>
internal sealed class YatayKaydiriciKutu : ScrollViewer
{
    public YatayKaydiriciKutu()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    // Tabanı çağırmamak olayı işlenmemiş bırakır; olay sayfanın kaydırıcısına ulaşır.
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
    }
}
