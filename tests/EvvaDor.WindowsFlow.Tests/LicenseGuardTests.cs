using EvvaDor.WindowsFlow.ClassLibrary.Licensing;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>The licence state is one file of the machine, so these tests share a collection.</summary>
[Collection("licence state")]
public class LicenseGuardTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void With_no_licence_from_the_platform_no_robot_may_run()
    {
        Assert.Null(EvvadorLicense.Parse("""{"status":"NO_LICENSE"}"""));

        LicenseGuard.StoreNoLicense("NO_LICENSE", Now);

        Assert.Equal(LicenseStatus.Missing, LicenseGuard.Check(Now).Status);
        Assert.Contains("NO_LICENSE", LicenseGuard.ReasonNotToRun(Now));

        // A read error does not turn a missing licence into a valid one.
        LicenseGuard.RecordError("queue missing", Now);
        Assert.NotNull(LicenseGuard.ReasonNotToRun(Now));
    }

    [Fact]
    public void A_licence_whose_signature_does_not_verify_is_refused_whatever_its_dates()
    {
        var license = EvvadorLicense.Parse($$"""
            { "issuedAt": "{{Now.AddDays(-1):o}}", "expiresAt": "{{Now.AddYears(1):o}}",
              "licensees": ["{{Environment.MachineName}}"], "signature": "c2lnbmF0dXJl" }
            """)!;

        Assert.Equal(LicenseStatus.Invalid, LicenseGuard.Store(license, Now));
        Assert.Equal("Licencja Evvador ma nieprawidłowy podpis.", LicenseGuard.ReasonNotToRun(Now));
    }
}
