using System.Diagnostics;
using System.Text;

namespace SyteLix.Data.Helpers
{
    // باقي فئة StoreProxy: محاولة إرسال واحدة على العميل المشترك.
    public partial class StoreProxy
    {
        // ترسل الطلب مرة واحدة بمهلته الخاصة وتسجّله باللوج، وأي فشل يطلع SyncException بنوعه:
        // كود خطأ من السيرفر، انتهاء المهلة قبل الرد أو أثناء تنزيله، أو تعذّر الاتصال أصلاً.
        private static async Task<string> SendOnceAsync(
            string operation,
            HttpMethod method,
            string url,
            Func<HttpContent>? contentFactory,
            TimeSpan timeout)
        {
            // Only absolute http or https addresses pass. Others fail here before any network
            // call.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new SyncException(operation, SyncErrorKind.InvalidUrl, null, null, url);

            var sw = Stopwatch.StartNew();
            // One timeout covers the whole attempt: sending, waiting for headers and reading the
            // body.
            using var cts = new CancellationTokenSource(timeout);
            var headersReceived = false;
            try
            {
                // Content comes from a factory so each call builds its own. The request and its
                // content are disposed when this call ends.
                using var request = new HttpRequestMessage(method, uri) { Content = contentFactory?.Invoke() };
                request.Headers.Authorization = BasicAuth();
                // ResponseHeadersRead returns once the headers arrive. This is what lets a timeout
                // be told apart as before the reply or during the download.
                using var response = await SharedClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                headersReceived = true;
                var body = await response.Content.ReadAsStringAsync(cts.Token);
                var code = (int)response.StatusCode;
                // The logged size is the UTF-8 size of the decoded body, not the bytes on the
                // wire.
                long bytes = Encoding.UTF8.GetByteCount(body);

                if (!response.IsSuccessStatusCode)
                {
                    var serverMessage = ExtractServerMessage(body);
                    WriteLog(operation, url, $"فشل [كود {code}] {serverMessage}", sw.Elapsed, bytes);
                    // Without a server message, the reason is only the status description.
                    var reason = string.IsNullOrWhiteSpace(serverMessage)
                        ? DescribeStatus(code)
                        : $"{DescribeStatus(code)}: {serverMessage}";
                    throw new SyncException(operation, SyncErrorClassifier.KindFromStatus(code, serverMessage),
                        reason, null, url, code, sw.Elapsed);
                }

                WriteLog(operation, url, "نجاح", sw.Elapsed, bytes);
                return body;
            }
            catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
            {
                // Once the headers arrived, the server did answer but the body did not finish in
                // time.
                var kind = headersReceived ? SyncErrorKind.DownloadTimeout : SyncErrorKind.Timeout;
                // The when filter limits this block to this attempt's own timeout. A cancellation
                // from anywhere else passes through unchanged.
                WriteLog(operation, url, $"انتهت المهلة ({FormatDuration(timeout)})", sw.Elapsed, null);
                throw new SyncException(operation, kind,
                    $"{SyncErrorClassifier.DefaultReason(kind)} (المهلة {FormatDuration(timeout)})",
                    null, url, null, sw.Elapsed, ex);
            }
            catch (HttpRequestException ex)
            {
                // The failure kind is worked out from the exception before logging.
                var kind = await SyncErrorClassifier.DiagnoseConnectionFailureAsync(ex);
                WriteLog(operation, url, "تعذّر الاتصال: " + ex.Message, sw.Elapsed, null);
                throw new SyncException(operation, kind, null, null, url, null, sw.Elapsed, ex);
            }
        }
    }
}
