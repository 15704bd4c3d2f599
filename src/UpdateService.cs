/*
 * Finds and installs a newer version. The feed is a small JSON file naming the latest version and
 * its installer; when that version is newer than this assembly's, the installer is downloaded into
 * the data folder and started, and it replaces the program and starts it again. The variable
 * RATATOSK_UPDATE_FEED points the feed elsewhere, such as at this machine in tests and tries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Ratatosk;

public sealed class UpdateService
{
    private const string DefaultFeed = "https://chat.example/portal/update.json";

    private readonly string _dataDir;
    private Uri?            _downloadUrl;

    /// <summary>The installer is downloaded into the updates folder below dataDir.</summary>
    public UpdateService(string dataDir) => _dataDir = dataDir;

    /// <summary>
    /// True when the feed names a newer version; its installer's address is then kept. Never
    /// throws, since MainWindow does not await it: any failure means no update.
    /// </summary>
    public async Task<bool> CheckAsync()
    {
        try
        {
            var feedUrl = new Uri(Environment.GetEnvironmentVariable("RATATOSK_UPDATE_FEED") ?? DefaultFeed);
            using var client = new HttpClient();
            var feed    = await client.GetFromJsonAsync<Feed>(feedUrl);
            var latest  = Version.Parse(feed!.Version!);
            var current = typeof(UpdateService).Assembly.GetName().Version;
            if (latest <= current) return false;

            // The installer's address may be relative to the feed's.
            _downloadUrl = new Uri(feedUrl, feed.Url!);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the installer found by CheckAsync, reporting progress, and starts it. A failure
    /// throws, for MainWindow to show.
    /// </summary>
    public async Task ApplyUpdateAsync(Action<string> progress)
    {
        var url    = _downloadUrl ?? throw new InvalidOperationException("No update was found.");
        var folder = Directory.CreateDirectory(Path.Combine(_dataDir, "updates")).FullName;
        var file   = Path.Combine(folder, Path.GetFileName(url.LocalPath));

        using var client   = new HttpClient();
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(file))
        {
            var  buffer = new byte[81920];
            long done   = 0, shown = -1;
            int  read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Each report reaches the UI thread, so only a new percentage is reported.
                if (total is not > 0 || done * 100 / total == shown) continue;
                shown = done * 100 / total.Value;
                progress($"Downloading update… {shown}%");
            }
        }

        progress("Starting installer…");
        // The shell opens the installer as a double click would.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    /// <summary>The contents of the update feed.</summary>
    private sealed class Feed
    {
        public string? Version { get; init; }
        public string? Url     { get; init; }
    }
}
