/*
 * Sends addresses to the host's checkout rate endpoint and checks the rate, message and error
 * returned. Expected rates come from the gateway's table when it finds the address, from the
 * configured default when it finds none, and are 0 outside California or the United States. One
 * test points the plugin at the outage gateway and then at the port with no gateway by changing
 * the environment variable, and restores it afterwards.
 */
using Xunit;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Tests;

public class TaxRateTests : IClassFixture<PluginHost>
{
    private readonly PluginHost _host;

    public TaxRateTests(PluginHost host) => _host = host;

    private async Task AssertRateAsync(string address, decimal rate, string message, string error = "")
    {
        var result = await _host.GetJsonAsync("/checkout/taxrate?" + address);
        Assert.Equal(rate, result.GetProperty("taxRate").GetDecimal());
        Assert.Equal(message, result.GetProperty("message").GetString());
        Assert.Equal(error, result.GetProperty("error").GetString());
    }

    [Fact]
    public Task StreetAddressInLosAngeles_GetsTheTableRateAndTheCity() =>
        AssertRateAsync("country=US&state=CA&city=Los Angeles&zip=90012&street=200 N Spring St", 9.75m, "Los Angeles");

    /// <summary>
    /// The expected values show that San Diego with zip 99999 still gets a table rate while Nowhere
    /// with the same zip falls back to the default 11.25 with Invalid Address, and an empty zip
    /// gives rate 0, no message and an error asking for the full address.
    /// </summary>
    [Theory]
    [InlineData("country=US&state=CA&city=East Los Angeles&zip=90022&street=1 Main St", 9.5, "East Los Angeles")]
    [InlineData("country=US&state=CA&city=Chinatown&zip=90012&street=1 Main St", 9.75, "Chinatown")]
    [InlineData("country=US&state=CA&city=Sacramento&zip=95814", 8.75, "Sacramento")]
    [InlineData("country=US&state=CA&city=San Diego&zip=99999", 7.75, "San Diego")]
    [InlineData("country=US&state=CA&city=Nowhere&zip=99999&street=1 Main St", 11.25, "Invalid Address")]
    [InlineData("country=US&state=NV&city=Reno&zip=89501", 0, "No California Sales Tax Outside California")]
    [InlineData("country=CA&state=ON&city=Toronto&zip=M5V 2T6", 0, "No California Sales Tax Outside The United States")]
    [InlineData("country=US&state=CA&city=Los Angeles&zip=", 0, "", "Enter the country, state, city and zip code of the address")]
    public Task AddressRules(string address, decimal rate, string message, string error = "") =>
        AssertRateAsync(address, rate, message, error);

    [Fact]
    public async Task TwoAddresses_EachGetsItsOwnRate()
    {
        // Two lookups in a row on one host check that the second answer does not repeat the first.
        await AssertRateAsync("country=US&state=CA&city=Santa Monica&zip=90401", 10.25m, "Santa Monica");
        await AssertRateAsync("country=US&state=CA&city=San Francisco&zip=94103", 8.625m, "San Francisco");
    }

    [Fact]
    public async Task GatewayDownOrNotRunning_GetsTheFallbackRates()
    {
        try
        {
            // The host is not rebuilt between these changes, so the plugin is expected to read the
            // variable at each lookup.
            Environment.SetEnvironmentVariable("CALIFORNIA_TAX_API_URL", PluginHost.OutageGatewayUrl);
            // Both the outage gateway's 503 and a port where nothing listens are expected to give
            // 11.25 with Service Unavailable.
            await AssertRateAsync("country=US&state=CA&city=Los Angeles&zip=90012&street=2 Outage St", 11.25m, "Service Unavailable");
            Environment.SetEnvironmentVariable("CALIFORNIA_TAX_API_URL", PluginHost.StoppedGatewayUrl);
            await AssertRateAsync("country=US&state=CA&city=Los Angeles&zip=90012&street=3 Stopped St", 11.25m, "Service Unavailable");
        }
        finally
        {
            // Restoring in finally keeps later tests on the normal gateway even when an assertion
            // here fails.
            Environment.SetEnvironmentVariable("CALIFORNIA_TAX_API_URL", PluginHost.GatewayUrl);
        }
    }
}
