/*
 * A delivery decorator that wraps each payload in RedactedPayload before handing it to the
 * underlying delivery, so redaction happens when that delivery serializes the payload.
 */
using Bugsnag;
using Docker.Core.Logging;

namespace Docker.ApiServices.Crash
{
  public class RedactedPayloadDelivery : IDelivery
  {
    private readonly IDelivery _baseDelivery;
    private readonly LogEditor _logEditor;

    public RedactedPayloadDelivery(IDelivery baseDelivery, LogEditor logEditor)
    {
      _baseDelivery = baseDelivery;
      _logEditor = logEditor;
    }

    public void Send(IPayload payload)
    {
      _baseDelivery.Send(new RedactedPayload(payload, _logEditor));
    }
  }
}
