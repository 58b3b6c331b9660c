/*
 * Supplies bearer tokens for capture API calls and keeps an access and refresh token pair in
 * memory. Callers get the cached access token unless they force a refresh. A forced refresh posts
 * the refresh token to the auth endpoint, stores the new pair and passes it to a callback so the
 * caller can persist it. A semaphore lets one refresh run at a time, and a failed refresh throws a
 * non-retryable CaptureApiException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VeldeNex.Capture.Infrastructure;

public sealed class PersistingRefreshTokenProvider : IAccessTokenProvider, IDisposable
{
    /// <summary>
    /// Web defaults give the request body camelCase names, and case-insensitive matching binds
    /// response fields whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions ProviderJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    private readonly Action<RefreshedTokenPair> _onRefreshed;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private string _accessToken;
    private string _refreshToken;

    public PersistingRefreshTokenProvider(
        HttpClient http,
        string accessToken,
        string refreshToken,
        Action<RefreshedTokenPair> onRefreshed)
    {
        _http = http;
        _accessToken = accessToken;
        _refreshToken = refreshToken;
        _onRefreshed = onRefreshed;
    }

    public string CurrentAccessToken => _accessToken;
    public string CurrentRefreshToken => _refreshToken;

    public async Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        if (!forceRefresh)
            return _accessToken;

        // A caller that forces a refresh waits for any refresh already running, then posts its
        // own, using the refresh token that the previous refresh stored.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "/api/v1/auth/refresh",
                new { refreshToken = _refreshToken },
                ProviderJsonOptions,
                cancellationToken).ConfigureAwait(false);
            var envelope = await response.Content
                .ReadFromJsonAsync<ProviderEnvelope<RefreshedTokenPair>>(ProviderJsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A failed status or an envelope without Success or Data throws. With no error body,
            // the code falls back to HTTP_ plus the numeric status, for example HTTP_401.
            if (!response.IsSuccessStatusCode || envelope is not { Success: true, Data: not null })
            {
                throw new CaptureApiException(
                    envelope?.Error?.Code ?? $"HTTP_{(int)response.StatusCode}",
                    envelope?.Error?.Message ?? "无法刷新采集客户端登录",
                    retryable: false);
            }

            _accessToken = envelope.Data.AccessToken;
            _refreshToken = envelope.Data.RefreshToken;
            _onRefreshed(envelope.Data);
            return _accessToken;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public void Dispose()
    {
        _refreshGate.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed record ProviderEnvelope<T>(bool Success, T? Data, ProviderError? Error);
    private sealed record ProviderError(string Code, string Message, bool Retryable);
}
