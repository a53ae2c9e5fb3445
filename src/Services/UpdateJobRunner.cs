/*
 * Runs one update pass over locally installed Windows services. It downloads a JSON manifest from
 * the URL in appSettings and finds installed services whose names carry the prefix tested in
 * FindQuantumServices. For each service it picks a package by name prefix and compares the
 * package's LastModified with the UTC write time of the service executable. When the package is
 * newer, UpdateServiceAsync drives a fixed sequence: zip backup of the service folder, stop,
 * download to a temp file, file replacement with a backup restore on failure, settings and
 * connection strings copied from a sibling folder, then a restart if the service had been running.
 * Most helpers log their own errors and return null or false, which the caller turns into an early
 * return.
 */
using QuantumUpdateManager.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Helpers = QuantumUpdateManager.Helpers;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace QuantumUpdateManager.Services
{
    public class UpdateJobRunner
    {
        /// <summary>
        /// One client is shared by every instance. Its 10-minute timeout bounds both the manifest
        /// request and each package download.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// The setting is read once when the type is initialized, so a changed value is only seen
        /// by a new process. A missing key leaves this null, and any resulting request error lands
        /// in the catch of DownloadVersionInfoAsync.
        /// </summary>
        private static readonly string VersionJsonUrl = ConfigurationManager.AppSettings["VersionJsonUrl"];

        public UpdateJobRunner()
        {
            // The |= adds TLS 1.2 to the process-wide protocol set and keeps whatever was already
            // enabled; repeating it on every construction changes nothing after the first.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// A null manifest, or one with no packages, ends the pass with a log line; otherwise each
        /// discovered service is checked one after another. The OperationCanceledException from
        /// ThrowIfCancellationRequested is an Exception too, so the catch below logs it and the
        /// method completes normally.
        /// </summary>
        public async Task CheckAndUpdateAllServicesAsync(CancellationToken token)
        {
            try
            {
                Helpers.LogHelper.LogYaz("Version bilgisi indiriliyor: " + VersionJsonUrl);
                var versionInfo = await DownloadVersionInfoAsync(token).ConfigureAwait(false);
                
                if (versionInfo == null || versionInfo.Packages == null || versionInfo.Packages.Count == 0)
                {
                    Helpers.LogHelper.LogHata("Version bilgisi alınamadı");
                    return;
                }

                Helpers.LogHelper.LogYaz($"✓ Version: {versionInfo.Version}");
                Helpers.LogHelper.LogYaz($"  Paket sayısı: {versionInfo.Packages.Count}");

                var services = FindQuantumServices();
                Helpers.LogHelper.LogYaz($"Sistemde {services.Count} adet Quantum servisi bulundu");

                foreach (var service in services)
                {
                    // This is checked only between services. Within one update the token reaches
                    // just the package download and the extraction, and cancellations there are
                    // caught and reported as failures.
                    token.ThrowIfCancellationRequested();
                    await CheckAndUpdateServiceAsync(service, versionInfo, token).ConfigureAwait(false);
                }

                Helpers.LogHelper.LogYaz("✓ Tüm servisler kontrol edildi");
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Güncelleme kontrolü hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null instead of throwing on any network or JSON error. The token is not passed
        /// to the request, so only the client's 10-minute timeout bounds it.
        /// </summary>
        private async Task<VersionInfo> DownloadVersionInfoAsync(CancellationToken token)
        {
            try
            {
                var json = await _httpClient.GetStringAsync(VersionJsonUrl).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<VersionInfo>(json);
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Version.json indirme hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Enumerates all installed services and keeps those whose names start with the prefix
        /// below, except this manager's own service name. A service is kept only when its registry
        /// ImagePath resolves to an existing file. An error on one service skips just that service,
        /// and an error while listing returns whatever was gathered so far, possibly an empty list.
        /// </summary>
        private List<ServiceInfo> FindQuantumServices()
        {
            var services = new List<ServiceInfo>();

            try
            {
                var allServices = ServiceController.GetServices();
                foreach (var sc in allServices)
                {
                    // Each ServiceController from GetServices is disposed once its entry is
                    // handled; Status is read before that happens.
                    using (sc)
                    {
                        try
                        {
                            var serviceName = sc.ServiceName;
                            // The prefix match ignores case, and the equality test keeps the
                            // updater from selecting its own service.
                            if (serviceName.StartsWith("Quantum", StringComparison.OrdinalIgnoreCase) &&
                                !serviceName.Equals("QuantumUpdateManager", StringComparison.OrdinalIgnoreCase))
                            {
                                var executablePath = GetServiceExecutablePath(serviceName);
                                if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
                                {
                                    services.Add(new ServiceInfo
                                    {
                                        ServiceName = serviceName,
                                        ExecutablePath = executablePath,
                                        ServiceDirectory = Path.GetDirectoryName(executablePath),
                                        Status = sc.Status
                                    });
                                }
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Servis listesi alma hatası: " + ex.Message);
            }

            return services;
        }

        /// <summary>
        /// Reads ImagePath from the service's registry key and strips quotes and arguments. Quoted
        /// example: "C:\S\A.exe" -k becomes C:\S\A.exe, because the first quote is dropped and the
        /// text is cut at the next one. Unquoted example: C:\S\A.exe -k has ".exe " at index 6, so
        /// Substring(0, 10) keeps C:\S\A.exe. Returns null when the key or the value is missing, or
        /// on any error.
        /// </summary>
        private string GetServiceExecutablePath(string serviceName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}"))
                {
                    if (key != null)
                    {
                        var imagePath = key.GetValue("ImagePath") as string;
                        if (!string.IsNullOrWhiteSpace(imagePath))
                        {
                            imagePath = imagePath.StartsWith("\"") ? imagePath.Substring(1).Split('"')[0] : imagePath.Trim('"');
                            var spaceIndex = imagePath.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
                            // A match at index 0 is ignored, and a path without ".exe " (no
                            // arguments, or another extension) is returned as trimmed.
                            if (spaceIndex > 0)
                            {
                                imagePath = imagePath.Substring(0, spaceIndex + 4);
                            }
                            return imagePath;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Finds no work when there is no matching package, or when the package's LastModified is
        /// not later than the executable's UTC last write time; otherwise the full update runs.
        /// </summary>
        private async Task CheckAndUpdateServiceAsync(ServiceInfo service, VersionInfo versionInfo, CancellationToken token)
        {
            Helpers.LogHelper.LogYaz("");
            Helpers.LogHelper.LogYaz($"▶ Kontrol: {service.ServiceName}");

            var package = FindPackageForService(versionInfo.Packages, service.ServiceName);
            if (package == null)
            {
                Helpers.LogHelper.LogYaz("  ⚠ Paket bulunamadı");
                return;
            }

            var exeInfo = new FileInfo(service.ExecutablePath);
            // Equal timestamps count as current. A package stamped five minutes after the
            // executable's last write triggers an update, while one stamped at the same instant
            // does not.
            if (package.LastModified <= exeInfo.LastWriteTimeUtc)
            {
                Helpers.LogHelper.LogYaz("  ✓ Güncel");
                return;
            }

            Helpers.LogHelper.LogYaz("  ⚠ Güncelleme mevcut!");
            Helpers.LogHelper.LogYaz($"    Yerel: {exeInfo.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss}");
            Helpers.LogHelper.LogYaz($"    Sunucu: {package.LastModified:yyyy-MM-dd HH:mm:ss}");

            await UpdateServiceAsync(service, package, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps an installed service name to a package by prefix. Each of the three service-name
        /// prefixes maps to one package ServiceName, compared case-insensitively, and the first
        /// matching package wins. Any other name, or a missing package, returns null.
        /// </summary>
        private PackageInfo FindPackageForService(List<PackageInfo> packages, string serviceName)
        {
            if (serviceName.StartsWith("QuantumBankService", StringComparison.OrdinalIgnoreCase))
                return packages.FirstOrDefault(p => p.ServiceName.Equals("QuantumBankaServisi", StringComparison.OrdinalIgnoreCase));
            
            if (serviceName.StartsWith("QuantumErpService", StringComparison.OrdinalIgnoreCase))
                return packages.FirstOrDefault(p => p.ServiceName.Equals("QuantumErpServisi", StringComparison.OrdinalIgnoreCase));
            
            if (serviceName.StartsWith("QuantumEticaretService", StringComparison.OrdinalIgnoreCase))
                return packages.FirstOrDefault(p => p.ServiceName.Equals("QuantumEticaretServisi", StringComparison.OrdinalIgnoreCase));
            
            return null;
        }

        /// <summary>
        /// Runs the update steps in a fixed order, each one gating the next. The backup must
        /// succeed before the service is touched, and the service must be stopped before files are
        /// replaced. The backup is restored only when file replacement fails. wasRunning records
        /// whether the stop step actually stopped a running service, and every later restart
        /// depends on it, so a service that was already stopped stays stopped.
        /// </summary>
        private async Task UpdateServiceAsync(ServiceInfo service, PackageInfo package, CancellationToken token)
        {
            Helpers.LogHelper.LogYaz($"  ▶ Güncelleme başlatılıyor...");

            string backupPath = CreateBackup(service);
            if (string.IsNullOrWhiteSpace(backupPath))
            {
                Helpers.LogHelper.LogHata("  ✗ Yedek alınamadı");
                return;
            }
            Helpers.LogHelper.LogYaz("  ✓ Yedek alındı");

            // StopServiceAsync returns true when it stopped a running service, false when the
            // service was not running, and null when stopping threw.
            bool? stopped = await StopServiceAsync(service.ServiceName, token).ConfigureAwait(false);
            if (stopped == null)
            {
                Helpers.LogHelper.LogHata("  ✗ Servis durdurulamadı");
                // After a failed stop a start is requested anyway; StartServiceAsync does nothing
                // if the service already reports Running.
                await StartServiceAsync(service.ServiceName, token).ConfigureAwait(false);
                return;
            }
            bool wasRunning = stopped.Value;

            Helpers.LogHelper.LogYaz("  ▶ Paket indiriliyor...");
            string zipPath = await DownloadPackageAsync(package.DownloadUrl, token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(zipPath))
            {
                Helpers.LogHelper.LogHata("  ✗ Paket indirilemedi");
                if (wasRunning) await StartServiceAsync(service.ServiceName, token).ConfigureAwait(false);
                return;
            }
            Helpers.LogHelper.LogYaz("  ✓ Paket indirildi");

            Helpers.LogHelper.LogYaz("  ▶ Dosyalar güncelleniyor...");
            bool success = await UpdateFilesAsync(zipPath, service.ServiceDirectory, token).ConfigureAwait(false);
            
            // The downloaded zip is removed whether or not the update succeeded, and a failed
            // delete is ignored.
            try { File.Delete(zipPath); } catch { }

            if (!success)
            {
                Helpers.LogHelper.LogHata("  ✗ Güncelleme başarısız");
                // Restores the files from the archive made at the start of this method.
                RestoreBackup(backupPath, service.ServiceDirectory);
                if (wasRunning) await StartServiceAsync(service.ServiceName, token).ConfigureAwait(false);
                return;
            }
            Helpers.LogHelper.LogYaz("  ✓ Dosyalar güncellendi");

            Helpers.LogHelper.LogYaz("  ▶ Ayarlar senkronize ediliyor...");
            // This runs only after a successful file update, so the connection strings it writes
            // into the new executable's config replace whatever the package shipped.
            SyncConfigurationFiles(service.ServiceDirectory);
            Helpers.LogHelper.LogYaz("  ✓ Ayarlar senkronize edildi");

            if (wasRunning)
            {
                await StartServiceAsync(service.ServiceName, token).ConfigureAwait(false);
            }

            Helpers.LogHelper.LogYaz("  ✓ Güncelleme tamamlandı!");
        }

        /// <summary>
        /// Zips every file under the service directory into Backups/Backup_&lt;local
        /// timestamp&gt;.zip, skipping paths that contain a Backups or Logs segment, then prunes
        /// older archives. Entry names are relative paths: with ServiceDirectory C:\Svc, the file
        /// C:\Svc\bin\x.dll becomes the entry bin\x.dll, which relies on ServiceDirectory having no
        /// trailing separator. Returns the archive path, or null after logging any error.
        /// </summary>
        private string CreateBackup(ServiceInfo service)
        {
            try
            {
                var backupsDir = Path.Combine(service.ServiceDirectory, "Backups");
                Directory.CreateDirectory(backupsDir);

                // The name has one-second resolution. A second backup within the same second makes
                // ZipFile.Open in Create mode throw, and the catch turns that into null, which
                // stops the update.
                var backupName = $"Backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
                var backupPath = Path.Combine(backupsDir, backupName);

                using (var archive = ZipFile.Open(backupPath, ZipArchiveMode.Create))
                {
                    // The exclusion tests substrings of full paths, so a Backups or Logs folder at
                    // any depth is skipped. This also keeps the archive being written out of
                    // itself.
                    var files = Directory.GetFiles(service.ServiceDirectory, "*.*", SearchOption.AllDirectories)
                        .Where(f => !f.Contains("\\Backups\\") && !f.Contains("/Backups/") && !f.Contains("\\Logs\\") && !f.Contains("/Logs/"))
                        .ToList();

                    foreach (var file in files)
                    {
                        var relativePath = file.Substring(service.ServiceDirectory.Length + 1);
                        archive.CreateEntryFromFile(file, relativePath);
                    }
                }

                // Keeps the five newest archives by last write time, counting the one just
                // created. With seven present, the two oldest are deleted, and each failed delete
                // is ignored.
                var oldBackups = Directory.GetFiles(backupsDir, "Backup_*.zip")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Skip(5);

                foreach (var old in oldBackups)
                {
                    try { old.Delete(); } catch { }
                }

                return backupPath;
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Yedek alma hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes the current files under the target directory, leaving Backups and Logs alone,
        /// then extracts every archive entry back with overwrite. Failures on single files are
        /// ignored so that as much as possible is restored, and a missing archive makes the method
        /// do nothing. Directories emptied by the delete are left in place.
        /// </summary>
        private void RestoreBackup(string backupPath, string targetDirectory)
        {
            try
            {
                if (!File.Exists(backupPath)) return;

                var files = Directory.GetFiles(targetDirectory, "*.*", SearchOption.AllDirectories)
                    .Where(f => !f.Contains("\\Backups\\") && !f.Contains("/Backups/") && !f.Contains("\\Logs\\") && !f.Contains("/Logs/"))
                    .ToList();

                foreach (var file in files)
                {
                    try { File.Delete(file); } catch { }
                }

                using (var archive = ZipFile.OpenRead(backupPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var targetPath = Path.Combine(targetDirectory, entry.FullName);
                        // Parent folders are recreated before extraction, because an entry such as
                        // bin\x.dll needs bin to exist.
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        try { entry.ExtractToFile(targetPath, true); } catch { }
                    }
                }
                Helpers.LogHelper.LogYaz("  ✓ Yedekten geri yüklendi");
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Yedekten geri yükleme hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the service only if it is Running, then waits up to 30 seconds for Stopped;
        /// WaitForStatus throws on timeout, and this catch turns that into null. Any other status,
        /// such as already stopped, returns false so the caller will not restart it. Nothing is
        /// awaited, so the method completes synchronously.
        /// </summary>
        private async Task<bool?> StopServiceAsync(string serviceName, CancellationToken token)
        {
            try
            {
                using (var sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Helpers.LogHelper.LogYaz("  ▶ Servis durduruluyor...");
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        Helpers.LogHelper.LogYaz("  ✓ Servis durduruldu");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("  Servis durdurma hatası: " + ex.Message);
                return null;
            }
            return false;
        }

        /// <summary>
        /// Starts the service unless it already reports Running, then waits up to 30 seconds for it
        /// to run. Errors, including a wait timeout, are only logged, so callers cannot tell
        /// whether the start succeeded.
        /// </summary>
        private async Task StartServiceAsync(string serviceName, CancellationToken token)
        {
            try
            {
                using (var sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        Helpers.LogHelper.LogYaz("  ▶ Servis başlatılıyor...");
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        Helpers.LogHelper.LogYaz("  ✓ Servis başlatıldı");
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("  Servis başlatma hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Streams the package into a uniquely named zip in the temp folder and returns its path,
        /// or null after logging any error, including cancellation. With ResponseHeadersRead the
        /// body is copied to disk in 8 KB chunks instead of first being buffered whole.
        /// EnsureSuccessStatusCode turns a non-success reply into an exception handled below.
        /// </summary>
        private async Task<string> DownloadPackageAsync(string url, CancellationToken token)
        {
            try
            {
                var tempPath = Path.Combine(Path.GetTempPath(), $"QuantumUpdate_{Guid.NewGuid():N}.zip");
                
                using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    
                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        await contentStream.CopyToAsync(fileStream, 8192, token).ConfigureAwait(false);
                    }
                }

                return tempPath;
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Paket indirme hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Extracts the package to a fresh temp folder and flattens a single wrapping folder. It
        /// then deletes existing files outside Logs, Backups and Ayarlar and copies the extracted
        /// files in, skipping anything under a top-level Ayarlar folder. Returns true only when all
        /// of that finishes. Any exception, including a cancelled extraction task, is logged and
        /// returns false, which makes the caller restore the backup. The finally removes the temp
        /// folder on both paths.
        /// </summary>
        private async Task<bool> UpdateFilesAsync(string zipPath, string targetDirectory, CancellationToken token)
        {
            try
            {
                var tempExtractDir = Path.Combine(Path.GetTempPath(), $"QuantumExtract_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempExtractDir);

                try
                {
                    // The token can only cancel the task before it starts; once extraction is
                    // running it completes.
                    await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, tempExtractDir), token).ConfigureAwait(false);

                    // False here means flattening threw, and returning at this point leaves the
                    // target directory untouched, since nothing has been deleted yet.
                    if (!FlattenSingleRootFolder(tempExtractDir)) return false;

                    var files = Directory.GetFiles(targetDirectory, "*.*", SearchOption.AllDirectories)
                        .Where(f => !f.Contains("\\Logs\\") && !f.Contains("/Logs/") && !f.Contains("\\Backups\\") && !f.Contains("/Backups/") &&
                                    !f.Contains("\\Ayarlar\\") && !f.Contains("/Ayarlar/"))
                        .ToList();

                    foreach (var file in files)
                    {
                        // Delete failures are ignored; the copy below overwrites, so a file that
                        // survived deletion is replaced if the package contains it and it can be
                        // written.
                        try { File.Delete(file); } catch { }
                    }

                    var newFiles = Directory.GetFiles(tempExtractDir, "*.*", SearchOption.AllDirectories);
                    foreach (var file in newFiles)
                    {
                        // Example: with temp folder T, the file T\bin\x.dll gives bin\x.dll, which
                        // is then placed under the target directory.
                        var relativePath = file.Substring(tempExtractDir.Length + 1);
                        
                        // Only a top-level Ayarlar folder is skipped here, whereas the delete
                        // filter above protects Ayarlar at any depth.
                        if (relativePath.StartsWith(@"Ayarlar\", StringComparison.OrdinalIgnoreCase) ||
                            relativePath.StartsWith(@"Ayarlar/", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var targetPath = Path.Combine(targetDirectory, relativePath);
                        var targetDir = Path.GetDirectoryName(targetPath);
                        
                        if (!Directory.Exists(targetDir))
                        {
                            Directory.CreateDirectory(targetDir);
                        }
                        
                        File.Copy(file, targetPath, true);
                    }

                    return true;
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(tempExtractDir))
                        {
                            Directory.Delete(tempExtractDir, true);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Dosya güncelleme hatası: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// When the extracted tree holds exactly one entry and that entry is a folder, moves the
        /// folder's contents up one level, so a zip that wraps everything in pkg\ gives the same
        /// layout as one without the wrapper. The wrapper is first moved to a uniquely named
        /// sibling, so that a child with the wrapper's own name can still be moved into place; the
        /// emptied wrapper is then deleted non-recursively. Returns true when no flattening is
        /// needed or it succeeds, and false on any error.
        /// </summary>
        private bool FlattenSingleRootFolder(string directory)
        {
            try
            {
                var entries = Directory.GetFileSystemEntries(directory);
                if (entries.Length == 1 && Directory.Exists(entries[0]))
                {
                    var rootFolder = entries[0];
                    var tempDir = Path.Combine(Path.GetDirectoryName(directory), $"_flatten_temp_{Guid.NewGuid():N}");
                    Directory.Move(rootFolder, tempDir);
                    
                    foreach (var entry in Directory.GetFileSystemEntries(tempDir))
                    {
                        var dest = Path.Combine(directory, Path.GetFileName(entry));
                        if (Directory.Exists(entry))
                        {
                            Directory.Move(entry, dest);
                        }
                        else
                        {
                            File.Move(entry, dest);
                        }
                    }
                    
                    Directory.Delete(tempDir, false);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies settings from the Ayarlar folder of a sibling of this manager's install directory
        /// into the updated service. Two named files go into the service's own Ayarlar folder, and
        /// the connection strings go into its executable's config. A missing source folder ends the
        /// method quietly, and errors are logged without changing the update result.
        /// </summary>
        private void SyncConfigurationFiles(string targetServiceDirectory)
        {
            try
            {
                // The trailing separator must be trimmed. Directory.GetParent on C:\Root\Mgr\
                // returns C:\Root\Mgr itself, while on C:\Root\Mgr it returns C:\Root, the folder
                // that holds the sibling named below.
                var servisDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var rootDir = Directory.GetParent(servisDir)?.FullName;
                
                if (string.IsNullOrWhiteSpace(rootDir)) return;

                var sourceServisControlDir = Path.Combine(rootDir, "QuantumServisControl");
                var sourceAyarlarDir = Path.Combine(sourceServisControlDir, "Ayarlar");
                
                if (!Directory.Exists(sourceAyarlarDir)) return;

                var targetAyarlarDir = Path.Combine(targetServiceDirectory, "Ayarlar");
                Directory.CreateDirectory(targetAyarlarDir);

                SyncFile(sourceAyarlarDir, targetAyarlarDir, "settings.cfg");
                SyncFile(sourceAyarlarDir, targetAyarlarDir, "SettingsLicanseNew.dll");
                SyncConnectionStrings(sourceAyarlarDir, targetServiceDirectory);
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("    Ayar senkronizasyonu hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies one file with overwrite when the source exists. A missing source leaves any
        /// existing target unchanged, and errors are ignored.
        /// </summary>
        private void SyncFile(string sourceDir, string targetDir, string fileName)
        {
            try
            {
                var sourceFile = Path.Combine(sourceDir, fileName);
                var targetFile = Path.Combine(targetDir, fileName);
                
                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, targetFile, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the connectionStrings section of the service executable's .config with the add
        /// entries from connectionstring.xml in the source settings folder. The executable is the
        /// first top-level .exe whose name does not end in vshost.exe, and its config is that path
        /// plus .config. If the source file, its entries, the executable or the config is missing,
        /// nothing changes.
        /// </summary>
        private void SyncConnectionStrings(string sourceAyarlarDir, string targetServiceDirectory)
        {
            try
            {
                var sourceXml = Path.Combine(sourceAyarlarDir, "connectionstring.xml");
                if (!File.Exists(sourceXml)) return;

                var doc = new XmlDocument();
                doc.Load(sourceXml);

                // The // XPath finds add elements under connectionStrings anywhere in the source
                // document.
                var addNodes = doc.SelectNodes("//connectionStrings/add");
                if (addNodes == null || addNodes.Count == 0) return;

                var mainExecutable = Directory.GetFiles(targetServiceDirectory, "*.exe", SearchOption.TopDirectoryOnly)
                    .Where(f => !f.EndsWith("vshost.exe", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                if (mainExecutable == null) return;

                var configFile = mainExecutable + ".config";
                if (!File.Exists(configFile)) return;

                var configDoc = new XmlDocument();
                configDoc.Load(configFile);

                // When the config has no connectionStrings element, one is appended under
                // configuration; if that element is missing too, nothing is written.
                var connectionStringsNode = configDoc.SelectSingleNode("//connectionStrings");
                if (connectionStringsNode == null)
                {
                    var configRoot = configDoc.SelectSingleNode("//configuration");
                    if (configRoot != null)
                    {
                        connectionStringsNode = configDoc.CreateElement("connectionStrings");
                        configRoot.AppendChild(connectionStringsNode);
                    }
                }

                if (connectionStringsNode != null)
                {
                    // RemoveAll clears the attributes as well as the children, so the section ends
                    // up with only the rebuilt entries, and it is saved empty if every source
                    // entry is skipped below.
                    connectionStringsNode.RemoveAll();

                    foreach (XmlNode addNode in addNodes)
                    {
                        var nameAttr = addNode.Attributes["name"];
                        var connStrAttr = addNode.Attributes["connectionString"];
                        var providerAttr = addNode.Attributes["providerName"];

                        if (nameAttr == null || connStrAttr == null) continue;

                        var name = nameAttr.Value;
                        var connectionString = connStrAttr.Value;
                        // Entries that lack providerName get System.Data.EntityClient.
                        var provider = providerAttr?.Value ?? "System.Data.EntityClient";

                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(connectionString))
                            continue;

                        var newAdd = configDoc.CreateElement("add");
                        newAdd.SetAttribute("name", name);
                        newAdd.SetAttribute("connectionString", connectionString);
                        newAdd.SetAttribute("providerName", provider);
                        connectionStringsNode.AppendChild(newAdd);
                    }

                    configDoc.Save(configFile);
                }
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("    Connection string senkronizasyonu hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshot of one discovered service. ServiceDirectory comes from Path.GetDirectoryName of
        /// the executable path and so has no trailing separator, which the relative-path arithmetic
        /// in CreateBackup depends on.
        /// </summary>
        private class ServiceInfo
        {
            public string ServiceName { get; set; }
            public string ExecutablePath { get; set; }
            public string ServiceDirectory { get; set; }
            public ServiceControllerStatus Status { get; set; }
        }
    }
}
