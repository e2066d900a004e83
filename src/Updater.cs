using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;

namespace Zenberex
{
    /// <summary>
    /// Holds only read-only paths and the manifest address, so calls share no mutable state.
    /// </summary>
    public static class Updater
    {
        // Manifest'ta relative path ile tutacağız; URL olarak sabit URL vereceğiz.
        private static readonly string manifestUrl =
            Environment.GetEnvironmentVariable("ZENBEREX_MANIFEST_URL") ??
            "https://updates.example/zenberex/updates/manifest.json";

        // Uygulamanın çalıştığı dizin (WinForms için AppContext.BaseDirectory daha doğru olur)
        private static readonly string appDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Backups mirror each file's relative path under this folder and overwrite the copy from
        /// any earlier update.
        /// </summary>
        private static readonly string backupDirectory = Path.Combine(appDirectory, "backup");

        /// <summary>
        /// Güncelleme varsa kullanıcıya sorar ve uygular.
        /// True => güncellendi ve restart çağırıldı.
        /// </summary>
        public static async Task<bool> CheckAndUpdateAsync()
        {
            try
            {
                // One client serves the manifest and every download and is disposed when the
                // method returns.
                using var client = HttpCompat.Build(TimeSpan.FromSeconds(15));

                // Manifest'i al
                string manifestJson = await client.GetStringAsync(manifestUrl);

                // A body that does not start with '{' after leading whitespace counts as no
                // update, without reaching the JSON parser.
                if (string.IsNullOrWhiteSpace(manifestJson) || !manifestJson.TrimStart().StartsWith("{"))
                    return false;

                // The document must outlive every JsonElement read from it, including those in the
                // file loop, so it is disposed only at method end.
                using var doc = JsonDocument.Parse(manifestJson);
                var root = doc.RootElement;

                // version
                if (!root.TryGetProperty("version", out var versionProp))
                    return false;

                string latestVersionRaw = versionProp.GetString() ?? "0.0.0";

                // force_update (JSON'da "force_update")
                bool forceUpdate = root.TryGetProperty("force_update", out var forceProp) && forceProp.GetBoolean();

                // release notes (JSON'da "release_notes")
                string releaseNotes = root.TryGetProperty("release_notes", out var notesProp)
                    ? (notesProp.GetString() ?? "")
                    : "";

                // \n literal'ları gerçek newline'a çevir
                releaseNotes = releaseNotes.Replace("\n", Environment.NewLine).Replace("\\n", Environment.NewLine);

                // Güncel sürüm
                string currentVersionRaw = GetAssemblyVersion();

                // Normalize & compare
                Version latestVer = NormalizeVersion(latestVersionRaw);
                Version currentVer = NormalizeVersion(currentVersionRaw);

                bool isNewer = latestVer > currentVer;

                if (!isNewer) return false;

                // With force_update the dialog offers only OK, and its result is ignored.
                var result = MessageBox.Show(
                  $"🔄 Yeni sürüm bulundu: {latestVersionRaw}\n\n" +
                  $"📋 Değişiklikler:\n{releaseNotes}\n\n" +
                  $"Güncelleme başlatılsın mı?",
                  "ZenbeRex Güncellemesi",
                  forceUpdate ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
                  MessageBoxIcon.Information
);


                if (!forceUpdate && result != DialogResult.Yes)
                    return false;

                // MANIFEST formatı: "files": [ { path, hash, url } ... ]
                if (root.TryGetProperty("files", out var filesProp) &&
                 filesProp.ValueKind == JsonValueKind.Array)
                {
                    Directory.CreateDirectory(backupDirectory);
                    // Keeps only the last failing entry's message; a failure does not stop the
                    // loop, so later entries are still processed.
                    string? fileError = null;

                    foreach (var file in filesProp.EnumerateArray())
                    {
                        try
                        {
                            // Entries missing path, hash or url are skipped and count as neither
                            // success nor failure.
                            if (!file.TryGetProperty("path", out var pathProp) ||
                                !file.TryGetProperty("hash", out var hashProp) ||
                                !file.TryGetProperty("url", out var urlProp))
                            {
                                continue;
                            }

                            string path = pathProp.GetString() ?? "";
                            string expectedHash = hashProp.GetString() ?? "";
                            string url = urlProp.GetString() ?? "";

                            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(expectedHash) || string.IsNullOrEmpty(url))
                                continue;

                            // Manifest paths are relative to the application directory.
                            string fullPath = Path.Combine(appDirectory, path);

                            // Dosya yoksa veya hash farklıysa indir
                            bool needsUpdate = !File.Exists(fullPath) || (GetMD5(fullPath) != expectedHash);
                            // GetMD5 returns "" when the file cannot be read, which never equals a
                            // non-empty hash, so such a file is downloaded again.
                            if (!needsUpdate) continue;

                            // Backup al
                            if (File.Exists(fullPath))
                            {
                                string backupPath = Path.Combine(backupDirectory, path);
                                string backupDir = Path.GetDirectoryName(backupPath);
                                if (!string.IsNullOrEmpty(backupDir))
                                {
                                    Directory.CreateDirectory(backupDir);
                                    // The backup is taken before the download, so a failed
                                    // download leaves the original in place.
                                    File.Copy(fullPath, backupPath, true);
                                }
                            }

                            // İndir
                            byte[] data = await client.GetByteArrayAsync(url);
                            // The hash is checked on the downloaded bytes before anything is
                            // written, so a mismatch throws and leaves the target file untouched;
                            // BitConverter gives uppercase hex, hence the case-insensitive
                            // comparison.
                            using (var md5 = MD5.Create())
                                if (!string.Equals(BitConverter.ToString(md5.ComputeHash(data)).Replace("-", ""), expectedHash, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException("İndirilen dosyanın hash'i manifest ile uyuşmuyor: " + path);

                            string fileDir = Path.GetDirectoryName(fullPath);
                            // fullPath always comes from appDirectory, so it has a parent
                            // directory and the write takes place.
                            if (!string.IsNullOrEmpty(fileDir))
                            {
                                Directory.CreateDirectory(fileDir);
                                await File.WriteAllBytesAsync(fullPath, data);
                            }

                            

                        }
                        catch (Exception fileEx)
                        {
                            Debug.WriteLine($"[Updater] Dosya güncelleme hatası: {fileEx.Message}");
                            fileError = fileEx.Message;
                        }
                    }

                    // Any failed entry blocks the restart, but files already written stay updated.
                    if (fileError != null)
                    {
                        MessageBox.Show("❌ Güncelleme tamamlanamadı:\n" + fileError,
                          "ZenbeRex Güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    // Also reached when every hash matched or the array was empty, so a restart
                    // follows even if nothing changed.
                    MessageBox.Show("✅ Güncelleme tamamlandı! Uygulama yeniden başlatılıyor...",
                      "ZenbeRex Güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    Application.Restart();
                    // True tells the caller a restart was triggered.
                    return true;
                }

                // ALTERNATİF: Tek ZIP ile güncelleme
                // Sunucuda "manifest.json" → "download_url" alanı
                if (root.TryGetProperty("download_url", out var dlProp) &&
                    !string.IsNullOrWhiteSpace(dlProp.GetString()))
                {
                    // Reached only without a "files" array; the check above guarantees a non-null
                    // string.
                    string downloadUrl = dlProp.GetString()!;

                    // ZIP'i indir
                    string tempRoot = Path.Combine(Path.GetTempPath(), "ZenbeRex_Update_" + Guid.NewGuid().ToString("N"));
                    // A GUID folder per run keeps extractions apart; the batch script later
                    // deletes this whole folder as the parent of extractDir.
                    string zipPath = Path.Combine(tempRoot, "update.zip");
                    string extractDir = Path.Combine(tempRoot, "extracted");
                    Directory.CreateDirectory(tempRoot);

                    try
                    {
                        // 1) ZIP indir
                        byte[] zipBytes = await client.GetByteArrayAsync(downloadUrl);
                        await File.WriteAllBytesAsync(zipPath, zipBytes);

                        // 2) Geçici klasöre aç
                        Directory.CreateDirectory(extractDir);
                        // Overwrites existing entries in the folder.
                        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir, true);

                        // 3) Kendini güncelleyen basit bir updater .bat başlat
                        LaunchSelfUpdateBatch(extractDir, appDirectory);

                        MessageBox.Show(
                            "✅ Güncelleme indirildi. Uygulama kapanacak ve güncelleme uygulanıp yeniden açılacaktır.",
                            "ZenbeRex Güncellemesi",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);

                        // Kendi process'i çıkıyor → .bat beni alıyor, dosyaları yerleştirip yeniden başlatıyor
                        Application.Exit();
                        // The exit lets the script's wait loop end and the copy begin.
                        return true;
                    }
                    catch (Exception zipEx)
                    {
                        MessageBox.Show(
                            "❌ ZIP güncellemesi uygulanamadı:\n" + zipEx.Message,
                            "ZenbeRex Güncellemesi",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return false;
                    }
                }


                MessageBox.Show("❌ Geçerli güncelleme içeriği bulunamadı (files veya download_url yok).",
                  "ZenbeRex Güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (HttpRequestException httpEx)
            {
                // Network and JSON errors are only logged, with no dialog, so startup goes on
                // silently.
                Debug.WriteLine($"[Updater] Ağ hatası: {httpEx.Message}");
                return false;
            }
            catch (JsonException jsonEx)
            {
                Debug.WriteLine($"[Updater] JSON hatası: {jsonEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an IO error or a manifest value of the wrong type, is
                // shown to the user but still returns false.
                MessageBox.Show(
                    "❌ Güncelleme kontrol edilemedi:\n\n" + ex.Message +
                    "\n\nUygulama güncellemesiz devam edecek.",
                    "ZenbeRex Güncelleme Uyarısı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return false;
            }
        }

        private static Version NormalizeVersion(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return new Version(0, 0, 0, 0);

            string s = v.Trim();
            string[] parts = s.Split('.');

            var sb = new StringBuilder();
            for (int i = 0; i < Math.Max(4, parts.Length); i++)
            {
                if (i > 0) sb.Append('.');
                // A part beyond the input's length, or one that is not an integer, contributes 0.
                int num = (i < parts.Length && int.TryParse(parts[i], out int n)) ? n : 0;
                sb.Append(num);
            }

            return Version.TryParse(sb.ToString(), out var parsed) ? parsed : new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Falls back from the assembly version to the file version and then the informational
        /// version. A value such as "1.2.3+abc" later normalizes to 1.2.0.0.
        /// </summary>
        private static string GetAssemblyVersion()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // 1) AssemblyVersion (en temelli)
                var ver = asm.GetName().Version;
                if (ver != null)
                    return ver.ToString();

                // 2) AssemblyFileVersion
                var fileVer = asm.GetCustomAttribute<AssemblyFileVersionAttribute>();
                if (fileVer != null)
                    return fileVer.Version;

                // 3) Informational (Version: 2.0.0.1 gibi yazarsan bunu da okur)
                var infoVer = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (infoVer != null)
                    return infoVer.InformationalVersion;

                return "0.0.0.0";
            }
            catch
            {
                // Any reflection failure yields the lowest version, so every published version
                // counts as newer.
                return "0.0.0.0";
            }
        }


        /// <summary>
        /// Streams the file through MD5; any read error returns "", which never matches a non-empty
        /// manifest hash.
        /// </summary>
        private static string GetMD5(string filePath)
        {
            try
            {
                using var md5 = MD5.Create();
                using var fs = File.OpenRead(filePath);
                byte[] hash = md5.ComputeHash(fs);
                // Lowercase hex with no separators.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Kendi kendini güncelleyen basit .bat oluşturur ve çalıştırır.
        /// </summary>
        private static void LaunchSelfUpdateBatch(string sourceDir, string targetDir)
        {
            string exePath = Application.ExecutablePath;
            // The wait loop matches on image name, so the script waits until every process with
            // this file name has exited.
            string exeName = Path.GetFileName(exePath);

            // The script polls every second, copies the extracted folder with subfolders through
            // robocopy, relaunches the exe, and after two seconds removes the temp folder. The
            // backslash is trimmed because one right before a closing quote would be read as
            // escaping that quote.
            string batContent = $@"
@echo off
setlocal

REM 1) Uygulama kapanana kadar bekle
:waitloop
tasklist /FI ""IMAGENAME eq {exeName}"" | find /I ""{exeName}"" >nul
if %errorlevel%==0 (
    timeout /t 1 /nobreak >nul
    goto waitloop
)

REM 2) Dosyaları kopyala (robocopy: /E alt dizinler, /R:3 yeniden deneme, /W:1 bekleme)
robocopy ""{sourceDir}"" ""{targetDir.TrimEnd('\\')}"" /E /R:3 /W:1 >nul

REM 3) Uygulamayı yeniden başlat
start """" ""{exePath}""

REM 4) Temizlik
timeout /t 2 /nobreak >nul
rmdir /S /Q ""{Path.GetDirectoryName(sourceDir)}""

endlocal
";

            string batPath = Path.Combine(Path.GetTempPath(), "zenberex_update_" + Guid.NewGuid().ToString("N") + ".bat");
            // Written in code page 850 rather than UTF-8.
            File.WriteAllText(batPath, batContent, Encoding.GetEncoding(850));

            // Shell execution lets the .bat file run directly, with its window hidden.
            var psi = new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            // Not awaited; the script runs on after this process exits.
            Process.Start(psi);
        }
    }
}
