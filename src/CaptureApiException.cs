/*
 * Infrastructure-side upload rejection that passes code, message and retryable flag unchanged to
 * its base.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

public sealed class CaptureApiException : CaptureUploadRejectedException
{
    public CaptureApiException(string code, string message, bool retryable) : base(code, message, retryable) { }
}
