using MelveVo.Plugin.Tax.CaliforniaTax.Services;
using MelveVo.Plugin.Tax.CaliforniaTax.ZENDATRA.Resources;
using Nop.Core;

namespace MelveVo.Plugin.Tax.CaliforniaTax;

/// <summary>
/// Checks the plugin's licence with the licence server
/// </summary>
public class TestDataPlugin
{
    private readonly CaliforniaTaxHttpClient _californiaTaxHttpClient;
    private readonly CaliforniaTaxSettings _californiaTaxSettings;
    private readonly IWebHelper _webHelper;

    public TestDataPlugin(CaliforniaTaxHttpClient californiaTaxHttpClient, CaliforniaTaxSettings californiaTaxSettings, IWebHelper webHelper)
    {
        _californiaTaxHttpClient = californiaTaxHttpClient;
        _californiaTaxSettings = californiaTaxSettings;
        _webHelper = webHelper;
    }

    /// <summary>
    /// Asks the licence server about the serial number; a server that can't be reached gives not valid
    /// </summary>
    public async Task<(LicenseStatus status, string trialPeriodEnd)> CheckLicenseAsync()
    {
        if (string.IsNullOrWhiteSpace(_californiaTaxSettings.SerialNumber))
            return (LicenseStatus.NoSerialNumber, string.Empty);

        try
        {
            var answer = await _californiaTaxHttpClient.GetTaxRateAsync(string.Format(Resource.LicenseCall,
                Uri.EscapeDataString(_californiaTaxSettings.SerialNumber), Uri.EscapeDataString(_webHelper.GetStoreLocation())));
            if ((string)answer[Resource.Status] == nameof(LicenseStatus.Valid))
                return (LicenseStatus.Valid, (string)answer[Resource.TrialPeriodEnd] ?? string.Empty);
        }
        catch (Exception)
        {
            // not reached: not valid
        }

        return (LicenseStatus.Invalid, string.Empty);
    }

    /// <summary>
    /// The warning about the licence; empty for a valid one
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var (status, _) = await CheckLicenseAsync();
        return status switch
        {
            LicenseStatus.Valid => string.Empty,
            LicenseStatus.NoSerialNumber => Resource.NoSerialNumberMessage,
            _ => Resource.InvalidLicenseMessage
        };
    }
}
