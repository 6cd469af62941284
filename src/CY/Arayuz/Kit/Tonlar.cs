namespace CY.Arayuz;

/// <summary>Ton adlarını temadaki renk anahtarlarına çevirir.</summary>
internal static class Tonlar
{
    /// <summary>Temada fırçası olan renk tonları ("Ton.x", "TonZemin.x", "TonYazi.x").</summary>
    internal static readonly string[] Renkler = ["ana", "gri", "kirmizi", "sari", "yesil", "mavi", "mor", "turuncu", "turkuaz"];

    /// <summary>Ton adını renk tonuna indirger: basari → yesil, uyari → sari, bilgi → mavi, hata → kirmizi, ikincil/hayalet/bilinmeyen → gri.</summary>
    internal static string Coz(string? ton) => ton switch
    {
        "basari" => "yesil",
        "uyari" => "sari",
        "bilgi" => "mavi",
        "hata" => "kirmizi",
        _ when ton is not null && Renkler.Contains(ton) => ton,
        _ => "gri",
    };

    /// <summary>Güçlü renk anahtarı (dolgu, şerit).</summary>
    internal static string Renk(string? ton) => "Ton." + Coz(ton);
    /// <summary>Açık zemin anahtarı.</summary>
    internal static string Zemin(string? ton) => "TonZemin." + Coz(ton);
    /// <summary>Açık zemin üstündeki yazı anahtarı.</summary>
    internal static string Yazi(string? ton) => "TonYazi." + Coz(ton);

    /// <summary>Seçenek değerinin rozet tonu (durum alanları).</summary>
    internal static string SecimTonu(string deger) => deger switch
    {
        "iptal" or "gecikti" or "hata" or "izin_yok" or "iptal_kurum" or "iptal_ogretmen" or "ayrildi" or "gelmedi" or "kapandi" => "kirmizi",
        "odendi" or "aktif" or "gonderildi" or "yapildi" or "onaylandi" or "eslesti" or "elle_eslesti" or "geldi" or "kayitli" or "acik" => "yesil",
        "bekliyor" or "taslak" or "hazirlandi" or "onay_bekliyor" or "planlandi" or "gec_geldi" => "sari",
        "kismi" => "turuncu",
        "tamamlandi" or "mezun" or "sonuc_yuklendi" or "telafi_geldi" => "mavi",
        _ => "gri",
    };
}
