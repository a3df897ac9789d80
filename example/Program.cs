// The host's part: loads the plugin through the platform's stand-in (stubs/Nop), installs it at start,
// and serves the calls that checkout and the admin area make.
using System.Text.Json.Serialization;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Common;

// Starts a web host that loads the platform's services and plugins, installs each plugin, then
// serves checkout and admin calls. EngineContext and the tax settings are set before the installs.
// The checkout endpoints build an Address from the query or body through ToAddressAsync and ask
// the registered ITaxProvider. The total endpoint first stores the cart's payment method, shipping
// and fee where the platform services read them.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.AddNopEngine();

var app = builder.Build();
// EngineContext.Current stays null until this call, so it has to come before the installs below
// and before any code that resolves through EngineContext.Current.
EngineContext.Create(app.Services);
Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "Logs"));
await app.Services.GetRequiredService<ISettingService>().SaveSettingAsync(
    new TaxSettings { ShippingIsTaxable = true, PaymentMethodAdditionalFeeIsTaxable = true });
// Plugins are registered as scoped services, so they are resolved inside a scope rather than from
// the root provider.
using (var scope = app.Services.CreateScope())
{
    foreach (var plugin in scope.ServiceProvider.GetServices<BasePlugin>())
    {
        await plugin.InstallAsync();
        app.Logger.LogInformation("Plugin {Plugin} installed", plugin.GetType().FullName);
    }
}

app.MapControllerRoute("areas", "{area:exists}/{controller}/{action}");

// checkout: the tax rate of an address, with the message and error the provider leaves in the request
app.MapGet("/checkout/taxrate", async (HttpContext context, [AsParameters] CartAddress address) =>
{
    var request = new TaxRateRequest { Address = await ToAddressAsync(context.RequestServices, address) };
    var result = await context.RequestServices.GetRequiredService<ITaxProvider>().GetTaxRateAsync(request);
    // Message and Error are null when the provider put nothing under those keys of
    // HttpContext.Items.
    return new
    {
        result.TaxRate,
        Message = context.Items["CaliforniaTaxRateMessage"],
        Error = context.Items["CaliforniaTaxRateErrorMessage"]
    };
});

// checkout: the tax total of a cart, asked once for each entry of UseFee within the same request
var customerIds = 0;
app.MapPost("/checkout/taxtotal", async (HttpContext context, Cart cart) =>
{
    var services = context.RequestServices;
    // Each request gets a fresh id (1, 2, ...). Attributes are kept by customer id, so those saved
    // for earlier carts don't apply; Interlocked keeps the ids distinct under concurrent requests.
    var customer = new Customer
    {
        Id = Interlocked.Increment(ref customerIds),
        BillingAddress = await ToAddressAsync(services, cart.Address)
    };
    var genericAttributeService = services.GetRequiredService<IGenericAttributeService>();
    await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart.PaymentMethod);
    await genericAttributeService.SaveAttributeAsync<decimal?>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, cart.Shipping);
    // Keyed the way IPaymentService looks it up, with a null name as an empty string; the
    // dictionary is shared, so a later cart with the same method replaces this fee.
    services.GetRequiredService<PaymentService>().AdditionalFees[cart.PaymentMethod ?? string.Empty] = cart.PaymentFee;

    var items = cart.Items.Select(item => new ShoppingCartItem { Customer = customer, UnitPrice = item.Price, Quantity = item.Quantity }).ToList();
    var taxProvider = services.GetRequiredService<ITaxProvider>();
    var results = new List<TaxTotalResult>();
    // One total per UseFee entry, in order: [false, true] gives the total without and then with
    // the payment fee, and an empty array gives an empty list.
    foreach (var useFee in cart.UseFee)
        results.Add(await taxProvider.GetTaxTotalAsync(new TaxTotalRequest
        {
            ShoppingCart = items,
            Customer = customer,
            UsePaymentMethodAdditionalFee = useFee
        }));
    return results;
});

// admin: the system warnings, as the consumers of SystemWarningCreatedEvent add them
app.MapGet("/Admin/SystemWarnings", async (HttpContext context) =>
{
    var warningEvent = new SystemWarningCreatedEvent();
    await context.RequestServices.GetRequiredService<IEventPublisher>().PublishAsync(warningEvent);
    return warningEvent.SystemWarnings;
});

app.Run();

// Unknown codes give null ids. The state is searched within the found country, or in every country
// when none was found: Country "XX" with State "CA" gives CountryId null and StateProvinceId 1,
// California's.
static async Task<Address> ToAddressAsync(IServiceProvider services, CartAddress address)
{
    var country = await services.GetRequiredService<ICountryService>().GetCountryByTwoLetterIsoCodeAsync(address.Country);
    var state = await services.GetRequiredService<IStateProvinceService>().GetStateProvinceByAbbreviationAsync(address.State, country?.Id);
    return new Address
    {
        CountryId = country?.Id,
        StateProvinceId = state?.Id,
        City = address.City,
        ZipPostalCode = address.Zip,
        Address1 = address.Street
    };
}

public record CartAddress(string Country, string State, string City, string Zip, string Street);

public record CartItem(decimal Price, int Quantity);

public record Cart(CartAddress Address, CartItem[] Items, decimal? Shipping, string PaymentMethod, decimal PaymentFee, bool[] UseFee);

public partial class Program;
