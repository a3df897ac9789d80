/*
 * Supplies tax rates and order tax totals to the nopCommerce tax pipeline, and manages the
 * plugin's install, uninstall and update steps. GetTaxRateAsync takes the rate for an address from
 * ICaliforniaTaxService and records the service's formatted message and first error in
 * HttpContext.Items. GetTaxTotalAsync adds up item, shipping and payment-fee tax per rate, then
 * stores the result with the fee tax and fee rate in HttpContext.Items. Later calls in the same
 * request reuse that stored result and take out the fee tax when the caller leaves the fee out.
 * Debug logging depends on a flag read once when the provider is built.
 */
using MelveVo.Plugin.Tax.CaliforniaTax.Domain;
using MelveVo.Plugin.Tax.CaliforniaTax.Logger;
using MelveVo.Plugin.Tax.CaliforniaTax.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Tax.CaliforniaTax
{
    /// <summary>
    /// Acts as the tax provider and also exposes a configuration page through the plugin base.
    /// </summary>
    public class CaliforniaTaxProvider : BasePlugin, IMiscPlugin, ITaxProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentService _paymentService;
        private readonly ITaxService _taxService;
        private readonly ICaliforniaTaxService _californiaTaxService;
        private readonly IWebHelper _webHelper;
        private readonly TaxSettings _taxSettings;
        /// <summary>
        /// This value is copied from the settings in the constructor, so changing showDebugInfo
        /// later has no effect on an instance that already exists.
        /// </summary>
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        // Constructor
        public CaliforniaTaxProvider(
            IHttpContextAccessor httpContextAccessor,
            IOrderTotalCalculationService orderTotalCalculationService,
            IGenericAttributeService genericAttributeService,
            IPaymentService paymentService,
            ITaxService taxService,
            ICaliforniaTaxService californiaTaxService,
            IWebHelper webHelper,
            TaxSettings taxSettings,
            CaliforniaTaxSettings californiaTaxSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpContextAccessor = httpContextAccessor;
            _orderTotalCalculationService = orderTotalCalculationService;
            _genericAttributeService = genericAttributeService;
            _paymentService = paymentService;
            _taxService = taxService;
            _californiaTaxService = californiaTaxService;
            _webHelper = webHelper;
            _taxSettings = taxSettings;
            _showDebugInfo = californiaTaxSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Messages are dropped unless debug info was enabled when this instance was built.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        #region Methods

        public override string GetConfigurationPageUrl()
        {
            // Appends the admin controller path to the current store location.
            return $"{_webHelper.GetStoreLocation()}Admin/CaliforniaTax/ConfigurePlugin";
        }

        /// <summary>
        /// Capitalizes the first letter of each space-separated word and lowercases the rest, and
        /// joins words with single spaces. For example "SERVICE  down" becomes "Service Down". Null
        /// gives an empty string, and whitespace-only input is returned unchanged.
        /// </summary>
        private string FormatMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return message ?? string.Empty;

            return string.Join(" ", message
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.Length == 1
                    ? word.ToUpper()
                    : char.ToUpper(word[0]) + word.Substring(1).ToLower()));
        }

        /// <summary>
        /// Gets tax rate
        /// </summary>
        /// <param name="taxRateRequest">Tax rate calculation request</param>
        /// <returns>Tax rate</returns>
        public async Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest)
        {
            // The rate for the request address is passed through unchanged as the result's
            // TaxRate.
            CaliforniaTaxRate californiaTaxRate = await _californiaTaxService.GetCaliforniaTaxRateAsync(taxRateRequest.Address);

            var result = new TaxRateResult();
            result.TaxRate = californiaTaxRate.TaxRate;

            if (!string.IsNullOrWhiteSpace(californiaTaxRate.Message))
                californiaTaxRate.Message = FormatMessage(californiaTaxRate.Message);

            var ctx = _httpContextAccessor.HttpContext;
            if (ctx != null)
            {
                // TryAdd keeps only the first value stored in a request, so a later lookup for
                // another address in the same request does not replace the message or error.
                ctx.Items.TryAdd("CaliforniaTaxRateMessage", californiaTaxRate.Message ?? string.Empty);
                ctx.Items.TryAdd("CaliforniaTaxRateErrorMessage", californiaTaxRate.Errors.FirstOrDefault() ?? string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Gets tax total
        /// </summary>
        public async Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest)
        {
            // When debug is off the builder is null, and every ?. append below does nothing.
            var sbLog = _showDebugInfo ? new StringBuilder() : null;
            sbLog?.AppendLine("================== California Tax Summary ==================");

            var ctx = _httpContextAccessor.HttpContext;
            // Matches the (result, payment fee tax, payment fee rate) tuple that the full
            // calculation stores further down.
            if (ctx != null &&
                ctx.Items.TryGetValue("CaliforniaTaxRateSales", out var fromCtx) &&
                fromCtx is (TaxTotalResult cachedResult, decimal taxPaymentMethodFee, decimal taxPaymentMethodFeeRate))
            {
                sbLog?.AppendLine($"[CACHE HIT] Tax already calculated = ${cachedResult.TaxTotal}");

                // The cached total includes the payment fee tax. For example, if the total is
                // 10.00 and the fee tax is 0.50 at rate 8, this branch returns 9.50 and lowers the
                // rate-8 entry by 0.50.
                if (!taxTotalRequest.UsePaymentMethodAdditionalFee)
                {
                    sbLog?.AppendLine($"[ADJUST] Exclude payment fee = {cachedResult.TaxTotal - taxPaymentMethodFee}");

                    if (sbLog != null)
                        await LogMessageAsync(sbLog.ToString());

                    // The rates are copied so that the cached dictionary stays whole for later
                    // cache hits.
                    var taxRatesExclFee = new SortedDictionary<decimal, decimal>(cachedResult.TaxRates);
                    if (taxPaymentMethodFeeRate > 0 && taxPaymentMethodFee > 0)
                        taxRatesExclFee[taxPaymentMethodFeeRate] -= taxPaymentMethodFee;

                    return new TaxTotalResult
                    {
                        TaxTotal = cachedResult.TaxTotal - taxPaymentMethodFee,
                        TaxRates = taxRatesExclFee
                    };
                }

                sbLog?.AppendLine($"[ADJUST] Exclude payment fee = {cachedResult.TaxTotal}");

                if (sbLog != null)
                    await LogMessageAsync(sbLog.ToString());

                // Returns the same cached instance, including its rate dictionary.
                return cachedResult;
            }

            var taxRates = new SortedDictionary<decimal, decimal>();
            decimal taxTotal = 0;

            // Only the subtotal tax and its breakdown by rate are used from the subtotal tuple.
            var (_, _, _, subtotalTax, subtotalTaxRates) =
                await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(taxTotalRequest.ShoppingCart, false);

            sbLog?.AppendLine($"SubTotal Items = {taxTotalRequest.ShoppingCart.Count()} SubTotalTax  = {subtotalTax}");

            sbLog?.AppendLine("[Items SubTotal]");

            decimal itemsTaxTotal = 0;
            // Every amount goes into itemsTaxTotal, but only pairs with a positive rate and a
            // positive amount go into taxRates. As a result, the total can differ from the sum of
            // the rate map.
            foreach (var (taxRate, taxAmount) in subtotalTaxRates)
            {
                itemsTaxTotal += taxAmount;

                sbLog?.AppendLine($"  TaxRate: {taxRate} → Tax: {taxAmount} → Tax: {taxAmount}");

                if (taxRate <= 0 || taxAmount <= 0)
                    continue;

                if (!taxRates.TryGetValue(taxRate, out decimal taxValue))
                    taxRates.Add(taxRate, taxAmount);
                else
                    taxRates[taxRate] = taxValue + taxAmount;
            }

            taxTotal += itemsTaxTotal;

            sbLog?.AppendLine($"[Items Tax Total] {itemsTaxTotal}");

            decimal shippingTax = 0;
            if (_taxSettings.ShippingIsTaxable)
            {
                // Shipping tax is the price with tax minus the price without it, for example 12.00
                // - 11.00 = 1.00. The rate comes from the call that includes tax.
                var (shippingTotalExclTax, _, _) =
                    await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(taxTotalRequest.ShoppingCart, false);

                var (shippingTotalInclTax, shippingTaxRate, _) =
                    await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(taxTotalRequest.ShoppingCart, true);

                if (shippingTotalExclTax.HasValue && shippingTotalInclTax.HasValue)
                {
                    shippingTax = shippingTotalInclTax.Value - shippingTotalExclTax.Value;

                    // A negative difference is treated as no shipping tax.
                    if (shippingTax < 0)
                        shippingTax = 0;

                    sbLog?.AppendLine($"[SHIPPING TAX] {shippingTax}");

                    if (shippingTaxRate > 0 && shippingTax > 0)
                    {
                        if (!taxRates.TryGetValue(shippingTaxRate, out decimal taxValue))
                            taxRates.Add(shippingTaxRate, shippingTax);
                        else
                            taxRates[shippingTaxRate] = taxValue + shippingTax;
                    }
                }
            }

            taxTotal += shippingTax;

            // Both values stay at zero when the fee is not used or is not taxable, and that zero
            // is what the cache tuple records.
            decimal paymentTax = 0, paymentTaxRate = 0;
            if (taxTotalRequest.UsePaymentMethodAdditionalFee &&
                _taxSettings.PaymentMethodAdditionalFeeIsTaxable)
            {
                // The selected payment method is read from the customer's attribute for this
                // store; without a customer the method name is empty.
                var paymentMethodSystemName = taxTotalRequest.Customer != null
                    ? await _genericAttributeService.GetAttributeAsync<string>(taxTotalRequest.Customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, taxTotalRequest.StoreId)
                    : string.Empty;

                var paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(taxTotalRequest.ShoppingCart, paymentMethodSystemName);

                var (paymentMethodAdditionalFeeExclTax, _) =
                    await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, false, taxTotalRequest.Customer);

                (var paymentMethodAdditionalFeeInclTax, paymentTaxRate) =
                    await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, true, taxTotalRequest.Customer);

                // Fee tax is worked out the same way as shipping tax and is clamped at zero.
                paymentTax = paymentMethodAdditionalFeeInclTax - paymentMethodAdditionalFeeExclTax;
                if (paymentTax < 0)
                    paymentTax = 0;

                if (paymentTaxRate > 0 && paymentTax > 0)
                {
                    if (!taxRates.TryGetValue(paymentTaxRate, out decimal taxValue))
                        taxRates.Add(paymentTaxRate, paymentTax);
                    else
                        taxRates[paymentTaxRate] = taxValue + paymentTax;
                }

                sbLog?.AppendLine($"[PAYMENT TAX] {paymentTax}");

                taxTotal += paymentTax;
            }

            // A single zero-rate entry is added so that callers always get a non-empty rate map.
            if (!taxRates.Any())
                taxRates.Add(decimal.Zero, decimal.Zero);

            // A negative total is clamped to zero.
            if (taxTotal < 0)
                taxTotal = decimal.Zero;

            sbLog?.AppendLine($"[FINAL TAX TOTAL] = {taxTotal}");

            var result = new TaxTotalResult
            {
                TaxTotal = taxTotal,
                TaxRates = taxRates
            };

            // The result is cached only when its total already holds any taxable fee tax, which is
            // what the cache-hit subtraction expects. That is the case when the fee was included,
            // or when the fee is not taxable and paymentTax is zero. A request that leaves out a
            // taxable fee is not cached.
            if (taxTotalRequest.UsePaymentMethodAdditionalFee || !_taxSettings.PaymentMethodAdditionalFeeIsTaxable)
                ctx?.Items.TryAdd("CaliforniaTaxRateSales", (result, paymentTax, paymentTaxRate));

            if (sbLog != null)
                await LogMessageAsync(sbLog.ToString());

            return result;
        }
        
        /// <summary>
        /// Install plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            // Stores the default rates, messages and client timeout, and creates the settings
            // before locale resources and base installation.
            await EngineContext.Current.Resolve<ISettingService>().SaveSettingAsync(new CaliforniaTaxSettings
            {
                SerialNumber = "",
                showDebugInfo = false,
                DefaultTaxRate = 11.25m,
                ServiceDownTaxRate = 10.5m,
                ServiceUnavailableTaxRate = 11.25m,
                ServiceDownMessage = "Service Down",
                ServiceUnavailableMessage = "Service Unavailable",
                InvalidAddressMessage = "Invalid Address",
                ClientTimeout = 10
            });

            await InstallLocaleResources.InstallAsync();
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            // Locale resources are removed by their key prefix, and then the plugin settings are
            // deleted.
            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Tax.CaliforniaTax.");
            await EngineContext.Current.Resolve<ISettingService>().DeleteSettingAsync<CaliforniaTaxSettings>();
            await base.UninstallAsync();
        }

        /// <summary>
        /// Update plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Only the locale resources are refreshed, and the version arguments are not used.
            await InstallLocaleResources.UpdateAsync();
        }
        #endregion
    }
}
