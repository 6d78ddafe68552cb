/*
 * Loads the ZATCA link settings from the "Zatca" section of appsettings.json next to the
 * executable and sends invoices through a Refit proxy built from them. The proxy is built lazily
 * on the first send, over an HttpClient that uses Basic authentication and the logging handler.
 * ReloadSettings drops the proxy so the next send rebuilds it. SendAsync picks the proxy call by
 * invoice type, and SafeSendAsync turns every exception into a failed ZatcaResult, marking
 * unanswered calls with the CONNECTION_ERROR status that IsConnectionError checks.
 */
using Microsoft.Extensions.Configuration;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using SyteLix.Data.Dto;
using System.Net.Http;
using System.Text;
using System.IO;

namespace SyteLix.Wpf.Services;

/// <summary>
/// إعدادات ربط ZATCA + بريد التنبيه، تُحمَّل من appsettings.json بجانب البرنامج.
/// </summary>
public class ZatcaSettings
{
    /// <summary>تاريخ بداية الربط</summary>
    public DateTime? ZatcaDateStart { get; set; }

    /// <summary>true = الربط مع خادم ZATCA مفعّل، false = الربط غير مفعّل.</summary>
    public bool ZatcaConnected { get; set; } = false;

    public string ZatcaUrl { get; set; } = "";
    public string ZatcaUserName { get; set; } = "";
    public string ZatcaUserPass { get; set; } = "";

    public string AlertEmailFrom { get; set; } = "";
    public string AlertEmailPassword { get; set; } = "";
    public string[] AlertEmailTo { get; set; } = Array.Empty<string>();

    /// <summary>يرجع سبب عدم الصلاحية أو null لو الربط صحيح.</summary>
    public string? ValidationError
    {
        // Checks run in a fixed order and the first failure wins: with ZatcaConnected false, the
        // disabled message is returned even if the URL and credentials are also missing.
        get
        {
            if (!ZatcaConnected) return "الربط مع هيئة الزكاة غير مفعّل (ZatcaConnected = false)";
            if (!Uri.TryCreate(ZatcaUrl, UriKind.Absolute, out _)) return "رابط خادم الربط غير صحيح (ZatcaUrl)";
            if (string.IsNullOrWhiteSpace(ZatcaUserName) || string.IsNullOrWhiteSpace(ZatcaUserPass))
                return "اسم المستخدم أو كلمة السر غير موجودة (ZatcaUserName / ZatcaUserPass)";
            if (!ZatcaDateStart.HasValue) return "تاريخ بداية الربط غير موجود (ZatcaDateStart)";
            return null;
        }
    }

    public bool IsValid => ValidationError == null;

    /// <summary>
    /// A missing file or a missing Zatca section yields defaults, whose ZatcaConnected is false, so
    /// ValidationError reports the link as disabled.
    /// </summary>
    public static ZatcaSettings Load()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(file)) return new ZatcaSettings();
        var cfg = new ConfigurationBuilder().AddJsonFile(file, optional: true).Build();
        return cfg.GetSection("Zatca").Get<ZatcaSettings>() ?? new ZatcaSettings();
    }
}

public class ZatcaService
{
    /// <summary>
    /// Replaces Settings and clears the cached proxy, so the next send calls CreateProxy with the
    /// new URL and credentials.
    /// </summary>
    public void ReloadSettings()
    {
        Settings = ZatcaSettings.Load();
        _proxy = null; // endpoint/credentials قد يتغيران من إعدادات الشركة
    }

    /// <summary>
    /// إرسال فاتورة واحدة لـ ZATCA مع التقاط أي خطأ وإرجاعه كنتيجة فشل بدل ما يسقّط البرنامج.
    /// </summary>
    public async Task<ZatcaResult> SendAsync(object invoice)
    {
        // Proxy is read inside each lambda, so a failure while building it, such as an invalid
        // ZatcaUrl, is caught by SafeSendAsync and returned as a plain failure. Any other type,
        // including null, falls to the discard arm with "?" as the bill number.
        return invoice switch
        {
            SellBillSimplifiedInvoice s => await SafeSendAsync(() => Proxy.SendSimpleBill(s), s.BillNumber),
            SellBillStandaredInvoice s => await SafeSendAsync(() => Proxy.SendTaxBill(s), s.BillNumber),
            ReturnSellBillSimplifiedInvoice s => await SafeSendAsync(() => Proxy.SendReturnSimpleBill(s), s.BillNumber),
            ReturnSellBillStandaredInvoice s => await SafeSendAsync(() => Proxy.SendReturnTaxBill(s), s.BillNumber),
            _ => Fail("?", "نوع فاتورة غير معروف")
        };
    }

