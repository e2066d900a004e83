using System.Net;
using System.Net.Http;
namespace Zenberex;
internal static class HttpCompat
{
  public static readonly HttpClient Default = Build(TimeSpan.FromSeconds(10));
  public static HttpClient Build(TimeSpan timeout)
  {
    var h = new SocketsHttpHandler
    {
      AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
      PooledConnectionLifetime = TimeSpan.FromMinutes(10),
      PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
      AllowAutoRedirect = true,
      SslOptions = new System.Net.Security.SslClientAuthenticationOptions { EnabledSslProtocols = System.Security.Authentication.SslProtocols.None }
    };
    var c = new HttpClient(h)
    {
      Timeout = timeout
    };
    c.DefaultRequestHeaders.ConnectionClose = false;
    return c;
  }
}
