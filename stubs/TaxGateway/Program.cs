// Stand-in of the California tax-rate gateway: answers rate lookups from rates.csv (zip, city, rate as a fraction).
// Started with --outage it answers every request 503 without data. Its licence call always refuses.
using System.Globalization;

const string NotAvailable = "Not Available";
var outage = args.Contains("--outage");
var rows = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "rates.csv")).Skip(1)
    .Select(line => line.Split(','))
    .Select(fields => (Zip: fields[0], City: fields[1], Rate: decimal.Parse(fields[2], CultureInfo.InvariantCulture)))
    .ToList();

var app = WebApplication.Create(args.Where(arg => arg != "--outage").ToArray());
if (outage)
    app.Run(context => Results.Json(new { message = "Service unavailable" }, statusCode: 503).ExecuteAsync(context));

// city comes lower-case with _ for spaces (not_available when none), zip and address as Not Available when none
app.MapGet("/api/v1/rates", (string address, string city, string zip) =>
{
    var cityGiven = city != null && city != "not_available";
    var zipGiven = zip != null && !zip.Equals(NotAvailable, StringComparison.OrdinalIgnoreCase);
    var found = rows.Where(row => zipGiven ? row.Zip == zip : cityGiven && Normal(row.City) == city).ToList();
    if (found.Count == 0)
        return Results.Json(new { cSvStatus = new[] { new { status = "AddressNotFound", errorDescription = "No rate found for this address" } } });

    var rateInfo = found.Select(row => new { city = row.City, rate = row.Rate });
    if (zipGiven && cityGiven && !found.Any(row => Normal(row.City) == city))
    {
        var matchAddress = $"{address}, {city.Replace('_', ' ')} {zip}, CA".ToUpperInvariant();
        return Results.Json(new { data = new { status = "SuccessMultipleAddressFound", matchAddress }, rateInfo });
    }
    return Results.Json(new { data = new { status = "Success" }, rateInfo });
});

// the licence server: always refuses
app.MapGet("/api/v1/license", () => Results.Json(new { status = "Invalid", message = "Serial number not recognised" }, statusCode: 403));

app.Run();

static string Normal(string city) => city.ToLowerInvariant().Replace(' ', '_');
