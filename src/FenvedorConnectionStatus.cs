/*
 * Classifies traffic for a connection-status check against one HTTPS host. IsStatusRead accepts
 * only a GET to a single status path, made from one of two document pages. FromResponse turns an
 * HTTP status and content type into an observation. Both URL checks share Trusted, which requires
 * https, the exact host, the default port, and no user info or fragment.
 */
using System;

namespace SolveRel;

public enum FenvedorConnectionObservation
{
    Connected,
    LoginRequired,
    Uncertain
}

public static class FenvedorConnectionStatus
{
    public static bool IsStatusRead(string requestUrl, string method, string documentUrl) =>
        method == "GET" && Trusted(requestUrl, out var uri) &&
        uri.AbsolutePath == "/v1/asset-management/family-workspace/whooing-assistant" &&
        IsTrustedDocument(documentUrl);

    public static bool IsTrustedDocument(string url) =>
        Trusted(url, out var uri) && (uri.AbsolutePath == "/x7f2/assets/family/" || uri.AbsolutePath == "/x7f2/assets/family/whooing-assistant/");

    private static bool Trusted(string? url, out Uri uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri!) && uri.Scheme == "https" &&
        uri.Host == "www.assets-portal.example" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;

    public static FenvedorConnectionObservation FromResponse(int status, string contentType)
    {
        // Checked first, so a 401 or 403 means login is required whatever the content type.
        if (status is 401 or 403)
        {
            return FenvedorConnectionObservation.LoginRequired;
        }
        // Parameters after ';' are ignored, so 200 with "application/json; charset=utf-8" gives
        // Connected. Any other status, such as 302 or 500, gives Uncertain.
        return status == 200 && contentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase)
            ? FenvedorConnectionObservation.Connected
            : FenvedorConnectionObservation.Uncertain;
    }
}
