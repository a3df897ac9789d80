// Stand-in of the platform's engine: registers its services, loads the plugins under Plugins/ and registers their parts.
using System.Reflection;
using System.Runtime.Loader;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;

namespace Nop.Core.Infrastructure;

public static class NopEngineExtensions
{
    public static void AddNopEngine(this WebApplicationBuilder builder)
    {
        var services = builder.Services;
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<ISettingService, SettingService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<DirectoryService>();
        services.AddSingleton<ICountryService>(provider => provider.GetRequiredService<DirectoryService>());
        services.AddSingleton<IStateProvinceService>(provider => provider.GetRequiredService<DirectoryService>());
        services.AddSingleton<ILogger, Logger>();
        services.AddSingleton<IGenericAttributeService, GenericAttributeService>();
        services.AddSingleton<INopFileProvider, NopFileProvider>();
        services.AddSingleton<IWebHelper, WebHelper>();
        services.AddSingleton<IStoreContext, StoreContext>();
        services.AddSingleton<PaymentService>();
        services.AddSingleton<IPaymentService>(provider => provider.GetRequiredService<PaymentService>());
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        var mvc = services.AddControllersWithViews();

        var assemblies = new List<Assembly> { typeof(NopEngine).Assembly };
        foreach (var descriptorFile in Directory.GetFiles(Path.Combine(builder.Environment.ContentRootPath, "Plugins"), "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JObject.Parse(File.ReadAllText(descriptorFile));
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(
                Path.Combine(Path.GetDirectoryName(descriptorFile)!, (string)descriptor["FileName"]!));
            assemblies.Add(assembly);
            mvc.AddApplicationPart(assembly);
        }

        var types = assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract).ToList();
        // Loaded for store 0 here; nopCommerce loads each settings type for the current store.
        foreach (var type in types.Where(typeof(ISettings).IsAssignableFrom))
            services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync(type).Result);

        foreach (var type in types)
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);

        var profiles = types.Where(typeof(IOrderedMapperProfile).IsAssignableFrom)
            .Select(type => (IOrderedMapperProfile)Activator.CreateInstance(type)!).OrderBy(profile => profile.Order).ToList();
        AutoMapperConfiguration.Mapper = new MapperConfiguration(config => profiles.ForEach(profile => config.AddProfile((Profile)profile))).CreateMapper();

        // Startups run in the order their types are found here; nopCommerce sorts them by their
        // Order property.
        foreach (var type in types.Where(typeof(INopStartup).IsAssignableFrom))
            ((INopStartup)Activator.CreateInstance(type)!).ConfigureServices(services, builder.Configuration);

        foreach (var type in types.Where(typeof(BasePlugin).IsAssignableFrom))
        {
            services.AddScoped(typeof(BasePlugin), type);
            if (typeof(ITaxProvider).IsAssignableFrom(type))
                services.AddScoped(typeof(ITaxProvider), type);
        }
    }
}
