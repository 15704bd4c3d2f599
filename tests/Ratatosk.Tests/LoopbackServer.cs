/*
 * A small HTTP server on 127.0.0.1 for the tests. It stands in for the chat portal, the update
 * feed and the alternate proxy: each request gets the handler's answer for its target, and the
 * connection is closed so every probe opens a new one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Ratatosk;

internal sealed class LoopbackServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    /// <summary>Starts serving; the handler gets the request target and gives status and body.</summary>
    public LoopbackServer(Func<string, (int Status, string Body)> answer)
    {
        _listener.Start();
        _ = ServeAsync(answer);
    }

    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    /// <summary>An address on this machine where nothing listens, so a connection is refused.</summary>
    public static string ClosedUrl()
    {
        using var server = new LoopbackServer(_ => (200, ""));
        return server.Url;
    }

    public void Dispose() => _listener.Stop();

    private async Task ServeAsync(Func<string, (int Status, string Body)> answer)
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; /* stopped */ }
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var target = (await reader.ReadLineAsync())!.Split(' ')[1];
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var (status, body) = answer(target);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {status} X\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(bytes);
                }
            }
            catch { /* a client that went away */ }
        }
    }
}
