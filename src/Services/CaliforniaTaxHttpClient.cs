/*
 * Builds an HTTP client for a tax-rate service and fetches rates as JSON. The constructor fixes
 * the base address, timeout and Accept header once on the injected HttpClient, so GetTaxRateAsync
 * can send request strings relative to that base. Connection failures, error statuses and timeouts
 * become ServiceUnavailableException, and any other failure is rewrapped as a plain Exception.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.California.Domain;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Nop.Core;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Services;

/// <summary>
/// Represents California Tax by SDT service HTTP client implementation
/// </summary>
public class CaliforniaTaxHttpClient
{
    #region Fields

    private string _url;
    private readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    public CaliforniaTaxHttpClient(HttpClient client, CaliforniaTaxSettings pluginSettings)
    {
        //prepare URL
        _url = Environment.GetEnvironmentVariable("CALIFORNIA_TAX_API_URL") ?? "https://gateway.taxcloud.io/api/v1/tax";

        //configure client
        client.BaseAddress = new Uri(_url);
        // A ClientTimeout of zero or less falls back to 10 seconds, so 0 gives 10 s while 30 gives
        // 30 s.
        client.Timeout = TimeSpan.FromSeconds(pluginSettings.ClientTimeout > 0 ? pluginSettings.ClientTimeout : 10);
        client.DefaultRequestHeaders.Add(HeaderNames.Accept, MimeTypes.ApplicationJson);

        _httpClient = client;
    }

    #endregion

    #region Methods

    public async Task<JObject> GetTaxRateAsync(string requestString)
    {
        try
        {
            //get response from HttpClient
            var response = await _httpClient.GetAsync(requestString);
            // A non-2xx status throws HttpRequestException here, which the first catch reports as
            // service unavailable.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException exception)
        {
            throw new ServiceUnavailableException($"Request Exception: {exception.Message}", exception);
        }
        catch (TaskCanceledException exception)
        {
            // An HttpClient timeout surfaces as TaskCanceledException, so a slow service is also
            // reported as unavailable.
            throw new ServiceUnavailableException($"Canceled Task Exception: {exception.Message}", exception);
        }
        catch (Exception exception)
        {
            // Malformed JSON from JObject.Parse ends up here instead of being treated as service
            // unavailable.
            throw new Exception($"Exception: {exception.Message}", exception);
        }
    }

    #endregion
}
