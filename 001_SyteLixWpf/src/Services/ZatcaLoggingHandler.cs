/*
 * Writes a text record of every HTTP exchange that passes through it. The record holds the request
 * line, the authorization scheme with the credential masked, and the request body. It then holds
 * either the status, elapsed time and response body, or the exception that stopped the call. The
 * record is built in memory during SendAsync and appended once at the end, so each exchange stays
 * in one block in the daily file even when calls overlap.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace SyteLix.Wpf.Services;

/// <summary>
/// يسجل كل طلب وردّ ZATCA (الطلب والـ Body) في ملف Logs/zatca-YYYYMMdd.log بجانب البرنامج.
/// يُمرَّر مباشرة إلى الـ HttpClient المستخدم مع Refit.
/// </summary>
public class ZatcaLoggingHandler : DelegatingHandler
{
    /// <summary>
    /// Wraps its own HttpClientHandler, so it can be handed straight to an HttpClient as the whole
    /// pipeline.
    /// </summary>
    public ZatcaLoggingHandler() : base(new HttpClientHandler()) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var log = new StringBuilder();
        log.AppendLine(new string('═', 70));
        log.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  ➜ {request.Method} {request.RequestUri}");
        log.AppendLine($"Authorization: {(request.Headers.Authorization != null ? request.Headers.Authorization.Scheme + " ****" : "(لا يوجد)")}");

        // نقرأ body الطلب للتسجيل
        if (request.Content != null)
        {
            // Reading the content as a string buffers it, so the inner handler can still send the
            // same body.
            var body = await request.Content.ReadAsStringAsync(ct);
            log.AppendLine("── الطلب (Body) ──");
            log.AppendLine(body);
        }

        try
        {
            var response = await base.SendAsync(request, ct);

            // Reading the response body buffers it, so the caller still gets the full content
            // after it has been logged.
            string respBody = response.Content != null ? await response.Content.ReadAsStringAsync(ct) : "";
            log.AppendLine($"── الرد: {(int)response.StatusCode} {response.ReasonPhrase} ({sw.ElapsedMilliseconds} ms) ──");
            log.AppendLine(string.IsNullOrWhiteSpace(respBody) ? "(رد فاضي)" : respBody);
            Write(log.ToString());
            return response;
        }
        catch (Exception ex)
        {
            log.AppendLine($"── فشل الاتصال ({sw.ElapsedMilliseconds} ms) ──");
            log.AppendLine($"{ex.GetType().Name}: {ex.Message}");
            if (ex.InnerException != null) log.AppendLine($"Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            Write(log.ToString());
            // Failures, timeouts included, are logged with their elapsed time and rethrown
            // unchanged.
            throw; // نرجع الخطأ كما هو للمستدعي
        }
    }

    private static readonly object FileLock = new();

    /// <summary>
    /// Appends to a file named by the local day; the lock keeps records from parallel requests from
    /// interleaving, and any write error is ignored.
    /// </summary>
    private static void Write(string text)
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"zatca-{DateTime.Now:yyyyMMdd}.log");
            lock (FileLock) File.AppendAllText(path, text + Environment.NewLine, Encoding.UTF8);
        }
        catch { /* لا يكسر الطلب بسبب فشل كتابة السجل */ }
    }
}
