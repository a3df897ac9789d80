/*
 * Holds the values shown and edited on the plugin's admin settings page, and the mapper profile
 * copies them to and from CaliforniaTaxSettings. Each display attribute names the localized
 * resource key that labels its field.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Models;

public record ConfigurationModel : BaseNopModel, ISettingsModel
{
    /// <summary>
    /// The store scope chosen in admin, which ISettingsModel requires; the mapper does not fill it
    /// from the settings.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.DefaultTaxRate")]
    public decimal DefaultTaxRate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.ServiceDownTaxRate")]
    public decimal ServiceDownTaxRate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.ServiceUnavailableTaxRate")]
    public decimal ServiceUnavailableTaxRate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.ServiceDownMessage")]
    public string ServiceDownMessage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.ServiceUnavailableMessage")]
    public string ServiceUnavailableMessage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.InvalidAddressMessage")]
    public string InvalidAddressMessage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.ClientTimeout")]
    public int ClientTimeout { get; set; }

    /// <summary>
    /// Has a label, but the map from the settings ignores it, so other code must set it for a value
    /// to show.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.CaliforniaTax.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// Has no label attribute, and the map from the settings ignores it.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Held as a string rather than a date, with no label attribute.
    /// </summary>
    public string TrialPeriodEnd { get; set; }
}
