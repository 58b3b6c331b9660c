namespace VeldeNex.Capture.Core;

/// <summary>A refusal from the capture service, with its code and whether a retry may help.</summary>
public class CaptureUploadRejectedException(string code, string message, bool retryable) : Exception(message)
{
    public string Code { get; } = code;
    public bool Retryable { get; } = retryable;
}
