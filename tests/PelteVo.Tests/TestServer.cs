using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelteVo.Tests;

/// <summary>Servidor HTTP em 127.0.0.1: responde os caminhos de <see cref="Files"/>, 404 para os demais.</summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer()
    {
        // Port 0 lets the OS pick a free port, which is released for HttpListener. Another process
        // could take it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    public Dictionary<string, string> Files { get; } = new();

    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            lock (Requests)
            {
                // RawUrl keeps the query, so tests can see the _privato_nocache parameter.
                Requests.Add(context.Request.RawUrl);
            }

            // The lookup uses the path only, so cache-busting queries still find the file.
            if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
            {
                // {URL} lets served settings and pages point back at this server.
                var bytes = Encoding.UTF8.GetBytes(body.Replace("{URL}", Url));
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
