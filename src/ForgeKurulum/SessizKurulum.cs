/*
 * Runs the installer from the command line, with no interface, and returns an exit code: 0 on
 * success, 1 on any exception. MevcutKurulum.Bul decides the path. An update builds its settings
 * from the existing installation, while a first install reads the license key and then the JSON
 * settings file. The Kurucu steps then run one at a time, Tamamla is called, and the license check
 * is awaited. Every message goes to the console and to a timestamped list, which is written to the
 * install log in the finally block on both success and failure.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace ForgeKurulum;

// Kurulum dosyasını arayüz olmadan çalıştırır (satır modu).
// İlk kurulum: --sessiz [--anahtar LİSANS] --ayar ayar.json
// Müşteriye özel kurulum dosyasında --anahtar yok sayılır, dosyadaki lisans anahtarı kullanılır.
// Güncelleme (MevcutKurulum.Guncelleme): --ayar ve --anahtar yok sayılır; ayarlar korunur.
internal static class SessizKurulum {
    public static int Calistir(KurulumPaketi paket, string? ayarYolu, string? anahtarArg = null) {
        var satirlar = new List<string>();
        // Yaz is handed to Kurucu and to the helpers, and the lock serialises additions to the
        // shared list.
        void Yaz(string s) { lock (satirlar) satirlar.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {s}"); Console.WriteLine(s); }
        // The title is set before the try block so the finally block has a title even if
        // MevcutKurulum.Bul throws. The update branch overwrites it.
        var baslik = $"WelsaNex Forge {paket.Surum} sessiz kurulum";
        // kurucu stays null until the settings are built, so a failure while reading the key or
        // the settings file triggers no rollback.
        Kurucu? kurucu = null;
        try {
            var mevcut = MevcutKurulum.Bul();
            KurulumAyarlari ayar;
            if (mevcut.Guncelleme) {
                baslik = $"WelsaNex Forge {mevcut.Surum ?? "?"} → {paket.Surum} sessiz güncelleme";
                Yaz($"{baslik} · {Environment.MachineName}");
                if (ayarYolu != null) Yaz("WelsaNex Forge zaten kurulu: --ayar yok sayılır, ayarlar korunur.");
                if (anahtarArg != null) Yaz("WelsaNex Forge zaten kurulu: --anahtar yok sayılır, mevcut lisans korunur (değiştirmek için: Forge paneli › Ayarlar › Lisans).");
                // Güncellemede portu ve güvenlik duvarını mevcut kayıttan al.
                ayar = new KurulumAyarlari { Guncelleme = true, Port = mevcut.Port, GuvenlikDuvari = mevcut.KuralVar, KuralVardi = mevcut.KuralVar };
            } else {
                Yaz($"{baslik} · {Environment.MachineName}");
                // Only a first install needs the settings file; the update branch never reads it.
                if (ayarYolu == null)
                    throw new KurulumHatasi("WelsaNex Forge bu bilgisayarda kurulu değil.",
                        $"Sessiz ilk kurulum için ayar dosyası verin: --sessiz {(paket.Genel ? "--anahtar <lisans anahtarı> " : "")}--ayar ayar.json (biçim: BENIOKU / kurulum raporu). Ya da kurulum dosyasını çift tıklayıp sihirbazla kurun.");
                // The key is validated before AyarOku runs, so a bad key fails before the file is
                // read or a Logo connection is attempted.
                var anahtar = AnahtarOku(paket, mevcut, anahtarArg, Yaz);
                ayar = AyarOku(ayarYolu, mevcut, Yaz, anahtar);
            }
            // GunlukYazilsin is set to false, and the log is written once, in finally, from
            // satirlar.
            kurucu = new Kurucu(paket, ayar, Yaz) { GunlukYazilsin = false };
            foreach (var adim in kurucu.Adimlar()) {
                Yaz("• " + adim.Ad);
                // Each step's task is awaited synchronously and its progress callback is
                // discarded. A throwing step jumps to the catch block, which rolls back.
                adim.Is(_ => { }).GetAwaiter().GetResult();
            }
            // Tamamla is reached only after every step has finished without throwing.
            kurucu.Tamamla();
            Yaz($"WelsaNex Forge {paket.Surum} çalışıyor. Yönetim paneli: http://localhost:{ayar.Port} · API: http://{Environment.MachineName}:{ayar.Port}/api/v1");
            Yaz("Lisans denetleniyor (en çok 60 sn)…");
            var lisans = LisansDenetimi.BekleAsync(ayar.Port, TimeSpan.FromSeconds(60), CancellationToken.None).GetAwaiter().GetResult();
            // An unverified license only produces a warning; the method still returns 0.
            Yaz(lisans.Etkin == true ? "Lisans etkin." : "UYARI: " + LisansDenetimi.DogrulanamadiMetni + (lisans.Mesaj?.Length > 0 ? " (" + lisans.Mesaj + ")" : ""));
            return 0;
        } catch (Exception ex) {
            // The hint is appended only when the exception is a KurulumHatasi whose Ipucu is not
            // null.
            Yaz("HATA: " + ex.Message + (ex is KurulumHatasi { Ipucu: { } ipucu } ? " " + ipucu : ""));
            if (kurucu != null) {
                // A rollback failure is logged, and the return value stays 1.
                try { kurucu.GeriAl(); }
                catch (Exception gex) { Yaz("Geri alma tamamlanamadı: " + gex.Message); }
            }
            return 1;
        } finally {
            // Runs on both success and failure paths, so the log always receives the collected
            // lines.
            KurulumGunlugu.Yaz(baslik, satirlar);
        }
    }

    /// <summary>
    /// Settings-file errors carry no hint.
    /// </summary>
    private static KurulumHatasi Gecersiz(string mesaj) =>
        new("Ayar dosyası: " + mesaj, null);

    private static string? AnahtarOku(KurulumPaketi paket, MevcutKurulum mevcut, string? arg, Action<string> yaz) {
        // For a customer-specific package the argument is ignored, and null is returned as the
        // key.
        if (!paket.Genel) {
            if (arg != null) yaz("Kurulum dosyası müşteriye özel: --anahtar yok sayılır, dosyadaki lisans anahtarı kullanılır.");
            return null;
        }
        // A missing argument is cleaned as an empty string, so an absent key and a blank key are
        // handled alike.
        var anahtar = Anahtar.Temizle(arg ?? "");
        if (anahtar.Length == 0) {
            // Null here means the previous installation's key is kept.
            if (mevcut.LisansVar) { yaz("Lisans anahtarı verilmedi: önceki kurulumdaki anahtar kullanılır."); return null; }
            throw new KurulumHatasi("Lisans anahtarı verilmedi.", "Genel kurulum dosyasıyla sessiz ilk kurulumda anahtarı verin: --sessiz --anahtar <lisans anahtarı> --ayar ayar.json. Lisans anahtarınızı WelsaNex'dan alırsınız.");
        }
        if (!Anahtar.Gecerli(anahtar)) throw new KurulumHatasi("Lisans anahtarı biçimi tanınmadı.", "Anahtar 16–80 karakterdir; yalnız harf, rakam ve tire içerir. WelsaNex'dan aldığınız anahtarı eksiksiz verin.");
        yaz("Lisans anahtarı: " + Anahtar.Maske(anahtar));
        return anahtar;
    }

    // Bilinmeyen alanlar yok sayılır. lisansAnahtari, kesinleşmiş haliyle (AnahtarOku) verilir.
    public static KurulumAyarlari AyarOku(string yol, MevcutKurulum mevcut, Action<string> yaz, string? lisansAnahtari = null) {
        yol = Path.GetFullPath(yol);
        JsonObject kok;
        // A leading BOM is trimmed before parsing. A root that is not an object, such as an array,
        // throws a KurulumHatasi, which neither catch below handles.
        try { kok = JsonNode.Parse(File.ReadAllText(yol, Encoding.UTF8).TrimStart('\uFEFF')) as JsonObject ?? throw Gecersiz("JSON nesnesi değil."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new KurulumHatasi($"Ayar dosyası okunamadı: {yol} ({ex.Message})", null); }
        catch (System.Text.Json.JsonException ex) { throw Gecersiz("geçerli JSON değil (" + ex.Message + ")"); }
        yaz("Ayar dosyası: " + yol);
        var db = kok["db"] as JsonObject ?? throw Gecersiz("\"db\" yok.");
        // An empty or missing server falls back to localhost.
        var server = (Json.Str(db, "server") ?? "").Trim(); if (server.Length == 0) server = "localhost";
        // auth defaults to sql and is case-insensitive, so "Windows" is accepted.
        var auth = (Json.Str(db, "auth") ?? "sql").Trim().ToLowerInvariant();
        if (auth is not ("sql" or "windows")) throw Gecersiz("\"db.auth\" \"sql\" ya da \"windows\" olmalı.");
        bool windows = auth == "windows";
        var user = (Json.Str(db, "user") ?? "").Trim();
        // The password is not trimmed; spaces in it are kept.
        var password = Json.Str(db, "password") ?? "";
        if (!windows && user.Length == 0) throw Gecersiz("SQL kimliğinde \"db.user\" gerekli.");
        var database = (Json.Str(db, "database") ?? "").Trim();
        var parola = Json.Str(kok, "adminPassword") ?? "";
        // Example: a 7-character adminPassword is rejected.
        if (parola.Length < 8) throw Gecersiz("\"adminPassword\" en az 8 karakter olmalı.");
        int port = 7470;
        if (kok["port"] != null) {
            // If port is absent, 7470 is used. If it is present but not an integer, or outside
            // 1024–65535 (for example 80), it is rejected.
            if (Json.Int(kok, "port") is not { } p || p is < 1024 or > 65535) throw Gecersiz("\"port\" 1024 ile 65535 arasında bir sayı olmalı.");
            port = p;
        }
        var guvenlik = true;
        // guvenlikDuvari defaults to true when absent and must be a boolean when given.
        if (kok["guvenlikDuvari"] != null) {
            if (Json.Bool(kok, "guvenlikDuvari") is not { } kural) throw Gecersiz("\"guvenlikDuvari\" true ya da false olmalı.");
            guvenlik = kural;
        }
        try {
            // A listening port is an error only when Sistem.SurecVar returns false for the program
            // directory and "node". A NetworkInformationException skips the check entirely.
            if (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port) && !Sistem.SurecVar(Yerler.ProgramDizini, "node"))
                throw new KurulumHatasi($"{port} portu bu bilgisayarda başka bir program tarafından kullanılıyor.", "Ayar dosyasında başka bir \"port\" verin.");
        } catch (System.Net.NetworkInformation.NetworkInformationException) { }
        // Windows authentication passes an empty user and password.
        var girdi = new LogoGirisi(server, windows, windows ? "" : user, windows ? "" : password);
        yaz($"Logo bağlantısı deneniyor: {server} · {(windows ? "Windows kimliği (bu oturum)" : "SQL kullanıcısı " + user)}{(database.Length > 0 ? " · " + database : "")}");
        LogoSonucu sonuc;
        // Connection errors are turned into a single-line message so they fit one log line.
        try { sonuc = LogoBaglantisi.DeneAsync(girdi, database.Length > 0 ? database : null).GetAwaiter().GetResult(); }
        catch (Exception ex) { throw new KurulumHatasi(LogoBaglantisi.HataMetni(ex, girdi, LogoBaglantisi.SqlOrnekleri()).Replace("\n", " "), null); }
        // A requested database must match the one found, compared case-insensitively; otherwise
        // the databases that were found are listed.
        if (database.Length > 0 && !sonuc.Veritabani.Equals(database, StringComparison.OrdinalIgnoreCase))
            throw new KurulumHatasi($"{database} adlı Logo veritabanı bulunamadı ya da erişilemiyor. Bulunanlar: {string.Join(", ", sonuc.Veritabanlari)}.", null);
        yaz($"Bağlantı başarılı: {sonuc.SqlSurumu} · {sonuc.Veritabani} · {sonuc.Firmalar.Count} firma");
        // The comparisons are against false, so an unknown (null) result gives no warning.
        if (windows && (sonuc.YerelHizmetGirisi == false || sonuc.YerelHizmetKullanicisi == false))
            yaz($"UYARI: SQL Server'da LOCAL SERVICE ({Sistem.YerelHizmetAdi()}) için {(sonuc.YerelHizmetGirisi == false ? "giriş" : sonuc.Veritabani + " kullanıcısı")} yok; servis bu ayarla Logo'ya bağlanamaz. SQL Server kullanıcısı önerilir.");
        if (windows && !LogoBaglantisi.OdbcSurucusuVar())
            yaz("UYARI: Windows kimliği için gereken \"ODBC Driver 17 for SQL Server\" kurulu değil.");
        // All returns true for an empty firm list, so zero firms also triggers this warning.
        if (!windows && sonuc.Firmalar.All(f => f.Yazma != true))
            yaz($"UYARI: {user} kullanıcısının {sonuc.Veritabani} firmalarında yazma izni görünmüyor; Forge kayıt yazamaz.");
        // KuralVardi records whether a firewall rule already existed before this installation.
        return new KurulumAyarlari {
            Db = LogoBaglantisi.ForgeAyari(girdi, sonuc.Veritabani),
            YoneticiParolasi = parola,
            LisansAnahtari = lisansAnahtari,
            Port = port,
            GuvenlikDuvari = guvenlik,
            KuralVardi = mevcut.KuralVar,
        };
    }
}
