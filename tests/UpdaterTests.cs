/*
 * Tests the updater against a local HttpListener server that records every requested path in
 * order. UpdateCheckTests call CheckAndUpdateAsync in process against manifests with no usable
 * newer version. UpdateRunTests copy the build output to a temporary folder, start it under mono
 * with the manifest URL and TMPDIR pointed at test locations, and press dialog buttons through
 * xdotool. Tests run one at a time because they all click windows on the same screen.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Program testleri aynı ekranın pencerelerine tıklar: testler sırayla çalışır
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenberex.Tests;

/// <summary>
/// Testin kendi güncelleme sunucusu (127.0.0.1); manifest.json gzip ile sıkıştırılmış gider
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Keys are request paths without the leading slash, so "a.txt" answers "/a.txt".
    /// </summary>
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    /// <summary>
    /// Every request is queued here in arrival order, including requests that get a 404, so tests
    /// can count exact fetches.
    /// </summary>
    public readonly ConcurrentQueue<string> Requests = new();
    public string Url { get; }

    public TestServer()
    {
        // Port 0 makes the OS choose a free port. The probe is stopped so that HttpListener can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // The accept loop runs on the thread pool for the life of the listener.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            string name = ctx.Request.Url.AbsolutePath.TrimStart('/');
            Requests.Enqueue(name);
            // A missing name still counts as a request, which is how the null case in
            // UpdateCheckTests produces exactly one request.
            if (!Files.TryGetValue(name, out var body))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            // Only the manifest is gzipped, so the client has to honour Content-Encoding. Update
            // files are sent raw so that their MD5 matches the manifest.
            if (name == "manifest.json")
            {
                var packed = new MemoryStream();
                // The GZipStream is disposed before ToArray so that its final block is flushed
                // into the buffer.
                using (var gz = new GZipStream(packed, CompressionMode.Compress)) gz.Write(body, 0, body.Length);
                body = packed.ToArray();
                ctx.Response.AddHeader("Content-Encoding", "gzip");
            }
            ctx.Response.Close(body, false);
        }
    }

    public void Dispose() => listener.Close();
}

public class UpdateCheckTests
{
    /// <summary>
    /// A single static server is shared by every test in this class and lives as long as the test
    /// process.
    /// </summary>
    private static readonly TestServer Server = new();

    /// <summary>
    /// The static constructor runs before any test here, so each in-process check reads this
    /// manifest URL.
    /// </summary>
    static UpdateCheckTests() =>
        Environment.SetEnvironmentVariable("ZENBEREX_MANIFEST_URL", Server.Url + "manifest.json");

    [Fact]
    public async Task GuncellemeYoksaFalseDonerVeHicbirSeyGostermez()
    {
        // Sürüm yeni değil ("1.0" = 1.0.0.0), JSON değil, bozuk JSON, version yok, 404
        foreach (var body in new[] { "{\"version\":\"1.0\"}", "<html>", "{bozuk", "{\"release_notes\":\"x\"}", null })
        {
            // Removing the entry turns the last case into a 404.
            if (body == null) Server.Files.TryRemove("manifest.json", out _);
            else Server.Files["manifest.json"] = Encoding.UTF8.GetBytes(body);
            int before = Server.Requests.Count;
            // If a dialog opened, the call would block, and WhenAny would return the 20-second
            // delay instead, failing Assert.Same.
            var check = Task.Run(Updater.CheckAndUpdateAsync);
            Assert.Same(check, await Task.WhenAny(check, Task.Delay(20000))); // bir kutu gösterilseydi dönmezdi
            Assert.False(await check);
            // Exactly one new request shows that only the manifest was fetched and nothing was
            // downloaded.
            Assert.Equal(before + 1, Server.Requests.Count);
        }
    }
}

public class UpdateRunTests
{
    // Mono kutudaki her düğmeye metniyle adlanan bir X penceresi verir: görününce tıkla, kapanmasını bekle
    private const string ClickScript =
        "W=$(xdotool search --sync --onlyvisible --name ^$0$ | head -1); sleep 0.5; xdotool mousemove --window $W 5 5 click 1; " +
        "while xdotool search --onlyvisible --name ^$0$ | grep -qx $W; do sleep 0.2; done";

    /// <summary>
    /// This waits with no time limit, so callers wrap anything that can hang in timeout.
    /// </summary>
    private static int Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// timeout kills the script after 30 s if the button never appears; its nonzero exit code then
    /// fails the assertion.
    /// </summary>
    private static void Click(string button) => Assert.Equal(0, Run("timeout", $"30 bash -c \"{ClickScript}\" {button}"));

    private static bool Eventually(Func<bool> condition)
    {
        // Polls up to 150 times at 200 ms (about 30 s), and the final call reports the state after
        // the last wait.
        for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(200);
        return condition();
    }

    /// <summary>
    /// Produces 32 lowercase hex characters with the dashes removed, the same form the manifests
    /// below put in "hash".
    /// </summary>
    private static string Md5(string text) =>
        BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Derleme çıktısının geçici bir kopyasından programı kendi süreci olarak başlatır
    /// </summary>
    private static Process Start(string app, TestServer server, string tmp)
    {
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(tmp);
        // The copy overwrites existing files, so files a test wrote into app beforehand, such as
        // a.txt, stay unless the build output has the same name.
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)), true);
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(app, "Zenberex.exe")}\"") { UseShellExecute = false };
        psi.EnvironmentVariables["ZENBEREX_MANIFEST_URL"] = server.Url + "manifest.json";
        // Under mono, Path.GetTempPath follows TMPDIR, so the child's update folders and batch
        // files land in tmp, where the ZIP test looks for them.
        psi.EnvironmentVariables["TMPDIR"] = tmp;
        return Process.Start(psi);
    }

    private static void CleanUp(params string[] dirs)
    {
        foreach (var dir in dirs)
        {
            // pkill -f matches the full command line, so it also stops an instance that was
            // restarted from this folder before the folder is deleted.
            Run("pkill", $"-f {dir}");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    private static string NewDir() => Path.Combine(Path.GetTempPath(), "zenberex_test_" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void DosyaBazliGuncellemeYedekleyipIndirirVeYenidenBaslar()
    {
        using var server = new TestServer();
        string app = NewDir(), tmp = NewDir();
        try
        {
            Directory.CreateDirectory(app);
            // a.txt differs from the manifest hash, b.txt already matches, and c.txt has no hash
            // in the manifest.
            File.WriteAllText(Path.Combine(app, "a.txt"), "eski a");
            File.WriteAllText(Path.Combine(app, "b.txt"), "aynı b");
            server.Files["a.txt"] = Encoding.UTF8.GetBytes("yeni a");
            server.Files["b.txt"] = Encoding.UTF8.GetBytes("aynı b");
            server.Files["c.txt"] = Encoding.UTF8.GetBytes("c");
            server.Files["manifest.json"] = Encoding.UTF8.GetBytes(
                $@"{{""version"":""1.0.1"",""release_notes"":""Test"",""files"":[
                    {{""path"":""a.txt"",""hash"":""{Md5("yeni a")}"",""url"":""{server.Url}a.txt""}},
                    {{""path"":""b.txt"",""hash"":""{Md5("aynı b")}"",""url"":""{server.Url}b.txt""}},
                    {{""path"":""c.txt"",""url"":""{server.Url}c.txt""}}]}}");

            using (var p = Start(app, server, tmp))
            {
                // Yes accepts the update and OK closes the completion message. The first process
                // then exits, and a restarted instance keeps running.
                Click("Yes");
                Click("OK"); // "Güncelleme tamamlandı", ardından yeniden başlatma
                Assert.True(p.WaitForExit(30000));
            }
            Assert.Equal("yeni a", File.ReadAllText(Path.Combine(app, "a.txt")));
            // The replaced content is kept under backup with the same relative path.
            Assert.Equal("eski a", File.ReadAllText(Path.Combine(app, "backup", "a.txt")));
            // A manifest entry without a hash is neither downloaded nor written.
            Assert.False(File.Exists(Path.Combine(app, "c.txt")));

            // Yeniden başlayan program manifest'i yine sorar (kendi sürümü hâlâ 1.0.0.0)
            Assert.True(Eventually(() => server.Requests.Count == 3));
            // The expected requests are manifest, a.txt, then manifest again from the restarted
            // instance. b.txt and c.txt are never requested.
            Assert.Equal(new[] { "manifest.json", "a.txt", "manifest.json" }, server.Requests);
            Click("No");
            Click("OK"); // lisans kutusu
            // After No and the license box, this waits until no process command line contains the
            // app path.
            Assert.True(Eventually(() => Run("pgrep", $"-f {app}") != 0));

            // İndirilen içerik manifest'teki hash'i tutmuyor: yazılmaz, "tamamlanamadı" denir, yeniden başlamaz
            server.Files["a.txt"] = Encoding.UTF8.GetBytes("bozuk a");
            server.Files["manifest.json"] = Encoding.UTF8.GetBytes(
                $@"{{""version"":""1.0.1"",""files"":[{{""path"":""a.txt"",""hash"":""{Md5("daha yeni a")}"",""url"":""{server.Url}a.txt""}}]}}");
            using (var p = Start(app, server, tmp))
            {
                Click("Yes");
                Click("OK"); // "Güncelleme tamamlanamadı"
                Click("OK"); // lisans kutusu
                Assert.True(p.WaitForExit(30000));
            }
            Assert.Equal("yeni a", File.ReadAllText(Path.Combine(app, "a.txt")));
            // Three earlier requests plus manifest and a.txt make 5. The mismatch triggers no
            // restart, so no third manifest request follows.
            Assert.Equal(5, server.Requests.Count);
        }
        finally { CleanUp(app, tmp); }
    }

    [Fact]
    public void ZipGuncellemesiIndirilirAcilirBatchYazilirVeKendiKutusundaBiter()
    {
        using var server = new TestServer();
        string app = NewDir(), tmp = NewDir();
        try
        {
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing
            // the archive writes the central directory before ToArray.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("alt/yeni.txt").Open()))
                writer.Write("zip içeriği");
            server.Files["update.zip"] = zip.ToArray();
            server.Files["manifest.json"] = Encoding.UTF8.GetBytes($@"{{""version"":""1.0.1"",""download_url"":""{server.Url}update.zip""}}");

            using (var p = Start(app, server, tmp))
            {
                Click("Yes");
                Click("OK"); // "ZIP güncellemesi uygulanamadı": Mono .bat dosyasını başlatmaz
                Click("OK"); // program lisans kutusuyla devam eder
                Assert.True(p.WaitForExit(30000));
            }
            // Single() requires exactly one ZenbeRex_Update_* folder in tmp, with the archive
            // extracted under its extracted subfolder.
            string extracted = Path.Combine(Directory.GetDirectories(tmp, "ZenbeRex_Update_*").Single(), "extracted");
            Assert.Equal("zip içeriği", File.ReadAllText(Path.Combine(extracted, "alt", "yeni.txt")));
            string batch = File.ReadAllText(Directory.GetFiles(tmp, "zenberex_update_*.bat").Single());
            // The batch copies from the extracted folder into the app folder, with a trailing
            // slash on the target.
            Assert.Contains($"robocopy \"{extracted}\" \"{app}/\"", batch);
        }
        finally { CleanUp(app, tmp); }
    }

    [Fact]
    public void GecersizIcerikVeBeklenmeyenHataUyariGosteripDevamEder()
    {
        using var server = new TestServer();
        string app = NewDir(), tmp = NewDir();
        try
        {
            // Yeni sürüm ama ne files ne download_url: "Yes" sonrası "Geçerli güncelleme içeriği bulunamadı";
            // force_update bool değil: "Güncelleme kontrol edilemedi"
            foreach (var (manifest, buttons) in new[] {
                ("{\"version\":\"1.0.1\"}", new[] { "Yes", "OK" }),
                ("{\"version\":\"1.0.1\",\"force_update\":\"evet\"}", new[] { "OK" }) })
            {
                server.Files["manifest.json"] = Encoding.UTF8.GetBytes(manifest);
                // A using declaration inside the loop disposes each process at the end of its
                // iteration.
                using var p = Start(app, server, tmp);
                foreach (var button in buttons) Click(button);
                // In both cases the check ends with false, so the license box follows and then the
                // process exits.
                Click("OK"); // lisans kutusu: program devam eder
                Assert.True(p.WaitForExit(30000));
            }
        }
        finally { CleanUp(app, tmp); }
    }
}
