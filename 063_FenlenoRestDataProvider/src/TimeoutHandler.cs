/*
 * An HTTP message handler that adds a per-request timeout to the inner handler. A TimeSpan stored
 * under the request property "RequestTimeout" overrides DefaultTimeout. An expired timeout
 * surfaces as TimeoutException, while cancellation through the caller's own token still surfaces
 * as OperationCanceledException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace Fenleno.RestDataProvider
{
  public class TimeoutHandler : DelegatingHandler
  {
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100);

    protected override async Task<HttpResponseMessage> SendAsync(
      HttpRequestMessage request, CancellationToken cancellationToken)
    {
      using (var cts = GetCancellationTokenSource(request, cancellationToken))
      {
        try
        {
          // Without a linked source, the caller's token is used directly.
          return await base.SendAsync(request, cts?.Token ?? cancellationToken);
        }
        catch (OperationCanceledException)
          when (!cancellationToken.IsCancellationRequested)
        {
          throw new TimeoutException();
        }
      }
    }

    private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      var timeout = GetTimeout(request) ?? DefaultTimeout;
      // InfiniteTimeSpan turns the timeout off, whether it comes from the request or from
      // DefaultTimeout.
      if (timeout == Timeout.InfiniteTimeSpan)
      {
        // No need to create a CTS if there's no timeout
        return null;
      }
      else
      {
        // Linking keeps caller cancellation working while CancelAfter adds the timer; the using in
        // SendAsync disposes the source.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(
          cancellationToken);
        cts.CancelAfter(timeout);

        return cts;
      }
    }

    static TimeSpan? GetTimeout(HttpRequestMessage request)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));

      object value = null;
      // A value under the key that is not a TimeSpan is ignored, so the default applies.
      if (request.Properties != null && request.Properties.TryGetValue("RequestTimeout", out value)
        && value is TimeSpan)
      {
        return (TimeSpan)value;
      }
      else
      {
        return null;
      }
    }
  }

}
