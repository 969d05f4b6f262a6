// The plumbing the stand-ins share: an HttpListener on 127.0.0.1, on a given port or a free one,
// handing each request to the stand-in on a thread of its own.
using System.Net;
using System.Net.Sockets;

namespace Stubs;

public abstract class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>"http://127.0.0.1:PORT".</summary>
    public string BaseUrl { get; }

    protected LoopbackServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    protected T Listen<T>() where T : LoopbackServer
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
        return (T)this;
    }

    protected abstract void Handle(HttpListenerContext ctx);

    public void Dispose() => _listener.Close();

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // listener closed
            _ = Task.Run(() => Handle(ctx));
        }
    }
}
