/*
 * Hosts the example web app in memory with the plugin installed, and starts TaxGateway twice as
 * separate processes, one normal and one with --outage. The gateways start once per test run
 * through a Lazy, which also points CALIFORNIA_TAX_API_URL at the normal gateway before any host
 * builds its client. Helpers resolve services, get and post JSON, and post the configuration
 * page's own form fields back with chosen changes. Tests run one at a time because they share
 * those processes, the environment variable and saved settings.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Tax.CaliforniaTax.Tests;

/// <summary>
/// The example host with the plugin installed, against the gateway stand-in (started once, also in outage)
/// </summary>
public class PluginHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Nothing is started on port 5193, so this address serves as a gateway that is not running.
    /// </summary>
    public const string GatewayUrl = "http://127.0.0.1:5191/api/v1/tax";
    public const string OutageGatewayUrl = "http://127.0.0.1:5192/api/v1/tax";
    public const string StoppedGatewayUrl = "http://127.0.0.1:5193/api/v1/tax";
    public const string ConfigurePage = "/Admin/CaliforniaTax/ConfigurePlugin";

    /// <summary>
    /// Lazy runs the start-up once however many hosts are built; the bool it returns has no other
    /// use.
    /// </summary>
    private static readonly Lazy<bool> _gateways = new(() =>
    {
        StartGateway(GatewayUrl);
        StartGateway(OutageGatewayUrl, "--outage");
        Environment.SetEnvironmentVariable("CALIFORNIA_TAX_API_URL", GatewayUrl);
        return true;
    });

    public PluginHost()
    {
        _ = _gateways.Value;
        Client = CreateClient();
    }

    public HttpClient Client { get; }

    public T Resolve<T>() => Services.GetRequiredService<T>();

    public Task<JsonElement> GetJsonAsync(string url) => Client.GetFromJsonAsync<JsonElement>(url);

    public async Task<JsonElement> PostJsonAsync(string url, object body) =>
        await (await Client.PostAsJsonAsync(url, body)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>Posts a form of the configuration page, as shown, with the fields given changed</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string action, Dictionary<string, string> changes = null, int form = 0)
    {
        // Splitting on the closing form tag gives one piece per form, and form picks which piece
        // to read.
        var page = (await Client.GetStringAsync(ConfigurePage)).Split("</form>")[form];
        // Matches only tags where name comes before value; reversing before DistinctBy keeps the
        // last field on the page with a given name.
        var fields = Regex.Matches(page, "name=\"(\\w+)\"[^>]*value=\"([^\"]*)\"").Reverse()
            .DistinctBy(match => match.Groups[1].Value).ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value);
        foreach (var (name, value) in changes ?? new())
            fields[name] = value;
        return await Client.PostAsync(action, new FormUrlEncodedContent(fields));
    }

    private static void StartGateway(string url, string arguments = "")
    {
        var port = new Uri(url).Port;
        var gateway = Process.Start(new ProcessStartInfo("dotnet", $"TaxGateway.dll --urls http://127.0.0.1:{port} {arguments}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        })!;
        gateway.BeginOutputReadLine();
        // Kills the gateway when the test process exits so its port is free for the next run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => gateway.Kill();
        using var probe = new HttpClient();
        // Polls the root address 200 ms apart; any HTTP answer, even 404 or the outage gateway's
        // 503, ends the wait, while a refused connection throws AggregateException from Wait. On
        // the 101st failed try the filter no longer matches and the exception ends start-up.
        for (var tries = 0; ; tries++)
        {
            try
            {
                probe.GetAsync($"http://127.0.0.1:{port}/").Wait();
                return;
            }
            catch (AggregateException) when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }
}
