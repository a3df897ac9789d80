/*
 * Posts carts to the checkout total endpoint and checks the tax on items, shipping and payment
 * fee. The response holds one result per entry of useFee, read by index, so the tests compare
 * results with and without the fee's tax on the first and on a later call within one request.
 */
using Xunit;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Tests;

public class TaxTotalTests : IClassFixture<PluginHost>
{
    private readonly PluginHost _host;

    public TaxTotalTests(PluginHost host) => _host = host;

    private static object Cart(string state, params bool[] useFee) => new
    {
        address = new { country = "US", state, city = "Los Angeles", zip = "90012", street = "200 N Spring St" },
        items = new[] { new { price = 20m, quantity = 2 }, new { price = 5m, quantity = 1 } },
        shipping = 10m,
        paymentMethod = "Payments.CheckMoneyOrder",
        paymentFee = 5m,
        useFee
    };

    [Fact]
    public async Task Cart_TaxesItemsShippingAndFeeByRate()
    {
        // 9.75% is the rate TaxRateTests expects for zip 90012 in Los Angeles.
        var result = (await _host.PostJsonAsync("/checkout/taxtotal", Cart("CA", true)))[0];

        // (40 + 5) items, 10 shipping and a fee of 5, at 9.75%
        Assert.Equal(5.85m, result.GetProperty("taxTotal").GetDecimal());
        // Each rate is keyed by its percentage written with four decimals.
        Assert.Equal(5.85m, result.GetProperty("taxRates").GetProperty("9.7500").GetDecimal());
        // The same cart sent to a Nevada address yields no tax.
        Assert.Equal(0m, (await _host.PostJsonAsync("/checkout/taxtotal", Cart("NV", true)))[0].GetProperty("taxTotal").GetDecimal());
    }

    [Fact]
    public async Task AskedAgainInTheSameRequest_AddsOrLeavesOutTheFeeTax()
    {
        var results = await _host.PostJsonAsync("/checkout/taxtotal", Cart("CA", true, false));
        var withoutFee = (await _host.PostJsonAsync("/checkout/taxtotal", Cart("CA", false)))[0];
        var withFeeAfter = (await _host.PostJsonAsync("/checkout/taxtotal", Cart("CA", false, true)))[1];

        // The fee's tax is 5 × 9.75% = 0.4875, so leaving out the fee gives 5.85 − 0.4875 = 5.3625
        // whether or not an earlier call in the request included it, and adding it on the second
        // call gives the full 5.85.
        Assert.Equal(5.85m - 0.4875m, results[1].GetProperty("taxTotal").GetDecimal());
        Assert.Equal(5.85m - 0.4875m, withoutFee.GetProperty("taxTotal").GetDecimal());
        Assert.Equal(5.85m, withFeeAfter.GetProperty("taxTotal").GetDecimal());
    }
}
