/*
 * Tests for the installer: silent install driven by a JSON settings file and a license key,
 * detection of an existing install from its folders, updating with rollback, and reading license
 * status from an HTTP response. Each test in the classes derived from Ortam points the
 * ProgramFiles and ProgramData variables at its own temporary folder, so every path the installer
 * uses lands there. Silent-install tests reach a local SQL server started once on a port that goes
 * into every generated settings file. Because environment variables and Console.Out are
 * process-wide, tests run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // ortam değişkenleri ve konsol paylaşılıyor

namespace ForgeKurulum;

/// <summary>Her test %ProgramFiles% ve %ProgramData%'yı kendi geçici klasörlerine yönlendirir.</summary>
public abstract class Ortam : IDisposable
{
    /// <summary>
    /// A const so it can appear in InlineData attributes; the tests use it as a key in an accepted
    /// format.
    /// </summary>
    protected const string GecerliAnahtar = "ABCD-EFGH-IJKL-MNOP";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder.
    /// </summary>
    protected readonly string Kok = Directory.CreateTempSubdirectory("forge-test").FullName;

    protected Ortam()
    {
        // These variables are process-wide, so setting them here redirects every later read in the
        // process until the next test's constructor overwrites them.
        foreach (var ad in new[] { "ProgramFiles", "ProgramData" })
            Environment.SetEnvironmentVariable(ad, Directory.CreateDirectory(Path.Combine(Kok, ad)).FullName);
    }

    /// <summary>
    /// Recursive delete removes everything the test wrote; the variables are left as they are.
    /// </summary>
    public void Dispose() => Directory.Delete(Kok, true);
}

public class SessizKurulumTestleri : Ortam
{
    /// <summary>
    /// Static, so Baslat runs once for the class; the port it returns is what AyarDosyasi writes
    /// into each settings file.
    /// </summary>
    private static readonly int SqlPortu = SqlSunucusu.Baslat(0, Path.Combine(AppContext.BaseDirectory, "veri.json"));

    // Örnek ayar dosyası, SQL Server yer tutucusunun portuyla.
    private string AyarDosyasi(Action<JsonObject> degistir)
    {
        var kok = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ayar.ornek.json")))!.AsObject();
        kok["db"]!["server"] = $"127.0.0.1,{SqlPortu}";
        // Runs after the server is set, so a test can override any field, including the db values.
        degistir(kok);
        var yol = Path.Combine(Kok, "ayar.json");
        // Written inside Kok, so it disappears when the test's folder is deleted.
        File.WriteAllText(yol, kok.ToJsonString());
        return yol;
    }

    private static (int Kod, string Cikti) Calistir(string? ayarYolu, string? anahtar)
    {
        var eski = Console.Out;
        var cikti = new StringWriter();
        Console.SetOut(cikti);
        // Returns the exit code together with everything printed; finally restores the previous
        // writer even when Calistir throws.
        try { return (SessizKurulum.Calistir(KurulumPaketi.Oku(), ayarYolu, anahtar), cikti.ToString()); }
        finally { Console.SetOut(eski); }
    }

    [Fact]
    public void IlkKurulumIlkWindowsAdimindaDurupGeriAlir()
    {
        var (kod, cikti) = Calistir(AyarDosyasi(_ => { }), GecerliAnahtar);

        // Bu makinede ilk Windows çağrısı veri dizininin ACL'idir; ondan önce kopyalanan dosyalar geri alınır.
        Assert.Equal(1, kod);
        // The copy step must have started, and an error and the rollback message must follow;
        // afterwards neither folder may exist.
        Assert.Contains("• Program dosyaları kopyalanıyor", cikti);
        Assert.Contains("HATA: ", cikti);
        Assert.Contains("Yapılan değişiklikler geri alındı.", cikti);
        Assert.False(Directory.Exists(Yerler.ProgramDizini));
        Assert.False(Directory.Exists(Yerler.VeriDizini));
    }

    [Theory]
    [InlineData(null, GecerliAnahtar, "WelsaNex Forge bu bilgisayarda kurulu değil.")]
    [InlineData("{}", null, "Lisans anahtarı verilmedi.")]
    [InlineData("{}", "ABCD EFGH IJKL MNO_", "Lisans anahtarı biçimi tanınmadı.")]
    [InlineData("[1]", GecerliAnahtar, "JSON nesnesi değil.")]
    [InlineData("{", GecerliAnahtar, "geçerli JSON değil")]
    [InlineData("{}", GecerliAnahtar, "\"db\" yok.")]
    [InlineData("""{"db": {"auth": "ntlm"}}""", GecerliAnahtar, "\"db.auth\"")]
    [InlineData("""{"db": {"password": "x"}}""", GecerliAnahtar, "\"db.user\" gerekli")]
    [InlineData("""{"db": {"user": "logo"}, "adminPassword": "1234567"}""", GecerliAnahtar, "\"adminPassword\" en az 8")]
    [InlineData("""{"db": {"user": "logo"}, "adminPassword": "12345678", "port": 80}""", GecerliAnahtar, "\"port\" 1024 ile 65535")]
    [InlineData("""{"db": {"user": "logo"}, "adminPassword": "12345678", "guvenlikDuvari": "evet"}""", GecerliAnahtar, "\"guvenlikDuvari\" true ya da false")]
    public void HataliAyarVeAnahtarLogoyaBaglanmadanDurur(string? ayar, string? anahtar, string beklenen)
    {
        string? yol = null;
        // With a null setting, no path is passed at all; the expected output for that case says
        // Forge is not installed.
        if (ayar != null) File.WriteAllText(yol = Path.Combine(Kok, "ayar.json"), ayar);

        var (kod, cikti) = Calistir(yol, anahtar);

        Assert.Equal(1, kod);
        // Single fails unless exactly one line starts with "HATA: "; a trailing '\r' left by
        // splitting on '\n' does not affect Contains.
        Assert.Contains(beklenen, cikti.Split('\n').Single(s => s.StartsWith("HATA: ")));
        // Invalid input must stop before the Logo connection step prints anything.
        Assert.DoesNotContain("Logo bağlantısı deneniyor", cikti);
    }

    [Fact]
    public void IyiAyarDosyasiForgeunLogoAyariniVerir()
    {
        var satirlar = new List<string>();

        // satirlar.Add receives each output line; on empty folders Bul reports a fresh install.
        var ayar = SessizKurulum.AyarOku(AyarDosyasi(_ => { }), MevcutKurulum.Bul(), satirlar.Add, GecerliAnahtar);

        Assert.Contains("Bağlantı başarılı: SQL Server 2022 · LOGODB · 2 firma", satirlar);
        // $$ makes {{SqlPortu}} the interpolation, so single braces stay literal JSON.
        Assert.Equal($$"""{"server":"127.0.0.1","port":{{SqlPortu}},"database":"LOGODB","auth":"sql","user":"logo","password":"Logo.Parola1"}""",
            ayar.Db!.ToJsonString());
        // All four values come from the sample settings file plus the key passed to AyarOku.
        Assert.Equal((7470, "Yonetici.123", GecerliAnahtar, true), (ayar.Port, ayar.YoneticiParolasi, ayar.LisansAnahtari, ayar.GuvenlikDuvari));
    }

    /// <summary>
    /// With an empty database name the choice depends on the user: logo gets LOGODB and tiger gets
    /// TIGER3; "zirve" matches ZIRVE; an unknown name lists the databases found; a user without
    /// write rights produces a warning, not an exception.
    /// </summary>
    [Theory]
    [InlineData("logo", "Logo.Parola1", "zirve", "Bağlantı başarılı: SQL Server 2022 · ZIRVE · 1 firma")]
    [InlineData("logo", "Logo.Parola1", "", "Bağlantı başarılı: SQL Server 2022 · LOGODB · 2 firma")]
    [InlineData("tiger", "Tiger.Parola1", "", "Bağlantı başarılı: SQL Server 2022 · TIGER3 · 1 firma")]
    [InlineData("logo", "Logo.Parola1", "YOKDB", "YOKDB adlı Logo veritabanı bulunamadı ya da erişilemiyor. Bulunanlar: LOGODB, TIGER3, ZIRVE.")]
    [InlineData("rapor", "Rapor.Parola1", "", "UYARI: rapor kullanıcısının LOGODB firmalarında yazma izni görünmüyor; Forge kayıt yazamaz.")]
    public void LogoVeritabaniSecilirVeDenetlenir(string kullanici, string parola, string veritabani, string beklenen)
    {
        var satirlar = new List<string>();
        var yol = AyarDosyasi(k =>
        {
            k["db"]!["user"] = kullanici;
            k["db"]!["password"] = parola;
            k["db"]!["database"] = veritabani;
        });

        // The key argument is left out here; a thrown KurulumHatasi message is added to the same
        // list, so warnings and failures are checked the same way.
        try { SessizKurulum.AyarOku(yol, MevcutKurulum.Bul(), satirlar.Add); }
        catch (KurulumHatasi e) { satirlar.Add(e.Message); }

        Assert.Contains(beklenen, satirlar);
    }

    [Fact]
    public async Task LogoVeritabaniYoksaYaDaParolaYanlissaAnlasilirHata()
    {
        var sunucu = $"127.0.0.1,{SqlPortu}";

        // A login that sees no Logo database raises KurulumHatasi with a fixed message.
        var yok = await Assert.ThrowsAsync<KurulumHatasi>(() => LogoBaglantisi.DeneAsync(new LogoGirisi(sunucu, false, "muhasebe", "Muhasebe.Parola1"), null));
        Assert.Equal("Bu SQL Server'da Logo veritabanı bulunamadı.", yok.Message);

        var girdi = new LogoGirisi(sunucu, false, "logo", "Yanlis.Parola");
        // A wrong password comes through as the raw SqlException, 18456 being SQL Server's
        // login-failed number; HataMetni turns it into readable text.
        var hata = await Assert.ThrowsAsync<SqlException>(() => LogoBaglantisi.DeneAsync(girdi, null));
        Assert.Equal(18456, hata.Number);
        Assert.Contains("Kullanıcı adı ya da parola hatalı", LogoBaglantisi.HataMetni(hata, girdi, []));
    }
}

public class KurucuTestleri : Ortam
{
    [Fact]
    public void MevcutKurulumKlasorlerdenOkunur()
    {
        var yok = MevcutKurulum.Bul();
        // With empty folders: not an update, port 7470, no license.
        Assert.Equal((false, 7470, false), (yok.Guncelleme, yok.Port, yok.LisansVar));

        // package.json in the program folder supplies the version; config.json in the data folder
        // supplies the port and licenseKey.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Yerler.ProgramDizini).FullName, "package.json"), """{"version": "0.9.0"}""");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Yerler.VeriDizini).FullName, "config.json"), $$"""{"port": 8080, "licenseKey": "{{GecerliAnahtar}}"}""");
        var kurulu = MevcutKurulum.Bul();

        Assert.Equal((true, "0.9.0", 8080, true), (kurulu.Guncelleme, kurulu.Surum, kurulu.Port, kurulu.LisansVar));
    }

    [Fact]
    public async Task GuncellemeProgramDosyalariniDegistirirGeriAlEskisiniGetirir()
    {
        var dizin = Yerler.ProgramDizini;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(dizin).FullName, "package.json"), """{"version": "0.9.0"}""");
        var paket = KurulumPaketi.Oku();
        var kurucu = new Kurucu(paket, new KurulumAyarlari { Guncelleme = true }, _ => { }) { GunlukYazilsin = false };

        // Runs only the copy step; Single fails if no step, or more than one, has this name.
        await kurucu.Adimlar().Single(a => a.Ad == "Program dosyaları kopyalanıyor").Is(_ => { });

        Assert.Equal(paket.Surum, MevcutKurulum.Bul().Surum);
        // The copied files include the running test host's executable name.
        Assert.True(File.Exists(Path.Combine(dizin, Path.GetFileName(Environment.ProcessPath!))));
        // During an update the previous program folder is kept under the ".eski" suffix.
        Assert.True(Directory.Exists(dizin + ".eski"));

        // Rollback brings back version 0.9.0 and removes the ".eski" folder.
        kurucu.GeriAl();

        Assert.Equal("0.9.0", MevcutKurulum.Bul().Surum);
        Assert.False(Directory.Exists(dizin + ".eski"));
    }
}

public class LisansDenetimiTestleri
{
    [Theory]
    [InlineData("""{"license": true}""", true, null)]
    [InlineData("""{"license": false, "licenseMessage": "Anahtar reddedildi"}""", false, "Anahtar reddedildi")]
    public async Task LisansSaglikYanitindanOkunur(string yanit, bool etkin, string? mesaj)
    {
        // Port 0 lets the system choose a free loopback port, read back below.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        // A one-shot HTTP server: it accepts a single connection, reads the request once, writes
        // one response and closes.
        _ = Task.Run(async () =>
        {
            using var istemci = await dinleyici.AcceptTcpClientAsync();
            var akis = istemci.GetStream();
            _ = await akis.ReadAsync(new byte[4096]);
            var govde = Encoding.UTF8.GetBytes(yanit);
            // Content-Length counts UTF-8 bytes of the body, not characters.
            await akis.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {govde.Length}\r\nConnection: close\r\n\r\n"));
            await akis.WriteAsync(govde);
        });

        var sonuc = await LisansDenetimi.BekleAsync(((IPEndPoint)dinleyici.LocalEndpoint).Port, TimeSpan.FromSeconds(1), CancellationToken.None);
        dinleyici.Stop();

        // When licenseMessage is absent, the expected message is null.
        Assert.Equal(new LisansDenetimi.Sonuc(etkin, mesaj), sonuc);
    }
}
