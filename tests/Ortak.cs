using CY.Veri;

namespace KursRota.Tests;

public class DumanTesti
{
    [Fact]
    public void KayitEksikAlanNull() => Assert.Null(new Kayit()["yok"]);
}
