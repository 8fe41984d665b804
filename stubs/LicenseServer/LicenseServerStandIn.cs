// Stand-in for the vendor's licence server (license.vendor.example), which cannot be had here.
// It refuses every request with HTTP 403 and a JSON error body, so no licence is ever issued.
// It listens on 127.0.0.1 on the port it is given; point the app at it with
// GALNETRO_LICENSE_API_URL=http://127.0.0.1:PORT.
using System.Net;
using System.Text;

namespace GalneTro.LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    public const string RefusalMessage = "The license server refused this request.";

    private static readonly byte[] RefusalBody =
        Encoding.UTF8.GetBytes($$"""{"error":"access_denied","message":"{{RefusalMessage}}"}""");

    private readonly HttpListener _listener = new();
    private int _requestCount;

    public LicenseServerStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int RequestCount => Volatile.Read(ref _requestCount);

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            Interlocked.Increment(ref _requestCount);
            using var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.Forbidden;
            response.ContentType = "application/json";
            response.ContentLength64 = RefusalBody.Length;
            await response.OutputStream.WriteAsync(RefusalBody);
        }
    }
}
