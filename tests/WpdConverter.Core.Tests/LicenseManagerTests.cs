/*
 * Tests the license manager against a local fake license service or a port where nothing listens.
 * Each manager uses a data folder inside the test's temp folder. The tests cover the trial count,
 * key format checks made before any request, service refusals and an unreachable service. Building
 * a second manager over the same folder checks that state is kept between instances.
 */
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Models;
using WpdConverter.Core.Tests.Helpers;

namespace WpdConverter.Core.Tests;

public sealed class LicenseManagerTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Copies the Lotus profile with a per-test data folder and service address, so trial counts
    /// never leak between tests.
    /// </summary>
    private ProductProfile Product(string serverUrl) =>
        ProductProfile.Lotus with { DataFolder = _temp.Combine("data"), LicenseServerUrl = serverUrl };

    [Fact]
    public void TrialCountsDownToExpiredAndSurvivesARestart()
    {
        // Nothing listens on this port, so no call can reach a license service.
        var product = Product($"http://127.0.0.1:{LoopbackServer.FreePort()}/");
        var manager = new LicenseManager(product);
        Assert.Equal(new LicenseStatus(LicenseState.Trial, 25), manager.GetStatus());

        manager.RecordConversions(10);
        manager.RecordConversions(1);
        // 25 − 10 − 1 leaves 14, and a new manager over the same folder reads the same count back.
        Assert.Equal(new LicenseStatus(LicenseState.Trial, 14), new LicenseManager(product).GetStatus());

        // Using the last 14 gives 0 and `TrialExpired`, which a new manager also reports.
        manager.RecordConversions(14);
        Assert.Equal(new LicenseStatus(LicenseState.TrialExpired, 0), manager.GetStatus());
        Assert.Equal(LicenseState.TrialExpired, new LicenseManager(product).GetStatus().State);
    }

    [Fact]
    public void MalformedKeyIsRefusedWithoutAsking()
    {
        using var server = new LoopbackServer(200, """{"valid": false}""");
        var manager = new LicenseManager(Product(server.Url));

        // One key has too few groups, one has a prefix other than LOTS, and one has a '#'; all
        // three fail with a format message and send no request.
        foreach (var key in new[] { "LOTS-1234-5678", "ABCD-1234-5678-9ABC", "LOTS-12#4-5678-9ABC" })
        {
            var result = manager.Activate(key);
            Assert.False(result.Success);
            Assert.Contains("format", result.ErrorMessage);
        }
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void WellFormedKeyRefusedByTheServicePassesItsMessageOn()
    {
        using var server = new LoopbackServer(403, """{"valid": false, "error": "Key revoked"}""");
        var manager = new LicenseManager(Product(server.Url));

        // A lower-case key passes the format check and is sent upper-cased as a quoted JSON
        // string.
        var result = manager.Activate("lots-ab12-cd34-ef56");

        Assert.Equal(new ActivationResult(false, "Key revoked"), result);
        Assert.Contains("\"LOTS-AB12-CD34-EF56\"", Assert.Single(server.Requests));
        // A refused activation leaves the manager in its trial state.
        Assert.Equal(LicenseState.Trial, manager.GetStatus().State);
    }

    [Fact]
    public void UnreachableServiceSaysSo()
    {
        var manager = new LicenseManager(Product($"http://127.0.0.1:{LoopbackServer.FreePort()}/"));

        var result = manager.Activate("LOTS-AB12-CD34-EF56");

        Assert.False(result.Success);
        Assert.Contains("Could not reach the license server", result.ErrorMessage);
    }
}
