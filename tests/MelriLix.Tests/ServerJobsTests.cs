using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Telemetry;
using MelriLix.Core.Updates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelriLix.Tests;

/// <summary>
/// Jobs that talk to a server. Each test answers from its own listener on 127.0.0.1;
/// no test reaches a host named in the code.
/// </summary>
public class ServerJobsTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task LicenceServerStandInRefusesActivationAndLeavesTheLicenceUnchanged()
    {
        var port = FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll"));
        start.ArgumentList.Add(port.ToString());
        using var server = Process.Start(start)!;
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        try
        {
            await WaitUntilAnswersAsync(server, $"http://127.0.0.1:{port}/");
            var log = new TestLogger();
            var manager = LicenseManagerAt($"http://127.0.0.1:{port}/v1/", log);
            var license = manager.CurrentLicense;
            var before = State(license);

            Assert.False(await manager.ActivateLicenseAsync("MLX-TEST-0000-0000", "test@exemple.invalid", "Test").WaitAsync(Limit));
            // Refusal read from the reply, not a network error.
            Assert.DoesNotContain(log.Lines, l => l.StartsWith("ERROR"));
            Assert.Same(license, manager.CurrentLicense);
            Assert.Equal(before, State(manager.CurrentLicense));

            // Refresh grants nothing (a Trial is refreshed locally, never by the server).
            Assert.Equal(license.IsValid, await manager.RefreshLicenseAsync().WaitAsync(Limit));
            Assert.False(await manager.CheckForUpdatesAsync().WaitAsync(Limit));
            Assert.Equal(before, State(manager.CurrentLicense));
            Assert.DoesNotContain(log.Lines, l => l.StartsWith("ERROR"));
        }
        finally
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    [Fact]
    public async Task UnreachableLicenceServerEndsInTheOfflinePathWithTheLicenceUnchanged()
    {
        var log = new TestLogger();
        var manager = LicenseManagerAt($"http://127.0.0.1:{FreePort()}/v1/", log);
        var license = manager.CurrentLicense;
        var before = State(license);

        Assert.False(await manager.ActivateLicenseAsync("MLX-TEST-0000-0000", "test@exemple.invalid", "Test").WaitAsync(Limit));
        Assert.Contains(log.Lines, l => l.StartsWith("ERROR Erreur activation licence"));
        Assert.Same(license, manager.CurrentLicense);
        Assert.Equal(before, State(manager.CurrentLicense));
    }

    [Fact]
    public async Task UpdateCheckFindsANewerVersionThenReportsUpToDate()
    {
        var current = UpdateService.CurrentVersion;
        var published = new Version(current.Major + 1, 0, 0).ToString();
        using var server = new LocalHttpServer(_ => (200, Json(new { version = published, url = "http://127.0.0.1/setup.exe", sha256 = "00" })));
        using var http = new HttpClient { Timeout = Limit };
        var log = new RecordingLogger();
        var service = new UpdateService(new UpdateCheckClient(http, server.BaseUrl), http, log);

        var newer = await service.CheckForUpdateAsync().WaitAsync(Limit);
        Assert.Equal(published, newer?.Version);

        published = current.ToString();
        Assert.Null(await service.CheckForUpdateAsync().WaitAsync(Limit));
        Assert.Contains(log.Lines, l => l.Contains("deja a jour"));
        Assert.All(server.Requests, r => Assert.Equal("GET /latest/version.json", r.Method + " " + r.Path));
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task DownloadIsKeptOnlyWhenItsSha256MatchesTheManifest()
    {
        var installer = Encoding.UTF8.GetBytes("pas un installeur");
        using var server = new LocalHttpServer(_ => (200, installer));
        using var http = new HttpClient { Timeout = Limit };
        var service = new UpdateService(new UpdateCheckClient(http, server.BaseUrl), http, new RecordingLogger());
        var fileName = "MelriLix_Setup_" + Guid.NewGuid().ToString("N") + ".exe";
        var info = new LatestVersionInfo { Version = "9.9.9", Url = server.BaseUrl + fileName, Sha256 = new string('0', 64) };

        Assert.Null(await service.DownloadInstallerAsync(info).WaitAsync(Limit));
        Assert.Single(server.Requests);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "MelriLix_Update", fileName)));

        info.Sha256 = Convert.ToHexString(SHA256.HashData(installer));
        var kept = await service.DownloadInstallerAsync(info).WaitAsync(Limit);
        try { Assert.Equal(installer, File.ReadAllBytes(kept)); }
        finally { File.Delete(kept); }
    }

    [Fact]
    public async Task CrashReportIsSentOnlyAfterOptInAndArrivesWithItsFields()
    {
        using var server = new LocalHttpServer(_ => (200, Array.Empty<byte>()));
        var config = new ConfigurationManager();
        // Settings changed in memory only: the shared AppSettings.json of the run is not rewritten.
        var telemetry = config.GetSettings().Telemetry;
        telemetry.Endpoint = server.BaseUrl + "v1/telemetry/crash";
        telemetry.AnonymousId = "anonyme-test";
        telemetry.Enabled = false;
        using var http = new HttpClient { Timeout = Limit };
        var service = new OptInTelemetryService(config, new TestLogger(), http);

        await service.ReportCrashAsync(new InvalidOperationException("panne"), "ouverture").WaitAsync(Limit);
        Assert.Empty(server.Requests);

        telemetry.Enabled = true;
        await service.ReportCrashAsync(new InvalidOperationException("panne"), "ouverture").WaitAsync(Limit);
        var request = Assert.Single(server.Requests);
        Assert.Equal("POST /v1/telemetry/crash", request.Method + " " + request.Path);
        Assert.NotNull(request.Headers["X-MelriLix-Client"]);
        var report = JObject.Parse(request.Body);
        Assert.Equal("crash", (string)report["eventType"]);
        Assert.Equal("anonyme-test", (string)report["anonymousId"]);
        Assert.Equal("ouverture", (string)report["context"]);
        Assert.Equal(typeof(InvalidOperationException).FullName, (string)report["exceptionType"]);
        Assert.Equal("panne", (string)report["exceptionMessage"]);
        Assert.False(string.IsNullOrEmpty((string)report["timestamp"]));
        Assert.False(string.IsNullOrEmpty((string)report["appVersion"]));
    }

    private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

    /// <summary>
    /// The real LicenseManager, its HttpClient pointed at <paramref name="baseAddress"/> by the
    /// test's own reflection call (the program has no such setting), before any request.
    /// </summary>
    private static LicenseManager LicenseManagerAt(string baseAddress, TestLogger log)
    {
        var manager = new LicenseManager(new ConfigurationManager(), log);
        var http = (HttpClient)typeof(LicenseManager).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager)!;
        http.BaseAddress = new Uri(baseAddress);
        return manager;
    }

    private static (LicenseType, LicenseStatus, DateTime, string) State(LicenseInfo l) => (l.Type, l.Status, l.ExpirationDate, l.LicenseKey);

    private static async Task WaitUntilAnswersAsync(Process server, string url)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            Assert.False(server.HasExited, "Le serveur de licences de remplacement s'est arrêté.");
            try { await http.GetAsync(url); return; }
            catch (Exception) when (DateTime.UtcNow < deadline) { await Task.Delay(100); }
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class RecordingLogger : ILoggerLite
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public void Info(string message) => Lines.Enqueue(message);
        public void Warning(string message) => Lines.Enqueue(message);
        public void Error(string message, Exception ex) => Lines.Enqueue(message);
    }

    /// <summary>
    /// HTTP listener of one test on 127.0.0.1 and a free port. Each request is recorded before it
    /// is answered, so it is in Requests once the client's call has returned.
    /// </summary>
    private sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<HttpListenerRequest, (int Status, byte[] Body)> _answer;

        public LocalHttpServer(Func<HttpListenerRequest, (int Status, byte[] Body)> answer)
        {
            _answer = answer;
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }
        public ConcurrentQueue<(string Method, string Path, string Body, System.Collections.Specialized.NameValueCollection Headers)> Requests { get; } = new();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    var body = await reader.ReadToEndAsync();
                    Requests.Enqueue((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body, context.Request.Headers));
                }
                var (status, bytes) = _answer(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
