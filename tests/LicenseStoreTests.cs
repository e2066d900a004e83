/*
 * Drives the static license store from a reset state through two brand activations. It checks that
 * Lexus turns on Toyota, that brand lookups ignore case, and that the summary and debug strings
 * follow a fixed brand order.
 */
using Xunit;

namespace Zenberex.Tests;

public class LicenseStoreTests
{
    [Fact]
    public void MarkaLisanslariOzetVeSifirlama()
    {
        // The store is static, so it is reset first so that state from earlier tests does not leak
        // in.
        LicenseStore.Reset();
        Assert.Equal("Aktif lisans bulunamadı", LicenseStore.GetActiveLicenses());
        Assert.Equal(0, LicenseStore.GetActiveLicenseCount());

        LicenseStore.SetLicenseStatus("Lexus", true);
        LicenseStore.SetLicenseStatus("KIA", true);
        Assert.True(LicenseStore.HasToyota);
        Assert.True(LicenseStore.HasLicenseForBrand("TOYOTA"));
        Assert.True(LicenseStore.HasLicenseForBrand("kia"));
        Assert.False(LicenseStore.HasLicenseForBrand("Ford"));
        Assert.False(LicenseStore.HasLicenseForBrand("Tesla"));
        // Toyota and Lexus are reported as one entry, so two activations give a count of 2.
        Assert.Equal("Toyota & Lexus, Kia", LicenseStore.GetActiveLicenses());
        Assert.Equal(2, LicenseStore.GetActiveLicenseCount());
        Assert.Equal("Ford: False, Toyota&Lexus: True, Hyundai: False, Kia: True, Nissan: False | Total: 2",
            LicenseStore.GetDebugInfo());

        LicenseStore.Reset();
        Assert.False(LicenseStore.HasAnyLicense);
    }
}
