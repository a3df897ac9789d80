/*
 * Checks the plugin's install, update and uninstall, each test on a PluginHost of its own so
 * removed resources or settings do not carry over to other tests. Settings are read by finding the
 * settings type in the plugin's assembly by its name and loading it through dynamic, so the tests
 * need no compile-time reference to that type. The resource checks rely on the localization
 * service returning the key itself when no resource exists for it.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Xunit;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Tests;

/// <summary>Each test on a host of its own: install, update and uninstall act on the host that started last</summary>
public class InstallTests
{
    private const string DisplayNameKey = "Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.DefaultTaxRate";
    private const string AddressErrorKey = "MelveVo.Plugin.Tax.CaliforniaTax.AddressError";

    /// <summary>
    /// The result is dynamic, so reads such as DefaultTaxRate bind at run time and need the
    /// explicit casts used at each call site.
    /// </summary>
    private static async Task<dynamic> LoadPluginSettingsAsync(PluginHost host, BasePlugin plugin) =>
        await host.Resolve<ISettingService>().LoadSettingAsync(plugin.GetType().Assembly.GetType("MelveVo.Plugin.Tax.CaliforniaTax.CaliforniaTaxSettings")!);

    /// <summary>
    /// Single throws if the scope resolves no BasePlugin or more than one.
    /// </summary>
    private static BasePlugin Plugin(PluginHost host) =>
        host.Services.CreateScope().ServiceProvider.GetServices<BasePlugin>().Single();

    [Fact]
    public async Task Install_SavesDefaultSettingsAndAddsLocaleResources()
    {
        using var host = new PluginHost();
        var settings = await LoadPluginSettingsAsync(host, Plugin(host));
        Assert.Equal(11.25m, (decimal)settings.DefaultTaxRate);
        Assert.Equal(10.5m, (decimal)settings.ServiceDownTaxRate);
        Assert.Equal(10, (int)settings.ClientTimeout);

        var localizationService = host.Resolve<ILocalizationService>();
        Assert.Equal("Default tax rate", await localizationService.GetResourceAsync(DisplayNameKey));
        // Checks only that some text exists for the key, since a missing resource would come back
        // as the key itself.
        Assert.NotEqual(AddressErrorKey, await localizationService.GetResourceAsync(AddressErrorKey));
    }

    [Fact]
    public async Task Update_AddsTheResourcesAgain()
    {
        using var host = new PluginHost();
        var localizationService = host.Resolve<ILocalizationService>();
        // Deleting the resource first means the assertion below passes only if UpdateAsync adds it
        // back.
        await localizationService.DeleteLocaleResourcesAsync(DisplayNameKey);

        await Plugin(host).UpdateAsync("1.0.0", "1.0.1");

        Assert.Equal("Default tax rate", await localizationService.GetResourceAsync(DisplayNameKey));
    }

    [Fact]
    public async Task Uninstall_RemovesTheResourcesAndTheSettings()
    {
        using var host = new PluginHost();
        var plugin = Plugin(host);

        await plugin.UninstallAsync();

        var localizationService = host.Resolve<ILocalizationService>();
        Assert.Equal(DisplayNameKey, await localizationService.GetResourceAsync(DisplayNameKey));
        Assert.Equal(AddressErrorKey, await localizationService.GetResourceAsync(AddressErrorKey));
        // After uninstall the settings load with the type's defaults, so the decimal rate reads as
        // 0.
        Assert.Equal(0m, (decimal)(await LoadPluginSettingsAsync(host, plugin)).DefaultTaxRate);
    }
}
