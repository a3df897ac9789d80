/*
 * Checks the licence warning listed on the admin system warnings page, and that the debug log
 * grows only while debug info is on. Saving a serial number, which the gateway's licence call
 * always refuses, turns the warning from a missing serial into an invalid one. The log test
 * measures the log file's length before and after each step.
 */
using Nop.Core.Infrastructure;
using Xunit;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Tests;

public class WarningAndLogTests : IClassFixture<PluginHost>
{
    private readonly PluginHost _host;

    public WarningAndLogTests(PluginHost host) => _host = host;

    [Fact]
    public async Task LicenceWarning_WithoutSerialNumberAndWithOneNotValid()
    {
        // Single throws unless exactly one warning is listed.
        var warning = (await _host.GetJsonAsync("/Admin/SystemWarnings")).EnumerateArray().Single();
        Assert.Equal("CopyrightRemovalKey", warning.GetProperty("level").GetString());
        Assert.StartsWith("MelveVo.Tax.CaliforniaTax has no serial number", warning.GetProperty("text").GetString());

        // PostFormAsync sends the page's other fields as shown, so only the serial number changes.
        await _host.PostFormAsync(PluginHost.ConfigurePage, new() { ["SerialNumber"] = "ABC-123" });

        warning = (await _host.GetJsonAsync("/Admin/SystemWarnings")).EnumerateArray().Single();
        Assert.Equal("MelveVo.Tax.CaliforniaTax serial number is not valid", warning.GetProperty("text").GetString());
        Assert.Contains("Licence: Invalid", await _host.Client.GetStringAsync(PluginHost.ConfigurePage));
    }

    [Fact]
    public async Task DebugLog_IsWrittenOnlyWithDebugInfoOn()
    {
        var logFile = new FileInfo(_host.Resolve<INopFileProvider>().MapPath("~/Logs/Tax.CaliforniaTax.log"));
        // Refresh is needed because FileInfo keeps the state it last read; a missing file counts
        // as length 0.
        long Length()
        {
            logFile.Refresh();
            return logFile.Exists ? logFile.Length : 0;
        }

        var before = Length();
        await _host.GetJsonAsync("/checkout/taxrate?country=US&state=CA&city=San Diego&zip=92101&street=1 Quiet St");
        // With debug info off, a lookup must leave the log as it was.
        Assert.Equal(before, Length());

        await _host.PostFormAsync(PluginHost.ConfigurePage, new() { ["showDebugInfo"] = "true" });
        await _host.GetJsonAsync("/checkout/taxrate?country=US&state=CA&city=San Diego&zip=92101&street=2 Loud St");
        var afterLookup = Length();
        Assert.True(afterLookup > before);

        // With debug info still on, a total request must also add to the log.
        await _host.PostJsonAsync("/checkout/taxtotal", new
        {
            address = new { country = "US", state = "CA", city = "San Diego", zip = "92101" },
            items = new[] { new { price = 10m, quantity = 1 } },
            useFee = new[] { true }
        });
        Assert.True(Length() > afterLookup);
    }
}
