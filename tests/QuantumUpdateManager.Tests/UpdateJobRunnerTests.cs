using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuantumUpdateManager.Models;
using QuantumUpdateManager.Services;
using Xunit;

namespace QuantumUpdateManager.Tests
{
    /// <summary>
    /// Runs the update check as the service loop does, against an update server on 127.0.0.1 (App.config)
    /// and services registered under the key that the service manager stand-in reads.
    /// </summary>
    public sealed class UpdateJobRunnerTests : IDisposable
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        /// <summary>
        /// Eski is older than Paket, so an exe stamped Eski is outdated against the published
        /// package; an exe stamped Paket.AddDays(1) is up to date.
        /// </summary>
        private static readonly DateTime Eski = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Paket = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly List<string> _services = new List<string>();
        private string _locked;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "QuantumTest_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Names QuantumServisControl next to the test output folder. TrimEnd is needed because
        /// Directory.GetParent on a path that ends in a separator returns that same directory.
        /// </summary>
        private readonly string _servisControl = Path.Combine(
            Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).FullName, "QuantumServisControl");

        public UpdateJobRunnerTests()
        {
            // The fixed port matches the update server address the runner reads. Tests in this
            // assembly run one at a time, so only one instance binds the port at once.
            _listener.Prefixes.Add("http://127.0.0.1:18777/");
            _listener.Start();
            // Fire-and-forget: Serve keeps answering until Close makes GetContextAsync throw.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
            // The immutable flag must be cleared first, or deleting _root fails on that file.
            if (_locked != null)
                Chattr("-i", _locked);
            foreach (var name in _services)
                Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name, false);
            Directory.Delete(_root, true);
            if (Directory.Exists(_servisControl))
                Directory.Delete(_servisControl, true);
        }

        [Fact]
        public void Outdated_service_is_backed_up_replaced_synced_and_started_again()
        {
            var dir = Register("QuantumBankService", Eski, " -servis");
            Write(dir, "eski.dll", "eski");
            Write(dir, "Logs/servis.log", "log");
            Write(dir, "Ayarlar/yerel.cfg", "yerel");
            for (var i = 1; i <= 6; i++)
                File.SetLastWriteTimeUtc(Write(dir, $"Backups/Backup_2019010{i}_000000.zip", ""), Eski.AddDays(-i));
            Write(_servisControl, "Ayarlar/settings.cfg", "merkez");
            Write(_servisControl, "Ayarlar/connectionstring.xml",
                "<connectionStrings><add name=\"Ana\" connectionString=\"Server=db\" providerName=\"System.Data.SqlClient\" /></connectionStrings>");
            // The entries sit under a Banka folder, yet the exe is expected at the service
            // folder's root. The package also carries Ayarlar/paket.cfg, which must not end up in
            // the service folder.
            _files["/paket/banka.zip"] = Zip(new Dictionary<string, string>
            {
                ["Banka/QuantumBankService.exe"] = "yeni",
                ["Banka/QuantumBankService.exe.config"] = "<configuration></configuration>",
                ["Banka/Ayarlar/paket.cfg"] = "paket",
            });
            // The package name differs from the registry name; the asserts show the runner
            // applying the QuantumBankaServisi package to QuantumBankService.
            Publish("QuantumBankaServisi", "/paket/banka.zip");

            CheckAsService();

            Assert.Equal("yeni", File.ReadAllText(Path.Combine(dir, "QuantumBankService.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "eski.dll")));
            Assert.False(File.Exists(Path.Combine(dir, "Ayarlar", "paket.cfg")));
            Assert.True(File.Exists(Path.Combine(dir, "Logs", "servis.log")));
            Assert.True(File.Exists(Path.Combine(dir, "Ayarlar", "yerel.cfg")));
            // settings.cfg comes from QuantumServisControl, and the connection string from its
            // connectionstring.xml must appear in the new exe.config.
            Assert.Equal("merkez", File.ReadAllText(Path.Combine(dir, "Ayarlar", "settings.cfg")));
            Assert.Contains("connectionString=\"Server=db\"", File.ReadAllText(Path.Combine(dir, "QuantumBankService.exe.config")));
            var backups = Directory.GetFiles(Path.Combine(dir, "Backups"));
            Assert.Equal(5, backups.Length);
            // The newest backup by write time is the one made by this update, so it holds the old
            // exe text.
            using (var backup = ZipFile.OpenRead(backups.OrderByDescending(File.GetLastWriteTimeUtc).First()))
            using (var reader = new StreamReader(backup.GetEntry("QuantumBankService.exe").Open()))
                Assert.Equal("eski", reader.ReadToEnd());
            Assert.Equal(ServiceControllerStatus.Running, Status("QuantumBankService"));
        }

        [Fact]
        public void Up_to_date_service_and_service_without_package_are_left_alone()
        {
            // ERP's exe is a day newer than its package, so nothing is replaced; Rapor has no
            // package in version.json at all.
            var erp = Register("QuantumErpService", Paket.AddDays(1));
            var rapor = Register("QuantumRaporService", Eski);
            Publish("QuantumErpServisi", "/paket/erp.zip");

            CheckAsService();

            Assert.False(Directory.Exists(Path.Combine(erp, "Backups")));
            Assert.False(Directory.Exists(Path.Combine(rapor, "Backups")));
            Assert.Equal(ServiceControllerStatus.Running, Status("QuantumErpService"));
            Assert.Equal(ServiceControllerStatus.Running, Status("QuantumRaporService"));
        }

        [Fact]
        public void Package_that_is_not_a_zip_is_rolled_back_and_service_started_again()
        {
            var dir = Register("QuantumEticaretService", Eski);
            Write(dir, "lib/eski.dll", "eski");
            // The file is made immutable so it can be neither removed nor overwritten. Its path is
            // kept so that Dispose can clear the flag.
            _locked = Write(dir, "kilitli.dll", "kilitli");
            Chattr("+i", _locked);
            // These bytes are not a zip, so the update fails. The asserts expect the old files
            // back and exactly one backup.
            _files["/paket/eticaret.zip"] = Encoding.UTF8.GetBytes("zip değil");
            Publish("QuantumEticaretServisi", "/paket/eticaret.zip");

            CheckAsService();

            Assert.Equal("eski", File.ReadAllText(Path.Combine(dir, "QuantumEticaretService.exe")));
            Assert.Equal("eski", File.ReadAllText(Path.Combine(dir, "lib", "eski.dll")));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "Backups")));
            Assert.Equal(ServiceControllerStatus.Running, Status("QuantumEticaretService"));
        }

        /// <summary>
        /// Runs the check in a domain whose base directory ends in a separator, as a service's does on Windows
        /// (the one xunit gives the tests has none).
        /// </summary>
        private static void CheckAsService()
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            var domain = AppDomain.CreateDomain("servis", null, setup);
            try
            {
                ((Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName)).Check();
            }
            finally
            {
                // The domain is unloaded even when Check throws, so no domain outlives the test.
                AppDomain.Unload(domain);
            }
        }

        public sealed class Runner : MarshalByRefObject
        {
            public void Check()
            {
                // GetResult blocks and rethrows the task's own exception rather than an
                // AggregateException.
                new UpdateJobRunner().CheckAndUpdateAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        private string Register(string name, DateTime exeTime, string arguments = "")
        {
            var dir = Path.Combine(_root, name);
            var exe = Write(dir, name + ".exe", "eski");
            File.SetLastWriteTimeUtc(exe, exeTime);
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
            {
                // A quoted exe path followed by optional arguments; the first test passes -servis
                // so the path has to be found inside the quotes.
                key.SetValue("ImagePath", "\"" + exe + "\"" + arguments);
                key.SetValue("Status", (int)ServiceControllerStatus.Running, RegistryValueKind.DWord);
            }
            // Recorded so that Dispose removes the key.
            _services.Add(name);
            return dir;
        }

        /// <summary>
        /// An immutable file can be neither deleted nor written, even by root: the nearest thing here to a file
        /// that a running process holds open on Windows.
        /// </summary>
        private static void Chattr(string flag, string path)
        {
            using (var process = Process.Start("chattr", flag + " \"" + path + "\""))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static ServiceControllerStatus Status(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
                return (ServiceControllerStatus)(int)key.GetValue("Status");
        }

        private static string Write(string dir, string relativePath, string text)
        {
            var path = Path.Combine(dir, relativePath);
            // Creates any missing parent folders, so nested relative paths such as Backups/... or
            // Ayarlar/... work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static byte[] Zip(Dictionary<string, string> entries)
        {
            using (var stream = new MemoryStream())
            {
                // The archive is disposed before ToArray so that its central directory gets
                // written; MemoryStream.ToArray still works after the archive has closed the
                // stream.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    foreach (var entry in entries)
                        using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open()))
                            writer.Write(entry.Value);
                return stream.ToArray();
            }
        }

        private void Publish(string packageServiceName, string path)
        {
            var version = new VersionInfo { Version = "2.0" };
            version.Packages.Add(new PackageInfo
            {
                ServiceName = packageServiceName,
                DownloadUrl = "http://127.0.0.1:18777" + path,
                LastModified = Paket,
            });
            // Each call overwrites version.json, so only the last published package is listed.
            _files["/servis/version.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(version));
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                byte[] body;
                // The status is set before any body is written; an unknown path gets 404 with an
                // empty body.
                context.Response.StatusCode = _files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                if (body != null)
                    context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
