/*
 * Builds HttpClient instances that decompress gzip and deflate responses, follow redirects and
 * recycle pooled connections; Default is one shared client with a 10-second timeout.
 */
using System.Net;
using System.Net.Http;
namespace Zenberex;
internal static class HttpCompat
{
  public static readonly HttpClient Default = Build(TimeSpan.FromSeconds(10));
  public static HttpClient Build(TimeSpan timeout)
  {
    var handler = new SocketsHttpHandler
    {
      AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
      PooledConnectionLifetime = TimeSpan.FromMinutes(10),
      PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
      AllowAutoRedirect = true,
      SslOptions = new System.Net.Security.SslClientAuthenticationOptions { EnabledSslProtocols = System.Security.Authentication.SslProtocols.None }
    };
    var client = new HttpClient(handler)
    {
      Timeout = timeout
    };
    client.DefaultRequestHeaders.ConnectionClose = false;
    return client;
  }
}
