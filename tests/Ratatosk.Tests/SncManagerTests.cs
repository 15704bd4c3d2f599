/*
 * Route choice and route watch, run as MainWindow runs them, with routes.json pointing the chat
 * page and the proxies at servers on this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ratatosk;

public class SncManagerTests
{
    /// <summary>
    /// The secure route is never probed, so nothing needs to listen here; the address only has to
    /// come back unchanged as the chosen proxy.
    /// </summary>
    private const string SncProxy = "http://127.0.0.1:9/";

    private static SncManager Manager(string checkUrl, string wildCatProxy)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The property names are read with web defaults, and intervalSeconds of 1 makes the watch
        // check every second; the $$ raw string keeps single braces literal for the JSON.
        File.WriteAllText(Path.Combine(folder, "routes.json"),
            $$"""{"checkUrl": "{{checkUrl}}", "wildCatProxy": "{{wildCatProxy}}", "sncProxy": "{{SncProxy}}", "intervalSeconds": 1}""");
        return new SncManager(folder);
    }

    [Fact]
    public async Task DetermineAsync_TakesTheFirstRouteThatAnswers()
    {
        using var portal = new LoopbackServer(_ => (200, "chat"));
        using var proxy  = new LoopbackServer(_ => (200, "proxied"));
        var closed = LoopbackServer.ClosedUrl();

        // Each case gives the check address, the alternate proxy, the expected route and proxy,
        // and how many status texts appear; in the second, the portal refuses and the proxy
        // answers 200 to any target, giving WildCat after two texts.
        var cases = new[]
        {
            (portal.Url, closed,    ConnMode.Direct,  (string?)null, 1),
            (closed,     proxy.Url, ConnMode.WildCat, proxy.Url,     2),
            (closed,     closed,    ConnMode.Snc,     SncProxy,      3),
        };
        string[] texts = ["Checking connection…", "Trying alternate route…", "Connecting through secure route…"];
        foreach (var (checkUrl, wildCat, mode, proxyUrl, steps) in cases)
        {
            var status = new List<string>();
            using var snc = Manager(checkUrl, wildCat);
            Assert.Equal((mode, proxyUrl), await snc.DetermineAsync(status.Add));
            // Comparing against a prefix of the texts also shows that no later route was tried.
            Assert.Equal(texts[..steps], status);
        }
    }

    [Fact]
    public async Task Monitor_RaisesModeChangedOnceWhenTheRouteGoesDown()
    {
        // No using here, since the portal is stopped partway through to take the direct route
        // down.
        var portal = new LoopbackServer(_ => (200, "chat"));
        using var snc = Manager(portal.Url, LoopbackServer.ClosedUrl());
        await snc.DetermineAsync(_ => { });

        var changes = new List<(ConnMode, string?)>();
        var changed = new SemaphoreSlim(0);
        // The handler runs off the test thread, hence the lock; the semaphore lets the test wait
        // for the first change.
        snc.ModeChanged += (mode, proxyUrl) => { lock (changes) changes.Add((mode, proxyUrl)); changed.Release(); };
        snc.StartMonitor();

        // One check while the route stays the same raises nothing.
        await Task.Delay(1500);
        Assert.Empty(changes);

        portal.Dispose();
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(10)));
        // Waiting past another check and finding one entry shows that an unchanged Snc route is
        // not raised again.
        await Task.Delay(1500);
        lock (changes) Assert.Equal([(ConnMode.Snc, SncProxy)], changes);
    }
}
