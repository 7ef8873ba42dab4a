using System.Net;
using System.Net.Sockets;

namespace ZalreMex.Launcher.Tests;

/// <summary>
/// Serves the files of one folder on 127.0.0.1 and counts the requests for each name.
/// </summary>
internal sealed class FeedServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly List<string> requests = [];

    public FeedServer(string directory)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception exception) when (exception is ObjectDisposedException or HttpListenerException) { return; }
                var name = context.Request.Url!.AbsolutePath.TrimStart('/');
                lock (requests) requests.Add(name);
                var path = System.IO.Path.Combine(directory, name);
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public int Requests(string name)
    {
        lock (requests) return requests.Count(request => request == name);
    }

    public void Dispose() => listener.Close();
}
