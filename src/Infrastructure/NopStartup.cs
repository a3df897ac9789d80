/*
 * Registers the plugin's services when the engine runs its startups: the tax service, licence
 * checker and logger per request scope, and a typed HttpClient for CaliforniaTaxHttpClient.
 */
using MelveVo.Plugin.Tax.CaliforniaTax.Logger;
using MelveVo.Plugin.Tax.CaliforniaTax.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Infrastructure;

/// <summary>
/// Registers the plugin's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ICaliforniaTaxService, CaliforniaTaxService>();
        services.AddHttpClient<CaliforniaTaxHttpClient>();
        services.AddScoped<TestDataPlugin>();
        // Takes the scope's settings, so a saved showDebugInfo applies from the next scope on.
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<CaliforniaTaxSettings>().showDebugInfo));
    }
}
