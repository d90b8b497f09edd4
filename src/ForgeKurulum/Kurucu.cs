/*
 * Installs or updates WelsaNex Forge as an ordered list of steps from Adimlar, each wrapped by
 * Yeni to run on a thread-pool task and log into satirlar. Every step sets a flag or saves the
 * prior state in shared fields, such as the old config text, task XML or firewall rule. GeriAl
 * reads those fields to undo only what actually happened, in reverse order. Tamamla deletes the
 * .eski copy of the old program folder and writes the log, so GeriAl can bring that folder back
 * only before Tamamla runs.
 */
using System.IO.Compression;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ForgeKurulum;

internal sealed record Adim(string Ad, Func<Action<string>, Task> Is);

/// <summary>Kurulum ve güncelleme adımları — Kaldirici'nın kaldırdıklarının tersi. Hata olursa GeriAl yapılanları geri alır.</summary>
internal sealed class Kurucu(KurulumPaketi paket, KurulumAyarlari ayar, Action<string> yaz)
{
    private const string Ad = "WelsaNex Forge";
    private const string KayitYolu = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WelsaNexForge";

    /// <summary>Kurucu kendi satırlarını kurulum günlüğüne yazsın mı (sessiz kurulum kendisi yazar).</summary>
    public bool GunlukYazilsin { get; init; } = true;

    /// <summary>
    /// Locked because Not runs on each step's pool thread as well as on the caller's thread through
    /// Yaz.
    /// </summary>
    private readonly List<string> satirlar = [];
    /// <summary>
    /// ayarYazildi, gorevKaydedildi, kuralEklendi and kayitYazildi are set before their change, so
    /// a change that fails halfway is still undone; durduruldu, eskiTasindi, dosyalarKuruldu and
    /// baslatildi are set only after their call returned.
    /// </summary>
    private bool durduruldu, eskiTasindi, dosyalarKuruldu, veriYeni, ayarYazildi, gorevKaydedildi, kuralEklendi, kayitYazildi, baslatildi;
    private string? eskiAyar, eskiGorev;
    private Sistem.Kural? eskiKural;

    private static string AyarYolu => Path.Combine(Yerler.VeriDizini, "config.json");

