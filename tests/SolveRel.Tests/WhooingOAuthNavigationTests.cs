/*
 * Tests WhooingOAuthNavigation: which authorization addresses it accepts, which callback addresses
 * it recognises, and how long an authorization may be reused. Every refusal case starts from one
 * valid address and changes a single piece, so a failing row points at one rule.
 */
using System;
using System.Linq;
using Xunit;

namespace SolveRel.Tests;

public class WhooingOAuthNavigationTests
{
    /// <summary>
    /// 32 characters, long enough to pass; the refusal rows show that a short state is rejected.
    /// </summary>
    private const string State = "abcdefghijklmnopqrstuvwxyz012345";
    /// <summary>
    /// 43 characters from the URL-safe base64 alphabet, the length the rows below expect for a
    /// challenge.
    /// </summary>
    private const string Challenge = "abcdefghijklmnopqrstuvwxyz0123456789ABCDE_-";
    /// <summary>
    /// Each expected parameter appears exactly once, and redirect_uri is the percent-encoded
    /// callback address.
    /// </summary>
    private const string Query = "response_type=code&client_id=123&redirect_uri=" +
        "https%3A%2F%2Fwww.assets-portal.example%2Fv1%2Fasset-management%2Ffamily-workspace%2Fwhooing-assistant%2Foauth%2Fcallback" +
        "&scope=read&state=" + State + "&code_challenge=" + Challenge + "&code_challenge_method=S256";
    private const string Valid = "https://whooing.com/oauth2/authorize?" + Query;

    [Theory]
    [InlineData("read")]
    [InlineData("read,write")]
    public void AcceptsWellFormedAuthorization(string scope) =>
        Assert.True(WhooingOAuthNavigation.IsAuthorization(Valid.Replace("scope=read", "scope=" + scope)));

    /// <summary>
    /// The rows cover a missing scheme, plain http, an explicit port, user info, a fragment, a
    /// wrong path, a flag with no value, no query, a repeated or unknown parameter, a renamed key,
    /// wrong values, and a percent-encoded newline appended to a value.
    /// </summary>
    [Theory]
    [InlineData("https://whooing.com/oauth2/authorize?", "whooing.com/oauth2/authorize?")]
    [InlineData("https://", "http://")]
    [InlineData("whooing.com/", "whooing.com:8443/")]
    [InlineData("https://", "https://user@")]
    [InlineData("S256", "S256#top")]
    [InlineData("/oauth2/authorize", "/oauth2/token")]
    [InlineData("&scope=read", "&scope=read&flag")]
    [InlineData("?" + Query, "")]
    [InlineData("&scope=read", "&scope=read&scope=read")]
    [InlineData("&scope=read", "&scope=read&extra=1")]
    [InlineData("&code_challenge_method=", "&challenge_method=")]
    [InlineData("response_type=code", "response_type=token")]
    [InlineData("client_id=123", "client_id=0123")]
    [InlineData("%2Fcallback", "%2Fother")]
    [InlineData("scope=read", "scope=write")]
    [InlineData("state=" + State, "state=abc")]
    [InlineData("code_challenge=" + Challenge, "code_challenge=short")]
    [InlineData("code_challenge_method=S256", "code_challenge_method=plain")]
    [InlineData("client_id=123", "client_id=123%0A")]
    [InlineData("state=" + State, "state=" + State + "%0A")]
    [InlineData("code_challenge=" + Challenge, "code_challenge=" + Challenge + "%0A")]
    public void RefusesAuthorizationBreakingARule(string from, string to)
    {
        var changed = Valid.Replace(from, to);
        // This guards against a `from` that does not occur in Valid, which would leave the address
        // valid and make the row test nothing.
        Assert.NotEqual(Valid, changed);
        Assert.False(WhooingOAuthNavigation.IsAuthorization(changed));
    }

    [Fact]
    public void RefusesTooLongAuthorization()
    {
        // Dot segments collapse in parsing, so only the length rule refuses this one.
        var padded = Valid.Replace("/oauth2/", string.Concat(Enumerable.Repeat("/a/..", 820)) + "/oauth2/");
        // 820 repeats of the five-character segment add 4100 characters, so the address is over
        // 4096 whatever the base length.
        Assert.True(padded.Length > 4096);
        Assert.False(WhooingOAuthNavigation.IsAuthorization(padded));
    }

    /// <summary>
    /// The callback may carry a query, but it must use https and the exact callback path.
    /// </summary>
    [Theory]
    [InlineData(WhooingOAuthNavigation.Callback + "?code=abc&state=xyz", true)]
    [InlineData("https://www.assets-portal.example/v1/asset-management/family-workspace/whooing-assistant/oauth/other", false)]
    [InlineData("http://www.assets-portal.example/v1/asset-management/family-workspace/whooing-assistant/oauth/callback", false)]
    public void RecognisesCallback(string url, bool expected) =>
        Assert.Equal(expected, WhooingOAuthNavigation.IsCallback(url));

    [Theory]
    [InlineData("10:08:59", true)]
    [InlineData("10:09:00", false)]
    [InlineData("09:59:59", false)]
    public void ReusesAuthorizationOnlyWithinNineMinutes(string now, bool expected)
    {
        // The authorization is issued at 10:00. 10:08:59 falls inside the window and is accepted,
        // while exactly nine minutes is refused, and so is a current time earlier than issuance.
        var day = new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal(expected, WhooingOAuthNavigation.CanReuseAuthorization(day.AddHours(10), day + TimeSpan.Parse(now)));
    }
}
