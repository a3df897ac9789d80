/*
 * Looks up a California sales tax rate for a store address by querying the CDTFA rates API through
 * CaliforniaTaxHttpClient, and caches the outcome per normalized address.
 * GetCaliforniaTaxRateAsync validates the address and returns early for anything outside the US or
 * California, before it touches the cache. On a cache miss it runs up to four lookups, from street
 * plus city plus zip down to city only, each through HandleCdtfaApiAsync. That helper fills one
 * shared CaliforniaTaxRate with a percentage rate and a message, or appends errors, and every
 * attempt also writes into one StringBuilder of debug text. Configured fallback rates and messages
 * replace failures, and a freshly computed failed or fallback result is written to the cache again
 * with a five-minute lifetime.
 */
using MelveVo.Plugin.Tax.California.Domain;
using MelveVo.Plugin.Tax.CaliforniaTax.Domain;
using MelveVo.Plugin.Tax.CaliforniaTax.Services.Cache;
using MelveVo.Plugin.Tax.CaliforniaTax.Logger;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Resource = MelveVo.Plugin.Tax.CaliforniaTax.ZENDATRA.Resources.Resource;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Services
{
    /// <summary>
    /// Provides functionality to calculate the California tax rate.
    /// </summary>
    public class CaliforniaTaxService : ICaliforniaTaxService
    {
        #region Constructors

        /// <summary>
        /// Settings values are copied into fields here once, so a change to CaliforniaTaxSettings
        /// made after construction is not seen by this instance.
        /// </summary>
        public CaliforniaTaxService(IStaticCacheManager staticCacheManager,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        ILocalizationService localizationService,
        ILogger logger,
        CaliforniaTaxHttpClient californiaTaxHttpClient,
        CaliforniaTaxSettings californiaTaxSettings,
        ZENDATRALogger zendatraLogger)
        {
            _staticCacheManager = staticCacheManager;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _localizationService = localizationService;
            _logger = logger;
            _californiaTaxHttpClient = californiaTaxHttpClient;
            _showDebugInfo = californiaTaxSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
            _defaultTaxRate = californiaTaxSettings.DefaultTaxRate;
            _serviceDownTaxRate = californiaTaxSettings.ServiceDownTaxRate;
            _serviceUnavailableTaxRate = californiaTaxSettings.ServiceUnavailableTaxRate;
            _serviceDownMessage = californiaTaxSettings.ServiceDownMessage;
            _serviceUnavailableMessage = californiaTaxSettings.ServiceUnavailableMessage;
            _invalidAddressMessage = californiaTaxSettings.InvalidAddressMessage;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Cache duration in minutes for fallback-rated results.
        /// Short-lived (5 min) so transient service outages retry quickly.
        /// </summary>
        private const int FallbackCacheMinutes = 5;

        #endregion

        #region Fields

        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly CaliforniaTaxHttpClient _californiaTaxHttpClient;
        /// <summary>
        /// Controls whether debug lines are added during a lookup and whether they are written
        /// through ZENDATRALogger; error logging through _logger does not depend on it.
        /// </summary>
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// _defaultTaxRate is used when every strategy fails without an exception,
        /// _serviceDownTaxRate when an attempt reports one of the checked unavailable errors, and
        /// _serviceUnavailableTaxRate when a ServiceUnavailableException is caught.
        /// </summary>
        private readonly decimal _defaultTaxRate;
        private readonly decimal _serviceDownTaxRate;
        private readonly decimal _serviceUnavailableTaxRate;
        private readonly string _serviceDownMessage;
        private readonly string _serviceUnavailableMessage;
        private readonly string _invalidAddressMessage;

        #endregion

        #region Private methods

        /// <summary>
        /// Logs debug message.
        /// </summary>
        /// <param name="message">Message</param>
        private async Task LogDebugAsync(string message)
        {
            // Writes the text only when debug info is enabled, and only to the plugin logger; the
            // helper calls this at each exit with the builder's full content, so earlier lines can
            // appear again in later entries.
            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Makes an HTTP request to the CDTFA TaxRates API.
        /// Builds URL from the given address, city and zip, logs it to debug, calls the API, and extracts tax rate.
        /// </summary>
        private async Task HandleCdtfaApiAsync(string zip, string city, string address,
            Domain.CaliforniaTaxRate taxRate, StringBuilder debug)
        {
            // Normalize city: lowercase, spaces to underscores
            var normalizedCity = city.Trim().ToLower().Replace(" ", "_");
            // A blank city, as sent by the zip-only attempt, is sent as not_available; the city
            // matching further down still uses the unnormalized city parameter, so such a call
            // skips matching and takes the highest rate.
            if (string.IsNullOrWhiteSpace(normalizedCity))
                normalizedCity = "not_available";

            // Each value is escaped on its own, so city "San Jose" is sent as san_jose and a
            // caller's "Not Available" as Not%20Available.
            var getTaxApi = $"rates?address={Uri.EscapeDataString(address)}&city={Uri.EscapeDataString(normalizedCity)}&zip={Uri.EscapeDataString(zip)}";
            if (_showDebugInfo) debug.AppendLine($"API URL: {getTaxApi}");
            var taxInfo = await _californiaTaxHttpClient.GetTaxRateAsync(getTaxApi);
            // The full response is echoed only with debug enabled, while the error paths below add
            // their lines to the builder unconditionally.
            if (_showDebugInfo)
            {
                debug.Append("API response: ");
                debug.AppendLine(taxInfo.ToString());
            }

            // A cSvStatus element marks an API-level error; the status and error description of
            // its first entry are combined into one message that is logged through _logger.
            if (taxInfo["cSvStatus"] != null)
            {
                var status = (string)taxInfo["cSvStatus"][0][Resource.Status];
                var error = $"{(string)taxInfo["cSvStatus"][0][Resource.ErrorDescription]}{Resource.ApiPrefix}{status}";
                debug.AppendLine($"Error: {error}");
                await LogDebugAsync(debug.ToString());
                await _logger.ErrorAsync(Resource.CDTFAErrorLog + error);

                // Determine the specific error string to add
                if (status != null && status.Contains(Resource.AddressNotFoundKeyword))
                {
                    // Only a status containing AddressNotFoundKeyword is mapped to the fixed
                    // CDTFAAddressNotFound error; any other status, including a null one, is
                    // recorded as the combined message.
                    taxRate.AddError(Resource.CDTFAAddressNotFound);
                }
                else
                {
                    taxRate.AddError(error ?? "");
                }
                return;
            }

            // A missing data object or a missing data status is reported as the service being
            // unavailable, not as an address problem.
            if (taxInfo[Resource.DataKey] == null || taxInfo[Resource.DataKey][Resource.Status] == null)
            {
                debug.AppendLine(Resource.CDTFAServiceUnavailableLog);
                await LogDebugAsync(debug.ToString());
                await _logger.ErrorAsync(Resource.ServiceUnavailableLog);
                taxRate.AddError(Resource.CDTFAServiceUnavailable);
                return;
            }

            var dataStatus = (string)taxInfo[Resource.DataKey][Resource.Status];

            // Only the two success statuses continue; any other value, including a null status
            // string, ends this attempt with CDTFAStatusNotSuccess.
            if (dataStatus != Resource.SuccessMultipleAddressFound && dataStatus != Resource.Success)
            {
                debug.AppendLine(Resource.CDTFAStatusNotSuccessLog);
                await LogDebugAsync(debug.ToString());
                await _logger.ErrorAsync(Resource.StatusNotSuccessLog);
                taxRate.AddError(Resource.CDTFAStatusNotSuccess);
                return;
            }

            // Handle SuccessMultipleAddressFound — address did not validate uniquely
            // Extract city from the comma-separated matchAddress (format: "STREET ADDRESS, CITY ZIP, STATE")
            string cityFromApi = null;
            if (dataStatus == Resource.SuccessMultipleAddressFound && taxInfo[Resource.DataKey][Resource.MatchAddress] != null)
            {
                var matchAddress = (string)taxInfo[Resource.DataKey][Resource.MatchAddress];
                if (!string.IsNullOrWhiteSpace(matchAddress))
                {
                    var parts = matchAddress.Split(',');
                    // With fewer than two comma parts cityFromApi stays null, and messages then
                    // use the city of the rate entry or the caller's city.
                    if (parts.Length >= 2)
                    {
                        // Takes the second-to-last part and strips trailing digits and hyphens:
                        // "123 MAIN ST, SACRAMENTO 95814, CA" gives " SACRAMENTO 95814", then
                        // "SACRAMENTO". This value only replaces the message, never the rate.
                        cityFromApi = parts[parts.Length - 2].Trim().TrimEnd("0123456789-".ToCharArray()).Trim();
                        debug.AppendLine($"CDTFA matched city: {cityFromApi}");
                    }
                }
            }

            if (taxInfo[Resource.RateInfo] == null)
            {
                debug.AppendLine(Resource.CDTFARateInfoNullLog);
                await LogDebugAsync(debug.ToString());
                await _logger.ErrorAsync(Resource.RateInfoNullLog);
                taxRate.AddError(Resource.CDTFARateInfoNull);
                return;
            }

            // The explicit cast throws InvalidCastException when rateInfo is not an array; the
            // caller's general catch turns that into an error result.
            var rateInfo = (JArray)taxInfo[Resource.RateInfo];
            if (!rateInfo.Any())
            {
                debug.AppendLine(Resource.CDTFARateInfoEmptyLog);
                await LogDebugAsync(debug.ToString());
                await _logger.ErrorAsync(Resource.RateInfoEmptyLog);
                taxRate.AddError(Resource.CDTFARateInfoEmpty);
                return;
            }

            // With a city given, the first entry whose city equals it ignoring case wins. Failing
            // that, an ambiguous match uses the Unincorporated entry, then the highest rate, while
            // a unique match records an error.
            if (!string.IsNullOrWhiteSpace(city))
            {
                foreach (var item in rateInfo)
                {
                    // Compares against the city as the caller passed it, not normalizedCity, so
                    // "San Jose" matches an entry "SAN JOSE" but would not match "san_jose".
                    if (string.Equals((string)item[Resource.City]!, city, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The API rate is multiplied by 100, so 0.0725 is stored as 7.25.
                        taxRate.TaxRate = 100 * (decimal)item[Resource.RateField]!;
                        taxRate.Message = dataStatus == Resource.SuccessMultipleAddressFound && !string.IsNullOrWhiteSpace(cityFromApi) ? cityFromApi : (string)item[Resource.City]!;
                        debug.AppendLine($"TaxRate: {taxRate.TaxRate}");
                        debug.AppendLine($"Message: {taxRate.Message}");
                        await LogDebugAsync(debug.ToString());
                        return;
                    }
                }
                // Only an ambiguous address match tries the Unincorporated entry before falling
                // back to the highest rate.
                if (dataStatus == Resource.SuccessMultipleAddressFound)
                {
                    foreach (var item in rateInfo)
                    {
                        if (string.Equals((string)item[Resource.City]!, Resource.Unincorporated, StringComparison.InvariantCultureIgnoreCase))
                        {
                            taxRate.TaxRate = 100 * (decimal)item[Resource.RateField]!;
                            // Here the message prefers the city from matchAddress over the
                            // caller's city.
                            taxRate.Message = !string.IsNullOrWhiteSpace(cityFromApi) ? cityFromApi : city;
                            debug.AppendLine($"TaxRate: {taxRate.TaxRate}");
                            debug.AppendLine($"Message: {taxRate.Message}");
                            await LogDebugAsync(debug.ToString());
                            return;
                        }
                    }
                    // Starts from the first entry and replaces it only with a strictly higher
                    // rate, so ties keep the earliest; rates 7.25, 8.75, 8.75 give 8.75 from the
                    // second entry.
                    taxRate.TaxRate = 100 * (decimal)rateInfo[0][Resource.RateField]!;
                    taxRate.Message = !string.IsNullOrWhiteSpace(cityFromApi) ? cityFromApi : (string)rateInfo[0][Resource.City]!;
                    foreach (var item in rateInfo)
                    {
                        if (100 * (decimal)item[Resource.RateField]! > taxRate.TaxRate)
                        {
                            taxRate.TaxRate = 100 * (decimal)item[Resource.RateField]!;
                            taxRate.Message = !string.IsNullOrWhiteSpace(cityFromApi) ? cityFromApi : (string)item[Resource.City]!;
                        }
                    }
                    debug.AppendLine($"TaxRate: {taxRate.TaxRate}");
                    debug.AppendLine($"Message: {taxRate.Message} (city not matched)");
                    await LogDebugAsync(debug.ToString());
                    return;
                }
                // A unique match whose rate entries all name other cities records
                // CDTFACityNotMatched, so this attempt fails.
                debug.AppendLine(Resource.CDTFACityNotMatchedLog);
                await LogDebugAsync(debug.ToString());
                await _logger.ErrorAsync(Resource.CityNotMatchedLog);
                taxRate.AddError(Resource.CDTFACityNotMatched);
                return;
            }
            // Without a city, as in the zip-only attempt, the same strictly-greater scan picks the
            // highest rate among all entries.
            taxRate.TaxRate = 100 * (decimal)rateInfo[0][Resource.RateField]!;
            taxRate.Message = dataStatus == Resource.SuccessMultipleAddressFound && !string.IsNullOrWhiteSpace(cityFromApi) ? cityFromApi : (string)rateInfo[0][Resource.City]!;
            foreach (var item in rateInfo)
            {
                if (100 * (decimal)item[Resource.RateField]! > taxRate.TaxRate)
                {
                    taxRate.TaxRate = 100 * (decimal)item[Resource.RateField]!;
                    taxRate.Message = dataStatus == Resource.SuccessMultipleAddressFound && !string.IsNullOrWhiteSpace(cityFromApi) ? cityFromApi : (string)item[Resource.City]!;
                }
            }
            debug.AppendLine($"TaxRate: {taxRate.TaxRate}");
            debug.AppendLine($"Message: {taxRate.Message}");
            await LogDebugAsync(debug.ToString());
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the California tax rate based on the address.
        /// Tries street address, then city, then zip only, then city only, and uses
        /// the configured fallback rates when the service or the address fails.
        /// Failed or fallback results are cached only for a short time.
        /// </summary>
        /// <param name="address">The address to use for tax calculation.</param>
        public async Task<Domain.CaliforniaTaxRate> GetCaliforniaTaxRateAsync(Address address)
        {
            // These checks return before the cache is read, so their results are never cached; the
            // first four all return the same localized error text.
            if (address == null)
            {
                await LogDebugAsync(Resource.NullAddressError);
                return new Domain.CaliforniaTaxRate { Errors = new() { await _localizationService.GetResourceAsync(Resource.ResourceErrorKey) } };
            }

            if (address.CountryId == null || address.CountryId == 0)
            {
                await LogDebugAsync(Resource.MissingCountryIdError);
                return new Domain.CaliforniaTaxRate { Errors = new() { await _localizationService.GetResourceAsync(Resource.ResourceErrorKey) } };
            }

            if (address.StateProvinceId == null || address.StateProvinceId == 0)
            {
                await LogDebugAsync(Resource.MissingStateProvinceIdError);
                return new Domain.CaliforniaTaxRate { Errors = new() { await _localizationService.GetResourceAsync(Resource.ResourceErrorKey) } };
            }

            if (string.IsNullOrWhiteSpace(address.ZipPostalCode) || string.IsNullOrWhiteSpace(address.City))
            {
                await LogDebugAsync(Resource.MissingAddressFieldsError);
                return new Domain.CaliforniaTaxRate { Errors = new() { await _localizationService.GetResourceAsync(Resource.ResourceErrorKey) } };
            }

            // CountryId is already known to be non-null and non-zero, so the ?? 0 only satisfies
            // the nullable type.
            var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
            if (country == null)
            {
                await LogDebugAsync(Resource.CountryNotFoundError);
                return new Domain.CaliforniaTaxRate { Errors = new() { Resource.InvalidCountry } };
            }

            // A non-US country is not an error: it returns a rate of 0 with a message, as a
            // non-California state does below.
            if (!string.Equals(country.TwoLetterIsoCode, Resource.Country, StringComparison.OrdinalIgnoreCase))
            {
                await LogDebugAsync(Resource.NotUSCountryError);
                return new Domain.CaliforniaTaxRate { TaxRate = 0, Message = await _localizationService.GetResourceAsync(Resource.NotUSCountryMessage) };
            }

            var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);
            if (stateProvince == null)
            {
                await LogDebugAsync(Resource.StateProvinceNotFoundError);
                return new Domain.CaliforniaTaxRate { Errors = new() { Resource.InvalidState } };
            }

            if (!string.Equals(stateProvince.Abbreviation, Resource.State, StringComparison.OrdinalIgnoreCase))
            {
                await LogDebugAsync(Resource.NotCaliforniaStateError);
                return new Domain.CaliforniaTaxRate { TaxRate = 0, Message = Resource.NotCaliforniaStateMessage };
            }

            // Trimmed, lowercased, stripped of spaces and cut to five characters, so "95814-1234"
            // becomes "95814"; only this short form is sent and used in the cache key.
            var zip = address.ZipPostalCode.Trim().ToLower().Replace(" ", "");
            if (zip.Length > 5)
                zip = zip.Substring(0, 5);

            // This normalized city goes only into the cache key; the API calls receive
            // address.City.Trim() and normalize it themselves.
            var city = address.City.Trim().ToLower().Replace(" ", "_");

            // Save raw address1 before normalization
            var rawAddress1 = (address.Address1 ?? "").Trim();
            var hasStreetAddress = !string.IsNullOrWhiteSpace(rawAddress1);
            // The raw street goes to the API and the debug text, and only the lowercased,
            // underscored form goes into the key; a blank Address1 gives an empty key part and
            // skips the street strategy.
            var address1 = hasStreetAddress ? rawAddress1.ToLower().Replace(" ", "_") : "";

            // The key combines country id, state id, short zip, normalized city and normalized
            // street, so "Main St" and "main st" share one entry.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.TaxRatePerAddressV2_CacheKey,
                address.CountryId ?? 0, address.StateProvinceId ?? 0, zip, city, address1);
            // GetAsync runs the factory only on a cache miss; the flag records that, so the
            // short-lifetime rewrite below applies only to freshly computed results.
            var calledTheApi = false;
            var cachedRate = await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                calledTheApi = true;
                // Each computation gets its own builder and result object, and every strategy
                // below fills and changes that same result in turn.
                var debug = new StringBuilder();
                var californiaTaxRate = new Domain.CaliforniaTaxRate();
                debug.AppendLine($"CountryId: {address.CountryId} StateProvinceId: {address.StateProvinceId} " +
                    $"Zip: {zip} City: {address.City} Address1: {rawAddress1} HasStreet: {hasStreetAddress}");

                // A ServiceUnavailableException from any attempt skips the remaining strategies
                // and gives the service-unavailable fallback; any other exception leaves only an
                // error in the result.
                try
                {
                    // Strategy 1: Street + City + Zip
                    if (hasStreetAddress)
                    {
                        if (_showDebugInfo) debug.AppendLine($"Attempting street match: {rawAddress1}");
                        await HandleCdtfaApiAsync(zip, address.City.Trim(), rawAddress1, californiaTaxRate, debug);
                        // Only an error equal to Resource.StreetMatchUnavailable turns this
                        // failure into the service-down fallback; any other failure goes on to the
                        // next strategy, which runs only while Success is false.
                        if (!californiaTaxRate.Success && californiaTaxRate.Errors.Any(e => e == Resource.StreetMatchUnavailable))
                        {
                            if (_showDebugInfo) debug.AppendLine($"Service unavailable — using fallback rate {_serviceDownTaxRate}%");
                            californiaTaxRate.Errors.Clear();
                            californiaTaxRate.TaxRate = _serviceDownTaxRate;
                            californiaTaxRate.Message = _serviceDownMessage;
                            californiaTaxRate.IsFallback = true;
                        }
                    }
                    else
                    {
                        if (_showDebugInfo) debug.AppendLine($"PHASE 1: skipped (no street address)");
                    }

                    // Strategy 2: City + Zip
                    if (!californiaTaxRate.Success)
                    {
                        // Errors are cleared before each attempt so messages from the previous
                        // attempt do not stay in the result this attempt fills.
                        californiaTaxRate.Errors.Clear();
                        if (_showDebugInfo) debug.AppendLine("City match fallback");
                        // The street is sent as "Not Available" so that this lookup depends on
                        // city and zip only.
                        await HandleCdtfaApiAsync(zip, address.City.Trim(), "Not Available", californiaTaxRate, debug);
                        if (!californiaTaxRate.Success)
                        {
                            // Only InvalidAddressOrCityNull triggers the service-down fallback at
                            // this stage; other errors go on to the zip-only attempt.
                            if (californiaTaxRate.Errors.Any(e => e == Resource.InvalidAddressOrCityNull))
                            {
                                if (_showDebugInfo) debug.AppendLine($"Service unavailable — using fallback rate {_serviceDownTaxRate}%");
                                californiaTaxRate.Errors.Clear();
                                californiaTaxRate.TaxRate = _serviceDownTaxRate;
                                californiaTaxRate.Message = _serviceDownMessage;
                                californiaTaxRate.IsFallback = true;
                            }
                        }
                    }

                    // Strategy 3: Zip-only fallback
                    if (!californiaTaxRate.Success)
                    {
                        californiaTaxRate.Errors.Clear();
                        if (_showDebugInfo) debug.AppendLine("Zip only match fallback");
                        // An empty city makes the helper send not_available and skip city
                        // matching, so it takes the highest rate returned for the zip.
                        await HandleCdtfaApiAsync(zip, "", "Not Available", californiaTaxRate, debug);
                        if (!californiaTaxRate.Success)
                        {
                            // Only ZipMatchUnavailable triggers the service-down fallback here;
                            // other errors go on to the city-only attempt.
                            if (californiaTaxRate.Errors.Any(e => e == Resource.ZipMatchUnavailable))
                            {
                                if (_showDebugInfo) debug.AppendLine($"Service unavailable — using fallback rate {_serviceDownTaxRate}%");
                                californiaTaxRate.Errors.Clear();
                                californiaTaxRate.TaxRate = _serviceDownTaxRate;
                                californiaTaxRate.Message = _serviceDownMessage;
                                californiaTaxRate.IsFallback = true;
                            }
                        }
                    }

                    // Strategy 4: City-only fallback
                    if (!californiaTaxRate.Success)
                    {
                        californiaTaxRate.Errors.Clear();
                        if (_showDebugInfo) debug.AppendLine("City only match fallback");
                        // Zip is sent as "Not Available", so this last lookup depends on the city
                        // alone; CityMatchUnavailable is the error checked next.
                        await HandleCdtfaApiAsync("Not Available", address.City.Trim(), "Not Available", californiaTaxRate, debug);
                        if (!californiaTaxRate.Success)
                        {
                            if (californiaTaxRate.Errors.Any(e => e == Resource.CityMatchUnavailable))
                            {
                                if (_showDebugInfo) debug.AppendLine($"Service unavailable — using fallback rate {_serviceDownTaxRate}%");
                                californiaTaxRate.Errors.Clear();
                                californiaTaxRate.TaxRate = _serviceDownTaxRate;
                                californiaTaxRate.Message = _serviceDownMessage;
                                californiaTaxRate.IsFallback = true;
                            }
                        }
                    }

                    if (!californiaTaxRate.Success)
                    {
                        // Reached only when every attempt failed without one of the checked
                        // unavailable errors; a blank configured message is replaced by
                        // InvalidAddressDefaultMessage.
                        if (_showDebugInfo) debug.AppendLine($"All strategies failed — using fallback rate {_defaultTaxRate}%");
                        californiaTaxRate.Errors.Clear();
                        californiaTaxRate.TaxRate = _defaultTaxRate;
                        californiaTaxRate.Message = string.IsNullOrEmpty(_invalidAddressMessage) ? Resource.InvalidAddressDefaultMessage : _invalidAddressMessage;
                        californiaTaxRate.IsFallback = true;
                    }
                }
                catch (ServiceUnavailableException ex)
                {
                    // This clause has to come before the general one. It logs the exception
                    // through _logger whether or not debug is on and returns the
                    // service-unavailable rate and message.
                    debug.AppendLine($"Service unavailable: {ex.Message}");
                    await _logger.ErrorAsync(Resource.ServiceUnavailableLog, ex);
                    await LogDebugAsync($"{Resource.HttpCallFailure}{ex.Message}");
                    californiaTaxRate.Errors.Clear();
                    californiaTaxRate.TaxRate = _serviceUnavailableTaxRate;
                    californiaTaxRate.Message = _serviceUnavailableMessage;
                    californiaTaxRate.IsFallback = true;
                }
                catch (Exception ex)
                {
                    // Any other exception sets no rate and records its message as an error; that
                    // result is cached like any other and is written again with the short lifetime
                    // when it is not a success.
                    debug.AppendLine($"Error: {ex.Message}");
                    await _logger.ErrorAsync(Resource.HttpCallFailure, ex);
                    await LogDebugAsync($"{Resource.HttpCallFailure}{ex.Message}");
                    californiaTaxRate.AddError(ex.Message);
                }
                // The debug text collected over all attempts is written once more at the end,
                // after any writes made inside the helper.
                await LogDebugAsync(debug.ToString());
                return californiaTaxRate;
            });

            // Re-cache with short TTL if result was a transient failure or fallback.
            // Allows transient outages to recover quickly instead of being locked
            // into fallback rate for hours.
            if (calledTheApi && cachedRate != null && (!cachedRate.Success || cachedRate.IsFallback))
            {
                // Overwrites the entry just stored with a five-minute lifetime, while successful
                // non-fallback results keep the key's default cache time; a fallback read back
                // from the cache is not written again because calledTheApi is false.
                cacheKey.CacheTime = FallbackCacheMinutes;
                await _staticCacheManager.SetAsync(cacheKey, cachedRate);
            }

            // The value may be a looked-up rate, a configured fallback flagged with IsFallback, or
            // an error result with no rate set, so callers need to check IsFallback and the
            // errors.
            return cachedRate;
        }

        #endregion
    }
}
