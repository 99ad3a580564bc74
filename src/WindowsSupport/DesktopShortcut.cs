/*
 * Writes a .lnk shortcut that launches the current executable with the --run argument, its working
 * directory set to the executable's folder and its icon taken from the executable. The
 * parameterless Create targets the current user's desktop directory, and the internal overload
 * accepts any directory. Every shortcut property is set by late-bound reflection calls on the COM
 * objects, and nothing is written until Save runs after all properties are set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelteLin.WindowsSupport
{
    // Put an executable on the signed-in user's desktop through the
    // WScript.Shell COM object.
    public static class DesktopShortcut
    {
        public static string Create()
        {
            return Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        internal static string Create(string directory)
        {
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            // The directory is resolved to an absolute path, and the shortcut always gets the same
            // fixed file name inside it.
            var path = Path.Combine(Path.GetFullPath(directory), "TELTELIN Remote Helper.lnk");
            object shell = null, shortcut = null;
            try
            {
                // Passing true makes GetTypeFromProgID throw when the ProgID is not registered
                // instead of returning null.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                shortcut = shell.GetType().InvokeMember(
                    "CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var type = shortcut.GetType();
                type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { executable });
                type.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { "--run" });
                type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut,
                    new object[] { Path.GetDirectoryName(executable) });
                // The executable's own embedded icon at index 0.
                type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { executable + ",0" });
                type.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "TELTELIN Remote Helper" });
                type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                // The returned value is the absolute path of the saved .lnk file.
                return path;
            }
            finally
            {
                // Release both COM objects.
                if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
                // The release runs whether Save succeeded or not, and only for objects actually
                // created.
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
