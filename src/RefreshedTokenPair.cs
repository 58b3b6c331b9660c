/*
 * Pairs an access token with a refresh token in one immutable record.
 */
namespace VeldeNex.Capture.Infrastructure;

public sealed record RefreshedTokenPair(string AccessToken, string RefreshToken);
