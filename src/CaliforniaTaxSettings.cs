/*
 * Holds the plugin's settings; the engine registers it as a scoped service loaded from
 * ISettingService, and the admin page saves it.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Tax.CaliforniaTax;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class CaliforniaTaxSettings : ISettings
{
    public string SerialNumber { get; set; }
    /// <summary>
    /// Passed to each ZENDATRALogger when NopStartup creates it for a scope.
    /// </summary>
    public bool showDebugInfo { get; set; }
    public decimal DefaultTaxRate { get; set; }
    public decimal ServiceDownTaxRate { get; set; }
    public decimal ServiceUnavailableTaxRate { get; set; }
    public string ServiceDownMessage { get; set; }
    public string ServiceUnavailableMessage { get; set; }
    public string InvalidAddressMessage { get; set; }
    public int ClientTimeout { get; set; }
}
