/*
 * Shared helpers: a user-facing error with a hint, typed JSON reads, licence-key format checks and
 * the install folders.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForgeKurulum;

/// <summary>Kullanıcıya gösterilecek kurulum hatası; Ipucu ne yapılacağını söyler.</summary>
internal sealed class KurulumHatasi(string mesaj, string? ipucu = null) : Exception(mesaj)
{
    public string? Ipucu { get; } = ipucu;
}

/// <summary>JSON nesnesinden türüne göre değer okur; anahtar yoksa, türü tutmuyorsa ya da düğüm nesne değilse null.</summary>
internal static class Json
{
    private static JsonValue? Deger(JsonNode? d, string ad, JsonValueKind tur) =>
        (d as JsonObject)?[ad] is JsonValue v && v.GetValueKind() == tur ? v : null;

    public static string? Str(JsonNode? d, string ad) => Deger(d, ad, JsonValueKind.String)?.GetValue<string>();

    /// <summary>
    /// A number that does not fit an int, such as 7470.5, gives null.
    /// </summary>
    public static int? Int(JsonNode? d, string ad) =>
        Deger(d, ad, JsonValueKind.Number) is { } v && v.TryGetValue<int>(out var i) ? i : null;

    public static bool? Bool(JsonNode? d, string ad) =>
        (Deger(d, ad, JsonValueKind.True) ?? Deger(d, ad, JsonValueKind.False))?.GetValue<bool>();
}

/// <summary>Lisans anahtarı biçimi.</summary>
internal static class Anahtar
{
    /// <summary>
    /// Removes all whitespace, including inner whitespace: "AB CD\n" becomes "ABCD".
    /// </summary>
    public static string Temizle(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    public static bool Gecerli(string s) => s.Length is >= 16 and <= 80 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// A 20-character key keeps 4 characters at each end with 12 stars between; the input needs at
    /// least 8 characters, and Gecerli's 16-character minimum is above that.
    /// </summary>
    public static string Maske(string s) => s[..4] + new string('*', s.Length - 8) + s[^4..];
}

/// <summary>Kurulum yerleri; ortam değişkenlerinden her seferinde okunur.</summary>
internal static class Yerler
{
    /// <summary>
    /// Read on every access, so a missing variable throws KurulumHatasi on every access.
    /// </summary>
    public static string ProgramDizini => Path.Combine(Ortam("ProgramFiles"), "WelsaNex Forge");
    public static string VeriDizini => Path.Combine(Ortam("ProgramData"), "WelsaNex Forge");

    private static string Ortam(string ad) =>
        Environment.GetEnvironmentVariable(ad) ?? throw new KurulumHatasi($"%{ad}% ortam değişkeni tanımlı değil.");
}
