/*
 * Declares immutable data types (three positional records and one init-only class) that only carry
 * values.
 */
namespace ForgeKurulum;

internal sealed record SqlOrnegi(string Ad, string Adres, bool TcpAcik);
internal sealed record LogoGirisi(string Sunucu, bool Windows, string Kullanici, string Parola);
internal sealed record LogoFirma(int Nr, string Ad, int Donem, bool? Yazma);
internal sealed class LogoSonucu
{
    public required List<string> Veritabanlari { get; init; }
    public required string Veritabani { get; init; }
    public required List<LogoFirma> Firmalar { get; init; }
    public required string SqlSurumu { get; init; }
    /// <summary>
    /// Unlike the required members above, these two may be left unset and stay null, distinct from
    /// false.
    /// </summary>
    public bool? YerelHizmetGirisi { get; init; }
    public bool? YerelHizmetKullanicisi { get; init; }
}
