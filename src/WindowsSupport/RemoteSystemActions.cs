using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport {

public static class RemoteSystemActions {
    private const int ShowMinimised = 6;
    private static void ShowDesktop(Func<bool> allowed) {
        IntPtr shell = GetShellWindow();
        // Enumeration stops as soon as the action is no longer allowed or the desktop is no longer
        // interactive. The desktop and taskbar classes are skipped so they stay visible, and
        // ShowWindowAsync keeps a hung window from stalling the loop.
        EnumWindows((window, parameter) => { if (!allowed() || !DesktopContext.IsInteractive()) return false; if (window == shell || !IsWindowVisible(window) || IsIconic(window)) return true; StringBuilder name = new StringBuilder(256); GetClassName(window, name, name.Capacity); string className = name.ToString(); if (className == "Progman" || className == "WorkerW" || className == "Shell_TrayWnd" || className == "Shell_SecondaryTrayWnd") return true; ShowWindowAsync(window, ShowMinimised); return true; }, IntPtr.Zero);
    }
    /// <summary>
    /// Only these four action names are accepted; Run refuses anything else.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter); [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window); [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window); [DllImport("user32.dll")] private static extern IntPtr GetShellWindow(); [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int length); [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command); private delegate bool WindowVisitor(IntPtr window, IntPtr parameter); internal static bool Supported(string action) { return action == "control-panel" || action == "desktop" || action == "cmd" || action == "explorer"; }
    public static bool Run(string action, Func<bool> allowed, Action<string> launch, Action desktop) {
        // Both the allow list and allowed() are checked before anything starts. Executables come
        // from the Windows and System folders, not a PATH lookup.
        if (!Supported(action) || !allowed()) return false;
        if (action == "desktop") desktop();
        else if (action == "explorer") launch(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
        else launch(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), action == "cmd" ? "cmd.exe" : "control.exe"));
        return true;
    }
    public static bool Execute(string action, Func<bool> allowed) {
        // "/d" makes cmd skip AutoRun commands. The Process handle is disposed at once and the
        // started program keeps running. The result is true only if the action is still allowed
        // afterwards, and launch errors return false.
        try { return Run(action, allowed, path => { using (Process process = Process.Start(new ProcessStartInfo(path, action == "cmd" ? "/d" : "") { UseShellExecute = true })) { } }, () => { ShowDesktop(allowed); }) && allowed(); }
        catch (System.ComponentModel.Win32Exception) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
}
