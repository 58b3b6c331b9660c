/*
 * Checks that PersistingRefreshTokenProvider hands out its starting access token until a refresh
 * is forced, and that a forced refresh posts the current refresh token to the auth endpoint. The
 * in-memory AuthService plays that endpoint: it either rotates the token pair or refuses with an
 * error body. The provider reports each new pair through a callback, and the test collects those
 * pairs in a list.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Tests;

public class RefreshTokenTests
{
    /// <summary>Answers /api/v1/auth/refresh as the capture service does: rotates a current refresh token, refuses others.</summary>
    private sealed class AuthService(string refreshToken) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every call, refused ones included, and numbers the issued tokens, so the first
        /// rotation yields access-1 and refresh-1.
        /// </summary>
        public int Requests { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // A wrong path fails the assertion inside the handler, so the provider call under test
            // throws.
            Assert.Equal("/api/v1/auth/refresh", request.RequestUri!.AbsolutePath);
            var body = await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken);
            if (body.GetProperty("refreshToken").GetString() != refreshToken)
                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    Content = JsonContent.Create(new { success = false, error = new { code = "REFRESH_TOKEN_INVALID", message = "登录已失效", retryable = false } })
                };
            // Overwrites the captured constructor parameter, so only the most recently issued
            // refresh token is accepted on the next call.
            refreshToken = "refresh-" + Requests;
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new { success = true, data = new { accessToken = "access-" + Requests, refreshToken } })
            };
        }
    }

    /// <summary>
    /// The service always starts expecting refresh-0, so the argument decides whether the
    /// provider's first refresh is accepted or refused.
    /// </summary>
    private static (PersistingRefreshTokenProvider, AuthService, List<RefreshedTokenPair>) Provider(string refreshToken)
    {
        var service = new AuthService("refresh-0");
        var reported = new List<RefreshedTokenPair>();
        var http = new HttpClient(service) { BaseAddress = new Uri("http://capture.test") };
        return (new PersistingRefreshTokenProvider(http, "access-0", refreshToken, reported.Add), service, reported);
    }

    [Fact]
    public async Task Forced_refresh_rotates_both_tokens()
    {
        var (provider, service, reported) = Provider("refresh-0");

        // An unforced call returns the starting token without contacting the service, as the zero
        // request count confirms.
        Assert.Equal("access-0", await provider.GetAccessTokenAsync(false, CancellationToken.None));
        Assert.Equal(0, service.Requests);
        Assert.Equal("access-1", await provider.GetAccessTokenAsync(true, CancellationToken.None));
        // The second refresh succeeds only because the provider sent refresh-1 from the first
        // rotation rather than refresh-0.
        Assert.Equal("access-2", await provider.GetAccessTokenAsync(true, CancellationToken.None));

        Assert.Equal("refresh-2", provider.CurrentRefreshToken);
        Assert.Equal([new("access-1", "refresh-1"), new RefreshedTokenPair("access-2", "refresh-2")], reported);
    }

    [Fact]
    public async Task Refused_refresh_throws_the_service_code()
    {
        var (provider, _, reported) = Provider("stale");

        var error = await Assert.ThrowsAsync<CaptureApiException>(() => provider.GetAccessTokenAsync(true, CancellationToken.None));

        // Code and retryable flag are expected to come from the 401 body's error object.
        Assert.Equal(("REFRESH_TOKEN_INVALID", false), (error.Code, error.Retryable));
        // A refused refresh leaves the old access token in place and reports nothing.
        Assert.Equal("access-0", provider.CurrentAccessToken);
        Assert.Empty(reported);
    }
}
