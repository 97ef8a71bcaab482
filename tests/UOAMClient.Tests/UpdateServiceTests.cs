/*
 * Plays the update site with an HttpListener on a free loopback port, which serves the bytes in
 * _files by URL path and answers 404 to any other path. ServiceWithInfo stores the version file
 * and builds an UpdateService aimed at version.txt and update.zip. Dispose closes the site and
 * deletes UpdateService.UpdateDirectory, so staged files never carry over to the next test.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UOAMClient.Services;
using Xunit;

namespace UOAMClient.Tests;

/// <summary>
/// The update check against a local HTTP listener playing the update site.
/// </summary>
public class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _site = new();
    private readonly string _baseUrl;
    private readonly Dictionary<string, byte[]> _files = new();

    public UpdateServiceTests()
    {
        // HttpListener prefixes need a fixed port, so a TcpListener on port 0 finds a free one and
        // releases it for the site.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/";
        _site.Prefixes.Add(_baseUrl);
        _site.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _site.Close();
        if (Directory.Exists(UpdateService.UpdateDirectory))
            Directory.Delete(UpdateService.UpdateDirectory, true);
    }

    private async Task ServeAsync()
    {
        while (_site.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the site, which ends the serving loop.
            try { context = await _site.GetContextAsync(); }
            catch { return; }
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // The response is closed with no body, so a missing file gives an empty 404.
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    private UpdateService ServiceWithInfo(string info)
    {
        _files["/version.txt"] = Encoding.UTF8.GetBytes(info);
        return new UpdateService(_baseUrl + "version.txt", _baseUrl + "update.zip");
    }

    [Fact]
    public async Task NewerVersionIsReportedWithItsNotes()
    {
        // The first line is the version; the remaining lines become the patch notes, joined by
        // "\n".
        var service = ServiceWithInfo("1.2.0\nFaster map.\nNew markers.");

        Assert.True(await service.CheckForUpdatesAsync());
        Assert.Equal("1.2.0", service.LatestVersion);
        Assert.Equal("Faster map.\nNew markers.", service.PatchNotes);
    }

    [Fact]
    public async Task SameOlderOrUnreachableVersionIsNotAnUpdate()
    {
        Assert.False(await ServiceWithInfo("1.1.4\nSame.").CheckForUpdatesAsync());
        Assert.False(await ServiceWithInfo("1.0.9").CheckForUpdatesAsync());
        // A path the site doesn't serve, or an empty URL, must give false rather than an
        // exception.
        Assert.False(await new UpdateService(_baseUrl + "missing.txt", "").CheckForUpdatesAsync());
        Assert.False(await new UpdateService("", "").CheckForUpdatesAsync());
    }

    [Fact]
    public async Task DownloadStagesTheZipsFilesWithProgressTo100()
    {
        using (var zip = new MemoryStream())
        {
            // The archive writes its entries when disposed, so it is closed before zip.ToArray is
            // called. leaveOpen keeps the MemoryStream open after that.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using var writer = new StreamWriter(archive.CreateEntry("Data/readme.txt").Open());
                writer.Write(new string('x', 200_000));
            }
            _files["/update.zip"] = zip.ToArray();
        }
        var service = ServiceWithInfo("1.2.0");
        var reports = new List<int>();

        // RecordingProgress stores each report as it is made, so all of them are in the list when
        // the download returns.
        Assert.True(await service.DownloadAndApplyUpdateAsync(new RecordingProgress(reports)));

        Assert.Equal(100, reports[^1]);
        // Progress must never go backwards.
        Assert.Equal(reports.OrderBy(p => p), reports);
        // The file is staged under UpdateDirectory/files with the zip's own folder path. Its
        // 200,000 one-byte 'x' characters give an exact size to check.
        var staged = Path.Combine(UpdateService.UpdateDirectory, "files", "Data", "readme.txt");
        Assert.Equal(200_000, new FileInfo(staged).Length);
    }

    [Fact]
    public void ApplyWithNothingStagedDoesNothing()
    {
        // With nothing staged, applying must not even create the update folder.
        UpdateService.ApplyPendingUpdate();

        Assert.False(Directory.Exists(UpdateService.UpdateDirectory));
    }

    /// <summary>
    /// Records each report at once, unlike Progress&lt;T&gt;, which posts them.
    /// </summary>
    private sealed class RecordingProgress(List<int> reports) : IProgress<int>
    {
        public void Report(int value) => reports.Add(value);
    }
}
