// Stand-in for the head-office server that the sync (003_Sync and StoreProxy) talks to: the real
// one can't be had. It answers only the endpoints the program calls, keeps in memory what is
// uploaded and serves what it holds. What it holds at its start comes from a JSON data file with
// these lists (each one optional): Branches, Employees, MainCategories, Items, Customers,
// Suppliers, SellBills, ReturnSellBills, BuyBills. Each uploaded bill moves its items' stock.
//   dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080 --data data.json
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyncServer;

public sealed class HeadOfficeServer : IAsyncDisposable
{
    // The program sends camelCase (JsonContent) and PascalCase (Newtonsoft) names.
    private static readonly JsonNodeOptions AnyCase = new() { PropertyNameCaseInsensitive = true };

    private readonly Dictionary<string, List<JsonObject>> _data = new(StringComparer.OrdinalIgnoreCase);
    private WebApplication _app = null!;

    public string Url => _app.Urls.First();

    public static void Main(string[] args)
    {
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var server = Start(Arg("--urls") ?? throw new ArgumentException("--urls http://127.0.0.1:PORT"), Arg("--data"));
        Console.WriteLine($"SyncServer listening on {server.Url}");
        server._app.WaitForShutdown();
    }

    /// <summary>Starts listening on the url (port 0 takes a free port, see Url).</summary>
    public static HeadOfficeServer Start(string url, string? dataFile)
    {
        var server = new HeadOfficeServer();
        foreach (var name in new[] { "Branches", "Employees", "MainCategories", "Items", "Customers", "Suppliers", "SellBills", "ReturnSellBills", "BuyBills" })
            server._data[name] = new();
        if (dataFile != null && JsonNode.Parse(File.ReadAllText(dataFile), AnyCase) is JsonObject seed)
            foreach (var (name, list) in seed.ToList())
                if (list is JsonArray rows) server.Keep(name, Detach(rows));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        server._app = builder.Build();
        server.Map(server._app);
        server._app.StartAsync().GetAwaiter().GetResult();
        return server;
    }

    /// <summary>What the server holds in one list.</summary>
    public List<JsonObject> Held(string list)
    {
        lock (_data) return _data[list].ToList();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private void Map(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            if (!IsBasicAuth(ctx.Request.Headers.Authorization.ToString()))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            await next();
        });

        app.MapGet("api/ApiItems/GetBranchData", (long branchId) =>
            Held("Branches").FirstOrDefault(b => Num(b, "Id") == branchId) is { } b ? Json(b) : Results.NoContent());
        app.MapGet("api/ApiItems/GeBranchEmployeeData", (long branchId) => Json(OfBranch("Employees", branchId)));
        app.MapGet("api/ApiItems/GetMainCategory", (long branchId) => Json(OfBranch("MainCategories", branchId)));
        app.MapGet("api/ApiItems/GetItemsByBranch", (long branchId) => Json(OfBranch("Items", branchId)));
        app.MapPost("api/customerapi/getcustomersbybranchid", (long branchId) => Json(OfBranch("Customers", branchId)));
        app.MapPost("api/supplierapi/getsuppliersbybranchid", (long branchId) => Json(OfBranch("Suppliers", branchId)));

        // Uploads answer with the ids given to the new rows.
        app.MapPost("api/customerapi/SaveSyncCustomers", async (HttpRequest r) =>
            Json(Keep("Customers", Detach(await ReadAsync<JsonArray>(r))).Select(c => Num(c, "Id").ToString())));
        app.MapPost("api/supplierapi/SaveSyncSuppliers", async (HttpRequest r) =>
            Json(Keep("Suppliers", Detach(await ReadAsync<JsonArray>(r))).Select(s => Num(s, "Id").ToString())));

        // Each item comes back with its GId; an item whose code another item of the branch holds
        // is refused with IsSyncError and the reason.
        app.MapPost("api/ApiItems/SaveSyncItem", async (HttpRequest r) =>
        {
            var results = new List<JsonObject>();
            foreach (var item in Detach(await ReadAsync<JsonArray>(r)))
            {
                var code = Text(item, "ItemCode");
                var taken = Held("Items").Any(x => Text(x, "ItemCode") == code && Gid(x) != Gid(item)
                    && Num(x, "BranchId") == Num(item, "BranchId"));
                item["IsSyncError"] = taken;
                item["SyncError"] = taken ? $"كود الصنف {code} مستخدم لصنف آخر" : "";
                // The server keeps its own stock: a held item keeps its quantity, moved by the
                // change of OpeningQuantity; a new item starts at its OpeningQuantity.
                var held = Held("Items").FirstOrDefault(x => Gid(x) == Gid(item));
                item["CurrentQuantity"] = held == null ? Dbl(item, "OpeningQuantity")
                    : Dbl(held, "CurrentQuantity") + Dbl(item, "OpeningQuantity") - Dbl(held, "OpeningQuantity");
                results.Add(taken ? item : Keep("Items", [item])[0]);
            }
            return Json(results);
        });

