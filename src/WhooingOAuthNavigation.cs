/*
 * Validates navigation targets for an OAuth flow. IsCallback accepts only the fixed callback path
 * on the portal host. IsAuthorization accepts only a PKCE authorization request to whooing.com
 * with exactly the seven expected query parameters. CanReuseAuthorization limits reuse to under
 * nine minutes after opening. Both URL checks cap the input length before parsing and go through
 * ExactOrigin.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolveRel;

internal static class WhooingOAuthNavigation
{
    internal const string Callback = "https://www.assets-portal.example/v1/asset-management/family-workspace/whooing-assistant/oauth/callback";

    /// <summary>
    /// A clock that reads earlier than opened gives false. With opened at 10:00, 10:08:59 is
    /// reusable and 10:09:00 is not.
    /// </summary>
    internal static bool CanReuseAuthorization(DateTimeOffset opened, DateTimeOffset now) =>
        now >= opened && now - opened < TimeSpan.FromMinutes(9);

    private static bool ExactOrigin(Uri uri, string host) =>
        uri.Scheme == "https" && uri.Host == host && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;

    internal static bool IsCallback(string value) =>
        value.Length <= 8192 && Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        ExactOrigin(uri, "www.assets-portal.example") && uri.AbsolutePath == new Uri(Callback).AbsolutePath;

    internal static bool IsAuthorization(string value)
    {
        if (value.Length > 4096 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !ExactOrigin(uri, "whooing.com") || uri.AbsolutePath != "/oauth2/authorize")
        {
            return false;
        }
        try
        {
            var query = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            // An empty query yields one empty pair with no '=', so the URL is rejected.
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var parts = pair.Split('=', 2);
                // A repeated parameter name makes TryAdd fail and rejects the URL. A '+' becomes a
                // space only in values.
                if (parts.Length != 2 || !query.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1].Replace('+', ' '))))
                {
                    return false;
                }
            }
            var names = new[] { "response_type", "client_id", "redirect_uri", "scope", "state", "code_challenge", "code_challenge_method" };
            // The count check plus ContainsKey rules out both extra and missing parameters. The
            // challenge must be 43 base64url characters, the unpadded length of a SHA-256 digest.
            return query.Count == names.Length && names.All(query.ContainsKey) && query["response_type"] == "code" &&
                Regex.IsMatch(query["client_id"], @"^[1-9]\d{0,11}\z") && query["redirect_uri"] == Callback &&
                (query["scope"] == "read" || query["scope"] == "read,write") &&
                Regex.IsMatch(query["state"], @"^[A-Za-z0-9_-]{32,160}\z") &&
                Regex.IsMatch(query["code_challenge"], @"^[A-Za-z0-9_-]{43}\z") && query["code_challenge_method"] == "S256";
        }
        catch (UriFormatException)
        {
            return false;
        }
    }
}
