/*
 * Tests ActivationService against a stubbed HTTP handler and a fixed device identity, with
 * LicenseStore files kept under the test's temporary root. Each test checks both the returned
 * state or exception and the side effects: the request count, the stored token and the runtime
 * snapshot file. Together they show that refusals and unverifiable tokens leave nothing behind and
 * that malformed input is stopped before any request.
 */
using System.Net;
using System.Security.Cryptography;

namespace EvbeFen.BilingualManager.Tests;

/// <summary>
/// The licence check stays in force here: no token is signed, and none is accepted.
/// </summary>
public class ActivationServiceTests : TempFolderTest
{
    /// <summary>Well formed: its last two characters are the checksum of the rest.</summary>
    private const string WellFormedCode = "nby1-abcd-efgh-jklm-npqr-stuv-wxyz-23ww ";

    private readonly ProductConfiguration _product = LoadProduct();
    /// <summary>
    /// Built from fixed components rather than from identifiers read from the machine.
    /// </summary>
    private readonly DeviceIdentity _identity = DeviceIdentity.Create("griptape-nodes-bilingual",
        new FixedComponents(("smbios-system-uuid", "3d1219c7-c4c5-404a")));

    /// <summary>
    /// The path LicenseStore uses for the runtime snapshot, with Root in place of the local app
    /// data folder.
    /// </summary>
    private string SnapshotPath => Path.Combine(Root, "GriptapeNodesBilingual", "runtime-license.json");

    /// <summary>
    /// Every HTTP call goes through the stub handler, which counts requests.
    /// </summary>
    private ActivationService CreateService(StubHandler handler) =>
        new(_product, _identity, clientFactory: () => new ActivationClient(_product, new HttpClient(handler)));

    /// <summary>
    /// Has the right shape and a 64-byte signature, so it passes the format and length checks and
    /// fails only at signature verification.
    /// </summary>
    private static string UnverifiableToken() =>
        LicenseTokenVerifier.Base64UrlEncode("{\"productId\":\"griptape-nodes-bilingual\"}"u8.ToArray())
        + "." + LicenseTokenVerifier.Base64UrlEncode(RandomNumberGenerator.GetBytes(64));

    [Fact]
    public void StatusIsMissingWithoutTokenAndInvalidForBadFormOrSignature()
    {
        ActivationService service = CreateService(StubHandler.Json(HttpStatusCode.OK, "{}"));
        LicenseStore store = new();
        Assert.Equal(LicenseState.Missing, service.GetStatus().State);

        // "no-dot" and "a.b.c" fail the two-part check, "!!.@@" fails Base64URL decoding, and the
        // last token fails the signature check.
        foreach (string token in new[] { "no-dot", "a.b.c", "!!.@@", UnverifiableToken() })
        {
            store.Write(token);
            LicenseValidationResult status = service.GetStatus();
            Assert.Equal(LicenseState.Invalid, status.State);
            Assert.False(status.AllowsUse);
        }
    }

    [Fact]
    public async Task OpeningWithoutLicenceDeletesAnOldSnapshotAndSendsNothing()
    {
        StubHandler handler = StubHandler.Json(HttpStatusCode.OK, "{}");
        ActivationService service = CreateService(handler);
        Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath)!);

        File.WriteAllText(SnapshotPath, "{}");
        Assert.Equal(LicenseState.Missing, service.SynchronizeRuntimeBootstrap().State);
        Assert.False(File.Exists(SnapshotPath));

        File.WriteAllText(SnapshotPath, "{}");
        Assert.Equal(LicenseState.Missing, (await service.RefreshIfNeededAsync()).State);
        Assert.False(File.Exists(SnapshotPath));
        // Neither call contacts the service when no token exists.
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task MalformedActivationCodeIsRefusedBeforeAnyRequest()
    {
        StubHandler handler = StubHandler.Json(HttpStatusCode.OK, "{}");
        ActivationService service = CreateService(handler);

        // Differs from the well-formed code only in its last character, so the local check rejects
        // it without sending a request.
        ActivationException error = await Assert.ThrowsAsync<ActivationException>(
            () => service.ActivateAsync("NBY1-ABCD-EFGH-JKLM-NPQR-STUV-WXYZ-23WX"));
        Assert.Equal("激活码格式错误，请检查后重新输入。", error.Message);
        await Assert.ThrowsAnyAsync<ArgumentException>(() => service.ActivateAsync(" "));
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task ActivationRefusalReachesTheCallerWithNothingStored()
    {
        StubHandler handler = StubHandler.Json(HttpStatusCode.Forbidden, "{\"message\":\"This License  Key is not valid.\"}");

        ActivationException error = await Assert.ThrowsAsync<ActivationException>(
            () => CreateService(handler).ActivateAsync(WellFormedCode));

        // The service's message comes through with its "License  Key" wording replaced by the
        // Chinese term.
        Assert.Equal("This 激活码 is not valid.", error.Message);
        Assert.Equal(1, handler.Requests);
        Assert.Null(new LicenseStore().Read());
        Assert.False(File.Exists(SnapshotPath));
    }

    [Fact]
    public async Task TrialIsRefusedWhenTheServiceRefusesOrReturnsATokenThatDoesNotVerify()
    {
        StubHandler refusing = StubHandler.Json(HttpStatusCode.Conflict, "{\"message\":\"试用已用完。\"}");
        Assert.Equal("试用已用完。", (await Assert.ThrowsAsync<ActivationException>(
            () => CreateService(refusing).StartTrialAsync())).Message);

        // A 200 answer is not enough: the returned token must also verify locally before anything
        // is stored.
        StubHandler unverifiable = StubHandler.Json(HttpStatusCode.OK, $"{{\"licenseToken\":\"{UnverifiableToken()}\"}}");
        ActivationException error = await Assert.ThrowsAsync<ActivationException>(
            () => CreateService(unverifiable).StartTrialAsync());
        Assert.StartsWith("授权服务返回的许可证未通过本机验证", error.Message);
        Assert.Null(new LicenseStore().Read());
        Assert.False(File.Exists(SnapshotPath));
    }

    [Fact]
    public void RemoveDeletesTheTokenAndLeavesTheSnapshot()
    {
        ActivationService service = CreateService(StubHandler.Json(HttpStatusCode.OK, "{}"));
        LicenseStore store = new();
        store.Write("a.b");
        store.WriteRuntimeBootstrap("{}");

        service.RemoveLocalLicense();

        Assert.Null(store.Read());
        Assert.Equal(LicenseState.Missing, service.GetStatus().State);
        // Removing the license deletes only the token; the runtime snapshot stays.
        Assert.True(File.Exists(SnapshotPath));
    }
}
