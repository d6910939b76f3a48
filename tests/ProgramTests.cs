/*
 * Runs the built program as a child process inside a fresh temporary folder that mimics Windows
 * user profiles, then checks its console output, its exit code and the files it leaves there. Run
 * builds the fake folder tree and places or removes the package next to the test binaries. It also
 * records the exit code for the test to read, and DeployedConfigs lists every config that was
 * written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace BralaTor
{
    // Una sola classe: i test non girano insieme, perché il programma termina ogni processo rustdesk.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, and the parent of its
        /// folder is taken as the repository root.
        /// </summary>
        static readonly string Repo = Path.GetDirectoryName(SourceDir());
        /// <summary>
        /// Every test uses this one file, and Run overwrites or deletes it before each launch.
        /// </summary>
        static readonly string Msi = Path.Combine(AppContext.BaseDirectory, "data", "rustdesk.msi");
        static readonly byte[] MsiSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose removes recursively.
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory().FullName;
        int exitCode;

        static string SourceDir([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        string Run(byte[] msi)
        {
            foreach (var profile in new[] { "alice", "bob", "All Users", "Default", "Default User" })
            {
                // On a Unix host, C:\Users is not a rooted path, so Combine creates a folder
                // literally named that under work; this is why the expected paths mix both
                // separators.
                Directory.CreateDirectory(Path.Combine(work, @"C:\Users", profile));
            }
            Directory.CreateDirectory(Path.Combine(work, @"C:\Windows\ServiceProfiles\LocalService"));
            if (msi == null)
            {
                File.Delete(Msi);
            }
            else
            {
                File.WriteAllBytes(Msi, msi);
            }

            // The working folder is work, so the paths the program writes to end up inside the
            // temporary tree.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "BralaTor.dll")}\"");
            start.WorkingDirectory = work;
            start.RedirectStandardOutput = true;
            // The stubs folder goes first so that commands looked up on PATH resolve there.
            start.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using var program = Process.Start(start);
            // The output is read to the end before WaitForExit so that a full pipe cannot block
            // the child.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            exitCode = program.ExitCode;
            return output;
        }

        string[] DeployedConfigs()
        {
            return Directory.GetFiles(work, "RustDesk2.toml", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(work, file)).OrderBy(file => file, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void InstallsAndRestartsRustDesk()
        {
            string output = Run(MsiSignature);

            Assert.EndsWith("Installazione, configurazione e riavvio completati.", output.TrimEnd());
            Assert.True(File.Exists(Path.Combine(work, @"C:\Program Files\RustDesk", "rustdesk.exe")));
            Assert.Contains("Avvio di RustDesk...", output);
        }

        [Fact]
        public void StopsRunningRustDesk()
        {
            using var rustdesk = Process.Start(Path.Combine(Repo, "stubs", "rustdesk"));

            Run(MsiSignature);

            Assert.True(rustdesk.HasExited);
        }

        [Fact]
        public void DeploysConfigToEveryProfileButTheExcludedOnes()
        {
            Run(MsiSignature);

            // All Users and Default User exist as profiles but must receive no config.
            string[] expected =
            {
                @"C:\Users/Default/AppData\Roaming\RustDesk\config/RustDesk2.toml",
                @"C:\Users/alice/AppData\Roaming\RustDesk\config/RustDesk2.toml",
                @"C:\Users/bob/AppData\Roaming\RustDesk\config/RustDesk2.toml",
                @"C:\Windows\ServiceProfiles\LocalService/AppData\Roaming\RustDesk\config/RustDesk2.toml",
            };
            Assert.Equal(expected, DeployedConfigs());
            byte[] source = File.ReadAllBytes(Path.Combine(Repo, "src", "data", "RustDesk2.toml"));
            Assert.All(expected, file => Assert.Equal(source, File.ReadAllBytes(Path.Combine(work, file))));
        }

        [Fact]
        public void StopsWhenThePackageIsMissing()
        {
            string output = Run(null);

            Assert.Contains("Errore: File MSI non trovato", output);
            Assert.Equal(1, exitCode);
            Assert.Empty(DeployedConfigs());
        }

        [Fact]
        public void StopsWhenThePackageIsNotAnMsi()
        {
            // Eight zero bytes are written as the package, and the run must report an installation
            // failure with code 1.
            string output = Run(new byte[8]);

            Assert.Contains("Errore: Installazione fallita, codice: 1", output);
        }
    }
}
