using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Services.Cache;

public class ModelCacheEventConsumer
{
    /// <summary>Key for caching</summary>
    public const string Taxrate_Pattern_PrefixCacheKey = "melvevo.californiatax.";
    /// <summary>Key for tax rates based on address</summary>
    public static CacheKey TaxRatePerAddress_CacheKey => new(Taxrate_Pattern_PrefixCacheKey + "preAddress", Taxrate_Pattern_PrefixCacheKey);
    /// <summary>Key for tax rates based on address</summary>
    public static CacheKey TaxRatePerAddressV2_CacheKey => new(Taxrate_Pattern_PrefixCacheKey + "preAddressV2.{0}-{1}-{2}-{3}-{4}", Taxrate_Pattern_PrefixCacheKey);
}
