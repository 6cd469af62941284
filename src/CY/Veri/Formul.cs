/*
 * Evaluates a stored formula against one record and its child rows using recursive descent. Hesap
 * resets the shared cursor `i` and calls Toplam. Toplam handles + and −, Carpim handles * and /,
 * and Oge handles numbers, names, parentheses and TOPLAM(field), so * and / bind tighter than +
 * and −. For example, "a+b*2" with a=1 and b=3 gives 7. Every parsing step skips whitespace
 * through Sira before it looks at a character.
 */
using System.Globalization;

namespace CY.Veri;

/// <summary>Saklanan hesaplı alanların formülü: sayılar, alanlar, + - * /, ayraçlar ve TOPLAM(alt alan).</summary>
public sealed class Formul
{
    readonly string metin;
    readonly Kayit kayit;
    readonly List<Kayit> altSatirlar;
    /// <summary>
    /// Read position shared by all parsing methods; Hesap sets it back to 0, so the same instance
    /// can be evaluated again.
    /// </summary>
    int i;

    /// <summary>Kaydın ve alt satırlarının üzerinde formül.</summary>
    public Formul(string metin, Kayit kayit, List<Kayit> altSatirlar)
    {
        this.metin = metin;
        this.kayit = kayit;
        this.altSatirlar = altSatirlar;
    }

    /// <summary>Değeri hesaplar; boş alan 0 sayılır.</summary>
    public decimal Hesap()
    {
        i = 0;
        var deger = Toplam();
        Bosluk();
        // Text left over after a complete expression, such as the stray ")" in "1+2)", is rejected
        // here rather than ignored.
        if (i < metin.Length) throw new Hata("Formül çözülemedi: " + metin);
        return deger;
    }

    decimal Toplam()
    {
        var deger = Carpim();
        while (Sira('+') || Sira('-'))
        {
            var isaret = metin[i++];
            var sag = Carpim();
            deger = isaret == '+' ? deger + sag : deger - sag;
        }
        return deger;
    }

    decimal Carpim()
    {
        var deger = Oge();
        while (Sira('*') || Sira('/'))
        {
            var isaret = metin[i++];
            var sag = Oge();
            // Division by zero gives 0 instead of throwing, so "10/0" evaluates to 0.
            deger = isaret == '*' ? deger * sag : sag == 0 ? 0 : deger / sag;
        }
        return deger;
    }

    decimal Oge()
    {
        // Unary minus recurses, so "--3" is 3 and "-(2+1)" is -3.
        if (Sira('-')) { i++; return -Oge(); }
        if (Sira('('))
        {
            i++;
            var ic = Toplam();
            Bekle(')');
            return ic;
        }
        int bas = i;
        if (char.IsDigit(metin[i]))
        {
            while (i < metin.Length && (char.IsDigit(metin[i]) || metin[i] == '.')) i++;
            // The number is parsed with the invariant culture, so the decimal separator is always
            // '.', as in "1.5".
            return decimal.Parse(metin[bas..i], CultureInfo.InvariantCulture);
        }
        while (i < metin.Length && (char.IsLetterOrDigit(metin[i]) || metin[i] == '_')) i++;
        var ad = metin[bas..i];
        if (ad.Length == 0) throw new Hata("Formül çözülemedi: " + metin);
        // "TOPLAM(tutar)" sums tutar over the child rows; any other name is read from the record
        // itself through Ondalik.
        if (ad == "TOPLAM" && Sira('('))
        {
            i++;
            Bosluk();
            int b = i;
            while (i < metin.Length && (char.IsLetterOrDigit(metin[i]) || metin[i] == '_')) i++;
            var alan = metin[b..i];
            Bekle(')');
            return altSatirlar.Sum(s => s.Ondalik(alan));
        }
        return kayit.Ondalik(ad);
    }

    bool Sira(char c)
    {
        Bosluk();
        return i < metin.Length && metin[i] == c;
    }

    void Bekle(char c)
    {
        if (!Sira(c)) throw new Hata("Formül çözülemedi: " + metin);
        i++;
    }

    void Bosluk()
    {
        while (i < metin.Length && char.IsWhiteSpace(metin[i])) i++;
    }
}
