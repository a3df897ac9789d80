/*
 * Keeps the plugin's English locale texts: settings labels under one prefix and two address
 * messages keyed by Resource constants. Install and update write every entry, overwriting texts
 * with the same key, and uninstall deletes by prefix. All three resolve the localization service
 * through EngineContext.Current, so the engine must exist first.
 */
using MelveVo.Plugin.Tax.CaliforniaTax.ZENDATRA.Resources;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Tax.CaliforniaTax;

/// <summary>
/// Adds, updates and removes the plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Joined to each settings property name, e.g.
    /// Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.ClientTimeout.
    /// </summary>
    private const string SettingsPrefix = "Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.";

    private static readonly Dictionary<string, string> _resources = new()
    {
        [SettingsPrefix + "showDebugInfo"] = "Show debug info",
        [SettingsPrefix + "SerialNumber"] = "Serial number",
        [SettingsPrefix + "DefaultTaxRate"] = "Default tax rate",
        [SettingsPrefix + "ServiceDownTaxRate"] = "Tax rate when the service is down",
        [SettingsPrefix + "ServiceUnavailableTaxRate"] = "Tax rate when the service is unavailable",
        [SettingsPrefix + "ServiceDownMessage"] = "Message when the service is down",
        [SettingsPrefix + "ServiceUnavailableMessage"] = "Message when the service is unavailable",
        [SettingsPrefix + "InvalidAddressMessage"] = "Message for an invalid address",
        [SettingsPrefix + "ClientTimeout"] = "Client timeout (seconds)",
        [SettingsPrefix + "StoreUrl"] = "Store URL",
        [Resource.ResourceErrorKey] = "Enter the country, state, city and zip code of the address",
        [Resource.NotUSCountryMessage] = "No California sales tax outside the United States"
    };

    public static Task InstallAsync() =>
        EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);

    /// <summary>
    /// Rewriting everything is enough, as existing keys take the new texts.
    /// </summary>
    public static Task UpdateAsync() => InstallAsync();

    /// <summary>
    /// Removes the resources under the prefix, those of the admin area included
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // With the prefix "MelveVo.Plugin.Tax.CaliforniaTax." this call removes the two address
        // messages, and the second call removes the settings labels.
        await localizationService.DeleteLocaleResourcesAsync(prefix);
        await localizationService.DeleteLocaleResourcesAsync("Admin." + prefix);
    }
}