        app.MapPost("api/BuyBillApi/UploadBuyBills", async (HttpRequest r) =>
            Json(Detach(await ReadAsync<JsonArray>(r)).Select(bill =>
            {
                var localId = Num(bill, "Id");
                var ok = Gid(bill) != Guid.Empty;
                if (ok) Keep("BuyBills", [MoveStock("BuyBills", bill, "Details", +1)]);
                return new { Success = ok, GId = Gid(bill), LocalId = localId, Error = ok ? "" : "الفاتورة بدون GId" };
            }).ToList()));
        app.MapGet("api/BuyBillApi/GetLastBuyBillNumber", (long branchId) =>
            Json(Held("BuyBills").Where(b => Num(b, "BranchId") == branchId).Select(b => Num(b, "BillNumber")).DefaultIfEmpty().Max()));

        app.MapPost("api/SellBillApi/UploadSellBill", async (HttpRequest r) =>
            Json(Num(Keep("SellBills", [MoveStock("SellBills", await ReadAsync<JsonObject>(r), "SellBillDetails", -1)])[0], "Id")));
        app.MapPost("api/SellBillApi/UploadReturnSellBill", async (HttpRequest r) =>
            Json(Num(Keep("ReturnSellBills", [MoveStock("ReturnSellBills", await ReadAsync<JsonObject>(r), "Details", +1)])[0], "Id")));
    }

    /// <summary>
    /// The head office keeps the stock: each line of an uploaded bill moves its item (by the line's
    /// GItemId) by its quantity, out for a sale (-1), in for a return or a purchase (+1). A bill
    /// sent again first takes back what its held copy moved; a held (suspended) bill moves nothing.
    /// </summary>
    private JsonObject MoveStock(string list, JsonObject bill, string lines, int sign)
    {
        lock (_data)
        {
            if (Gid(bill) != Guid.Empty && _data[list].FirstOrDefault(h => Gid(h) == Gid(bill)) is { } old)
                Move(old, lines, -sign);
            Move(bill, lines, sign);
        }
        return bill;
    }

    private void Move(JsonObject bill, string lines, int sign)
    {
        if (bill["IsSusbend"] is JsonValue held && held.TryGetValue<bool>(out var isHeld) && isHeld) return;
        foreach (var line in (bill[lines] as JsonArray ?? []).OfType<JsonObject>())
            if (Guid.TryParse(Text(line, "GItemId"), out var gid) && _data["Items"].FirstOrDefault(i => Gid(i) == gid) is { } item)
                item["CurrentQuantity"] = Dbl(item, "CurrentQuantity") + sign * Dbl(line, "Quantity");
    }

    /// <summary>
    /// Stores rows: one with the GId of a held row replaces it and keeps its id; a new row keeps its
    /// id unless it is 0 or taken, else it gets the next id of the list.
    /// </summary>
    private List<JsonObject> Keep(string list, List<JsonObject> rows)
    {
        lock (_data)
        {
            var held = _data[list];
            foreach (var row in rows)
            {
                // A null is not kept, so it comes back as the field's default.
                foreach (var (name, value) in row.ToList())
                    if (value is null) row.Remove(name);
                var old = Gid(row) == Guid.Empty ? null : held.FirstOrDefault(h => Gid(h) == Gid(row));
                if (old != null)
                {
                    row["Id"] = Num(old, "Id");
                    held[held.IndexOf(old)] = row;
                    continue;
                }
                if (Num(row, "Id") == 0 || held.Any(h => Num(h, "Id") == Num(row, "Id")))
                    row["Id"] = held.Select(h => Num(h, "Id")).DefaultIfEmpty().Max() + 1;
                held.Add(row);
            }
            return rows;
        }
    }

    // Rows of a branch, and rows that belong to no branch.
    private List<JsonObject> OfBranch(string list, long branchId) =>
        Held(list).Where(x => Num(x, "BranchId") is var b && (b == 0 || b == branchId)).ToList();

    private static bool IsBasicAuth(string header)
    {
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Contains(':'); }
        catch (FormatException) { return false; }
    }

    private static async Task<T> ReadAsync<T>(HttpRequest r) where T : JsonNode =>
        (await JsonNode.ParseAsync(r.Body, AnyCase)) as T ?? throw new BadHttpRequestException("JSON " + typeof(T).Name);

    private static List<JsonObject> Detach(JsonArray rows)
    {
        var list = rows.OfType<JsonObject>().ToList();
        rows.Clear();
        return list;
    }

    private static long Num(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    private static double Dbl(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static Guid Gid(JsonObject o) => Guid.TryParse(Text(o, "GId"), out var g) ? g : Guid.Empty;

    private static IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json");
}
