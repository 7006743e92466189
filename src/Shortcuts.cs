/*
 * Creates and removes Windows .lnk shortcuts that start this program, either plainly or with
 * --launch for one profile. Paths come from a special folder plus a fixed file name, so Rename and
 * Delete find the same files that CreateForProfile made. The files are written through the
 * WScript.Shell COM object, called by late binding.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tandem
{
    internal static class Shortcuts
    {
        public static string ForProfile(Profile p, Environment.SpecialFolder folder)
        {
            // For a profile named Work on the desktop this gives the desktop folder plus "Claude -
            // Work.lnk".
            return Path.Combine(Environment.GetFolderPath(folder), "Claude - " + p.Name + ".lnk");
        }

        public static string ForApp(Environment.SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(folder), AppInfo.Title + ".lnk");
        }

        public static void CreateForProfile(Profile p, Environment.SpecialFolder folder)
        {
            // The name is wrapped in quotes, so "Work 2" reaches Program as one argument after
            // --launch.
            Create(ForProfile(p, folder), "--launch \"" + p.Name + "\"",
                "Open Claude with the '" + p.Name + "' account");
        }

        public static void CreateForApp(Environment.SpecialFolder folder)
        {
            // With no arguments the shortcut opens the window.
            Create(ForApp(folder), "", AppInfo.Tagline);
        }

        // Makes the .lnk file through WScript.Shell
        private static void Create(string lnkPath, string arguments, string description)
        {
            string exe = Application.ExecutablePath;

            // Late binding through the ProgID and reflection needs no interop reference, and every
            // call below goes through InvokeMember.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try
            {
                object lnk = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });

                Type lnkType = lnk.GetType();
                lnkType.InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { exe });
                lnkType.InvokeMember("Arguments",
                    System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { arguments });
                lnkType.InvokeMember("WorkingDirectory",
                    System.Reflection.BindingFlags.SetProperty, null, lnk,
                    new object[] { Path.GetDirectoryName(exe) });
                lnkType.InvokeMember("Description",
                    System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { description });
                // The ",0" suffix picks the first icon stored in the program file.
                lnkType.InvokeMember("IconLocation",
                    System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { exe + ",0" });
                lnkType.InvokeMember("Save",
                    System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
            }
            finally
            {
                // The shell object is released in finally, so it is freed even when a call above
                // throws.
                Marshal.FinalReleaseComObject(shell);
            }
        }

        // Deletes the old-name shortcut if there was one, then makes the new one
        public static void Rename(Profile p, string oldName)
        {
            // The temporary profile exists only so that ForProfile builds the file name for the
            // old name.
            Profile old = new Profile { Name = oldName, Dir = p.Dir };
            Environment.SpecialFolder[] folders = {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Startup
            };
            foreach (Environment.SpecialFolder folder in folders)
            {
                string path = ForProfile(old, folder);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    // A new shortcut is made only in a folder that held the old one, so renaming
                    // never adds shortcuts that were not there before.
                    CreateForProfile(p, folder);
                }
            }
        }

        // Removes a profile's shortcuts
        public static void Delete(Profile p)
        {
            // Only the desktop and Startup folders are checked, and a folder with no shortcut is
            // skipped.
            Environment.SpecialFolder[] folders = {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Startup
            };
            foreach (Environment.SpecialFolder folder in folders)
            {
                string path = ForProfile(p, folder);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
