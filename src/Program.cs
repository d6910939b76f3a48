using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Linq;

namespace BralaTor
{
    class Program
    {
        static void Main(string[] args)
        {
            // The order matters: RustDesk is stopped before the config is copied, so a running
            // instance cannot hold or rewrite the file. The first exception skips every later
            // step.
            try
            {
                InstallRustDesk();
                StopRustDeskProcesses();
                StopRustDeskService();
                CopyConfigurationFiles();
                RestartRustDesk();
                Console.WriteLine("Installazione, configurazione e riavvio completati.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore: " + ex.Message);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Fails before anything changes if the MSI is missing from the "data" folder next to the
        /// executable.
        /// </summary>
        static void InstallRustDesk()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.Combine(appDir, "data");
            string msiPath = Path.Combine(dataDir, "rustdesk.msi");

            if (!File.Exists(msiPath))
            {
                throw new FileNotFoundException($"File MSI non trovato: {msiPath}");
            }

            Console.WriteLine("Installazione di RustDesk...");
            var installProcess = new Process();
            installProcess.StartInfo.FileName = "msiexec.exe";
            // /qn runs without any UI and /norestart stops the installer from rebooting the
            // machine itself.
            installProcess.StartInfo.Arguments = $"/i \"{msiPath}\" /qn /norestart";
            installProcess.StartInfo.UseShellExecute = false;
            installProcess.Start();
            installProcess.WaitForExit();

            // Any other nonzero code aborts the run, and Main then sets exit code 1.
            if (installProcess.ExitCode != 0 && installProcess.ExitCode != 3010) // 3010: installato, riavvio richiesto
            {
                throw new Exception($"Installazione fallita, codice: {installProcess.ExitCode}");
            }

            Thread.Sleep(5000); // Attendi l'inizializzazione
        }

        static void StopRustDeskProcesses()
        {
            Console.WriteLine("Terminazione dei processi RustDesk...");
            foreach (var process in Process.GetProcessesByName("rustdesk"))
            {
                try
                {
                    // Kill can fail if the process has already exited or access is denied.
                    // Failures are ignored so the other processes are still attempted.
                    process.Kill();
                }
                catch
                {
                    // Ignora errori di terminazione
                }
            }
            Thread.Sleep(2000);
        }

        static void StopRustDeskService()
        {
            try
            {
                ServiceController sc = new ServiceController("RustDesk");
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Arresto del servizio RustDesk...");
                    sc.Stop();
                    // This throws a timeout after 10 seconds. The catch below only logs it, just
                    // like a missing service.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Servizio RustDesk non trovato o errore nell'arresto: " + ex.Message);
            }
        }

        static void CopyRustDeskConfig(string profileRoot)
        {
            string configDir = Path.Combine(profileRoot, @"AppData\Roaming\RustDesk\config");
            if (!Directory.Exists(configDir))
            {
                Console.WriteLine($"Creazione directory: {configDir}");
                Directory.CreateDirectory(configDir);
            }

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.Combine(appDir, "data");
            string sourceToml = Path.Combine(dataDir, "RustDesk2.toml");
            // A missing source file is only logged and does not throw, so the other profiles are
            // still processed.
            if (!File.Exists(sourceToml))
            {
                Console.WriteLine($"File di configurazione non trovato: {sourceToml}");
                return;
            }

            string destToml = Path.Combine(configDir, "RustDesk2.toml");
            Console.WriteLine($"Copia configurazione in: {configDir}");
            // Overwrites any existing RustDesk2.toml.
            File.Copy(sourceToml, destToml, true);
        }

        static void CopyConfigurationFiles()
        {
            Console.WriteLine("Applicazione della configurazione per i profili utente...");

            string usersDir = @"C:\Users";
            // Includi "Default" e "Default User" come esclusioni separate
            string[] excludedProfiles = { "All Users", "Default", "Default User" };

            // This throws if C:\Users does not exist, which ends the whole run through Main's
            // catch.
            foreach (var profileDir in Directory.GetDirectories(usersDir))
            {
                string profileName = Path.GetFileName(profileDir);
                // "Default" is skipped here because it is handled once below. New user profiles
                // are created from it, so they start with this config.
                if (excludedProfiles.Contains(profileName, StringComparer.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"Saltato profilo: {profileName}");
                    continue;
                }
                Console.WriteLine($"Applicazione configurazione per: {profileName}");
                CopyRustDeskConfig(profileDir);
            }

            // Applica configurazione al profilo Default
            string defaultProfile = Path.Combine(usersDir, "Default");
            if (Directory.Exists(defaultProfile))
            {
                Console.WriteLine("Applicazione configurazione per il profilo Default...");
                CopyRustDeskConfig(defaultProfile);
            }
            else
            {
                Console.WriteLine("Cartella Default non trovata.");
            }

            // Applica configurazione a LocalService
            string localServiceProfile = @"C:\Windows\ServiceProfiles\LocalService";
            if (Directory.Exists(localServiceProfile))
            {
                Console.WriteLine("Applicazione configurazione per LocalService...");
                // The profile used by services running as LocalService.
                CopyRustDeskConfig(localServiceProfile);
            }
            else
            {
                Console.WriteLine("Cartella LocalService non trovata.");
            }
        }

        static void RestartRustDesk()
        {
            bool serviceStarted = false;

            // Tenta di avviare tramite servizio
            try
            {
                var sc = new ServiceController("RustDesk");
                Console.WriteLine("Riavvio del servizio RustDesk...");
                // Start throws if the service is missing or already running. Either way the code
                // falls back to launching the executable.
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                serviceStarted = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Servizio RustDesk non disponibile o errore nel riavvio: " + ex.Message);
            }

            // Fallback: avvia come processo se il servizio non è disponibile
            if (!serviceStarted)
            {
                string rustDeskExe = Path.Combine(@"C:\Program Files\RustDesk", "rustdesk.exe");
                if (File.Exists(rustDeskExe))
                {
                    Console.WriteLine("Avvio di RustDesk...");
                    Process.Start(rustDeskExe);
                }
                else
                {
                    Console.WriteLine($"Eseguibile RustDesk non trovato: {rustDeskExe}");
                }
            }
        }
    }
}
