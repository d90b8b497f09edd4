/*
 * Entry point: --sessiz runs the silent install, --kaldir runs the uninstall, and anything else
 * shows the usage text and exits with 1.
 */
namespace ForgeKurulum;

internal static class Program
{
    /// <summary>Kurulum programının sürümü.</summary>
    public static string Surum => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";

    private static int Main(string[] args)
    {
        // Returns the value after a flag: --ayar a.json gives a.json, and a flag that is last or
        // absent gives null.
        string? Deger(string ad) => Array.IndexOf(args, ad) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        // --sessiz wins when both flags are given.
        if (args.Contains("--sessiz"))
            return SessizKurulum.Calistir(KurulumPaketi.Oku(), Deger("--ayar"), Deger("--anahtar"));

        if (args.Contains("--kaldir"))
        {
            try { Kaldirici.Kaldir(args.Contains("--veriyi-sil"), Console.WriteLine, "sessiz"); return 0; }
            catch (Exception) { return 1; } // hata satırı yazıldı
        }

        Sistem.Mesaj("Kullanım:\n" +
                     "  Kurulum: --sessiz [--anahtar <lisans anahtarı>] --ayar ayar.json\n" +
                     "  Kaldırma: --kaldir [--veriyi-sil]");
        return 1;
    }
}
