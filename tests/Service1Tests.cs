/*
 * Integration tests that run Service1 against a separate HTTP process on port 80 and a temporary
 * folder, then check uploads, which files are kept, log text and service removal. xUnit builds a
 * new instance for each test, so every test gets its own folder and HostedService. A test writes
 * the registry key and config through Configure, may launch ProductMasterApi.exe through StartApi,
 * and then calls Start. The static constructor runs once per process: it moves the Mono registry
 * into a temp folder and overrides InternetCheckHost. Dispose stops the timer, the API process and
 * the folder, so port 80 is free for the next test.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace CydeVel.Tests
{
    // Drives Service1 as mono-service does (OnStart, then the scheduler), with the product-master stand-in on
    // 127.0.0.1:80 as its counterpart and InternetCheckHost set to 127.0.0.1.
    public class Service1Tests : IDisposable
    {
        /// <summary>
        /// Makes the protected OnStart callable, passing an empty argument array as a service host
        /// would.
        /// </summary>
        class HostedService : Service1
        {
            public void Start()
            {
                OnStart(new string[0]);
            }
        }

        /// <summary>
        /// Registry.LocalMachine writes made by Configure land in a throwaway registry folder. The
        /// settings object is reached by type name through reflection, and InternetCheckHost is set
        /// so the connectivity check targets loopback.
        /// </summary>
        static Service1Tests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
            var settings = (ApplicationSettingsBase)typeof(Service1).Assembly.GetType("CydeVel.My.MySettings").GetProperty("Default").GetValue(null);
            settings["InternetCheckHost"] = "127.0.0.1";
        }

        /// <summary>
        /// Unique per test, because each test gets a new class instance with its own GUID.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        readonly HostedService service = new HostedService();
        Process api;

        string Config { get { return Path.Combine(dir, "saplupload.txt"); } }
        string LogFile { get { return Path.Combine(dir, "log.txt"); } }
        /// <summary>
        /// Yields "" when the API never wrote the file, so tests can assert that nothing was
        /// uploaded.
        /// </summary>
        string Records { get { string path = Path.Combine(dir, "records.txt"); return File.Exists(path) ? File.ReadAllText(path) : ""; } }

        void Configure(params string[] products)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("software\\saplkey"))
            {
                key.SetValue("saplfolder", dir);
            }
            File.WriteAllText(Config, "http://127.0.0.1|user|secret|" + string.Join("~", products) + "|" + dir + "/|docs|" + LogFile);
        }

        void StartApi(string password = "secret")
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductMasterApi.exe");
            // The arguments are the port, the accepted user and password, and the file that
            // accepted uploads are appended to. Passing another password makes the service's login
            // fail.
            api = Process.Start(new ProcessStartInfo("mono", exe + " 80 user " + password + " " + Path.Combine(dir, "records.txt")) { UseShellExecute = false });
            // Waits until the service's own check on port 80 answers "Y", so Start never races the
            // listener's startup; the result is not asserted.
            WaitFor(() => service.CheckInternetConnection(80) == "Y", 10);
        }

        static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms, so 10 seconds allows 100 polls. The last call re-evaluates the
            // condition, so a success during the final sleep still counts.
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        // what the PowerShell stand-in was handed while the action ran
        static string ScriptOf(Action action)
        {
            var script = new StringWriter();
            TextWriter error = Console.Error;
            // Redirects stderr and restores it in finally even if the action throws.
            Console.SetError(script);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return script.ToString();
        }

        /// <summary>
        /// The private timer is fetched by reflection and disposed first, so no tick fires while
        /// the folder is being deleted.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)typeof(Service1).GetField("myTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Dispose();
            if (api != null)
            {
                api.Kill();
                api.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MonoServiceStartsFirstCycleWithoutInternetAndStopsOnKill()
        {
            // No API is started, so the cycle ends after the internet check and a.json must
            // survive.
            Configure("a.json");
            File.WriteAllText(Path.Combine(dir, "a.json"), "{\"code\":\"A1\"}");
            foreach (string file in new[] { "ImsUploadService.exe", "System.Management.Automation.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            string config = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImsUploadService.exe.config"));
            // The copied exe reads its own config, so the connectivity host is rewritten there as
            // well.
            File.WriteAllText(Path.Combine(dir, "ImsUploadService.exe.config"), config.Replace("www.google.com", "127.0.0.1"));
            string lockFile = Path.Combine(dir, "service.lock");
            // -d sets the working folder and -l names the lock file that holds the process id. The
            // log is polled afterwards instead of relying on this wait.
            Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + dir + " " + Path.Combine(dir, "ImsUploadService.exe")) { UseShellExecute = false }).WaitForExit();

            Assert.True(WaitFor(() => File.Exists(LogFile) && File.ReadAllText(LogFile).Contains("SchedulerProcess ending"), 30));
            string log = File.ReadAllText(LogFile);
            // Asserts the exact startup order of the log lines, including the folder being logged
            // twice.
            Assert.Contains(dir + Environment.NewLine + "get torvolor_dir " + dir + Environment.NewLine + "Internet checking" + Environment.NewLine + "SchedulerProcess start", log);
            Assert.True(File.Exists(Path.Combine(dir, "a.json")));
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(WaitFor(() => !File.Exists(lockFile), 10));
        }

        [Fact]
        public void StartWithoutConfigHandsOverSelfRemovalAndWithTooFewFieldsUploadsNothing()
        {
            Configure("a.json");
            File.Delete(Config);
            // With the config absent, Start emits a script that deletes the service.
            Assert.Contains("sc.exe delete \"ImsUploadService\"", ScriptOf(service.Start));

            // Only three fields and no product list: nothing is uploaded, yet the config must
            // remain.
            File.WriteAllText(Config, "http://127.0.0.1|user|secret");
            StartApi();
            service.Start();
            Assert.True(File.Exists(Config));
        }

        [Fact]
        public void CycleUploadsPresentFilesWithIssuedTokenAndKeepsRejectedAndMissingOnes()
        {
            Configure("a.json", "missing.json", "empty.json");
            File.WriteAllText(Path.Combine(dir, "a.json"), "{\"code\":\"A1\"}");
            File.WriteAllText(Path.Combine(dir, "empty.json"), "");
            StartApi();
            service.Start();

            string log = File.ReadAllText(LogFile);
            // Only a.json reaches the records. empty.json is rejected and kept, and missing.json
            // is just logged.
            Assert.Equal("{\"code\":\"A1\"}" + Environment.NewLine, Records);
            Assert.False(File.Exists(Path.Combine(dir, "a.json")));
            Assert.Contains("file not exists " + dir + "/missing.json", log);
            Assert.Contains("Upload failed empty.json", log);
            Assert.True(File.Exists(Path.Combine(dir, "empty.json")));
            Assert.True(File.Exists(Config));
            // The password is masked when the config line is logged.
            Assert.Contains("|user|****|", log);
            Assert.DoesNotContain("secret", log);
        }

        [Fact]
        public void CycleWithRejectedLoginKeepsFilesAndStartGoesOnToTheScheduler()
        {
            Configure("a.json");
            File.WriteAllText(Path.Combine(dir, "a.json"), "{\"code\":\"A1\"}");
            StartApi("other");
            service.Start();

            string log = File.ReadAllText(LogFile);
            // The token endpoint is the base URL plus "/token".
            Assert.Contains("http://127.0.0.1/token", log);
            Assert.Contains("Upload failed a.json", log);
            Assert.Contains("SchedulerProcess ending", log);
            Assert.True(File.Exists(Path.Combine(dir, "a.json")));
            Assert.True(File.Exists(Config));
        }

        [Fact]
        public void CycleWithNothingLeftDeletesConfigThenRemovesTheInstalledService()
        {
            Configure("gone.json");
            StartApi();
            service.Start();
            // gone.json never existed, so the cycle deletes the config.
            Assert.False(File.Exists(Config));

            // A further cycle, invoked directly, finds no config and must stop and delete the
            // service under the name that ProjectInstaller registers.
            string script = ScriptOf(() => typeof(Service1).GetMethod("myProcess", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null));
            string log = File.ReadAllText(LogFile);
            Assert.Contains("saplupload.txt not found" + Environment.NewLine + "Window service deleted", log);
            string installed = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single().ServiceName;
            Assert.Contains("Stop-Service -Name \"" + installed + "\"", script);
            Assert.Contains("sc.exe delete \"" + installed + "\"", script);
            Assert.Equal("", Records);
        }

        [Fact]
        public void SchedulerUploadsFileDroppedAfterStartInNextMinutesCycle()
        {
            Configure("first.json", "later.json");
            File.WriteAllText(Path.Combine(dir, "first.json"), "{\"code\":\"F1\"}");
            StartApi();
            service.Start();
            // Dropped only after Start's cycle, so only a timer-driven cycle can upload it. 75
            // seconds allows a minute's interval plus the upload.
            File.WriteAllText(Path.Combine(dir, "later.json"), "{\"code\":\"L1\"}");

            Assert.True(WaitFor(() => !File.Exists(Path.Combine(dir, "later.json")), 75));
            Assert.Equal("{\"code\":\"F1\"}" + Environment.NewLine + "{\"code\":\"L1\"}" + Environment.NewLine, Records);
        }

        [Fact]
        public async Task TickWhileACycleStillRunsIsSkipped()
        {
            Configure("a.json");
            File.WriteAllText(Path.Combine(dir, "a.json"), "{\"code\":\"A1\"}");
            service.Start(); // nothing on port 80 yet: the first cycle ends at the internet check
            var silent = new TcpListener(IPAddress.Loopback, 80); // takes connections, never answers
            silent.Start();
            MethodInfo tick = typeof(Service1).GetMethod("myTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            // This tick logs "file uploading" and then hangs on the silent listener.
            Task first = Task.Run(() => tick.Invoke(service, new object[] { null, EventArgs.Empty }));
            try
            {
                Assert.True(WaitFor(() => File.ReadAllText(LogFile).Contains("file uploading"), 10));
                Task second = Task.Run(() => tick.Invoke(service, new object[] { null, EventArgs.Empty }));
                // The second tick must finish within 5 seconds, so it cannot have waited for the
                // first.
                Assert.Same(second, await Task.WhenAny(second, Task.Delay(5000)));
            }
            finally
            {
                // Stopping the listener lets the first tick fail and finish.
                silent.Stop();
            }
            await first;
            // Exactly one "file uploading": the start cycle stopped before uploading and the
            // skipped tick logged none.
            Assert.Single(Regex.Matches(File.ReadAllText(LogFile), "file uploading").Cast<Match>());
        }
    }
}
