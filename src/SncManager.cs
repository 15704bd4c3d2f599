/*
 * Chooses the network route for the chat page and watches it. The chat page is tried directly,
 * then through the alternate (WildCat) proxy; the secure (SNC) proxy is the last resort. A
 * background loop repeats the check and reports a change of route, so MainWindow can rebuild the
 * browser with the new proxy. The addresses come from routes.json, which lets tests and tries
 * point the routes at this machine.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ratatosk;

/// <summary>The routes, in the order they are tried.</summary>
public enum ConnMode { Direct, WildCat, Snc }

public sealed class SncManager : IDisposable
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    private readonly Routes                  _routes;
    private readonly CancellationTokenSource _stop = new();
    private ConnMode                         _mode;

    /// <summary>Raised off the UI thread when the watch finds another route; Direct carries null.</summary>
    public event Action<ConnMode, string?>? ModeChanged;

    /// <summary>Reads the route settings once from routes.json in the folder, else uses the defaults.</summary>
    public SncManager(string folder)
    {
        var file = Path.Combine(folder, "routes.json");
        _routes = File.Exists(file)
            ? JsonSerializer.Deserialize<Routes>(File.ReadAllText(file),
                  new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new Routes()
            : new Routes();
    }

    /// <summary>Chooses the route, reporting each step, and remembers it for the watch.</summary>
    public async Task<(ConnMode Mode, string? ProxyUrl)> DetermineAsync(Action<string> status)
    {
        var result = await ChooseAsync(status, _stop.Token);
        _mode = result.Mode;
        return result;
    }

    /// <summary>Starts the watch, which repeats the check every intervalSeconds.</summary>
    public void StartMonitor() => _ = MonitorAsync(_stop.Token);

    /// <summary>Stops the watch; a check in flight is cancelled and raises nothing.</summary>
    public void Dispose() => _stop.Cancel();

    private async Task MonitorAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(_routes.IntervalSeconds), token);
                var (mode, proxyUrl) = await ChooseAsync(_ => { }, token);
                if (mode == _mode) continue;
                _mode = mode;
                ModeChanged?.Invoke(mode, proxyUrl);
            }
        }
        catch (OperationCanceledException) { /* disposed */ }
    }

    private async Task<(ConnMode Mode, string? ProxyUrl)> ChooseAsync(
        Action<string> status, CancellationToken token)
    {
        status("Checking connection…");
        if (await ProbeAsync(null, token))
            return (ConnMode.Direct, null);

        status("Trying alternate route…");
        if (await ProbeAsync(_routes.WildCatProxy, token))
            return (ConnMode.WildCat, _routes.WildCatProxy);

        // The secure route is not probed: it is used whenever the others are down.
        status("Connecting through secure route…");
        return (ConnMode.Snc, _routes.SncProxy);
    }

    /// <summary>
    /// True when the chat page answers with a success status through the proxy, or with no proxy
    /// at all (not even the system's) when it is null.
    /// </summary>
    private async Task<bool> ProbeAsync(string? proxyUrl, CancellationToken token)
    {
        var handler = new HttpClientHandler
        {
            UseProxy = proxyUrl is not null,
            Proxy    = proxyUrl is null ? null : new WebProxy(proxyUrl)
        };
        using var client = new HttpClient(handler) { Timeout = ProbeTimeout };
        try
        {
            using var response = await client.GetAsync(_routes.CheckUrl, token);
            return response.IsSuccessStatusCode;
        }
        // A time-out, a refused connection or a bad proxy means the route is down; only Dispose
        // ends the check.
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>The contents of routes.json, with the built-in defaults.</summary>
    private sealed class Routes
    {
        public string CheckUrl        { get; init; } = "https://chat.example/portal/chat.html";
        public string WildCatProxy    { get; init; } = "http://wildcat.chat.example:3128";
        public string SncProxy        { get; init; } = "http://snc.chat.example:8443";
        public int    IntervalSeconds { get; init; } = 30;
    }
}
