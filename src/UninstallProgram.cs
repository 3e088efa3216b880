/*
 * Uninstalls the demo for the current user. Unless told to skip it, it first asks the user to
 * confirm. It then stops running instances, deletes the desktop and Start menu shortcuts and the
 * per-user uninstall registry entry, and empties the install folder except for this running
 * remover exe. A hidden, delayed cmd process then removes the folder itself. Main sets this order:
 * KillRunning runs before any file deletion so the demo exe is no longer locked. Each step
 * swallows its own errors so later steps still run; any other exception reaches the outer catch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vae430Demo
{
    internal static class UninstallProgram
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The first argument is the install folder. Without it, the remover's own folder is
            // used with trailing separators trimmed, so "C:\Apps\Demo\" becomes "C:\Apps\Demo".
            string installDir = args != null && args.Length > 0
                ? args[0]
                : AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // A second argument of "--yes", in any case, skips the confirmation. It only counts
            // when a folder argument is also given.
            bool silent = args != null && args.Length > 1 && string.Equals(args[1], "--yes", StringComparison.OrdinalIgnoreCase);

            if (!silent)
            {
                DialogResult response = MessageBox.Show(
                    "Uninstall VAE-430 Demo from:\r\n\r\n" + installDir + "\r\n\r\nThe demo program and its shortcuts will be removed. No instrument settings or test data are stored by this demo.",
                    "VAE-430 Demo",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (response != DialogResult.Yes)
                {
                    return;
                }
            }

            try
            {
                KillRunning(Path.Combine(installDir, "VAE-430 Demo.exe"));
                DeleteShortcuts();

                try
                {
                    // Passing false means a missing key raises no error, and any other failure is
                    // ignored as well.
                    Registry.CurrentUser.DeleteSubKeyTree(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\VAE-430 Demo", false);
                }
                catch
                {
                }

                // The remover's own exe is skipped below because a running exe cannot be deleted;
                // the delayed cmd removes it later.
                string selfPath = Path.GetFullPath(Application.ExecutablePath);
                if (Directory.Exists(installDir))
                {
                    foreach (string file in Directory.GetFiles(installDir))
                    {
                        if (!string.Equals(Path.GetFullPath(file), selfPath, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(file); } catch { }
                        }
                    }

                    foreach (string directory in Directory.GetDirectories(installDir))
                    {
                        try { Directory.Delete(directory, true); } catch { }
                    }
                }

                // A path containing a quote or percent sign would break the quoted cmd argument,
                // so no delayed removal starts and the emptied folder stays behind.
                if (installDir.IndexOfAny(new char[] { '"', '%' }) < 0)
                {
                    // The ping to localhost waits about one second so this remover can exit first
                    // and release its own exe before rmdir removes the folder. cmd runs in the temp
                    // folder, as a current directory inside the install folder would keep it in use.
                    ProcessStartInfo cleanup = new ProcessStartInfo(
                        "cmd.exe",
                        "/c ping -n 2 127.0.0.1 >nul & rmdir /s /q \"" + Path.GetFullPath(installDir) + "\"");
                    cleanup.WorkingDirectory = Path.GetTempPath();
                    cleanup.CreateNoWindow = true;
                    cleanup.UseShellExecute = false;
                    cleanup.WindowStyle = ProcessWindowStyle.Hidden;
                    Process.Start(cleanup);
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message together with the folder so the user can finish the
                // removal by hand.
                MessageBox.Show(
                    "The demo could not be removed completely.\r\n\r\n" + ex.Message + "\r\n\r\nYou can delete this folder manually:\r\n" + installDir,
                    "VAE-430 Demo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private static void KillRunning(string exePath)
        {
            try
            {
                // Matches by process name, so instances started from any folder are stopped, not
                // only the one at exePath.
                foreach (Process process in Process.GetProcessesByName("VAE-430 Demo"))
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                }

                if (File.Exists(exePath))
                {
                    // The short pause gives killed processes time to release the exe before it is
                    // deleted; it is skipped when the exe is already absent.
                    Thread.Sleep(300);
                }
            }
            catch
            {
            }
        }

        private static void DeleteShortcuts()
        {
            // Covers only the current user's desktop and Start menu Programs folder; a missing
            // shortcut is simply passed over.
            string[] shortcuts = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VAE-430 Demo.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VAE-430 Demo.lnk")
            };

            foreach (string shortcut in shortcuts)
            {
                try
                {
                    if (File.Exists(shortcut))
                    {
                        File.Delete(shortcut);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