    private void Not(string s) { lock (satirlar) satirlar.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {s}"); }
    private void Yaz(string s) { Not(s); yaz(s); }

    /// <summary>
    /// The work runs on Task.Run, so blocking calls such as Baslat's polling stay off the caller's
    /// thread; each detail line goes both to the log and to the callback given when the step is
    /// run.
    /// </summary>
    private Adim Yeni(string ad, Action<Action<string>> @is) =>
        new(ad, ayrinti => Task.Run(() => { Not("• " + ad); @is(s => { Not(s); ayrinti(s); }); }));

    /// <summary>
    /// A first install without firewall gives five steps (files, settings, task, registry, start);
    /// an update with firewall gives six, starting with Durdur and skipping Ayarlar, so an existing
    /// config.json is left as it is.
    /// </summary>
    public IEnumerable<Adim> Adimlar()
    {
        if (ayar.Guncelleme) yield return Yeni("WelsaNex Forge durduruluyor", Durdur);
        yield return Yeni("Program dosyaları kopyalanıyor", ProgramDosyalari);
        if (!ayar.Guncelleme) yield return Yeni("Ayarlar yazılıyor", Ayarlar);
        yield return Yeni("Zamanlanmış görev kaydediliyor", Gorev);
        if (ayar.GuvenlikDuvari) yield return Yeni($"Güvenlik duvarı kuralı ekleniyor (TCP {ayar.Port})", Kural);
        yield return Yeni("Program Ekle/Kaldır kaydı yazılıyor", Kayit);
        yield return Yeni("WelsaNex Forge başlatılıyor", Baslat);
    }

    private void Durdur(Action<string> ayrinti)
    {
        Sistem.GorevDurdur(Ad);
        durduruldu = true;
        // Node processes under the program folder are closed so that the next step can move the
        // folder aside.
        Sistem.SurecleriKapat(Yerler.ProgramDizini, "node", ayrinti);
    }

    // Yeni dosyalar önce ".yeni"ye açılır; eski klasör ".eski"ye çekilir, Tamamla onu siler.
    private void ProgramDosyalari(Action<string> ayrinti)
    {
        // For C:\Program Files\WelsaNex Forge the work folders are the siblings WelsaNex
        // Forge.yeni and WelsaNex Forge.eski; leftovers from an earlier run are deleted first.
        string dizin = Yerler.ProgramDizini, yeni = dizin + ".yeni", eski = dizin + ".eski";
        Sistem.KlasorSil(yeni, ayrinti);
        Sistem.KlasorSil(eski, ayrinti);
        using (var zip = paket.Ac()) zip.ExtractToDirectory(yeni);
        // The running installer is copied into the new folder as well, and Kayit points
        // UninstallString at this copy with --kaldir.
        var kaldirici = Environment.ProcessPath!;
        File.Copy(kaldirici, Path.Combine(yeni, Path.GetFileName(kaldirici)));
        // Between these two moves no program folder exists; eskiTasindi is set only when there was
        // an old folder to move.
        if (Directory.Exists(dizin)) { Directory.Move(dizin, eski); eskiTasindi = true; }
        Directory.Move(yeni, dizin);
        dosyalarKuruldu = true;
        ayrinti(dizin);
    }

    // Yalnız ilk kurulumda: ayarlar dosyası parola içerir, izinleri önce daraltılır.
    private void Ayarlar(Action<string> ayrinti)
    {
        // Checked before the folder is created, so GeriAl deletes the whole data folder only when
        // this step made it.
        veriYeni = !Directory.Exists(Yerler.VeriDizini);
        Directory.CreateDirectory(Yerler.VeriDizini);
        // The folder is restricted before the password file is written, so the file inherits the
        // folder's rules.
        VeriIzinleriniAyarla(Yerler.VeriDizini);
        eskiAyar = File.Exists(AyarYolu) ? File.ReadAllText(AyarYolu) : null;
        // Existing keys are kept and only the four below are overwritten; a file whose root is not
        // an object starts from an empty one.
        var kok = (eskiAyar is null ? null : JsonNode.Parse(eskiAyar) as JsonObject) ?? [];
        kok["port"] = ayar.Port;
        kok["logo"] = ayar.Db;
        kok["adminPassword"] = ayar.YoneticiParolasi;
        // A key given in the settings wins over the embedded one; if both are null or empty, any
        // licenseKey already in the file stays.
        if ((ayar.LisansAnahtari ?? paket.LisansAnahtari) is { Length: > 0 } anahtar) kok["licenseKey"] = anahtar;
        ayarYazildi = true;
        File.WriteAllText(AyarYolu, kok.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        ayrinti(AyarYolu);
    }

    /// <summary>SYSTEM ve Yöneticiler tam denetim, LOCAL SERVICE değiştirme; üst klasörden kalıtım kesilir.</summary>
    public static void VeriIzinleriniAyarla(string dizin)
    {
        var guvenlik = new DirectorySecurity();
        // Inheritance is cut and inherited rules are dropped, so the three rules below make up the
        // whole list, and they pass down to files and subfolders.
        guvenlik.SetAccessRuleProtection(true, false);
        foreach (var (sid, hak) in new[] {
                     (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
                     (WellKnownSidType.LocalServiceSid, FileSystemRights.Modify) })
            guvenlik.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), hak,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(dizin).SetAccessControl(guvenlik);
    }

    // Açılışta LOCAL SERVICE olarak "node.exe ." çalışır; çökerse yeniden başlar, süre sınırı yok.
    private void Gorev(Action<string> ayrinti)
    {
        // Escaped because the path is inserted into XML, where an & must become &amp;.
        var dizin = SecurityElement.Escape(Yerler.ProgramDizini);
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Author>WelsaNex</Author><Description>WelsaNex Forge paneli ve API'si (port {ayar.Port})</Description></RegistrationInfo>
              <Triggers><BootTrigger><Enabled>true</Enabled></BootTrigger></Triggers>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>
              </Settings>
              <Actions><Exec><Command>"{dizin}\node.exe"</Command><Arguments>.</Arguments><WorkingDirectory>{dizin}</WorkingDirectory></Exec></Actions>
            </Task>
            """;
        var hesap = Sistem.YerelHizmetAdi();
        // The current task definition is saved; GeriAl registers it again, or deletes the task
        // when this is null.
        eskiGorev = Sistem.GorevXml(Ad);
        gorevKaydedildi = true;
        Sistem.GorevKaydet(Ad, xml, hesap);
        ayrinti($"\"{Ad}\" görevi: {hesap}");
    }

    private void Kural(Action<string> ayrinti)
    {
        // Any existing rule is saved and then replaced by one for the chosen port; GeriAl deletes
        // the new rule and adds the saved one back.
        eskiKural = Sistem.KuralBul(Ad);
        kuralEklendi = true;
        Sistem.KuralSil(Ad);
        Sistem.KuralEkle(Ad, "WelsaNex Forge paneli ve API'si", ayar.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), 0x7FFFFFFF); // tüm profiller
    }

    private void Kayit(Action<string> ayrinti)
    {
        // On an update GeriAl keeps this key, so values overwritten here stay even after a
        // rollback.
        kayitYazildi = true;
        using var k = Registry.LocalMachine.CreateSubKey(KayitYolu);
        k.SetValue("DisplayName", Ad);
        k.SetValue("DisplayVersion", paket.Surum);
        k.SetValue("Publisher", "WelsaNex");
        k.SetValue("InstallLocation", Yerler.ProgramDizini);
        k.SetValue("UninstallString", $"\"{Path.Combine(Yerler.ProgramDizini, Path.GetFileName(Environment.ProcessPath!))}\" --kaldir");
    }

    private void Baslat(Action<string> ayrinti)
    {
        Sistem.GorevBaslat(Ad);
        baslatildi = true;
        // Polls up to 30 times at 500 ms, about 15 seconds, then checks once more before failing
        // with a hint.
        for (int i = 0; i < 30 && !Sistem.GorevCalisiyor(Ad); i++) Thread.Sleep(500);
        if (!Sistem.GorevCalisiyor(Ad))
            throw new KurulumHatasi("WelsaNex Forge başlamadı.", "Görev Zamanlayıcı'da \"WelsaNex Forge\" görevinin geçmişine bakın.");
    }

    public void Tamamla()
    {
        Sistem.KlasorSil(Yerler.ProgramDizini + ".eski", Yaz);
        if (GunlukYazilsin) KurulumGunlugu.Yaz($"WelsaNex Forge {paket.Surum} {(ayar.Guncelleme ? "güncelleme" : "kurulum")}", satirlar);
    }

    /// <summary>Adımların yaptıklarını yeniden eskiye doğru geri alır.</summary>
    public void GeriAl()
    {
        // Undoes the steps in reverse order, each part only if its flag shows it happened.
        try
        {
            if (baslatildi) { Sistem.GorevDurdur(Ad); Sistem.SurecleriKapat(Yerler.ProgramDizini, "node", Yaz); }
            // The uninstall entry is removed only on a first install.
            if (kayitYazildi && !ayar.Guncelleme) Registry.LocalMachine.DeleteSubKeyTree(KayitYolu, throwOnMissingSubKey: false);
            if (kuralEklendi)
            {
                Sistem.KuralSil(Ad);
                if (eskiKural is { } k) Sistem.KuralEkle(Ad, k.Aciklama, k.Portlar, k.Profiller);
            }
            if (gorevKaydedildi)
            {
                if (eskiGorev is null) Sistem.GorevSil(Ad);
                else Sistem.GorevKaydet(Ad, eskiGorev, Sistem.YerelHizmetAdi());
            }
            // If this run created the data folder, the whole folder is deleted; otherwise
            // config.json is deleted when it did not exist before, or its old text is written
            // back.
            if (veriYeni) Sistem.KlasorSil(Yerler.VeriDizini, Yaz);
            else if (ayarYazildi && eskiAyar is null) File.Delete(AyarYolu);
            else if (ayarYazildi) File.WriteAllText(AyarYolu, eskiAyar);
            if (dosyalarKuruldu) Sistem.KlasorSil(Yerler.ProgramDizini, Yaz);
            // Deleted in every case, so leftovers from an extraction that failed before the swap
            // are removed too.
            Sistem.KlasorSil(Yerler.ProgramDizini + ".yeni", Yaz);
            if (eskiTasindi) Directory.Move(Yerler.ProgramDizini + ".eski", Yerler.ProgramDizini);
            // Runs last, after the old task definition and the old files are back in place.
            if (durduruldu) Sistem.GorevBaslat(Ad);
            Yaz("Yapılan değişiklikler geri alındı.");
        }
        finally
        {
            // In finally, so the log is written even when an undo action throws; the exception
            // still propagates.
            if (GunlukYazilsin) KurulumGunlugu.Yaz($"WelsaNex Forge {paket.Surum} kurulumu geri alındı", satirlar);
        }
    }
}
