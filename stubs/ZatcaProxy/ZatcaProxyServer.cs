// Stand-in for the e-invoicing proxy that ZatcaService sends bills to (Zatca:ZatcaUrl): the real
// one, which does the onboarding and talks to the tax authority, can't be had. It answers the four
// POST routes of IZatcaProxy for the Basic user and password given at its start (else 401), and
// answers each bill with a ZatcaResult computed from it: the SHA-256 of the posted body as the
// invoice hash, a new UUID, the TLV QR of the seller given at its start and the bill's date, total
// and VAT, and the bill's number. Nothing is sent on and nothing is kept.
//   dotnet run --project stubs/ZatcaProxy -- --urls http://localhost:5090 --user U --password P
//       --seller-name NAME --seller-vat 300000000000003
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZatcaProxy;

public sealed class ZatcaProxyServer : IAsyncDisposable
{
    private WebApplication _app = null!;
    private long _index;

    public string Url => _app.Urls.First();

    public static void Main(string[] args)
    {
        string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault()
            ?? throw new ArgumentException($"{name} is missing");
        var server = Start(Arg("--urls"), Arg("--user"), Arg("--password"), Arg("--seller-name"), Arg("--seller-vat"));
        Console.WriteLine($"ZatcaProxy listening on {server.Url}");
        server._app.WaitForShutdown();
    }

    /// <summary>Starts listening on the url (port 0 takes a free port, see Url).</summary>
    public static ZatcaProxyServer Start(string url, string user, string password, string sellerName, string sellerVat)
    {
        var server = new ZatcaProxyServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = server._app = builder.Build();
        var auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization.ToString() != auth) ctx.Response.StatusCode = 401;
            else await next();
        });

        // Simplified bills and their returns are reported; tax bills and theirs are cleared.
        foreach (var (route, status) in new[] { ("send-simplified-bill", "REPORTED"), ("send-tax-bill", "CLEARED"),
                     ("send-return-simplified-bill", "REPORTED"), ("send-return-tax-bill", "CLEARED") })
            app.MapPost("api/Sales/" + route, async (HttpRequest r) =>
            {
                using var body = new MemoryStream();
                await r.Body.CopyToAsync(body);
                var bill = JsonNode.Parse(body.ToArray()) as JsonObject ?? throw new BadHttpRequestException("JSON bill");
                var vat = (bill["Items"] as JsonArray ?? []).Sum(i => Num(i?["VatValue"]));
                var qr = Qr(sellerName, sellerVat, DateTime.Parse((string)bill["BillDate"]!, CultureInfo.InvariantCulture)
                    .ToString("yyyy-MM-ddTHH:mm:ss"), Money(Num(bill["PayableAmount"])), Money(vat));
                return Results.Text(JsonSerializer.Serialize(new
                {
                    ClearanceStatus = status, QRCode = qr, IsSuccess = true,
                    InvoiceHash = Convert.ToBase64String(SHA256.HashData(body.ToArray())),
                    UUID = Guid.NewGuid().ToString(), Index = Interlocked.Increment(ref server._index),
                    BillId = (string?)bill["BillNumber"],
                }), "application/json");
            });
        app.StartAsync().GetAwaiter().GetResult();
        return server;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static string Money(double d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    // Tag, byte length and UTF-8 value of each of the five fields, in Base64.
    private static string Qr(params string[] fields) => Convert.ToBase64String(fields
        .SelectMany((f, i) => new[] { (byte)(i + 1), (byte)Encoding.UTF8.GetByteCount(f) }.Concat(Encoding.UTF8.GetBytes(f)))
        .ToArray());
}
