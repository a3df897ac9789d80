/*
 * Holds fixed strings in four groups: JSON keys and values of the gateway's answers, address check
 * texts and locale keys, gateway error texts with their log lines, and the licence call. Several
 * error constants share one text, so different causes read alike.
 */
namespace MelveVo.Plugin.Tax.CaliforniaTax.ZENDATRA.Resources;

/// <summary>
/// The plugin's fixed strings: gateway keys, locale resource keys and messages
/// </summary>
public static class Resource
{
    #region Gateway answer

    public const string DataKey = "data";
    /// <summary>
    /// Also the key TestDataPlugin reads from the licence answer, comparing its value with the name
    /// Valid.
    /// </summary>
    public const string Status = "status";
    public const string ErrorDescription = "errorDescription";
    public const string MatchAddress = "matchAddress";
    public const string RateInfo = "rateInfo";
    public const string City = "city";
    public const string RateField = "rate";
    public const string Success = "Success";
    public const string SuccessMultipleAddressFound = "SuccessMultipleAddressFound";
    public const string AddressNotFoundKeyword = "AddressNotFound";
    public const string Unincorporated = "Unincorporated";
    public const string ApiPrefix = " - CDTFA status: ";

    #endregion

    #region Address checks

    public const string Country = "US";
    public const string State = "CA";
    /// <summary>
    /// These are locale keys, not texts: their English texts are added by InstallLocaleResources,
    /// and GetResourceAsync gives back the key itself when no text is stored.
    /// </summary>
    public const string ResourceErrorKey = "MelveVo.Plugin.Tax.CaliforniaTax.AddressError";
    public const string NotUSCountryMessage = "MelveVo.Plugin.Tax.CaliforniaTax.NotUSCountry";
    /// <summary>
    /// Plain text, not a locale key like NotUSCountryMessage above.
    /// </summary>
    public const string NotCaliforniaStateMessage = "No California sales tax outside California";
    public const string InvalidCountry = "Invalid country";
    public const string InvalidState = "Invalid state";
    public const string InvalidAddressDefaultMessage = "Invalid address";
    public const string NullAddressError = "Address is missing";
    public const string MissingCountryIdError = "Address has no country";
    public const string MissingStateProvinceIdError = "Address has no state";
    public const string MissingAddressFieldsError = "Address has no zip code or city";
    public const string CountryNotFoundError = "Country not found";
    public const string NotUSCountryError = "Country is not the United States";
    public const string StateProvinceNotFoundError = "State not found";
    public const string NotCaliforniaStateError = "State is not California";

    #endregion

    #region Gateway errors

    public const string CDTFAErrorLog = "CDTFA error: ";
    public const string CDTFAAddressNotFound = "Address not found";
    public const string CDTFAServiceUnavailable = "Service unavailable";
    public const string CDTFAServiceUnavailableLog = "CDTFA answered without data";
    public const string ServiceUnavailableLog = "California tax service unavailable";
    /// <summary>
    /// These four reuse CDTFAServiceUnavailable, so each reads "Service unavailable"; changing that
    /// constant changes them all.
    /// </summary>
    public const string StreetMatchUnavailable = CDTFAServiceUnavailable;
    public const string InvalidAddressOrCityNull = CDTFAServiceUnavailable;
    public const string ZipMatchUnavailable = CDTFAServiceUnavailable;
    public const string CityMatchUnavailable = CDTFAServiceUnavailable;
    public const string CDTFAStatusNotSuccess = "Address not validated";
    public const string CDTFAStatusNotSuccessLog = "CDTFA status is not a success";
    public const string StatusNotSuccessLog = "California tax: CDTFA status is not a success";
    /// <summary>
    /// Same text as CDTFARateInfoEmpty, so a missing and an empty rate list read the same wherever
    /// shown.
    /// </summary>
    public const string CDTFARateInfoNull = "No rate found";
    public const string CDTFARateInfoNullLog = "CDTFA answered without rate info";
    public const string RateInfoNullLog = "California tax: CDTFA answered without rate info";
    public const string CDTFARateInfoEmpty = "No rate found";
    public const string CDTFARateInfoEmptyLog = "CDTFA answered with empty rate info";
    public const string RateInfoEmptyLog = "California tax: CDTFA answered with empty rate info";
    public const string CDTFACityNotMatched = "City not found at this zip code";
    public const string CDTFACityNotMatchedLog = "CDTFA rates hold no row for the city";
    public const string CityNotMatchedLog = "California tax: city not matched";
    /// <summary>
    /// Ends with a colon and space, ready for a detail appended after it, as does CDTFAErrorLog.
    /// </summary>
    public const string HttpCallFailure = "California tax call failed: ";

    #endregion

    #region Licence

    public const string LicenseCall = "license?serialNumber={0}&storeUrl={1}";
    /// <summary>
    /// Read only with a Valid status; a missing value gives an empty string.
    /// </summary>
    public const string TrialPeriodEnd = "trialPeriodEnd";
    public const string NoSerialNumberMessage = "has no serial number: enter one on the plugin's configuration page";
    public const string InvalidLicenseMessage = "serial number is not valid";

    #endregion
}