    private static async Task<ZatcaResult> SafeSendAsync(Func<Task<ZatcaResult>> send, string? billNumber)
    {
        try
        {
            // A null result from the proxy is reported as a failure instead of being returned.
            return await send() ?? Fail(billNumber, "استجابة فارغة من خادم الربط");
        }
        catch (Refit.ApiException ex)
        {
            // خطأ مباشر من الخادم (4xx/5xx) — ليس مشكلة اتصال
            var body = string.IsNullOrWhiteSpace(ex.Content) ? ex.ReasonPhrase : ex.Content;
            // With an empty body the reason phrase is used instead; for example, a 400 with no
            // content gives "HTTP 400: Bad Request".
            return Fail(billNumber, $"HTTP {(int)ex.StatusCode}: {body}");
        }
        catch (HttpRequestException ex)
        {
            return Fail(billNumber, "تعذر الاتصال بخادم الربط: " + ex.Message, isConnection: true);
        }
        catch (TaskCanceledException)
        {
            // Timeouts, including the 60-second HttpClient timeout, end here and count as
            // connection errors.
            return Fail(billNumber, "انتهت مهلة الاتصال بخادم الربط", isConnection: true);
        }
        catch (Refit.ApiRequestException ex)
        {
            // Refit wraps both of the above (no answer came back): a connection error too.
            return ex.InnerException is TaskCanceledException
                ? Fail(billNumber, "انتهت مهلة الاتصال بخادم الربط", isConnection: true)
                : Fail(billNumber, "تعذر الاتصال بخادم الربط: " + (ex.InnerException ?? ex).Message, isConnection: true);
        }
        catch (Exception ex)
        {
            // Any other exception is a failure without the connection flag, so IsConnectionError
            // returns false for it.
            return Fail(billNumber, ex.Message);
        }
    }

    /// <summary>فشل اتصال محلي (السيرفر غير متاح)</summary>
    public static bool IsConnectionError(ZatcaResult r) => r.ClearanceStatus == "CONNECTION_ERROR";
    /// <summary>
    /// BillId carries the bill number; ClearanceStatus is set only for connection failures and
    /// stays null otherwise.
    /// </summary>
    public static ZatcaResult Fail(string? billNumber, string error, bool isConnection = false) => new()
    {
        IsSuccess = false,
        Error = error,
        BillId = billNumber,
        // CONNECTION_ERROR: فشل اتصال محلي (السيرفر غير متاح)
        ClearanceStatus = isConnection ? "CONNECTION_ERROR" : null
    };

    private IZatcaProxy? _proxy;
    /// <summary>
    /// Built on first use and reused until ReloadSettings clears it; if building throws, the field
    /// stays null and the next send tries again.
    /// </summary>
    private IZatcaProxy Proxy => _proxy ??= CreateProxy();

    /// <summary>
    /// إعدادات الربط — لا تُخزَّن بأي مكان في الكود: appsettings.json بجانب البرنامج:
    /// { "Zatca": { "ZatcaUrl": "...", "ZatcaUserName": "...", "ZatcaUserPass": "..." } }
    /// </summary>
    public ZatcaSettings Settings { get; private set; } = ZatcaSettings.Load();

    private IZatcaProxy CreateProxy()
    {
        // Basic credentials are "user:pass" encoded as UTF-8 and then as Base64.
        var authHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Settings.ZatcaUserName}:{Settings.ZatcaUserPass}"));

        var httpClient = new HttpClient(new ZatcaLoggingHandler())
        {
            BaseAddress = new Uri(Settings.ZatcaUrl),
            Timeout = TimeSpan.FromSeconds(60)
        };
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authHeader);

        var refitSettings = new Refit.RefitSettings(new Refit.NewtonsoftJsonContentSerializer());

        return Refit.RestService.For<IZatcaProxy>(httpClient, refitSettings);
    }
    public async Task SendAlertEmailAsync(string subject, string body)
    {
        var s = Settings;
        // Sending needs a sender, its password and at least one recipient; otherwise the method
        // returns without doing anything.
        if (string.IsNullOrWhiteSpace(s.AlertEmailFrom) || string.IsNullOrWhiteSpace(s.AlertEmailPassword) || s.AlertEmailTo.Length == 0) return;

        try
        {
            var msg = new MimeMessage();
            msg.From.Add(MailboxAddress.Parse(s.AlertEmailFrom));
            // A malformed address throws here, and the catch below swallows it, so no mail is sent
            // to anyone.
            foreach (var to in s.AlertEmailTo) msg.To.Add(MailboxAddress.Parse(to));
            msg.Subject = subject;
            msg.Body = new TextPart("plain") { Text = body };

            using var smtp = new SmtpClient();
            // Connects on port 587 and upgrades with STARTTLS before authenticating as the sender
            // account.
            await smtp.ConnectAsync("smtp.gmail.com", 587, SecureSocketOptions.StartTls);
            await smtp.AuthenticateAsync(s.AlertEmailFrom, s.AlertEmailPassword);
            await smtp.SendAsync(msg);
            await smtp.DisconnectAsync(true);
        }
        catch { /* إيميل الإشعار لا يكسر تدفق الفواتير */ }
    }
}
