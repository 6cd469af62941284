/*
 * Pins the exact strings ValueFormatter and Cevir produce, because documents and screens print
 * them, plus the date arithmetic built on them. It also checks that Cevir stays culture-invariant
 * under tr-TR, that Kayit reads missing fields as empty, and that Demo generates identity numbers,
 * IBANs, phones, e-mails and dates meeting their format and check-digit rules. The amount-in-words
 * cases cover the "bin" rule: 1000 is "bin", and 1001100 splits into groups 1, 1 and 100, giving
 * "bir milyon bin yüz".
 */
using System.Globalization;
using System.Numerics;
using CY.Veri;
using Xunit;

namespace KursRota.Tests;

/// <summary>CY.Veri değer yardımcıları: belgede/ekranda basılan biçimler ve hesaplanan tarih/sayılar.</summary>
public class DegerTestleri
{
    // --- Biçimler ----------------------------------------------------------

    [Fact]
    public void TarihBicimleri_TurkceGosterilir()
    {
        Assert.Equal("05.03.2024", ValueFormatter.TarihBicim("2024-03-05 14:30:00"));
        // Seconds are cut, not rounded: 14:30:59 shows as 14:30.
        Assert.Equal("05.03.2024 14:30", ValueFormatter.TarihSaatBicim("2024-03-05 14:30:59"));
        Assert.Equal("", ValueFormatter.TarihBicim(null));
        // 2026-12-14 falls on a Monday, so IsoGun gives 1 and the day name is Pazartesi.
        Assert.Equal("14 Aralık 2026 Pazartesi", ValueFormatter.TarihUzun("2026-12-14"));
    }

    /// <summary>
    /// -1234567.891 is rounded away from zero to -1234567.89, grouped with dots and a comma, and "
    /// ₺" is added because no symbol is given.
    /// </summary>
    [Fact]
    public void ParaBicim_BinlikNoktaOndalikVirgul() =>
        Assert.Equal("-1.234.567,89 ₺", ValueFormatter.ParaBicim(-1234567.891m));

    [Fact]
    public void SayiBicimleri_SifirlarVeYuvarlama()
    {
        // SayiKisa rounds to two places by default (1234.567 gives 1234.57); with four places,
        // "12.50" prints as "12,5" without trailing zeros.
        Assert.Equal("1.234,57", ValueFormatter.SayiKisa(1234.567m));
        Assert.Equal("12,5", ValueFormatter.SayiKisa("12.50", 4));
        Assert.Equal("1.234,50", ValueFormatter.SayiBicim(1234.5m, 2));
    }

    [Fact]
    public void Telefon_GosterimVeUluslararasi()
    {
        // The digits "905321234567" are twelve long and start with 90, so they become
        // "05321234567" before being spaced 4-3-2-2.
        Assert.Equal("0532 123 45 67", ValueFormatter.TelefonBicim("+90 (532) 123-4567"));
        Assert.Equal("905321234567", ValueFormatter.TelefonUluslararasi("0532 123 45 67"));
    }

    // --- Yazıyla tutar ------------------------------------------------------

    [Theory]
    [InlineData("34000", "otuz dört bin Türk lirası")]
    [InlineData("1000", "bin Türk lirası")]
    [InlineData("1001100", "bir milyon bin yüz Türk lirası")]
    [InlineData("21000.50", "yirmi bir bin Türk lirası elli kuruş")]
    [InlineData("0.05", "beş kuruş")]
    public void Yaziyla(string tutar, string beklenen) =>
        Assert.Equal(beklenen, ValueFormatter.Yaziyla(decimal.Parse(tutar, CultureInfo.InvariantCulture)));

    // --- Metin --------------------------------------------------------------

    [Fact]
    public void TrKucuk_NoktaliNoktasizI() =>
        Assert.Equal("ışık izmir", ValueFormatter.TrKucuk("IŞIK İZMİR"));

    // --- Tarih hesapları ----------------------------------------------------

    [Fact]
    public void TarihEkle_GunEkler() =>
        Assert.Equal("2023-12-31", ValueFormatter.TarihEkle("2024-01-01 08:00", -1, "day"));

    /// <summary>
    /// Both sides are cut to dates, so 2023-12-31 23:59 is one day before 2024-01-01, giving -1.
    /// </summary>
    [Fact]
    public void GunFarki_YonluVeSaatsiz() =>
        Assert.Equal(-1, ValueFormatter.GunFarki("2024-01-01", "2023-12-31 23:59:00"));

    [Fact]
    public void IsoGun_PazartesiBirPazarYedi()
    {
        // 2024-03-04 is a Monday; 2024-03-10 is a Sunday, whose DayOfWeek value 0 is mapped to 7.
        Assert.Equal(1, ValueFormatter.IsoGun(new DateTime(2024, 3, 4)));
        Assert.Equal(7, ValueFormatter.IsoGun(new DateTime(2024, 3, 10)));
    }

