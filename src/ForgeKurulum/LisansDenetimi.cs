using System.Net.Http;
using System.Text.Json.Nodes;

namespace ForgeKurulum;

/// <summary>Kurulum sonunda yerel servisin sağlık yanıtından lisansın etkin olup olmadığını denetler.</summary>
internal static class LisansDenetimi
{
    public const string DogrulanamadiMetni = "Lisans doğrulanamadı — anahtarı Forge panelinde Ayarlar › Lisans'tan yeniden girebilirsiniz.";

    /// <summary>
    /// Etkin is null only when no health response was ever read; false means the service answered
    /// but did not report the license as active.
    /// </summary>
    public sealed record Sonuc(bool? Etkin, string? Mesaj);

    /// <summary>Sağlık sorgusunu lisans etkin görünene ya da süre dolana kadar iki saniyede bir yineler; son alınan sonucu döner.</summary>
    public static async Task<Sonuc> BekleAsync(int port, TimeSpan sure, CancellationToken iptal)
    {
        // Yalnız 127.0.0.1 — sistemdeki vekil kullanılmaz.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(6) };
        var url = $"http://127.0.0.1:{port}/api/v1/health";
        var bitis = DateTime.UtcNow + sure;
        Sonuc son = new(null, null);
        while (true)
        {
            try
            {
                using var r = await http.GetAsync(url, iptal);
                var d = JsonNode.Parse(await r.Content.ReadAsStringAsync(iptal));
                var etkin = Json.Bool(d, "license");
                // A missing or non-true "license" value is stored as false, so any parsed reply
                // replaces the null state.
                son = new(etkin == true, Json.Str(d, "licenseMessage"));
                if (etkin == true) return son;
            }
            // Servis henüz yanıt vermiyorsa (bağlantı, zaman aşımı, bozuk yanıt) yeniden denenir.
            catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException
                                      || e is TaskCanceledException && !iptal.IsCancellationRequested) { }

            // Stops rather than sleep past the deadline: with 1.5 s left, no further request is
            // sent.
            if (DateTime.UtcNow + TimeSpan.FromSeconds(2) > bitis) return son;
            await Task.Delay(2000, iptal);
        }
    }
}
