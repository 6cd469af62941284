namespace CY.Veri;

/// <summary>Bir tablo satırı: alan adından değere sözlük; olmayan alan null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    /// <summary>Boş kayıt.</summary>
    public Kayit() : base(StringComparer.Ordinal) { }

    /// <summary>Başka bir sözlüğün kopyası.</summary>
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    /// <summary>Alanın değeri; alan yoksa null.</summary>
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var deger) ? deger : null;
        set => base[alan] = value;
    }

    /// <summary>Kaydın kimliği ("id" alanı).</summary>
    public long Id => Tam("id");

    /// <summary>Alanın metni; boşsa "".</summary>
    public string Metin(string alan) => Cevir.Metin(this[alan]);

    /// <summary>Alanın metni; boşsa null.</summary>
    public string? MetinVeyaNull(string alan) => Bos(alan) ? null : Metin(alan);

    /// <summary>Alanın tam sayı değeri; boşsa 0.</summary>
    public long Tam(string alan) => Cevir.Tam(this[alan]);

    /// <summary>Alanın ondalık değeri; boşsa 0.</summary>
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    /// <summary>Alan yok, null ya da boş metin mi.</summary>
    public bool Bos(string alan) => Cevir.Bos(this[alan]);

    /// <summary>Kaydın sığ kopyası.</summary>
    public Kayit Kopya() => new(this);
}

/// <summary>Listeleme koşulu: "alan" ya da "alan op" anahtarından değere.</summary>
public class Kosul : Dictionary<string, object?>
{
    /// <summary>Boş koşul.</summary>
    public Kosul() : base(StringComparer.Ordinal) { }
}

/// <summary>Kullanıcıya gösterilecek iş kuralı hatası.</summary>
public class Hata : Exception
{
    /// <summary>İletili hata.</summary>
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan denetimi hatası: alandan iletiye.</summary>
public class DogrulamaHatasi : Hata
{
    /// <summary>Alan adından hata iletisine.</summary>
    public IReadOnlyDictionary<string, string> Hatalar { get; }

    /// <summary>Alan hatalarıyla.</summary>
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar)
        : base(string.Join(" · ", hatalar.Values)) => Hatalar = hatalar;
}

/// <summary>Kaydetme seçenekleri.</summary>
public sealed class KaydetSecenek
{
    /// <summary>Bildirim ve duyuru yapılmaz.</summary>
    public bool Sessiz { get; set; }

    /// <summary>Alan denetimi yapılır (kancalar her durumda çalışır).</summary>
    public bool Denetim { get; set; } = true;

    /// <summary>Sessiz kaydetme.</summary>
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}
