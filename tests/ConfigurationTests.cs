/*
 * Drives the plugin's admin configuration page through one shared host: it reads the page, posts
 * changed fields with PostFormAsync and checks that saved values show both on the page and in
 * later checkout lookups. A second test turns debug info on, makes a lookup, downloads the log and
 * then clears it. Both tests use the same host, so a value saved by one stays in place for the
 * other.
 */
using System.Net;
using Nop.Core.Infrastructure;
using Xunit;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Tests;

public class ConfigurationTests : IClassFixture<PluginHost>
{
    private readonly PluginHost _host;

    public ConfigurationTests(PluginHost host) => _host = host;

    [Fact]
    public async Task Page_ShowsTheSettingsAndSavesThem()
    {
        var page = await _host.Client.GetStringAsync(PluginHost.ConfigurePage);
        Assert.Contains(">Default tax rate</label>", page);
        // 11.25 is the default tax rate the install saves, which InstallTests also checks.
        Assert.Contains("value=\"11.25\"", page);

        var saved = await _host.PostFormAsync(PluginHost.ConfigurePage, new()
        {
            ["DefaultTaxRate"] = "7.5",
            ["InvalidAddressMessage"] = "Check the address",
            ["ClientTimeout"] = "0"
        });

        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        page = await saved.Content.ReadAsStringAsync();
        // There is no closing quote, so the field may show 7.5 with trailing digits such as 7.50.
        Assert.Contains("value=\"7.5", page);
        Assert.Contains("value=\"Check the address\"", page);
        // Nowhere with zip 99998 finds no row in the gateway's table, so the answer falls back to
        // the default rate and the message just saved; the expected message comes back in title
        // case.
        var rate = await _host.GetJsonAsync("/checkout/taxrate?country=US&state=CA&city=Nowhere&zip=99998");
        Assert.Equal(7.5m, rate.GetProperty("taxRate").GetDecimal());
        Assert.Equal("Check The Address", rate.GetProperty("message").GetString());
    }

    [Fact]
    public async Task DebugLog_IsDownloadedAndCleared()
    {
        await _host.PostFormAsync(PluginHost.ConfigurePage, new() { ["showDebugInfo"] = "true" });
        await _host.GetJsonAsync("/checkout/taxrate?country=US&state=CA&city=Sacramento&zip=95814&street=5 Log St");

        var log = await _host.Client.GetAsync("/Admin/CaliforniaTax/DownloadLog");
        Assert.Equal("text/plain", log.Content.Headers.ContentType!.MediaType);
        Assert.Equal("Tax.CaliforniaTax.log", log.Content.Headers.ContentDisposition!.FileName);
        Assert.Contains("Sacramento", await log.Content.ReadAsStringAsync());

        // form: 1 reads its fields from the page's second form instead of the first.
        await _host.PostFormAsync("/Admin/CaliforniaTax/ClearLog", form: 1);

        Assert.False(File.Exists(_host.Resolve<INopFileProvider>().MapPath("~/Logs/Tax.CaliforniaTax.log")));
        // Once the log is cleared, the download answers with an HTML page, not a text file.
        Assert.Equal("text/html", (await _host.Client.GetAsync("/Admin/CaliforniaTax/DownloadLog")).Content.Headers.ContentType!.MediaType);
    }
}
