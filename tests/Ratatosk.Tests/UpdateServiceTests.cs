/*
 * Update check and update download against a feed served on this machine, found through
 * RATATOSK_UPDATE_FEED as the program finds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Xunit;

namespace Ratatosk;

public class UpdateServiceTests
{
    /// <summary>
    /// The feed variable is process-wide and is read on each CheckAsync call, so each check sees
    /// the value set just before it.
    /// </summary>
    private static Task<bool> CheckAsync(UpdateService svc, string feedUrl)
    {
        Environment.SetEnvironmentVariable("RATATOSK_UPDATE_FEED", feedUrl);
        return svc.CheckAsync();
    }

    [Fact, SupportedOSPlatform("linux")]
    public async Task NewerVersion_IsDownloadedAndStarted()
    {
        // The installer's relative address resolves against the feed's, so /portal/update.json
        // plus RatatoskSetup.exe becomes /portal/RatatoskSetup.exe, which gets the installer
        // bytes.
        using var feed = new LoopbackServer(target => target == "/portal/update.json"
            ? (200, """{"version": "1.1.0", "url": "RatatoskSetup.exe"}""")
            : (200, "installer bytes"));
        var dataDir = Directory.CreateTempSubdirectory().FullName;
        var svc     = new UpdateService(dataDir);
        // This passes only while the program's assembly version is below 1.1.0.
        Assert.True(await CheckAsync(svc, feed.Url + "portal/update.json"));

        // On Linux the shell start runs xdg-open on the file: a script of that name records it.
        var bin      = Directory.CreateTempSubdirectory().FullName;
        var opened   = Path.Combine(bin, "opened");
        var xdgOpen  = Path.Combine(bin, "xdg-open");
        // The script writes its first argument, the path the shell start opens, into the opened
        // file.
        File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" > {opened}\n");
        File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first makes this xdg-open the one found; the finally restores PATH even when
        // the update throws.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        var progress = new List<string>();
        try { await svc.ApplyUpdateAsync(progress.Add); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        var installer = Path.Combine(dataDir, "updates", "RatatoskSetup.exe");
        Assert.Equal("installer bytes", File.ReadAllText(installer));
        // Only the last two reports are compared, because the earlier percentages depend on how
        // the reads split the body.
        Assert.Equal(["Downloading update… 100%", "Starting installer…"], progress[^2..]);
        // The started process is not awaited, so the file is polled for up to about five seconds.
        for (var i = 0; i < 50 && !File.Exists(opened); i++) await Task.Delay(100);
        // Trim drops the newline that echo adds.
        Assert.Equal(installer, File.ReadAllText(opened).Trim());
    }

    [Fact]
    public async Task NoUpdate_WhenTheVersionIsNotNewerOrTheFeedFails()
    {
        using var feed = new LoopbackServer(target => target == "/same.json"
            ? (200, """{"version": "1.0.0", "url": "RatatoskSetup.exe"}""")
            : (200, """{"version": """));
        // 1.0.0 is not newer here; the data folder "." is never written, because no update is
        // applied.
        Assert.False(await CheckAsync(new UpdateService("."), feed.Url + "same.json"));
        Assert.False(await CheckAsync(new UpdateService("."), LoopbackServer.ClosedUrl() + "update.json"));
        // The truncated JSON fails to parse, and the exception becomes false.
        Assert.False(await CheckAsync(new UpdateService("."), feed.Url + "bad.json"));
    }
}
