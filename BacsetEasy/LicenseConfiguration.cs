/*
 * Holds fixed licensing constants: the license service base address, product identifier and
 * display name, support, recovery and purchase pages, and a seven-day offline limit.
 */
namespace BacsetEasy;

internal static class LicenseConfiguration
{
    public const string ApiBaseUrl = "https://license-api.example";
    public const string ProductId = "fieldlink-configurator";
    public const string ProductName = "FieldLink Configurator";
    public const string SupportUrl = "https://vendor.example";
    public const string RecoveryUrl = "https://vendor.example/recover-license/";
    public const string PurchaseUrl = "https://vendor.example/store/fieldlink/";
    public const int MaximumOfflineDays = 7;
}