    // --- Ayrıştırma ---------------------------------------------------------

    [Fact]
    public void Tarih_IsoVeEkranBicimiGidipGelir()
    {
        var t = new DateTime(2024, 3, 5, 14, 30, 0);
        Assert.Equal(t, Cevir.Tarih(Cevir.Metin(t)));
        Assert.Equal(t, Cevir.Tarih("2024-03-05 14:30"));
        // The display form "05.03.2024 14:30" is read back by TarihCoz through its "d.M.yyyy H:mm"
        // pattern.
        Assert.Equal(t, ValueFormatter.TarihCoz(ValueFormatter.TarihSaatBicim(t)));
        Assert.Equal(t.Date, ValueFormatter.TarihCoz("2024-03-05"));
        // Cevir.Tarih alone accepts neither the display form nor a date that does not exist, such
        // as 30 February.
        Assert.Null(Cevir.Tarih("05.03.2024"));
        Assert.Null(Cevir.Tarih("2024-02-30"));
    }

    [Fact]
    public void Sayilar_TurkceKulturdeDeInvariant()
    {
        var onceki = CultureInfo.CurrentCulture;
        // tr-TR uses a comma as decimal separator; the previous culture is restored in finally so
        // other tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try
        {
            Assert.Equal(1234.5m, Cevir.Ondalik("1234.5"));
            Assert.Equal("1234.5", Cevir.Metin(1234.50m));
            Assert.Equal(12, Cevir.Tam("12.0"));
            // Tam rounds rather than truncates: 2.9999999 gives 3.
            Assert.Equal(3, Cevir.Tam(2.9999999));
            Assert.False(Cevir.SayisalMi("12,5"));
            Assert.Equal("1", Cevir.Metin(true));
            Assert.Equal("2024-03-05", Cevir.Metin(new DateTime(2024, 3, 5)));
        }
        finally
        {
            CultureInfo.CurrentCulture = onceki;
        }
    }

    // --- Demo değerleri -----------------------------------------------------

    [Fact]
    public void Kayit_EksikAlanNullOkunur()
    {
        var k = new Kayit { ["bos"] = "" };
        Assert.Null(k["yok"]);
        // A missing field reads as "", 0 and empty; an empty string also counts as empty, and
        // MetinVeyaNull turns it into null.
        Assert.Equal(("", null, 0L, true, true), (k.Metin("yok"), k.MetinVeyaNull("bos"), k.Tam("yok"), k.Bos("yok"), k.Bos("bos")));
    }

    [Fact]
    public void Demo_TcknSaglamasiTutar()
    {
        for (var n = 0; n < 5; n++)
        {
            var t = Demo.Tckn();
            Assert.Matches("^[1-9][0-9]{10}$", t);
            var d = t.Select(c => c - '0').ToArray();
            // Tenth digit: seven times the sum of the odd-position digits minus the sum of the
            // even-position ones, modulo 10; adding 100 keeps the left side non-negative, since C#
            // % keeps the sign.
            Assert.Equal((((d[0] + d[2] + d[4] + d[6] + d[8]) * 7) - (d[1] + d[3] + d[5] + d[7]) + 100) % 10, d[9]);
            // Eleventh digit: the sum of the first ten digits modulo 10.
            Assert.Equal(d[..10].Sum() % 10, d[10]);
        }
    }

    [Fact]
    public void Demo_IbanMod97Gecerli()
    {
        for (var n = 0; n < 5; n++)
        {
            var iban = Demo.Iban();
            Assert.Matches("^TR[0-9]{7}0[0-9]{16}$", iban);
            // IBAN check: the first four characters move to the end, letters become numbers (A =
            // 10, so T = 29 and R = 27), and the whole number modulo 97 must be 1.
            var sayisal = string.Concat((iban[4..] + iban[..4]).Select(c => char.IsAsciiLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
            Assert.Equal(1, (int)(BigInteger.Parse(sayisal) % 97));
        }
    }

    [Fact]
    public void Demo_TelefonEpostaTarih()
    {
        Assert.Matches("^05[0-9]{9}$", Demo.Telefon());
        Assert.Matches(@"^cagri\.oz\.isik@[a-z]+\.example$", Demo.Eposta("Çağrı Öz Işık"));
        var t = Cevir.Tarih(Demo.Tarih(-3, -1))!.Value;
        // Demo.Tarih(-3, -1) must give a date between three days and one day before the clock's
        // today.
        Assert.InRange(t, Saat.Bugun.AddDays(-3), Saat.Bugun.AddDays(-1));
    }
}
