/*
 * Wraps the Windows facilities an installer needs. These are an admin check, message boxes, Task
 * Scheduler tasks and inbound firewall rules reached through late-bound COM, finding and killing
 * processes by image path, folder removal with a reboot-time fallback, and opening a URL as the
 * desktop user. Scheduler and firewall helpers create a new COM object on each call, and most
 * lookups report absence as null or false instead of throwing, so callers can probe before acting.
 * The process helpers match by a directory prefix and share one static flag for the
 * debug-privilege attempt. Errors meant for the user are raised as KurulumHatasi.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ForgeKurulum;

static class Sistem
{
    const uint QueryLimited = 0x1000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageNameW(nint process, int flags, char[] name, ref int size);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileExW(string mevcut, string? yeni, int bayraklar);

    /// <summary>
    /// True only when the current token is in the Administrators role; under UAC an admin account's
    /// filtered, non-elevated token returns false. TarayicidaAc uses this to decide whether to
    /// route through the desktop shell.
    /// </summary>
    public static bool Yonetici()
    {
        using var kimlik = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(kimlik).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Shows a blocking message box with no owner window; hata picks between two style flags, the
    /// first for errors and the second for information.
    /// </summary>
    public static void Mesaj(string metin, bool hata = true, string baslik = "UFlow Forge Kurulumu")
        => MessageBoxW(nint.Zero, metin, baslik, hata ? 0x10u : 0x40u);

    /// <summary>
    /// Resolves the LocalService SID to its account name through the OS, so the name follows the
    /// system's display language instead of being hard-coded.
    /// </summary>
    public static string YerelHizmetAdi()
    {
        try
        {
            var sid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return "NT AUTHORITY\\LOCAL SERVICE"; // üretici yedeği
        }
    }

    // ---- Görev Zamanlayıcı ----------------------------------------------

    static dynamic KokKlasor()
    {
        // Creates the Task Scheduler service object, connects to the local machine as the current
        // user and returns the root folder; each call opens a new connection and nothing is
        // cached.
        dynamic z = Activator.CreateInstance(
            Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new KurulumHatasi("Görev Zamanlayıcı'ya erişilemiyor."))!;
        z.Connect();
        return z.GetFolder("\\");
    }

    /// <summary>
    /// A missing task and scheduler COM failures both come back as null, so callers treat "not
    /// found" and "unreachable" alike.
    /// </summary>
    static dynamic? Gorev(string ad)
    {
        try
        {
            dynamic kok = KokKlasor();
            return kok.GetTask(ad);
        }
        catch (System.Runtime.InteropServices.COMException) { return null; }
        catch (FileNotFoundException) { return null; }
    }

    public static bool GorevVar(string ad) => Gorev(ad) is not null;

    public static string? GorevXml(string ad)
    {
        dynamic? g = Gorev(ad);
        return g is null ? null : (string)g.Xml;
    }

    public static bool GorevCalisiyor(string ad)
    {
        try
        {
            dynamic? g = Gorev(ad);
            // COM errors raised while reading State are caught below as well, so any scheduler
            // error reads as not running.
            return g is not null && (int)g.State == 4; // TASK_STATE_RUNNING
        }
        catch (System.Runtime.InteropServices.COMException) { return false; }
    }

    public static void GorevDurdur(string ad)
    {
        dynamic? g = Gorev(ad);
        // A missing task is a no-op.
        g?.Stop(0);
    }

    public static void GorevBaslat(string ad)
    {
        // Unlike the other task helpers, a missing task is an error here, raised with the task
        // name.
        dynamic g = Gorev(ad) ?? throw new KurulumHatasi($"\"{ad}\" görevi bulunamadı.");
        g.Run(null);
    }

    public static void GorevKaydet(string ad, string xml, string hesap)
    {
        // Registers the XML under the root folder, replacing a task of the same name; hesap is the
        // account the task runs as, and no password is passed.
        dynamic kok = KokKlasor();
        // 6 = TASK_CREATE_OR_UPDATE
        kok.RegisterTask(ad, xml, 6, hesap, null, 5, null);
    }

    public static void GorevSil(string ad)
    {
        // Existence is checked first so deleting a missing task returns quietly; the check and the
        // delete use separate scheduler connections.
        if (Gorev(ad) is null) return;
        dynamic kok = KokKlasor();
        kok.DeleteTask(ad, 0);
    }

    // ---- Windows Güvenlik Duvarı ----------------------------------------

    static dynamic Politika()
        => Activator.CreateInstance(
            Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
            ?? throw new KurulumHatasi("Windows Güvenlik Duvarı'na erişilemiyor."))!;

    /// <summary>
    /// Fields read back from an existing rule by KuralBul, with null port and description strings
    /// turned into empty ones.
    /// </summary>
    public sealed record Kural(string Portlar, int Profiller, string Aciklama);

    /// <summary>
    /// Returns null when the rule is missing, when Politika cannot create the policy object, or
    /// when a COM or argument error occurs while reading it.
    /// </summary>
    public static Kural? KuralBul(string ad)
    {
        try
        {
            dynamic p = Politika();
            dynamic k = p.Rules.Item(ad);
            string portlar = (string)k.LocalPorts ?? "";
            int profiller = (int)k.Profiles;
            string aciklama = (string)k.Description ?? "";
            return new Kural(portlar, profiller, aciklama);
        }
        catch (Exception e) when (e is COMException or FileNotFoundException or ArgumentException or KurulumHatasi)
        { return null; }
    }

    public static void KuralSil(string ad)
    {
        dynamic rules = Politika().Rules;
        // Removes the name again while KuralBul still finds a rule by it, up to 50 passes; each
        // check builds a new policy object.
        for (int i = 0; i < 50 && KuralBul(ad) is not null; i++)
            rules.Remove(ad);
    }

    /// <summary>
    /// Builds an enabled inbound TCP allow rule for the given ports and profile mask, groups it
    /// under UFlow and adds it; no rule of the same name is removed first.
    /// </summary>
    public static void KuralEkle(string ad, string aciklama, string portlar, int profiller)
    {
        dynamic k = Activator.CreateInstance(
            Type.GetTypeFromProgID("HNetCfg.FWRule")
            ?? throw new KurulumHatasi("Windows Güvenlik Duvarı'na erişilemiyor."))!;
        k.Name = ad;
        k.Description = aciklama;
        k.Grouping = "UFlow";
        k.Protocol = 6; // TCP
        k.LocalPorts = portlar;
        k.Direction = 1; // gelen
        k.Action = 1; // izin
        k.Profiles = profiller;
        k.Enabled = true;
        dynamic rules = Politika().Rules;
        rules.Add(k);
    }

    // ---- Süreç listesi ---------------------------------------------------

    static string? SurecYolu(int pid)
    {
        // A zero handle, from denied access or a process that has gone, yields null.
        var tut = OpenProcess(QueryLimited, false, pid);
        if (tut == nint.Zero) return null;
        try
        {
            // boyut enters as the buffer capacity and, on success, is rewritten to the path
            // length, which is how many chars are copied out; a path longer than 1024 chars makes
            // the call fail and return null.
            var ad = new char[1024];
            int boyut = ad.Length;
            return QueryFullProcessImageNameW(tut, 0, ad, ref boyut) ? new string(ad, 0, boyut) : null;
        }
        finally { CloseHandle(tut); }
    }

    // Başka oturumlardaki SYSTEM çalışanları normal kullanıcı-modu kapatılamaz;
    // hata ayıklama ayrıcalığı alındığında bunlar da aynı dizine bağlanıyor.
    static bool hataAyiklama;

    /// <summary>
    /// Kills each process with the given name whose image lies under dizin, except this process,
    /// and returns the count; progress and failures go to ayrinti. Each Process object is disposed
    /// as the loop moves on.
    /// </summary>
    public static int SurecleriKapat(string dizin, string ad, Action<string> ayrinti)
    {
        // The trailing backslash keeps a sibling folder from matching: for dizin "C:\UFlow" the
        // prefix is "C:\UFlow\", so "C:\UFlowX\a.exe" is left alone.
        string onek = dizin.TrimEnd('\\') + "\\";
        int kapatilan = 0;
        foreach (var surec in Process.GetProcessesByName(ad))
        {
            using (surec)
            {
                if (surec.Id == Environment.ProcessId) continue;
                var yol = SurecYolu(surec.Id);
                // The first unreadable path triggers one attempt to enable debug privilege and a
                // second lookup. The flag is static, so this happens at most once per run even if
                // it failed, and later unreadable processes are skipped.
                if (yol is null && !hataAyiklama)
                {
                    hataAyiklama = true;
                    try { Process.EnterDebugMode(); } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
                    yol = SurecYolu(surec.Id);
                }
                if (yol is null || !yol.StartsWith(onek, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    surec.Kill();
                    // The count and message follow whether or not the 10-second wait ended in
                    // time.
                    surec.WaitForExit(10000);
                    kapatilan++;
                    ayrinti($"Kapatıldı: {Path.GetFileName(yol)} (süreç {surec.Id})");
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    ayrinti($"Süreç {surec.Id} kapatılamadı: {e.Message}");
                }
            }
        }
        return kapatilan;
    }

    /// <summary>
    /// Same prefix match as SurecleriKapat, but it neither skips this process nor tries debug
    /// privilege, so processes whose path cannot be read count as absent.
    /// </summary>
    public static bool SurecVar(string dizin, string ad)
    {
        string onek = dizin.TrimEnd('\\') + "\\";
        foreach (var surec in Process.GetProcessesByName(ad))
        {
            using (surec)
            {
                var yol = SurecYolu(surec.Id);
                if (yol is not null && yol.StartsWith(onek, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    // ---- Kaldırma --------------------------------------------------------

    const int MoveFileDelayUntilReboot = 0x4;

    /// <summary>
    /// A null new name with the delay-until-reboot flag schedules deletion of the path at the next
    /// restart.
    /// </summary>
    public static bool YenidenBaslatmadaSil(string yol) => MoveFileExW(yol, null, MoveFileDelayUntilReboot);

    /// <summary>
    /// Returns true when the folder is absent or deleted. It tries a recursive delete deneme+1
    /// times, sleeping 500 ms after each failure but the last: the default 6 gives seven attempts
    /// and about three seconds of waiting. A negative deneme makes no attempt and returns false.
    /// </summary>
    public static bool KlasorSil(string dizin, Action<string>? ayrinti = null, int deneme = 6)
    {
        if (!Directory.Exists(dizin)) return true;
        for (int i = 0; i <= deneme; i++)
        {
            try
            {
                Directory.Delete(dizin, true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (i < deneme) { Thread.Sleep(500); continue; }
                // Yine de kullanımda olan dosya kaldıysa bir sonraki açılışta silinecek.
                int zorla = 0;
                try
                {
                    foreach (var dosya in Directory.EnumerateFiles(dizin, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            File.SetAttributes(dosya, FileAttributes.Normal);
                            File.Delete(dosya);
                        }
                        catch (Exception de) when (de is IOException or UnauthorizedAccessException)
                        {
                            YenidenBaslatmadaSil(dosya);
                            zorla++;
                        }
                    }
                    // Sorting by descending length puts children before parents, and the root
                    // comes last, so each folder is empty when reached unless something in it was
                    // left for reboot.
                    foreach (var d in Directory.EnumerateDirectories(dizin, "*", SearchOption.AllDirectories)
                                               .OrderByDescending(d => d.Length).Append(dizin))
                    {
                        try { Directory.Delete(d); }
                        catch (Exception de) when (de is IOException or UnauthorizedAccessException)
                        { YenidenBaslatmadaSil(d); }
                    }
                }
                catch (Exception we) when (we is IOException or UnauthorizedAccessException) { }
                ayrinti?.Invoke($"{dizin}: {zorla} dosya kullanımda; bilgisayar yeniden başlatılınca silinecek ({e.Message})");
                return false;
            }
        }
        return false;
    }

    // ---- Etkileşimli masaüstü kullanıcısına açtırma ----------------------

    public static void TarayicidaAc(string adres)
    {
        // When elevated, the URL goes to the desktop shell so it opens under the signed-in user's
        // token; any failure there falls through to a direct shell launch from this process.
        if (Yonetici())
        {
            try
            {
                dynamic kabuk = MasaustuKabugu();
                kabuk.ShellExecute(adres, "", "", "open", 1);
                return;
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                                    or InvalidCastException or InvalidOperationException
                                    or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            { }
        }
        using var surec = Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
    }

    // Masaüstünde açık bir dosya gezginine sorulur; o, onun sahibi olan kendi
    // kullanıcı simgesiyle açıyor.
    static dynamic MasaustuKabugu()
    {
        // Finds the desktop among the shell windows and asks it for its shell browser service. It
        // then takes the active view's item 0 object and returns that object's Application, which
        // offers ShellExecute. Failed HRESULTs become exceptions that TarayicidaAc catches.
        Guid clsidKabuk = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
        var kabuk = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(clsidKabuk, true)!)!;
        object oLoc = 0, oRoot = null!;
        if (kabuk.FindWindowSW(ref oLoc, ref oRoot, 8 /*SWC_DESKTOP*/, out _, 1 /*SWFO_NEEDDISPATCH*/,
                               out object? pdisp) != 0 || pdisp is null)
            throw new InvalidOperationException("Masaüstü kabuğu bulunamadı");

        Guid siid = new("4C96BE40-915C-11CF-99D3-00AA004AE837"), iid = typeof(IShellBrowser).GUID;
        Marshal.ThrowExceptionForHR(((IServiceProvider)pdisp).QueryService(ref siid, ref iid, out object gezgin));
        Marshal.ThrowExceptionForHR(((IShellBrowser)gezgin).QueryActiveShellView(out IShellView kabukGorunumu));
        Guid iidGovde = new("00020400-0000-0000-C000-000000000046");
        Marshal.ThrowExceptionForHR(kabukGorunumu.GetItemObject(0, ref iidGovde, out object govde));
        dynamic d = govde;
        return d.Application;
    }

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IServiceProvider { [PreserveSig] int QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject); }

    /// <summary>
    /// The underscore members are placeholders keeping vtable order so the one used method sits at
    /// its real slot; removing or reordering them would call the wrong method.
    /// </summary>
    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellBrowser { void _GetWindow(); void _ContextSensitiveHelp(); void _InsertMenusSB(); void _SetMenuSB(); void _RemoveMenusSB(); void _SetStatusTextSB(); void _EnableModelessSB(); void _TranslateAcceleratorSB(); void _BrowseObject(); void _GetViewStateStream(); void _GetControlWindow(); void _SendControlMsg(); [PreserveSig] int QueryActiveShellView(out IShellView ppshv); }

    [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellView { void _GetWindow(); void _ContextSensitiveHelp(); void _TranslateAccelerator(); void _EnableModeless(); void _UIActivate(); void _Refresh(); void _CreateViewWindow(); void _DestroyViewWindow(); void _GetCurrentInfo(); void _AddPropertySheetPages(); void _SaveViewState(); void _SelectItem(); [PreserveSig] int GetItemObject(uint uItem, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv); }

    /// <summary>
    /// Declared dual, so its slots follow the IDispatch ones; the placeholders keep FindWindowSW in
    /// place.
    /// </summary>
    [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IShellWindows { void _Count(); void _Item(); void _NewEnum(); void _Register(); void _RegisterPending(); void _Revoke(); void _OnNavigate(); void _OnActivated(); [PreserveSig] int FindWindowSW(ref object pvarLoc, ref object pvarLocRoot, int swClass, out int phwnd, int swfwOptions, [MarshalAs(UnmanagedType.IDispatch)] out object ppdispOut); }
}
