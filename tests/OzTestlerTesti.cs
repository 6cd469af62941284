/*
 * Runs the sector's self-tests, expecting exit code 0 and a last line of "7 passed, 0 failed",
 * with the captured output shown on failure.
 */
using CY.Arayuz;

namespace KursRota.Tests;

public class OzTestlerTesti
{
    [Fact]
    public void YediOzTestTazeDemodaGecer()
    {
        var cikti = new StringWriter();
        int kod = Baslat.TestleriCalistir(new KursRotaSektoru(), cikti);
        Assert.True(kod == 0, cikti.ToString());
        Assert.EndsWith("7 passed, 0 failed", cikti.ToString().TrimEnd());
    }
}
