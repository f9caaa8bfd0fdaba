// Stands in for Squirrel.Windows' EasyModeMixin (the package is not served): the running program's
// shortcuts on the desktop and in the Start menu, made through the Windows shell.
using System;
using System.IO;
using System.Reflection;

namespace Squirrel
{
    public static class EasyModeMixin
    {
        public static void CreateShortcutForThisExe(this UpdateManager This)
        {
            var exe = Environment.ProcessPath;
            var shellType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
            if (exe == null || shellType == null)
                return;

            var shell = Activator.CreateInstance(shellType);
            foreach (var path in shortcutPaths(This))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var linkType = link.GetType();
                // The shortcut points straight at the running exe, unlike Squirrel.Windows, whose
                // shortcuts start Update.exe with --processStart.
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
        }

        public static void RemoveShortcutForThisExe(this UpdateManager This)
        {
            foreach (var path in shortcutPaths(This))
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        private static string[] shortcutPaths(UpdateManager manager)
        {
            var name = manager.ApplicationName + ".lnk";
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name)
            };
        }
    }
}
