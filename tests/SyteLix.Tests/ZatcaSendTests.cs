using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Services;
using Xunit;
using ZatcaProxy;

namespace SyteLix.Tests;

/// <summary>
/// A saved bill sent as the ZATCA screen sends it, to the proxy stand-in started at the address and
/// with the user of appsettings.json, and its result stored.
/// </summary>
public class ZatcaSendTests
{
    /// <summary>
    /// The proxy's password comes from the caller, so a test can make it differ from the one the
    /// service sends.
    /// </summary>
    private static async Task<(ZatcaResult Result, ZatcaRepository Zatca)> SendSaleAsync(TestDb t, SyteLixContext db, Func<ZatcaSettings, string> proxyPassword)
    {
        var item = t.AddItem("00001", 20);
        var sale = TestDb.Sale(item.Id, 2);
        await new SellBillRepository(db).SaveNewBillAsync(sale, 1);
        var zatca = new ZatcaRepository(db);
        var service = new ZatcaService();
        var s = service.Settings;
        // The proxy is started at the settings' URL and user so that the service's request reaches
        // it.
        await using var proxy = ZatcaProxyServer.Start(s.ZatcaUrl, s.ZatcaUserName, proxyPassword(s), "مؤسسة النور", "300000000000003");

        var result = await service.SendAsync(await zatca.GetInvoiceAsync(sale.Id, ZatcaInvoiceType.Simplified));
        await zatca.UpdateZatcaResultAsync(sale.Id, ZatcaBillKind.Sale, result, "admin");
        return (result, zatca);
    }

    [Fact]
    public async Task Simplified_bill_sent_to_the_proxy_is_listed_as_sent_with_its_uuid()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var (result, zatca) = await SendSaleAsync(t, db, s => s.ZatcaUserPass);

        Assert.True(result.IsSuccess, result.Error);
        // The first bill saved in a fresh database.
        Assert.Equal("1", result.BillId);
        var sent = Assert.Single(await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.Sent, null));
        Assert.Equal(result.UUID, sent.UUID);
    }

    [Fact]
    public async Task Send_refused_for_a_wrong_password_is_listed_as_failed()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var (result, zatca) = await SendSaleAsync(t, db, s => s.ZatcaUserPass + "-other");

        Assert.StartsWith("HTTP 401", result.Error);
        // A 401 is an answer from the server, not a connection error, so it does not count toward
        // stopping a send run.
        Assert.False(ZatcaService.IsConnectionError(result));
        // A refused bill still appears under the NotSent filter, but with the status Failed.
        Assert.Equal(ZatcaStatus.Failed, Assert.Single(await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.NotSent, null)).Status);
    }

    [Fact]
    public async Task With_the_proxy_unreachable_the_send_stops_after_five_connection_errors()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 20);
        using var db = t.Open();
        // Six bills, one more than the limit, so the stop is visible: the sixth is never sent.
        for (int i = 0; i < 6; i++)
            await new SellBillRepository(db).SaveNewBillAsync(TestDb.Sale(item.Id, 1), 1);
        // Binding port 0 and stopping again yields a port where nothing listens, so every
        // connection is refused.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var downUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var service = new ZatcaService();
        service.Settings.ZatcaUrl = downUrl;
        var zatca = new ZatcaRepository(db);

        // ZatcaModuleVM.SendBillsAsync's loop (its commands need WPF's CommandManager to run):
        // send, store the result, stop at the fifth connection error in a row.
        int connectionErrors = 0;
        foreach (var row in await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.NotSent, null))
        {
            var result = await service.SendAsync(await zatca.GetInvoiceAsync(row.Id, row.InvoiceType));
            await zatca.UpdateZatcaResultAsync(row.Id, row.Kind, result, "admin");
            Assert.StartsWith("تعذر الاتصال بخادم الربط", result.Error);
            // Because of &&, the counter grows only on connection errors.
            if (ZatcaService.IsConnectionError(result) && ++connectionErrors >= 5) break;
        }

        var bills = await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.All, null);
        // Only five results were stored. The sixth bill keeps a status other than Failed.
        Assert.Equal(5, bills.Count(b => b.Status == ZatcaStatus.Failed));
    }
}
