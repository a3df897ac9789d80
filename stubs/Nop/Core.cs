// Stand-in of the platform (Nop.Core): the types the plugin and its host call, with plain in-memory services.
using AutoMapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Web.Framework.Models;

namespace Nop.Core
{
    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            return request == null ? "http://localhost/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }

    public interface IStoreContext
    {
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>One store: the scope of all stores</summary>
    public class StoreContext : IStoreContext
    {
        /// <summary>
        /// Always 0 here; nopCommerce returns the store chosen in the admin area when there are
        /// several stores.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(0);
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
        public const string TextPlain = "text/plain";
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        /// <summary>
        /// Prefixes are dropped here, while nopCommerce keeps them on the key for removal by
        /// prefix.
        /// </summary>
        public CacheKey(string key, params string[] prefixes) => Key = key;

        public string Key { get; }

        /// <summary>Minutes the entry stays</summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task SetAsync(CacheKey key, object data);
    }

    public class MemoryCacheManager(IMemoryCache memoryCache) : IStaticCacheManager
    {
        /// <summary>
        /// Parameters are formatted as given and CacheTime goes back to 60 here; nopCommerce turns
        /// entity parameters into their ids and applies its configured default cache time.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters));

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            // Any CacheTime, zero included, goes to the cache here; nopCommerce calls acquire
            // without caching when CacheTime is 0 or less.
            if (memoryCache.TryGetValue(key.Key, out T data))
                return data;
            data = await acquire();
            await SetAsync(key, data);
            return data;
        }

        public Task SetAsync(CacheKey key, object data)
        {
            memoryCache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address
    {
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string ZipPostalCode { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer
    {
        public int Id { get; set; }
        public Address BillingAddress { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string SelectedShippingOptionAttribute = "SelectedShippingOption";
    }
}

namespace Nop.Core.Domain.Directory
{
    public record Country(int Id, string Name, string TwoLetterIsoCode);

    public record StateProvince(int Id, int CountryId, string Name, string Abbreviation);
}

namespace Nop.Core.Domain.Orders
{
    public class ShoppingCartItem
    {
        public Domain.Customers.Customer Customer { get; set; }
        public decimal UnitPrice { get; set; }
        public int Quantity { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxSettings : ISettings
    {
        public bool ShippingIsTaxable { get; set; }
        public bool PaymentMethodAdditionalFeeIsTaxable { get; set; }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopFileProvider
    {
        string MapPath(string path);
    }

    /// <summary>Maps ~/ to the host's folder</summary>
    public class NopFileProvider(IWebHostEnvironment environment) : INopFileProvider
    {
        public string MapPath(string path) => Path.Combine(environment.ContentRootPath, path.TrimStart('~', '/'));
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    }

    public class NopEngine(IServiceProvider serviceProvider)
    {
        /// <summary>Resolves from the current request's services, else from the host's</summary>
        public T Resolve<T>() where T : class =>
            (serviceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext?.RequestServices ?? serviceProvider).GetRequiredService<T>();
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; private set; }

        public static void Create(IServiceProvider serviceProvider) => Current = new NopEngine(serviceProvider);
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    public static class AutoMapperConfiguration
    {
        public static IMapper Mapper { get; set; }

        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : ISettingsModel =>
            Mapper.Map<TModel>(settings);

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings)
            where TSettings : ISettings where TModel : ISettingsModel =>
            Mapper.Map(model, settings);
    }
}
