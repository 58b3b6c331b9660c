/*
 * Declares an async access-token source that callers can force to refresh.
 */
namespace VeldeNex.Capture.Infrastructure;

public interface IAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);
}
