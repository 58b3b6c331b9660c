// Stand-in for the capture service's sign-in endpoint (POST /api/v1/auth/refresh) only; it is not the capture service.
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var current = app.Configuration["refresh-token"]
    ?? throw new InvalidOperationException("Start with --refresh-token TOKEN: the refresh token it first accepts.");
var gate = new object();

app.MapPost("/api/v1/auth/refresh", (RefreshRequest request) =>
{
    lock (gate)
    {
        if (string.IsNullOrEmpty(request.RefreshToken) || request.RefreshToken != current)
            return Results.Json(new
            {
                success = false,
                error = new { code = "REFRESH_TOKEN_INVALID", message = "登录已失效，请重新登录。", retryable = false }
            }, statusCode: StatusCodes.Status401Unauthorized);
        var accessToken = NewToken();
        current = NewToken();
        return Results.Json(new { success = true, data = new { accessToken, refreshToken = current } });
    }
});

app.Run();

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

internal sealed record RefreshRequest(string? RefreshToken);
