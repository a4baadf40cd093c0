using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace uninstaller
{
    class Program
    {
        private const string COMPANY = "Welrolia";
        private const string PUBLIC_NAME = "SmartZone";
        /// <summary>
        /// The company and product names are joined with no separator to form one key name.
        /// </summary>
        private const string HKCU_SOFTWARE_KEY = "Software\\" + COMPANY + PUBLIC_NAME;
        private const string HKCU_UNINSTALLER_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + COMPANY + PUBLIC_NAME;

        private static readonly string DESKTOP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        private static readonly string DESKTOP_SHORTCUT = Path.Combine(DESKTOP_PATH, string.Format("{0}.lnk", PUBLIC_NAME));

        private static readonly string PROGRAMS_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        private static readonly string PROGRAMS_ENTRY = Path.Combine(PROGRAMS_PATH, COMPANY);

        private static readonly string START_MENU_PATH = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        private static readonly string START_MENU_ENTRY = Path.Combine(START_MENU_PATH, COMPANY);

        private static readonly string LOCAL_APP_DATA_PATH = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// The application folder sits under the company folder in local app data. Only the product
        /// subfolder is deleted, so the company folder remains.
        /// </summary>
        private static readonly string APPLICATION_PATH = Path.Combine(LOCAL_APP_DATA_PATH, COMPANY, PUBLIC_NAME);

        // Paths necessary for self-deletion
        private static readonly string APPLICATION_RUNTIME_PATH = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string USER_TEMP_PATH = Path.GetTempPath();

        // Program uninstallers share functionality. These two constants are used to enable/disable that functionality based on which uninstaller is being used.
        private const bool SMARTZONE_UNINSTALLER = true;
        private const bool COMMAND_CENTER_UNINSTALLER = !SMARTZONE_UNINSTALLER;

        /// <summary>
        /// Returns true only when the companion's settings key opens read-only. Any exception
        /// counts as not installed.
        /// </summary>
        static bool CommandCenterInstalled()
        {
            var installed = false;

            try
            {
                installed = Registry.CurrentUser.OpenSubKey(@"Software\WelroliaCommandCenter", false) != null;
            }
            catch (Exception)
            {
            }
            return installed;
        }

        /// <summary>
        /// Same check against this product's own settings key.
        /// </summary>
        static bool SmartZoneInstalled()
        {
            var installed = false;

            try
            {
                installed = Registry.CurrentUser.OpenSubKey(HKCU_SOFTWARE_KEY, false) != null;
            }
            catch (Exception)
            {
            }
            return installed;
        }

        private static void Main(string[] args)
        {
            // Both paths end with a directory separator and are compared exactly, case included.
            // Only a copy started from the temp folder gets past this block, so the original in
            // the application folder never deletes itself.
            if (APPLICATION_RUNTIME_PATH.Equals(USER_TEMP_PATH) == false)
            {
                // The uninstaller is not being executed from the user temporary directory,
                // so copy the uninstaller there and execute it from that location.
                // Then this copy of the uninstaller can continue without running into
                // issues with deleting itself while it's still using files from that folder.

                var uninstallerPath = Path.Combine(APPLICATION_PATH, "uninstall.exe");
                if (File.Exists(uninstallerPath))
                {
                    // A fresh GUID name keeps earlier leftover copies from colliding, since
                    // File.Copy without overwrite throws if the target exists.
                    var fileName = string.Format("{0}.exe", Guid.NewGuid());
                    var tempPath = Path.Combine(USER_TEMP_PATH, fileName);
                    File.Copy(uninstallerPath, tempPath);
                    var attempts = 0;
                    // Waits at most 10 one-second rounds for the copy to appear, then launches it
                    // regardless.
                    while ((File.Exists(tempPath) == false) && (attempts < 10))
                    {
                        Console.WriteLine(string.Format("Waiting for {0} to copy. ({1})", tempPath, attempts + 1));
                        Thread.Sleep(1000);
                        attempts += 1;
                    }
                    Console.WriteLine(string.Format("Running uninstaller {0}", tempPath));
                    // Runs the temp copy directly and hidden, passing it this process's id. That copy
                    // then sees its base directory equal to the temp path and does the removal.
                    ProcessStartInfo startInfo = new ProcessStartInfo() { CreateNoWindow = true, UseShellExecute = false, FileName = tempPath, Arguments = Process.GetCurrentProcess().Id.ToString(), WindowStyle = ProcessWindowStyle.Hidden };
                    Process.Start(startInfo);
                }
                else
                {
                    Console.WriteLine(string.Format("Could not find {0}", uninstallerPath));
                }

                // Don't execute the actual deletion code from this location and exit gracefully
                Environment.Exit(0);
            }

            if (File.Exists(DESKTOP_SHORTCUT) == true)
            {
                File.Delete(DESKTOP_SHORTCUT);
            }
            else
            {
                Console.WriteLine(string.Format("Could not find {0}", DESKTOP_SHORTCUT));
            }

            // The program and start-menu folders are named after the company and are shared with
            // the companion product, so they are kept while its registry key exists.
            if (CommandCenterInstalled() == false)
            {
                if (Directory.Exists(PROGRAMS_ENTRY) == true)
                {
                    Directory.Delete(PROGRAMS_ENTRY, true);
                }
                else
                {
                    Console.WriteLine(string.Format("Could not find {0}", PROGRAMS_ENTRY));
                }

                if (Directory.Exists(START_MENU_ENTRY) == true)
                {
                    Directory.Delete(START_MENU_ENTRY, true);
                }
                else
                {
                    Console.WriteLine(string.Format("Could not find {0}", START_MENU_ENTRY));
                }
            }
            else
            {
                Console.WriteLine(string.Format("Skipping the removal of {0} and {1} since Command Center is installed", PROGRAMS_ENTRY, START_MENU_ENTRY));
            }

            try
            {
                // DeleteSubKeyTree throws when the key is absent. Each key has its own try, so a
                // missing settings key still lets the uninstall entry be removed.
                Registry.CurrentUser.DeleteSubKeyTree(HKCU_SOFTWARE_KEY);
            }
            catch (Exception exception)
            {
                Console.WriteLine(string.Format("Could not find {0}: {1}", HKCU_SOFTWARE_KEY, exception));
            }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(HKCU_UNINSTALLER_KEY);
            }
            catch (Exception exception)
            {
                Console.WriteLine(string.Format("Could not find {0}: {1}", HKCU_UNINSTALLER_KEY, exception));
            }

            // The installed folder, which holds uninstall.exe, is removed last, after the registry
            // entries that point into it and once the original started from it has exited.
            if (args.Length > 0)
            {
                try
                {
                    var original = Process.GetProcessById(int.Parse(args[0]));
                    while (original.HasExited == false)
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (ArgumentException)
                {
                    // The original has already exited.
                }
            }

            if (Directory.Exists(APPLICATION_PATH) == true)
            {
                Directory.Delete(APPLICATION_PATH, true);
            }
            else
            {
                Console.WriteLine(string.Format("Could not find {0}", APPLICATION_PATH));
            }

            Environment.Exit(0);
        }
    }
}
