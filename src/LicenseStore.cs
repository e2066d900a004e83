namespace Zenberex;

/// <summary>
/// Lisans durumlarını merkezi olarak yönetir
/// </summary>
public static class LicenseStore
{
    /// <summary>
    /// Ford lisansı var mı?
    /// </summary>
    public static bool HasFord { get; set; } = false;

    /// <summary>
    /// Toyota lisansı var mı?
    /// </summary>
    public static bool HasToyota { get; set; } = false;

    /// <summary>
    /// Hyundai lisansı var mı?
    /// </summary>
    public static bool HasHyundai { get; set; } = false;

    /// <summary>
    /// Kia lisansı var mı?
    /// </summary>
    public static bool HasKia { get; set; } = false;

    /// <summary>
    /// Nissan lisansı var mı?
    /// </summary>
    public static bool HasNissan { get; set; } = false;

    /// <summary>
    /// Herhangi bir marka hizmeti için lisans var mı?
    /// </summary>
    public static bool HasAnyLicense => HasFord || HasToyota || HasHyundai || HasKia || HasNissan;

    /// <summary>
    /// Aktif lisans adlarını döndürür
    /// </summary>
    public static string GetActiveLicenses()
    {
        var activeLicenses = new List<string>();
        
        // Names follow this fixed order, e.g. Ford and Kia set gives "Ford, Kia".
        if (HasFord) activeLicenses.Add("Ford");
        // One flag covers both Toyota and Lexus, so they appear as a single entry.
        if (HasToyota) activeLicenses.Add("Toyota & Lexus");
        if (HasHyundai) activeLicenses.Add("Hyundai");
        if (HasKia) activeLicenses.Add("Kia");
        if (HasNissan) activeLicenses.Add("Nissan");
        
        // With no flags set, a fixed message is returned rather than an empty string.
        return activeLicenses.Count > 0 ? string.Join(", ", activeLicenses) : "Aktif lisans bulunamadı";
    }

    /// <summary>
    /// Belirli bir marka lisansı ile erişim kontrolü
    /// </summary>
    public static bool HasLicenseForBrand(string brand)
    {
        // A null brand throws; any name not listed here yields false.
        return brand.ToLower() switch
        {
            "ford" => HasFord,
            "toyota" => HasToyota,
            "lexus" => HasToyota, // Lexus da Toyota lisansına tabi
            "hyundai" => HasHyundai,
            "kia" => HasKia,
            "nissan" => HasNissan,
            _ => false
        };
    }

    /// <summary>
    /// Tüm lisansları sıfırlar
    /// </summary>
    public static void Reset()
    {
        // When adding a brand, update this list together with HasAnyLicense, GetActiveLicenses and
        // GetActiveLicenseCount.
        HasFord = false;
        HasToyota = false;
        HasHyundai = false;
        HasKia = false;
        HasNissan = false;
    }

    /// <summary>
    /// Belirli bir marka lisansını ayarlar
    /// </summary>
    public static void SetLicenseStatus(string brand, bool hasLicense)
    {
        // Lexus writes the shared Toyota flag, so setting either brand changes both; unknown
        // brands are ignored without error, and a null brand throws.
        switch (brand.ToLower())
        {
            case "ford":
                HasFord = hasLicense;
                break;
            case "toyota":
            case "lexus":
                HasToyota = hasLicense;
                break;
            case "hyundai":
                HasHyundai = hasLicense;
                break;
            case "kia":
                HasKia = hasLicense;
                break;
            case "nissan":
                HasNissan = hasLicense;
                break;
        }
    }

    /// <summary>
    /// Kaç adet lisans olduğunu döndürür
    /// </summary>
    public static int GetActiveLicenseCount()
    {
        int count = 0;
        if (HasFord) count++;
        // Toyota and Lexus share one flag, so the count is at most five.
        if (HasToyota) count++;
        if (HasHyundai) count++;
        if (HasKia) count++;
        if (HasNissan) count++;
        return count;
    }

    /// <summary>
    /// Debug için lisans durumunu string olarak döndürür
    /// </summary>
    public static string GetDebugInfo()
    {
        return $"Ford: {HasFord}, Toyota&Lexus: {HasToyota}, Hyundai: {HasHyundai}, " +
               $"Kia: {HasKia}, Nissan: {HasNissan} | Total: {GetActiveLicenseCount()}";
    }
}
