// Stand-in of the platform (Nop.Services): the services the plugin and its host call, plain and in memory.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Tax;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings;
    }

    /// <summary>One store: settings are kept once, whatever the store</summary>
    public class SettingService : ISettingService
    {
        private readonly ConcurrentDictionary<string, string> _settings = new();

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0) =>
            Task.FromResult((ISettings)(_settings.TryGetValue(type.FullName, out var json)
                ? JsonConvert.DeserializeObject(json, type)
                : Activator.CreateInstance(type)));

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings
        {
            _settings[typeof(T).FullName] = JsonConvert.SerializeObject(settings);
            return Task.CompletedTask;
        }

        public Task DeleteSettingAsync<T>() where T : ISettings
        {
            _settings.TryRemove(typeof(T).FullName, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The resource's text, or its key when there is none</summary>
        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(_resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (key, value) in resources)
                _resources[key] = value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            foreach (var key in _resources.Keys.Where(key => key.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)))
                _resources.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
    }

    public class DirectoryService : ICountryService, IStateProvinceService
    {
        /// <summary>
        /// Only these two countries and three states exist here; nopCommerce reads them from its
        /// database.
        /// </summary>
        private static readonly Country[] _countries = [new(1, "United States", "US"), new(2, "Canada", "CA")];

        private static readonly StateProvince[] _states =
            [new(1, 1, "California", "CA"), new(2, 1, "Nevada", "NV"), new(3, 2, "Ontario", "ON")];

        public Task<Country> GetCountryByIdAsync(int countryId) =>
            Task.FromResult(_countries.FirstOrDefault(country => country.Id == countryId));

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
            Task.FromResult(_countries.FirstOrDefault(country => string.Equals(country.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase)));

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) =>
            Task.FromResult(_states.FirstOrDefault(state => state.Id == stateProvinceId));

        public Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) =>
            Task.FromResult(_states.FirstOrDefault(state => (countryId == null || state.CountryId == countryId) &&
                string.Equals(state.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase)));
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    public class Logger(Microsoft.Extensions.Logging.ILogger<Logger> logger) : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null)
        {
            // Goes to the host's Microsoft.Extensions.Logging output here; nopCommerce saves the
            // entry to its log table.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<T> GetAttributeAsync<T>(Customer customer, string key, int storeId = 0);
        Task SaveAttributeAsync<T>(Customer customer, string key, T value, int storeId = 0);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly ConcurrentDictionary<(int, string, int), object> _attributes = new();

        /// <summary>
        /// The stored object is cast straight to T here; nopCommerce converts the stored text to T.
        /// </summary>
        public Task<T> GetAttributeAsync<T>(Customer customer, string key, int storeId = 0) =>
            Task.FromResult(_attributes.TryGetValue((customer.Id, key, storeId), out var value) ? (T)value : default);

        public Task SaveAttributeAsync<T>(Customer customer, string key, T value, int storeId = 0)
        {
            _attributes[(customer.Id, key, storeId)] = value;
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmount, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, decimal subTotalTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);

        Task<(decimal? shippingTotal, decimal taxRate, decimal discountAmount)>
            GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
    }

    /// <summary>Items and shipping taxed at the rate of the customer's address; no discounts</summary>
    public class OrderTotalCalculationService(ITaxService taxService, Common.IGenericAttributeService genericAttributeService) : IOrderTotalCalculationService
    {
        public async Task<(decimal discountAmount, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, decimal subTotalTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            // One rate, from the first item's customer, applies to the whole cart here;
            // nopCommerce taxes item by item through each product's tax category.
            var taxRate = await taxService.GetTaxRateAsync(cart.FirstOrDefault()?.Customer);
            var subTotal = cart.Sum(item => item.UnitPrice * item.Quantity);
            var subTotalTax = subTotal * taxRate / 100;
            var taxRates = new SortedDictionary<decimal, decimal> { [taxRate] = subTotalTax };
            if (includingTax)
                subTotal += subTotalTax;
            return (0, subTotal, subTotal, subTotalTax, taxRates);
        }

        public async Task<(decimal? shippingTotal, decimal taxRate, decimal discountAmount)>
            GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var customer = cart.FirstOrDefault()?.Customer;
            // TaxSettings.ShippingIsTaxable is not read here; nopCommerce leaves shipping untaxed
            // when it is off.
            var shipping = customer == null ? null
                : await genericAttributeService.GetAttributeAsync<decimal?>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute);
            if (shipping == null)
                return (null, 0, 0);
            var taxRate = await taxService.GetTaxRateAsync(customer);
            return (includingTax ? shipping + shipping * taxRate / 100 : shipping, taxRate, 0);
        }
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    /// <summary>Stands in for the payment methods: each one's additional fee</summary>
    public class PaymentService : IPaymentService
    {
        public ConcurrentDictionary<string, decimal> AdditionalFees { get; } = new();

        public Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName) =>
            Task.FromResult(AdditionalFees.GetValueOrDefault(paymentMethodSystemName ?? string.Empty));
    }
}

namespace Nop.Services.Tax
{
    public class TaxRateRequest
    {
        public Nop.Core.Domain.Common.Address Address { get; set; }
    }

    public class TaxRateResult
    {
        public decimal TaxRate { get; set; }
    }

    public class TaxTotalRequest
    {
        public IList<ShoppingCartItem> ShoppingCart { get; set; }
        public Customer Customer { get; set; }
        public int StoreId { get; set; }
        public bool UsePaymentMethodAdditionalFee { get; set; }
    }

    public class TaxTotalResult
    {
        public decimal TaxTotal { get; set; }
        public SortedDictionary<decimal, decimal> TaxRates { get; set; }
    }

    public interface ITaxProvider
    {
        Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest);
        Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest);
    }

    public interface ITaxService
    {
        Task<decimal> GetTaxRateAsync(Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }

    /// <summary>Asks the tax provider for the rate of the customer's address</summary>
    public class TaxService(IServiceProvider serviceProvider) : ITaxService
    {
        /// <summary>
        /// Always uses the billing address, with no exemption check, here; nopCommerce picks the
        /// address by TaxSettings.TaxBasedOn and gives 0 for tax-exempt customers.
        /// </summary>
        public async Task<decimal> GetTaxRateAsync(Customer customer) =>
            (await serviceProvider.GetRequiredService<ITaxProvider>().GetTaxRateAsync(new TaxRateRequest { Address = customer?.BillingAddress })).TaxRate;

        public async Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
        {
            // The fee is taxed here whatever PaymentMethodAdditionalFeeIsTaxable says; nopCommerce
            // uses rate 0 when that setting is off.
            var taxRate = await GetTaxRateAsync(customer);
            return (includingTax ? price + price * taxRate / 100 : price, taxRate);
        }
    }
}

namespace Nop.Services.Plugins
{
    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IMiscPlugin
    {
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // An exception in a consumer stops the loop and reaches the caller here; nopCommerce
            // logs it and goes on to the next consumer.
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}
