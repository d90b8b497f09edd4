/*
 * Holds the Forge zip embedded in the installer, with its version from package.json and a licence
 * key read from assembly metadata, and detects an earlier installation from the files it left.
 * KurulumAyarlari carries the choices that Kurucu turns into config.json, the task and the
 * firewall rule.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForgeKurulum;

/// <summary>Kurulum dosyasına gömülü Forge paketi (forge.zip) ve müşteriye özel lisans anahtarı.</summary>
internal sealed class KurulumPaketi
{
    /// <summary>
    /// The whole archive stays in memory; Ac opens a fresh stream over it on each call, and the
    /// caller disposes the archive it returns.
    /// </summary>
    private readonly byte[] zip;
    public string Surum { get; }
    public string? LisansAnahtari { get; }
    /// <summary>Dosyada lisans anahtarı yok: anahtar kurulumda verilir.</summary>
    public bool Genel => string.IsNullOrEmpty(LisansAnahtari);

    private KurulumPaketi(byte[] zip, string surum, string? anahtar) { this.zip = zip; Surum = surum; LisansAnahtari = anahtar; }

    public ZipArchive Ac() => new(new MemoryStream(zip));

    public static KurulumPaketi Oku()
    {
        var derleme = typeof(KurulumPaketi).Assembly;
        using var kaynak = derleme.GetManifestResourceStream("forge.zip") ?? throw new KurulumHatasi("Kurulum dosyasında Forge paketi yok.");
        var bellek = new MemoryStream();
        kaynak.CopyTo(bellek);
        using var arsiv = new ZipArchive(bellek, ZipArchiveMode.Read, leaveOpen: true);
        using var paketJson = (arsiv.GetEntry("package.json") ?? throw new KurulumHatasi("Forge paketinde package.json yok.")).Open();
        // A version that is missing or not a string becomes "?"; with no LisansAnahtari metadata
        // entry the key is null, which makes Genel true.
        return new KurulumPaketi(bellek.ToArray(), Json.Str(JsonNode.Parse(paketJson), "version") ?? "?",
            derleme.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "LisansAnahtari")?.Value);
    }
}

/// <summary>Bu bilgisayardaki önceki kurulum: program dosyaları, ayarlar (kaldırmada veri tutulduysa onlar da) ve güvenlik duvarı kuralı.</summary>
internal sealed class MevcutKurulum
{
    public bool Guncelleme { get; init; }
    public string? Surum { get; init; }
    public int Port { get; init; }
    public bool LisansVar { get; init; }
    public bool KuralVar { get; init; }

    public static MevcutKurulum Bul()
    {
        var paketJson = Oku(Path.Combine(Yerler.ProgramDizini, "package.json"));
        var ayar = Oku(Path.Combine(Yerler.VeriDizini, "config.json"));
        // Guncelleme needs only package.json to exist, so a corrupt file still counts, with Surum
        // null; Port falls back to 7470 when config.json is missing or corrupt, or when its port
        // is not an int.
        return new MevcutKurulum
        {
            Guncelleme = paketJson is not null,
            Surum = Json.Str(paketJson, "version"),
            Port = Json.Int(ayar, "port") ?? 7470,
            LisansVar = !string.IsNullOrWhiteSpace(Json.Str(ayar, "licenseKey")),
            KuralVar = Sistem.KuralBul("WelsaNex Forge") is not null,
        };
    }

    // Dosya yoksa null; bozuksa boş nesne (dosya yine de var sayılır).
    private static JsonNode? Oku(string yol)
    {
        if (!File.Exists(yol)) return null;
        // Parse gives null for a file that holds the literal null, which also becomes an empty
        // object; read errors other than JsonException pass through.
        try { return JsonNode.Parse(File.ReadAllText(yol)) ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }
}

/// <summary>Kurucu'ya verilen ayarlar: ilk kurulumda ayar dosyasından, güncellemede mevcut kurulumdan.</summary>
internal sealed class KurulumAyarlari
{
    public bool Guncelleme { get; init; }
    public JsonObject? Db { get; init; }
    public string? YoneticiParolasi { get; init; }
    public string? LisansAnahtari { get; init; }
    /// <summary>
    /// The same 7470 default that MevcutKurulum uses when no port is stored.
    /// </summary>
    public int Port { get; init; } = 7470;
    public bool GuvenlikDuvari { get; init; }
    public bool KuralVardi { get; init; }
}
