/*
 * Integration tests for an uninstaller that run it under mono inside a throwaway home folder.
 * Install builds a fake installation: a shortcut, a company folder, registry key folders, and a
 * product folder holding a copy of the exe. Each test then runs the program, either as built or
 * from a copy already in the scratch TMPDIR. It then checks which items are gone and which
 * bystanders survive. Run requires exit code 0 and returns stdout, which the tests search for
 * messages. The constructor creates tmp and work before any run, and Dispose deletes the whole
 * scratch home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace uninstaller.Tests
{
    /// <summary>
    /// Each test starts the built uninstall.exe under mono as its own process, with HOME, TMPDIR and
    /// the working folder inside a fresh scratch folder, so Mono's registry and special folders are
    /// the scratch ones and the real home is never touched.
    /// </summary>
    public class UninstallTests : IDisposable
    {
        private static readonly string BUILT = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.exe");

        /// <summary>
        /// xUnit creates a new instance for each test, so the GUID gives every test its own home.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "uninstall-test-" + Guid.NewGuid());
        private string Temp => Path.Combine(home, "tmp");
        private string WorkingFolder => Path.Combine(home, "work");
        private string Desktop => Path.Combine(home, "Desktop");
        private string Shortcut => Path.Combine(Desktop, "SmartZone.lnk");
        // Mono's Programs and Start Menu folders are empty, so the company folder is the working folder's.
        private string CompanyEntry => Path.Combine(WorkingFolder, "Welrolia");
        private string Product => Path.Combine(home, ".local", "share", "Welrolia", "SmartZone");
        /// <summary>
        /// Mono keeps registry keys as lowercase folders here, while the program's messages name
        /// them in mixed case, as in "Software\WelroliaSmartZone".
        /// </summary>
        private string Keys => Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
        private string UninstallKeys => Path.Combine(Keys, "microsoft", "windows", "currentversion", "uninstall");

        public UninstallTests()
        {
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(WorkingFolder);
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Creates the items the uninstaller should remove, plus notes.txt and the "other" key,
        /// which AssertProductRemoved requires to survive. The exe copied into Product is what a
        /// run of BUILT looks for before handing off.
        /// </summary>
        private void Install()
        {
            Directory.CreateDirectory(Desktop);
            File.WriteAllText(Shortcut, "");
            File.WriteAllText(Path.Combine(Desktop, "notes.txt"), "");
            Directory.CreateDirectory(Path.Combine(CompanyEntry, "SmartZone"));
            Directory.CreateDirectory(Path.Combine(Keys, "welroliasmartzone"));
            Directory.CreateDirectory(Path.Combine(UninstallKeys, "welroliasmartzone"));
            Directory.CreateDirectory(Path.Combine(UninstallKeys, "other"));
            Directory.CreateDirectory(Product);
            File.Copy(BUILT, Path.Combine(Product, "uninstall.exe"));
        }

        /// <summary>Runs the program as a user would and returns what it printed; it must exit 0.</summary>
        private string Run(string exe)
        {
            // The path is quoted so one containing spaces stays a single argument. The working
            // directory matters because CompanyEntry sits under it.
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = WorkingFolder };
            startInfo.EnvironmentVariables["HOME"] = home;
            startInfo.EnvironmentVariables["TMPDIR"] = Temp;
            // Without these variables, the data and config folders Mono derives fall back under
            // HOME, which is where Product is built.
            startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
            startInfo.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(startInfo))
            {
                // Reading starts before waiting, so a full output pipe cannot stall the child
                // while WaitForExit blocks.
                var output = process.StandardOutput.ReadToEndAsync();
                // A 60-second limit turns a hang into a test failure.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                Assert.True(output.Wait(60000));
                return output.Result;
            }
        }

        /// <summary>
        /// The copy lives in TMPDIR, and its test checks removal right after exit, without the
        /// polling the hand-off test needs.
        /// </summary>
        private string RunFromTemp()
        {
            var copy = Path.Combine(Temp, "copy.exe");
            File.Copy(BUILT, copy);
            return Run(copy);
        }

        private void AssertProductRemoved()
        {
            Assert.False(File.Exists(Shortcut));
            Assert.False(Directory.Exists(Path.Combine(Keys, "welroliasmartzone")));
            Assert.False(Directory.Exists(Path.Combine(UninstallKeys, "welroliasmartzone")));
            Assert.False(Directory.Exists(Product));
            Assert.True(File.Exists(Path.Combine(Desktop, "notes.txt")));
            Assert.True(Directory.Exists(Path.Combine(UninstallKeys, "other")));
            // Only the product folder goes; its parent company data folder must stay.
            Assert.True(Directory.Exists(Path.GetDirectoryName(Product)));
        }

        [Fact]
        public void HandOffStartsATempCopyThatRemovesTheProduct()
        {
            Install();
            var output = Run(BUILT);

            // Hand-off leaves exactly one file in Temp, named by a GUID with an .exe extension,
            // and the output names it.
            var copy = Assert.Single(Directory.GetFiles(Temp));
            Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(copy), out _));
            Assert.Equal(".exe", Path.GetExtension(copy));
            Assert.Contains("Running uninstaller " + copy, output);
            // The started copy may still be working after Run returns. The loop waits up to 300 ×
            // 100 ms = 30 s for Product to disappear.
            for (var round = 0; round < 300 && Directory.Exists(Product); round++)
            {
                Thread.Sleep(100);
            }
            AssertProductRemoved();
            Assert.False(Directory.Exists(CompanyEntry));
        }

        [Fact]
        public void RemovalFromTempRemovesTheProduct()
        {
            Install();
            RunFromTemp();

            AssertProductRemoved();
            Assert.False(Directory.Exists(CompanyEntry));
        }

        [Fact]
        public void CompanionKeyKeepsTheCompanyFolder()
        {
            Install();
            // An extra company key makes the program keep the company folder, as the message and
            // the next asserts show.
            Directory.CreateDirectory(Path.Combine(Keys, "welroliacommandcenter"));
            var output = RunFromTemp();

            Assert.Contains("Skipping the removal of Welrolia and Welrolia", output);
            Assert.True(Directory.Exists(Path.Combine(CompanyEntry, "SmartZone")));
            AssertProductRemoved();
        }

        [Fact]
        public void NothingInstalledIsReportedAndExitsZero()
        {
            // With nothing installed, each item gets its own "Could not find" line, and Run still
            // requires exit 0.
            var output = RunFromTemp();
            Assert.Contains("Could not find " + Shortcut, output);
            Assert.Contains("Could not find Welrolia", output);
            Assert.Contains("Could not find Software\\WelroliaSmartZone:", output);
            Assert.Contains("Could not find Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WelroliaSmartZone:", output);
            Assert.Contains("Could not find " + Product, output);

            Install();
            // Without the product's uninstall.exe, BUILT reports it missing, starts no copy, and
            // leaves the shortcut and key in place.
            File.Delete(Path.Combine(Product, "uninstall.exe"));
            output = Run(BUILT);
            Assert.Contains("Could not find " + Path.Combine(Product, "uninstall.exe"), output);
            Assert.DoesNotContain("Running uninstaller", output);
            Assert.True(File.Exists(Shortcut));
            Assert.True(Directory.Exists(Path.Combine(Keys, "welroliasmartzone")));
        }
    }
}
