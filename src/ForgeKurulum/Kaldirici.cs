/*
 * Uninstalls the program. The public Kaldir wraps a private worker that runs these steps in order:
 * it removes the scheduled task, closes node processes under the program folder, deletes the
 * firewall rule and the Add/Remove Programs registry key, deletes the program folders, and deletes
 * the data folder only when asked. Each message goes to the caller's output and into a timestamped
 * list. In finally, that list is appended to the install log, which sits inside the data folder.
 * The log writer swallows its own failures, so logging never interrupts an uninstall.
 */
namespace ForgeKurulum;

/// <summary>Kurulum günlüğü — veri dizinindeki gunluk\kurulum.log dosyasına yazar.</summary>
internal static class KurulumGunlugu
{
    public static string Yol => Path.Combine(Yerler.VeriDizini, "gunluk", "kurulum.log");

    /// <summary>Satırları bir "---- zaman  başlık · kullanıcı · sürüm" başlığıyla günlüğe ekler. Yazılamayan durumlarda sessizce geçilir.</summary>
    public static void Yaz(string baslik, IEnumerable<string> satirlar)
    {
        try
        {
            var dizin = Path.GetDirectoryName(Yol)!;
            if (!Directory.Exists(dizin))
            {
                // Without administrator rights, a missing log folder is not created and the entry
                // is dropped.
                if (!Sistem.Yonetici()) return;
                // This is checked before CreateDirectory, which also creates the data folder, so
                // data permissions are set only on a freshly created data folder.
                bool yokBasta = !Directory.Exists(Yerler.VeriDizini);
                Directory.CreateDirectory(dizin);
                if (yokBasta) Kurucu.VeriIzinleriniAyarla(Yerler.VeriDizini);
            }
            var tumu = new List<string>
            {
                $"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss}  {baslik} · {Environment.UserDomainName}\\{Environment.UserName} · kurulum programı {Program.Surum}",
            };
            tumu.AddRange(satirlar);
            // UTF8Encoding(false) writes no byte order mark, so repeated appends never put marks
            // in the middle of the file.
            File.AppendAllLines(Yol, tumu, new System.Text.UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or KurulumHatasi or SystemException) { }
    }
}

/// <summary>Kaldırma — görev, süreçler, güvenlik duvarı kuralı, kayıt girişi, program dosyaları ve isteğe bağlı olarak veriler.</summary>
internal static class Kaldirici
{
    /// <summary>Satırları hem çağıranın çıktısına verir hem de zaman damgasıyla toplayıp sonunda kurulum günlüğüne yazar.</summary>
    public static bool Kaldir(bool veriyiSil, Action<string> disari, string mod)
    {
        var satirlar = new List<string>();
        // Each line gets its timestamp here, then is passed unchanged to disari.
        void yaz(string s) { lock (satirlar) satirlar.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {s}"); disari(s); }
        try
        {
            return Kaldir(veriyiSil, yaz);
        }
        catch (Exception ex)
        {
            yaz("HATA: " + ex.Message);
            // The error is recorded first so that it reaches the log in finally, and then rethrown
            // to the caller.
            throw;
        }
        finally
        {
            // When the data folder was deleted, nothing is written, so the log folder is not
            // recreated after an uninstall that removed data.
            if (Directory.Exists(Yerler.VeriDizini)) KurulumGunlugu.Yaz("WelsaNex Forge kaldırma (" + mod + ")", satirlar);
        }
    }

    private static bool Kaldir(bool veriyiSil, Action<string> yaz)
    {
        // 1) Zamanlanmış görev.
        try
        {
            if (Sistem.GorevVar("WelsaNex Forge"))
            {
                Sistem.GorevDurdur("WelsaNex Forge");
                Sistem.GorevSil("WelsaNex Forge");
                yaz("\"WelsaNex Forge\" görevi durduruldu ve silindi");
            }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or UnauthorizedAccessException)
        {
            // This is the only step whose failure aborts the uninstall. Later steps log their
            // failures and continue.
            throw new KurulumHatasi("\"WelsaNex Forge\" görevi silinemedi: " + e.Message, "Görev Zamanlayıcı (Task Scheduler) hizmeti çalışıyor olmalı.");
        }

        // 2) Süreçler.
        Sistem.SurecleriKapat(Yerler.ProgramDizini, "node", yaz);
        // This waits at most 10 × 500 ms = 5 s for node processes to exit before their files are
        // deleted.
        for (int sn = 0; sn < 10 && Sistem.SurecVar(Yerler.ProgramDizini, "node"); sn++) Thread.Sleep(500);

        // 3) Güvenlik duvarı kuralı.
        try
        {
            if (Sistem.KuralBul("WelsaNex Forge") is not null)
            {
                Sistem.KuralSil("WelsaNex Forge");
                yaz("Güvenlik duvarı kuralı silindi");
            }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or UnauthorizedAccessException)
        {
            yaz("Güvenlik duvarı kuralı silinemedi: " + e.Message);
        }

        // 4) Program Ekle/Kaldır girişi.
        try
        {
            // With throwOnMissingSubKey false, an absent key counts as success and the message is
            // still logged.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WelsaNexForge", throwOnMissingSubKey: false);
            yaz("Program Ekle/Kaldır kaydı silindi");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            yaz("Program Ekle/Kaldır kaydı silinemedi: " + e.Message);
        }

        // 5) Program dosyaları — .eski ve .yeni klasörleri de silinir.
        var hepsiSilindi = true;
        var calisanDosya = Environment.ProcessPath;
        // The trailing backslash keeps an installer running from a sibling folder such as
        // ProgramDizini.eski from matching the program folder.
        bool programDizinindeCalisiyor = calisanDosya is not null && calisanDosya.StartsWith(Yerler.ProgramDizini.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        if (programDizinindeCalisiyor) // çalışan dosya TEMP'e taşınır ve yeniden başlatmada silinir
        {
            try
            {
                var gecici = Path.Combine(Path.GetTempPath(), $"WelsaNexForgeKaldir-{Guid.NewGuid():N}.exe");
                // The running executable is moved out so that its folder can be deleted. If the
                // move fails, the error is ignored and KlasorSil deals with the file.
                File.Move(calisanDosya!, gecici);
                Sistem.YenidenBaslatmadaSil(gecici);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        foreach (var hedef in new[] { Yerler.ProgramDizini, Yerler.ProgramDizini + ".eski", Yerler.ProgramDizini + ".yeni" })
        {
            // &= keeps the result false once any folder fails.
            if (Directory.Exists(hedef)) hepsiSilindi &= Sistem.KlasorSil(hedef, yaz, 6);
        }
        yaz(hepsiSilindi ? "Program dosyaları silindi: " + Yerler.ProgramDizini
                     : "Bazı program dosyaları yeniden başlatmada silinecek");

        // 6) Ayarlar ve günlükler — yalnız veriyi silme seçilince.
        if (veriyiSil)
        {
            if (Directory.Exists(Yerler.VeriDizini))
            {
                // The data folder's result is also folded into the return value.
                hepsiSilindi &= Sistem.KlasorSil(Yerler.VeriDizini, yaz, 6);
                yaz("Ayarlar ve işlem günlükleri silindi: " + Yerler.VeriDizini);
            }
        }
        else if (Directory.Exists(Yerler.VeriDizini))
        {
            yaz("Ayarlar ve işlem günlükleri duruyor: " + Yerler.VeriDizini);
        }
        return hepsiSilindi;
    }
}
