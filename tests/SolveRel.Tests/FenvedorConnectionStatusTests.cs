/*
 * Tests two static rules of FenvedorConnectionStatus: how an HTTP status code and content type
 * become a connection observation, and which requests count as a status read.
 */
using Xunit;

namespace SolveRel.Tests;

public class FenvedorConnectionStatusTests
{
    private const string StatusUrl = "https://www.assets-portal.example/v1/asset-management/family-workspace/whooing-assistant";
    private const string HelperPage = "https://www.assets-portal.example/x7f2/assets/family/whooing-assistant/";
    private const string FamilyPage = "https://www.assets-portal.example/x7f2/assets/family/";

    /// <summary>
    /// Only a 200 with a JSON content type counts as connected, and parameters such as charset do
    /// not matter. A 401 or a 403 means login is required whatever the content type. A 200 carrying
    /// HTML, or a redirect, stays uncertain.
    /// </summary>
    [Theory]
    [InlineData(200, "application/json; charset=utf-8", FenvedorConnectionObservation.Connected)]
    [InlineData(401, "application/json", FenvedorConnectionObservation.LoginRequired)]
    [InlineData(403, "text/html", FenvedorConnectionObservation.LoginRequired)]
    [InlineData(200, "text/html", FenvedorConnectionObservation.Uncertain)]
    [InlineData(302, "application/json", FenvedorConnectionObservation.Uncertain)]
    public void ReadsObservationFromResponse(int status, string contentType, FenvedorConnectionObservation expected) =>
        Assert.Equal(expected, FenvedorConnectionStatus.FromResponse(status, contentType));

    /// <summary>
    /// A request counts only when it is a GET of exactly the status address, made from a page on
    /// the same host whose path lies under the family section. A POST, a longer path, another host
    /// or a sibling section each fail.
    /// </summary>
    [Theory]
    [InlineData(StatusUrl, "GET", HelperPage, true)]
    [InlineData(StatusUrl, "GET", FamilyPage, true)]
    [InlineData(StatusUrl, "POST", HelperPage, false)]
    [InlineData(StatusUrl + "/other", "GET", HelperPage, false)]
    [InlineData(StatusUrl, "GET", "https://other.example/x7f2/assets/family/", false)]
    [InlineData(StatusUrl, "GET", "https://www.assets-portal.example/x7f2/assets/other/", false)]
    public void CountsOnlyStatusReadsFromTrustedPages(string request, string method, string document, bool expected) =>
        Assert.Equal(expected, FenvedorConnectionStatus.IsStatusRead(request, method, document));
}
