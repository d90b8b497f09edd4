/*
 * Connects to a SQL Server instance, finds the databases that hold an L_CAPIFIRM table, and reads
 * the firms from the chosen one. It also builds a connection setting as JSON, turns connection
 * failures into user hints, and reads the local registry for installed SQL Server instances and
 * the ODBC driver. DeneAsync builds its connection with Baglanti and runs single-value queries
 * through TekDegerAsync. HataMetni matches the failed address against the instance list from
 * SqlOrnekleri to tell when TCP/IP is off.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace ForgeKurulum;

/// <summary>
/// Logo (LOGO v3) SQL Server veritabanını bulur, firmalarını listeler.
/// </summary>
internal static class LogoBaglantisi
{
    /// <summary>Yerel hizmet hesabının (NT AUTHORITY\LOCAL SERVICE) SID'si.</summary>
    private const string YerelHizmetSid = "0x010100000000000513000000";

    /// <summary>
    /// Builds the builder for one database. A blank or whitespace-only server name falls back to
    /// ".", the local default instance. With Windows authentication no user or password is set.
    /// Otherwise the user name is trimmed and the password is passed as typed.
    /// </summary>
    private static SqlConnectionStringBuilder Baglanti(LogoGirisi g, string veritabani)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = g.Sunucu.Trim().Length > 0 ? g.Sunucu.Trim() : ".",
            InitialCatalog = veritabani,
            TrustServerCertificate = true, // Logo kurulumlarında yerel örneğin TLS sertifikası güvenilir değil
            Encrypt = SqlConnectionEncryptOption.Optional,
            ConnectTimeout = 15,
            ApplicationName = "GalteLix",
            Pooling = false // tek kullanımlık
        };

        if (g.Windows)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = g.Kullanici.Trim();
            b.Password = g.Parola;
        }

        return b;
    }

    /// <summary>
    /// Runs one parameterised query and returns the first column of the first row. Following
    /// ExecuteScalar, the result is null when there are no rows and DBNull when the value is SQL
    /// NULL, so callers check both.
    /// </summary>
    private static async Task<object?> TekDegerAsync(SqlConnection c, string sql, CancellationToken ct, params (string, object?)[] p)
    {
        await using var cmd = new SqlCommand(sql, c);
        cmd.CommandTimeout = 60;

        foreach (var (ad, deger) in p) cmd.Parameters.AddWithValue(ad, deger);

        return await cmd.ExecuteScalarAsync(ct);
    }

    /// <summary>16.0 → "SQL Server 2022". Sürüm bildirilmiyorsa kendi sürüm numarası.</summary>
    private static string SurumAdi(string surum)
    {
        // Only the major part counts, and NumberStyles.None rejects signs and spaces. For example
        // "16.0.1000.6" gives 16, which maps to "SQL Server 2022". "9.00" gives 9, which has no
        // entry, so the result is "SQL Server 9.00". An empty string fails to parse, giving 0 and
        // "SQL Server ".
        var ana = int.TryParse(surum.Split('.')[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 0;

        var yil = ana switch
        {
            10 => "2008",
            11 => "2012",
            12 => "2014",
            13 => "2016",
            14 => "2017",
            15 => "2019",
            16 => "2022",
            17 => "2025",
            _ => ""
        };

        return yil.Length > 0 ? "SQL Server " + yil : "SQL Server " + surum;
    }

    public static async Task<LogoSonucu> DeneAsync(LogoGirisi g, string? veritabani, CancellationToken ct = default)
    {
        // Opens on master first, because the target database is not known until the scan below
        // picks one.
        await using var c = new SqlConnection(Baglanti(g, "master").ConnectionString);
        await c.OpenAsync(ct);

        // ---- Sürüm (16 = SQL Server 2022, 17 = 2025) -------------------------
        var surum = (await TekDegerAsync(c, "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64))", ct))?.ToString() ?? "";
        string sqlSurumu = SurumAdi(surum);

        // ---- Logo veritabanları ----------------------------------------------
        var tumDb = new List<string>();
        // Keeps only online databases (state 0) that this login can access. It skips the four
        // system databases, whose ids are 1 to 4.
        await using (var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4 AND HAS_DBACCESS(name) = 1 ORDER BY name", c))
        {
            cmd.CommandTimeout = 60;

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) tumDb.Add(r.GetString(0));
        }

        // Logo firmaları: dbo.L_CAPIFIRM tablosu
        var logoDb = new List<string>();
        foreach (var db in tumDb)
        {
            // QUOTENAME brackets the database name so the three-part name resolves even with
            // spaces or special characters. OBJECT_ID with 'U' yields NULL unless a user table
            // exists there.
            var tablo = await TekDegerAsync(c, "SELECT OBJECT_ID(QUOTENAME(@vt) + N'.dbo.L_CAPIFIRM', N'U')", ct,
                ("@vt", db));
            if (tablo is not null and not DBNull) logoDb.Add(db);
        }

        if (logoDb.Count == 0)
            throw new KurulumHatasi("Bu SQL Server'da Logo veritabanı bulunamadı.",
                "Logo başka bir SQL Server kullanıyorsa adını yazıp yeniden deneyin. SQL kullanıcısının Logo veritabanına erişim izni olmalıdır.");

        // İstenen veritabanı, yoksa "LOGODB", o da yoksa ilk Logo veritabanı seçilir.
        var secilen = logoDb.FirstOrDefault(x => x.Equals(veritabani, StringComparison.OrdinalIgnoreCase))
                      ?? logoDb.FirstOrDefault(x => x.Equals("LOGODB", StringComparison.OrdinalIgnoreCase))
                      ?? logoDb[0];

        // ---- Hizmet hesabı ayrıntısı -----------------------------------------
        // Yalnız bilgi amaçlı: eksik olması kurulumu engellemez.
        bool? yerelGiris = null;

        if (g.Windows)
        {
            // Runs before the database switch, because sys.server_principals is server-wide and
            // answers the same from any database.
            yerelGiris = Convert.ToInt32(await TekDegerAsync(c,
                $"SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.server_principals WHERE sid = {YerelHizmetSid}) THEN 1 ELSE 0 END", ct),
                System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        // ---- Firmalar (seçilen veritabanından) --------------------------------
        await c.ChangeDatabaseAsync(secilen, ct);

        var firmalar = new List<LogoFirma>();
        // For each firm this reads its number, name and period count. It also reads whether the
        // login may INSERT into that firm's CLCARD table, whose name uses the number zero-padded
        // to three digits. For example, firm 5 checks dbo.LG_005_CLCARD. HAS_PERMS_BY_NAME gives
        // NULL when the object cannot be resolved, and that becomes a null permission flag.
        await using (var cmd = new SqlCommand(
            """
            SELECT f.NR, f.NAME,
                   (SELECT COUNT(*) FROM L_CAPIPERIOD p WHERE p.FIRMNR = f.NR),
                   HAS_PERMS_BY_NAME(N'dbo.LG_' + RIGHT('000' + CAST(f.NR AS varchar(4)), 3) + N'_CLCARD', N'OBJECT', N'INSERT')
            FROM L_CAPIFIRM f ORDER BY f.NR
            """, c))
        {
            cmd.CommandTimeout = 60;

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                firmalar.Add(new LogoFirma(
                    Convert.ToInt32(r.GetValue(0)),
                    r.IsDBNull(1) ? "" : (Convert.ToString(r.GetValue(1)) ?? "").Trim(),
                    Convert.ToInt32(r.GetValue(2)),
                    r.IsDBNull(3) ? null : Convert.ToInt32(r.GetValue(3)) == 1));
            }
        }

        // Kullanıcı nesnesi seçili veritabanı bağlamıyla aranır.
        bool? yerelKullanici = null;

        // Must run after ChangeDatabaseAsync, because sys.database_principals lists users of the
        // current database only.
        if (g.Windows)
        {
            yerelKullanici = Convert.ToInt32(await TekDegerAsync(c,
                $"SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = {YerelHizmetSid}) THEN 1 ELSE 0 END", ct),
                System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        // This check comes after all queries, so an empty firm table still costs the full round
        // trip before the error.
        if (firmalar.Count == 0)
            throw new KurulumHatasi($"{secilen} veritabanında Logo firması tanımlı değil.", null);

        return new LogoSonucu
        {
            Veritabanlari = logoDb,
            Veritabani = secilen,
            Firmalar = firmalar,
            SqlSurumu = sqlSurumu,
            YerelHizmetGirisi = yerelGiris,
            YerelHizmetKullanicisi = yerelKullanici
        };
    }

    /// <summary>Kullanıcıya gösterilecek bağlantı hata metni (ön koşul vb.).</summary>
    public static string HataMetni(Exception e, LogoGirisi g, IReadOnlyList<SqlOrnegi> ornekler)
    {
        // Setup errors already carry their own text, and their optional hint is appended after a
        // space.
        if (e is KurulumHatasi k)
            return k.Ipucu is null ? k.Message : k.Message + " " + k.Ipucu;

        var mesaj = e.Message;
        var sayi = e is SqlException se ? se.Number : 0;
        var ornek = ornekler.FirstOrDefault(o => o.Adres.Equals(g.Sunucu.Trim(), StringComparison.OrdinalIgnoreCase));

        // Checks are tried in order: login failure first, then a known local instance with TCP
        // off, then error 4060, then a generic server-name hint. The instance match compares the
        // typed address with the patterns from SqlOrnekleri, for example "localhost\LOGO".
        string ipucu =
            sayi == 18456 || mesaj.Contains("Login failed", StringComparison.OrdinalIgnoreCase)
                ? (g.Windows
                    ? "Windows oturumunuzun bu SQL Server'a giriş izni yok. SQL Server kullanıcısıyla deneyin."
                    : "Kullanıcı adı ya da parola hatalı; ya da SQL Server'da \"SQL Server kimlik doğrulaması\" kapalı.")
                : ornek is not null && !ornek.TcpAcik
                    ? "Bu SQL Server'da TCP/IP kapalı. SQL Server Configuration Manager › SQL Server Network Configuration " +
                      "bölümünde TCP/IP'yi açıp SQL Server hizmetini yeniden başlatın (WelsaNex Forge TCP ile bağlanır)."
                    : sayi == 4060
                        ? "Bu kullanıcının veritabanına erişim izni yok."
                        : "Sunucu adını denetleyin. Adlandırılmış örneklerde (ör. SUNUCU\\LOGO) SQL Server Browser hizmeti çalışıyor ve TCP/IP açık olmalıdır.";

        // Line breaks are flattened so the driver message fits on the single detail line. Anything
        // over 220 characters is cut and ends with an ellipsis.
        var ayrinti = mesaj.Replace("\r", " ").Replace("\n", " ");
        if (ayrinti.Length > 220) ayrinti = ayrinti[..220] + "…";

        return "SQL Server'a bağlanılamadı. " + ipucu + "\n" + ayrinti;
    }

    /// <summary>
    /// Forge'a yazılacak "logo" ayarı. Adres parçalanır:
    /// "DB1,1234" → server+port, "DB1\LOGO" → server+instance, yerel örnek → localhost.
    /// </summary>
    public static JsonObject ForgeAyari(LogoGirisi g, string veritabani)
    {
        var sunucu = g.Sunucu.Trim();
        // The "tcp:" prefix is dropped before parsing, so "tcp:DB1,1500" yields server DB1 and
        // port 1500.
        if (sunucu.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) sunucu = sunucu[4..];

        int? port = null;

        var vi = sunucu.LastIndexOf(',');
        // Only the last comma counts, and the port must be 1 to 65535. Otherwise the whole text
        // stays as the server name.
        if (vi > 0 && int.TryParse(sunucu[(vi + 1)..].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536)
        {
            port = p;
            sunucu = sunucu[..vi].Trim();
        }

        string? ornek = null;
        var si = sunucu.IndexOf('\\');
        if (si > 0)
        {
            ornek = sunucu[(si + 1)..].Trim();
            sunucu = sunucu[..si].Trim();
        }

        // Local aliases become "localhost". For example ".\MSSQLSERVER" becomes server localhost
        // with instance MSSQLSERVER, and that instance is dropped below.
        if (sunucu is "" or "." or "(local)" or "(LOCAL)") sunucu = "localhost";

        var o = new JsonObject { ["server"] = sunucu };
        // A port takes precedence, so "DB1\LOGO,1500" writes server DB1 and port 1500 with no
        // instance.
        if (port is not null) o["port"] = port;
        else if (!string.IsNullOrEmpty(ornek) && !ornek.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)) o["instance"] = ornek;
        o["database"] = veritabani;
        o["auth"] = g.Windows ? "windows" : "sql";
        if (!g.Windows) { o["user"] = g.Kullanici.Trim(); o["password"] = g.Parola; }

        return o;
    }

    /// <summary>
    /// Kurulu SQL sunuculara (yerel) örnekler: kayıt defterindeki örnek adı → sunucu adres kalıbı.
    /// </summary>
    public static List<SqlOrnegi> SqlOrnekleri()
    {
        var r = new List<SqlOrnegi>();

        // The 64-bit view is read before the 32-bit one. Because names already listed are skipped,
        // an instance found in both keeps its 64-bit entry.
        foreach (var gorunum in (RegistryView[])[RegistryView.Registry64, RegistryView.Registry32])
        {
            try
            {
                using var ana = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum);
                using var liste = ana.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");

                // Any registry access error in one view is swallowed by the catch below, so the
                // other view is still tried.
                if (liste is null) continue;

                foreach (var ad in liste.GetValueNames())
                {
                    if (r.Any(o => o.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase))) continue;

                    // Örneğin kayıt anahtarı adı (ör. MSSQL16.LOGO); TCP durumu ve sabit port buradan okunur.
                    var anahtarAdi = liste.GetValue(ad) as string;
                    // TCP counts as enabled unless the registry holds an integer Enabled value of
                    // 0.
                    var aktif = true;
                    string? port = null;

                    if (anahtarAdi is not null)
                    {
                        using var tcp = ana.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + anahtarAdi + @"\MSSQLServer\SuperSocketNetLib\Tcp");
                        if (tcp?.GetValue("Enabled") is int etkin) aktif = etkin != 0;
                        using var ip = tcp?.OpenSubKey("IPAll");
                        // A list such as "1500,1501" keeps only its first port, "1500".
                        port = (ip?.GetValue("TcpPort") as string)?.Split(',')[0].Trim();
                    }

                    // Adlandırılmış örnekler için desteklenen adres: Ad,Port
                    // (Browser + TCP otomatik port: localhost\LOGO — port biliniyorsa onu yazarız).
                    var varsayilan = ad.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
                    var portluMu = int.TryParse(port, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0;
                    // For example, the default instance on port 1433 or with no fixed port gives
                    // "localhost", and on port 1500 gives "localhost,1500". A named instance LOGO
                    // gives "localhost,50000" with a fixed port 50000, or "localhost\LOGO" without
                    // one.
                    var kalip = varsayilan
                        ? (portluMu && p != 1433 ? $"localhost,{p}" : "localhost")
                        : (portluMu ? $"localhost,{p}" : $"localhost\\{ad}");

                    r.Add(new SqlOrnegi(ad, kalip, aktif));
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
            }
        }

        // The default instance is listed first, and the rest follow by name, ignoring case.
        return r.OrderBy(o => o.Ad.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(o => o.Ad, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>ODBC Driver 17 for SQL Server kurulu mu.</summary>
    public static bool OdbcSurucusuVar()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");

            // Only the presence of the named value is checked, not its content.
            return k?.GetValue("ODBC Driver 17 for SQL Server") is not null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return true; // denetim yapılamıyor
        }
    }

}
