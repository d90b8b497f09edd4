// Yer tutucu: Logo'nun SQL Server'ı. Bu makinelerde SQL Server yok; LogoBaglantisi.DeneAsync'in
// SQL kimliğiyle gönderdiği deyimleri, yanlarındaki JSON verisinden ve girilen kullanıcıya göre
// hesaplayarak yanıtlayacak kadar TDS konuşur (şifreleme yok, Windows kimliği yok).
// Kullanım: SqlSunucusu PORT veri.json — yalnız 127.0.0.1'i dinler.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ForgeKurulum;

internal sealed record SqlVerisi(string Surum, List<SqlGirisi> Girisler, List<SqlVeritabani> Veritabanlari);
internal sealed record SqlGirisi(string Ad, string Parola, List<string> Veritabanlari, List<string> Yazma);
internal sealed record SqlVeritabani(string Ad, List<SqlFirma>? Firmalar);
internal sealed record SqlFirma(int Nr, string Ad, int Donem);

internal sealed class SqlSunucusu(SqlVerisi veri)
{
    private static readonly StringComparer Harfsiz = StringComparer.OrdinalIgnoreCase;
    private static readonly byte[] Harmanlama = [0x09, 0x04, 0xD0, 0x00, 0x34]; // Latin1_General_CI_AS

