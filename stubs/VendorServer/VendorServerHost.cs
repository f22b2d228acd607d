// Stand-in for the vendor's servers (ranking, update check, network test endpoints): a small HTTP
// server on this machine that does the work itself. Each *Endpoints file maps its own paths.
using System.Net;

namespace VendorServer;

public sealed class VendorServerHost : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<HttpListenerContext, Task>> _routes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Starts listening on the prefix, e.g. "http://127.0.0.1:5080/", with every endpoint mapped.</summary>
    public VendorServerHost(string prefix)
    {
        BaseUrl = prefix.TrimEnd('/');
        UpdateEndpoints.Map(this);
        NetworkTestEndpoints.Map(this);
        RankingEndpoints.Map(this);
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string BaseUrl { get; }

    public void Map(string path, Func<HttpListenerContext, Task> handler) => _routes[path] = handler;

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (_routes.TryGetValue(context.Request.Url!.AbsolutePath, out var handler))
                await handler(context);
            else
                context.Response.StatusCode = 404;
        }
        catch (Exception)
        {
            context.Response.StatusCode = 500;
        }
        finally
        {
            try { context.Response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();
}
