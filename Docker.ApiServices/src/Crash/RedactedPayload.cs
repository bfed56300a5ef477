/*
 * Wraps a Bugsnag payload so that its serialized bytes pass through LogEditor.RedactJson before
 * they are sent. Endpoint, proxy and headers are forwarded unchanged from the wrapped payload.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Bugsnag;
using Docker.Core.Logging;

namespace Docker.ApiServices.Crash
{
  public class RedactedPayload : IPayload
  {
    private readonly IPayload _source;
    private readonly LogEditor _editor;

    public RedactedPayload(IPayload source, LogEditor editor)
    {
      _source = source;
      _editor = editor;
    }

    public byte[] Serialize()
    {
      var serializedPayload = _source.Serialize();
      // The source bytes are decoded as UTF-8 JSON text, redacted, and encoded back to UTF-8. This
      // is repeated on every call to Serialize.
      var payloadString = Encoding.UTF8.GetString(serializedPayload);

      var anonymizedString = _editor.RedactJson(payloadString);
      return Encoding.UTF8.GetBytes(anonymizedString);
    }

    public Uri Endpoint { get { return _source.Endpoint; } }
    public System.Net.IWebProxy Proxy { get { return _source.Proxy; } }
    public KeyValuePair<string, string>[] Headers { get { return _source.Headers; } }
  }
}