    private SqlGirisi? giris;
    private string db = "master";

    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Kullanım: SqlSunucusu PORT veri.json");
            return 2;
        }
        Console.WriteLine($"SQL Server yer tutucusu dinliyor: 127.0.0.1,{Baslat(port, args[1])}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Dinlemeye başlar (port 0: boş bir port) ve dinlenen portu döner.</summary>
    public static int Baslat(int port, string veriYolu)
    {
        var veri = JsonSerializer.Deserialize<SqlVerisi>(File.ReadAllText(veriYolu), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var dinleyici = new TcpListener(IPAddress.Loopback, port);
        dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var istemci = await dinleyici.AcceptTcpClientAsync();
                _ = Task.Run(() => new SqlSunucusu(veri).Hizmet(istemci));
            }
        });
        return ((IPEndPoint)dinleyici.LocalEndpoint).Port;
    }

    private async Task Hizmet(TcpClient istemci)
    {
        using var _ = istemci;
        var akis = istemci.GetStream();
        try
        {
            while (true)
            {
                var (tur, ileti) = await Oku(akis);
                var w = new BinaryWriter(new MemoryStream());
                switch (tur)
                {
                    case 0x12: w.Write(OnGiris()); break;
                    case 0x10: Giris(w, ileti); break;
                    case 0x01: Deyim(w, Encoding.Unicode.GetString(ileti.AsSpan(BitConverter.ToInt32(ileti, 0))), null); break;
                    case 0x03: Rpc(w, ileti); break;
                    // An attention message gets no reply here, whereas SQL Server answers it with
                    // a DONE token that carries the attention-acknowledged bit.
                    default: continue; // dikkat (iptal) iletisi vb.
                }
                await Gonder(akis, ((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (IOException) { } // istemci bağlantıyı kapattı
    }

    // ---- Paketler: başlık (tür, durum, büyük-uçlu uzunluk, ...) + gövde; durum bit 0 = iletinin sonu.

    private static async Task<(byte, byte[])> Oku(NetworkStream akis)
    {
        var ileti = new MemoryStream();
        var baslik = new byte[8];
        do
        {
            await akis.ReadExactlyAsync(baslik);
            var govde = new byte[BinaryPrimitives.ReadUInt16BigEndian(baslik.AsSpan(2)) - 8];
            await akis.ReadExactlyAsync(govde);
            ileti.Write(govde);
        } while ((baslik[1] & 1) == 0);
        return (baslik[0], ileti.ToArray());
    }

    private static async Task Gonder(NetworkStream akis, byte[] veri)
    {
        const int En = 4088;
        for (int i = 0, no = 1; ; no++)
        {
            int n = Math.Min(En, veri.Length - i);
            bool son = i + n == veri.Length;
            var paket = new byte[8 + n];
            paket[0] = 0x04;
            paket[1] = (byte)(son ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)paket.Length);
            paket[6] = (byte)no;
            veri.AsSpan(i, n).CopyTo(paket.AsSpan(8));
            await akis.WriteAsync(paket);
            if (son) return;
            i += n;
        }
    }

    // ---- Giriş

    // VERSION ve ENCRYPTION = NOT_SUP: istemci TLS'e geçmez.
    private byte[] OnGiris()
    {
        var v = Version.Parse(veri.Surum);
        return [0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build, 0, 0, 0x02];
    }

    private void Giris(BinaryWriter w, byte[] m)
    {
        // LOGIN7: dizgeler başından (konum, karakter sayısı) çiftleri; kullanıcı 40, parola 44, veritabanı 68.
        byte[] Parca(int yer) => m.AsSpan(BitConverter.ToUInt16(m, yer), BitConverter.ToUInt16(m, yer + 2) * 2).ToArray();
        var ad = Encoding.Unicode.GetString(Parca(40));
        var parola = Encoding.Unicode.GetString(Parca(44).Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray());
        giris = veri.Girisler.FirstOrDefault(g => Harfsiz.Equals(g.Ad, ad) && g.Parola == parola);
        if (giris is null)
        {
            Hata(w, 18456, $"Login failed for user '{ad}'.");
            return;
        }
        var istenen = Encoding.Unicode.GetString(Parca(68));
        db = istenen.Length > 0 ? istenen : "master";
        VeritabaniDegisti(w, db, "master");
        Uzunluklu(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Harmanlama.Length); t.Write(Harmanlama); t.Write((byte)0); });
        var v = Version.Parse(veri.Surum);
        Uzunluklu(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
            BDizge(t, "Microsoft SQL Server");
            t.Write([(byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build]);
        });
        Bitti(w, 0, 0);
    }

    // ---- Deyimler

    private IEnumerable<SqlVeritabani> Erisilen() =>
        veri.Veritabanlari.Where(d => giris!.Veritabanlari.Contains(d.Ad, Harfsiz)).OrderBy(d => d.Ad, Harfsiz);

    private void Deyim(BinaryWriter w, string sql, string? vt)
    {
        // Statements are matched by substring rather than parsed, and anything unrecognised gets
        // error 50000, whereas SQL Server would run it.
        if (giris is null) Hata(w, 18456, "Login failed.");
        else if (sql.Contains("SERVERPROPERTY('ProductVersion')", StringComparison.OrdinalIgnoreCase))
            Tablo(w, [("", false)], [[veri.Surum]]);
        else if (sql.Contains("FROM sys.databases", StringComparison.OrdinalIgnoreCase))
            Tablo(w, [("name", false)], Erisilen().Select(d => new object?[] { d.Ad }));
        else if (sql.Contains("OBJECT_ID(", StringComparison.OrdinalIgnoreCase) && sql.Contains("L_CAPIFIRM", StringComparison.OrdinalIgnoreCase))
        {
            var logo = Erisilen().FirstOrDefault(d => Harfsiz.Equals(d.Ad, vt) && d.Firmalar is not null);
            // Answers with 1000 plus the database's list position, or NULL, rather than a real
            // object id.
            Tablo(w, [("", true)], [[logo is null ? null : 1000 + veri.Veritabanlari.IndexOf(logo)]]);
        }
        else if (Regex.Match(sql, @"^\s*use\s+\[(.+)\]\s*;?\s*$", RegexOptions.IgnoreCase) is { Success: true } use)
        {
            var ad = use.Groups[1].Value.Replace("]]", "]");
            if (Erisilen().FirstOrDefault(d => Harfsiz.Equals(d.Ad, ad)) is not { } hedef)
                Hata(w, 911, $"Database '{ad}' does not exist. Make sure that the name is entered correctly.");
            else
            {
                VeritabaniDegisti(w, hedef.Ad, db);
                db = hedef.Ad;
                Bitti(w, 0, 0);
            }
        }
        else if (sql.Contains("FROM L_CAPIFIRM", StringComparison.OrdinalIgnoreCase)
                 && veri.Veritabanlari.FirstOrDefault(d => Harfsiz.Equals(d.Ad, db))?.Firmalar is { } firmalar)
        {
            var yazma = giris.Yazma.Contains(db, Harfsiz) ? 1 : 0;
            Tablo(w, [("NR", true), ("NAME", false), ("", true), ("", true)],
                firmalar.OrderBy(f => f.Nr).Select(f => new object?[] { f.Nr, f.Ad, f.Donem, yazma }));
        }
        else Hata(w, 50000, "SQL Server yer tutucusu bu deyimi tanımıyor: " + sql);
    }

    // sp_executesql (RPC 10): ilk parametre deyim, sonra @params ve @vt — hepsi NVARCHAR ya da NTEXT.
    private void Rpc(BinaryWriter w, byte[] m)
    {
        int i = BitConverter.ToInt32(m, 0);
        // Only sp_executesql called by procedure id passes here, whereas SQL Server also accepts
        // other procedures and calls by name.
        if (BitConverter.ToUInt16(m, i) != 0xFFFF || BitConverter.ToUInt16(m, i + 2) != 10)
        {
            Hata(w, 50000, "SQL Server yer tutucusu yalnız sp_executesql çağrısını tanır.");
            return;
        }
        i += 6;
        var degerler = new List<(string Ad, string? Deger)>();
        while (i < m.Length)
        {
            var ad = Encoding.Unicode.GetString(m, i + 1, m[i] * 2);
            i += 1 + m[i] * 2 + 1;
            byte tur = m[i++];
            string? deger = null;
            if (tur == 0xE7 && BitConverter.ToUInt16(m, i) == 0xFFFF) // NVARCHAR(MAX): parçalı (PLP)
            {
                i += 7;
                bool bos = BitConverter.ToUInt64(m, i) == ulong.MaxValue;
                i += 8;
                var parcalar = new MemoryStream();
                for (int n; !bos && (n = BitConverter.ToInt32(m, i)) > 0; i += 4 + n) parcalar.Write(m, i + 4, n);
                if (!bos) { i += 4; deger = Encoding.Unicode.GetString(parcalar.ToArray()); }
            }
            else if (tur == 0xE7)
            {
                i += 7;
                int n = BitConverter.ToUInt16(m, i);
                i += 2;
                if (n != 0xFFFF) { deger = Encoding.Unicode.GetString(m, i, n); i += n; }
            }
            else if (tur == 0x63) // NTEXT
            {
                i += 9;
                int isaret = m[i++];
                if (isaret > 0)
                {
                    i += isaret + 8;
                    int n = BitConverter.ToInt32(m, i);
                    deger = Encoding.Unicode.GetString(m, i + 4, n);
                    i += 4 + n;
                }
            }
            else
            {
                Hata(w, 50000, $"SQL Server yer tutucusu 0x{tur:X2} türündeki parametreyi tanımıyor.");
                return;
            }
            degerler.Add((ad, deger));
        }
        Deyim(w, degerler[0].Deger ?? "", degerler.FirstOrDefault(d => d.Ad == "@vt").Deger);
    }

    // ---- Belirteçler

    private static void BDizge(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    private static void Uzunluklu(BinaryWriter w, byte belirtec, Action<BinaryWriter> icerik)
    {
        var ic = new MemoryStream();
        icerik(new BinaryWriter(ic));
        w.Write(belirtec);
        w.Write((ushort)ic.Length);
        w.Write(ic.ToArray());
    }

    private static void VeritabaniDegisti(BinaryWriter w, string yeni, string eski) =>
        Uzunluklu(w, 0xE3, t => { t.Write((byte)1); BDizge(t, yeni); BDizge(t, eski); });

    private static void Bitti(BinaryWriter w, ushort durum, long satir)
    {
        w.Write((byte)0xFD);
        w.Write(durum);
        w.Write((ushort)0xC1);
        w.Write(satir);
    }

    private static void Hata(BinaryWriter w, int no, string mesaj)
    {
        Uzunluklu(w, 0xAA, t =>
        {
            t.Write(no);
            t.Write((byte)1);
            t.Write((byte)(no == 18456 ? 14 : 16));
            t.Write((ushort)mesaj.Length);
            t.Write(Encoding.Unicode.GetBytes(mesaj));
            BDizge(t, "SQLYERTUTUCU");
            BDizge(t, "");
            t.Write(1);
        });
        Bitti(w, 0x02, 0);
    }

    // Sütunlar INTN (sayı) ya da NVARCHAR; satırdaki null, NULL olarak gider.
    private static void Tablo(BinaryWriter w, (string Ad, bool Sayi)[] sutunlar, IEnumerable<object?[]> satirlar)
    {
        w.Write((byte)0x81);
        w.Write((ushort)sutunlar.Length);
        foreach (var (ad, sayi) in sutunlar)
        {
            w.Write(0u);
            w.Write((ushort)1); // boş olabilir
            if (sayi) { w.Write((byte)0x26); w.Write((byte)4); }
            else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Harmanlama); }
            BDizge(w, ad);
        }
        long sayac = 0;
        foreach (var satir in satirlar)
        {
            sayac++;
            w.Write((byte)0xD1);
            for (int k = 0; k < sutunlar.Length; k++)
            {
                switch (satir[k])
                {
                    case int n: w.Write((byte)4); w.Write(n); break;
                    case string s: var b = Encoding.Unicode.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); break;
                    default: if (sutunlar[k].Sayi) w.Write((byte)0); else w.Write((ushort)0xFFFF); break;
                }
            }
        }
        Bitti(w, 0x10, sayac);
    }
}
