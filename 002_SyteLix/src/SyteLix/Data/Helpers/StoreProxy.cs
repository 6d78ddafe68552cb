using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyteLix.Data;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SyteLix.Data.Helpers
{
    // الفئة المسؤولة عن التواصل مع API السيرفر السحابي (الطريقة الوحيدة الآن).
    // كل طلب له مهلة زمنية مناسبة لحجم البيانات (بدل الانتظار اللانهائي اللي خلّى
    // البرنامج يطلع رسالة تايم أوت حتى على الطلبات الخفيفة مثل تفعيل الفرع).
    // بدل ما ترجع رسالة الخطأ خام (نص HTML طويل للسيرفر)، ترجع رسالة مفهومة.
    public partial class StoreProxy
    {
        private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(60);     // طلبات البيانات الخفيفة (فرع/موظفين)
        private static readonly TimeSpan LongTimeout = TimeSpan.FromMinutes(5);     // تنزيل قوائم كبيرة (أصناف/عملاء/موردين)
        private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(5);     // رفع بيانات (دفعات أقل + مهلة أطول للدفعة)
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);    // فشل الاتصال نفسه (سيرفر مغلق/نت مقطوع) لازم يطلع سريع

        private const int ItemsBatchSize = 100;      // دفعات الأصناف
        private const int MaxAttempts = 3;        // محاولات الطلبات الآمنة قبل ما يطلع الخطأ
        private static readonly TimeSpan[] RetryDelays =
        {
            TimeSpan.FromSeconds(5),  // قبل المحاولة الثانية
            TimeSpan.FromSeconds(15), // قبل المحاولة الثالثة
        };

        // بيانات الدخول الخاصة بالـ API نفسها (ما هي بيانات دخول المستخدم على البرنامج).
        private const string ApiUser = "API_USER";
        private const string ApiPassword = "API_PASSWORD";


        // عميل واحد مشترك لكل الطلبات (إعادة استعمال الاتصال بدل فتح جديد مع كل طلب).
        // ما في مهلة هنا؛ المهلة تطبّق لكل طلب على حدة عشان كل نوع يأخذ مهلته المناسبة.
        private static readonly HttpClient SharedClient = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectTimeout = ConnectTimeout,
        })
        {
            // The client has no overall timeout, because each request sets its own limit;
            // ConnectTimeout still limits how long a connection may take to open.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        private readonly IStockItemRepository _stockItemRepository; // مستودع الأصناف


        public StoreProxy(IStockItemRepository stockItemRepository)
        {
            // A null repository fails at construction instead of at the first upload.
            _stockItemRepository = stockItemRepository
                 ?? throw new ArgumentNullException(nameof(stockItemRepository));
        }

        // ملف الـ Log الخاص بالمزامنة. مكان ثابت لأن الفئة مشتركة بين MAUI والسطح:
        // %LOCALAPPDATA%\SyteLix\sync-log.txt
        // المستخدم العادي يكتفي بالرسالة العربية داخل النظام، والملف هذا للمبرمج فقط.
        public static string LogFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyteLix", "sync-log.txt");


        // GetItemsAsync: الطلبات الآمنة تعيد المحاولة تلقائياً عند الأخطاء المؤقتة (5 ثوانٍ ثم 15).
        // الأصناف المحددة بالـ BranchId
        // من السيرفر: api/ApiItems/GetItemsByBranch
        public async Task<List<StockItem>> GetItemsAsync(string serviceBaseUrl, int BranchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/ApiItems/GetItemsByBranch?BranchId={BranchId}");
            var json = await SendAsync("تنزيل الأصناف", HttpMethod.Get, url, null, LongTimeout, true);
            return ParseJson<List<StockItem>>(json, "تنزيل الأصناف", url) ?? new List<StockItem>();
        }
        // من السيرفر: api/ApiItems/GetMainCategory
        public async Task<List<MainCategories>> GetCategriesAsync(string serviceBaseUrl, int BranchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/ApiItems/GetMainCategory?BranchId={BranchId}");
            var json = await SendAsync("تنزيل الفئات الرئيسية", HttpMethod.Get, url, null, LongTimeout, true);
            return ParseJson<List<MainCategories>>(json, "تنزيل الفئات الرئيسية", url) ?? new List<MainCategories>();
        }
        // من السيرفر: api/ApiItems/GeBranchEmployeeData
        public async Task<List<Employees>> GetEmployeeAsync(string serviceBaseUrl, int BranchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/ApiItems/GeBranchEmployeeData?BranchId={BranchId}");
            var json = await SendAsync("تنزيل الموظفين", HttpMethod.Get, url, null, ShortTimeout, true);
            return ParseJson<List<Employees>>(json, "تنزيل الموظفين", url) ?? new List<Employees>();
        }
        // من السيرفر: api/customerapi/getcustomersbybranchid
        public async Task<List<Customers>> GetCustomersAsync(string serviceBaseUrl, int BranchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/customerapi/getcustomersbybranchid?BranchId={BranchId}");
            // This download is sent as a POST with no body.
            var json = await SendAsync("تنزيل العملاء", HttpMethod.Post, url, null, LongTimeout, true);
            return ParseJson<List<Customers>>(json, "تنزيل العملاء", url) ?? new List<Customers>();
        }
        // api/customerapi/SaveSyncCustomers

        public async Task<List<string>> AddCustomersAsync(string serviceBaseUrl, List<Customers> newLocalCustomers)
        {
            // An empty or null list returns without any request.
            if (newLocalCustomers == null || !newLocalCustomers.Any())
            {
                return new List<string>();
            }

            var url = BuildUrl(serviceBaseUrl, "api/customerapi/SaveSyncCustomers");
            var json = await SendAsync(
                "رفع العملاء",
                HttpMethod.Post,
                url,
                () => JsonContent.Create(newLocalCustomers),
                UploadTimeout,
                false);
            return ParseJson<List<string>>(json, "رفع العملاء", url) ?? new List<string>();
        }

        // ChecKAppActivation: فحص تفعيل الفرع من API السيرفر.
        // من السيرفر: api/ApiItems/GetBranchData.
        public async Task<Branches> ChecKAppActivation(string serviceBaseUrl, int BranchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/ApiItems/GetBranchData?BranchId={BranchId}");
            var json = await SendAsync("التحقق من تفعيل التطبيق", HttpMethod.Get, url, null, ShortTimeout, true);
            // An empty body gives a new blank Branches instead of null.
            return ParseJson<Branches>(json, "التحقق من تفعيل التطبيق", url) ?? new Branches();
        }

        // تنزيل بيانات الفرع من السيرفر.
        // من السيرفر: api/ApiItems/GetBranchData
        public async Task<Branches> GetBranchAsync(string serviceBaseUrl, int BranchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/ApiItems/GetBranchData?BranchId={BranchId}");
            var json = await SendAsync("تنزيل بيانات الفرع", HttpMethod.Get, url, null, ShortTimeout, true);
            // An empty body gives a new blank Branches instead of null.
            return ParseJson<Branches>(json, "تنزيل بيانات الفرع", url) ?? new Branches();
        }

        // جلب رقم آخر فاتورة مشتريات مرفوعة للفرع من السيرفر (عشان بداية الترقيم
        // بالجهاز الجديد/بعد إضافة فرع). ترجع 0 لما ما في فواتير بعد.
        // من الـ API: api/BuyBillApi/GetLastBuyBillNumber?branchId=
        public async Task<long> GetLastBuyBillNumberAsync(string serviceBaseUrl, long branchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/BuyBillApi/GetLastBuyBillNumber?branchId={branchId}");
            var json = await SendAsync("جلب رقم آخر فاتورة شراء", HttpMethod.Get, url, null, ShortTimeout, true);

            // الـ API غالباً يرجع عدد صحيح (long) أو نص يمثله، فنحاول تحويله بأمان.
            var raw = ParseJson<string>(json, "جلب رقم آخر فاتورة شراء", url);
            // Newtonsoft reads a bare JSON number such as 42 into the string "42", so both a
            // number and a quoted number end up here.
            if (long.TryParse(raw?.Trim(), out var number))
                return number;

            // An empty or null body means no bills exist yet, so numbering starts from 0.
            if (string.IsNullOrWhiteSpace(raw))
                return 0;

            // Any other text, such as "abc", is reported as an invalid response instead of being
            // treated as 0.
            throw new SyncException("جلب رقم آخر فاتورة شراء", SyncErrorKind.InvalidResponse,
                $"رقم الفاتورة الراجع من السيرفر غير صالح: {raw}", null, url);
        }


        // أداة مركزية لإرسال أي طلب مع: مهلة لكل محاولة، إدارة إلغاء/مهلة مضبوطة،
        // تفسير رسائل الخطأ بالعربي، وإعادة المحاولة تلقائياً للطلبات المسموح تكرارها فقط (canRetry).
        private static async Task<string> SendAsync(
            string operation,
            HttpMethod method,
            string url,
            Func<HttpContent> contentFactory,
            TimeSpan timeout,
            bool canRetry,
            IProgress<string> progress = null)
        {
            // Requests with canRetry false get a single attempt, so any failure goes straight to
            // the caller.
            var maxAttempts = canRetry ? MaxAttempts : 1;
            // The loop has no exit condition of its own; it ends only when a send returns or the
            // exception filter lets an exception through.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await SendOnceAsync(operation, method, url, contentFactory, timeout);
                }
                catch (SyncException ex) when (attempt < maxAttempts && ShouldRetry(ex, timeout))
                {
                    // The delay follows the attempt number: 5 s after attempt 1 and 15 s after
                    // attempt 2; any later attempt would reuse the last delay.
                    var delay = RetryDelays[Math.Min(attempt - 1, RetryDelays.Length - 1)];
                    var statusPart = ex.StatusCode.HasValue ? $" [كود {ex.StatusCode}]" : "";
                    var message = $"{operation} | فشلت المحاولة {attempt} من {maxAttempts}: {ex.Title}{statusPart} | إعادة المحاولة بعد {delay.TotalSeconds:0} ث";
                    WriteLog(message + " | " + url);
                    progress?.Report(message);
                    await Task.Delay(delay);
                }
            }
        }

        // ShouldRetry: نعيد المحاولة فقط لما الخطأ واضح إنه مؤقت/انقطاع شبكي:
        // 502-504 (السيرفر أو البوابة قدامه متوقفة/ما ردّت بسرعة)، انقطاع اتصال،
        // سيرفر مغلق، والمهلة (للطلبات القصيرة فقط، حتى ما نضاعف مدة طلبات التحميل الطويلة).
        // أخطاء السيرفر مثل 401/403/404/400 مالها لزوم، هنعطي رسالة واضحة مباشرة.
        private static bool ShouldRetry(SyncException ex, TimeSpan timeout)
        {
            // These status codes are retried whatever Kind the exception carries.
            if (ex.StatusCode is 502 or 503 or 504)
                return true;

            return ex.Kind switch
            {
                SyncErrorKind.ConnectionLost => true,
                SyncErrorKind.ServerUnreachable => true,
                SyncErrorKind.ServerUnavailable => true,
                SyncErrorKind.Timeout or SyncErrorKind.DownloadTimeout => timeout <= ShortTimeout,
                _ => false
            };
        }

        // ParseJson: نفس عملية قراءة JSON اللي كانت تصير قبل (لما يكون الرد صحيح)،
        // بس بدل أخطاء JSON الخام، رسالة مفهومة.
        private static T ParseJson<T>(string json, string operation, string url)
        {
            // An empty body gives default(T), so callers use "?? new" to turn it into an empty
            // list or a blank object.
            if (string.IsNullOrWhiteSpace(json))
                return default;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                // Only the first 150 characters go into the message; a 4,000-character HTML page
                // shows 150 characters followed by "...".
                var begin = json.Length > 150 ? json[..150] + "..." : json;
                throw new SyncException(operation, SyncErrorKind.InvalidResponse,
                    $"رد السيرفر بصيغة غير متوقعة (ممكن نسخة السيرفر مختلفة عن التطبيق)\nبداية الرد: {begin}",
                    null, url, null, null, ex);
            }
        }

        // رسائل واضحة للأكواد الشائعة عند فشل الطلب.
        private static string DescribeStatus(int code)
        {
            return code switch
            {
                400 => "السيرفر رفض البيانات المرسلة",
                401 => "بيانات الدخول للـ API غير صحيحة أو مرفوضة",
                403 => "لا توجد صلاحية لهذه العملية على السيرفر",
                404 => "الرابط غير موجود على السيرفر - تأكد من اسم الرابط وأن السيرفر محدّث لآخر نسخة",
                405 => "طريقة الطلب غير مدعومة على هذا الرابط (GET/POST)",
                408 => "انتهت مهلة الطلب على السيرفر",
                413 => "حجم البيانات المرسلة أكبر من المسموح على السيرفر",
                429 => "طلبات كثيرة على السيرفر بوقت قصير",
                500 => "خطأ داخلي في السيرفر أثناء تنفيذ العملية",
                502 or 503 => "السيرفر متوقف أو غير متاح حاليًا",
                504 => "السيرفر (أو البوابة اللي قدامه) تأخر بالرد وقطع الطلب",
                _ => "السيرفر رجّع خطأ",
            };
        }

        private static string FormatDuration(TimeSpan t)
        {
            // Under a minute the value is shown in seconds; 90 s rounds to 2 minutes, and the
            // default midpoint rounding sends 2.5 minutes to 2.
            if (t.TotalSeconds < 60) return $"{t.TotalSeconds:0} ثانية";
            var m = (int)Math.Round(t.TotalMinutes);
            var unit = m switch
            {
                1 => "دقيقة",
                2 => "دقيقتين",
                >= 3 and <= 10 => $"{m} دقائق",
                _ => $"{m} دقيقة",
            };
            return unit;
        }

        // كتابة سطر واحد في لوج المزامنة (اللوج للمبرمج). كل طلب يسجل: نوع العملية،
        // الرابط الكامل (بدون الهيدر واليوزر/الباسورد)، النتيجة، المدة، حجم الرد.
        // محمي بقفل بسيط لأن الطلبات المتوازية ممكن تكتب بنفس الوقت.
        private static readonly object LogLock = new object();

        private static void WriteLog(string operation, string url, string result, TimeSpan elapsed, long? bytes)
        {
            var size = bytes.HasValue ? FormatSize(bytes.Value) : "-";
            WriteLog($"{operation} | {result} | {elapsed.TotalSeconds:0.0} ث | {size} | {url}");
        }

        private static void WriteLog(string message)
        {
            // Timestamps use local time, not UTC.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}";
            try
            {
                // The lock covers only writers inside this process.
                lock (LogLock)
                {
                    // Creating the folder on every write does nothing if it already exists, and it
                    // covers a first run or a folder deleted later.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                    var info = new FileInfo(LogFilePath);
                    // ما نخلي الملف يكبر لانهاية: لما يوصل 2MB نبدأ ملف جديد (اللوج للتشخيص مو للأرشفة)
                    if (info.Exists && info.Length > 2 * 1024 * 1024)
                        info.Delete();
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // الـ Log ما لازم أبداً يوقع التطبيق أو يعيق المزامنة مهما صار
            }
        }

        private static string FormatSize(long bytes)
        {
            // 512 gives "512 B", 2,048 gives "2 KB", and 3,670,016 gives "3.5 MB".
            if (bytes < 1024 * 1024) return bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:0} KB";
            return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        }

        // استخراج رسالة مفهومة من رد الخطأ: السيرفر ممكن يرجع
        // HTML كامل (أخطاء IIS/آسب.نت) أو JSON برسالة. نسحب العنوان والرسالة فقط
        // عشان المستخدم والـ Log ما يشوفون صفحة HTML ضخمة.
        private static string ExtractServerMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return "";

            var text = body.Trim();

            if (LooksLikeHtml(text))
            {
                var title = MatchTag(text, "title");
                // h1 is used only when there is no h2 with readable text.
                var h2 = MatchTag(text, "h2") ?? MatchTag(text, "h1");
                // Title and heading are joined with " - ", and dropped when empty or identical, so
                // a page whose title matches its h2 shows that text only once.
                return string.Join(" - ", new[] { title, h2 }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
            }

            if (text.StartsWith("{"))
            {
                try
                {
                    var obj = JObject.Parse(text);
                    // The first of these keys found is used, in the order listed; a non-string
                    // value is converted to its text form.
                    var message = (string?)(obj["message"] ?? obj["Message"] ?? obj["detail"] ?? obj["title"] ?? obj["error"]);
                    if (obj["errors"] is JObject errors)
                    {
                        // Validation errors add at most three "field: message" entries after the
                        // main message.
                        var details = errors.Properties().SelectMany(p => p.Value.Values<string>().Select(v => $"{p.Name}: {v}")).Take(3);
                        message = string.Join(" | ", new[] { message }.Concat(details).Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                    if (!string.IsNullOrWhiteSpace(message))
                        return Shorten(message!);
                }
                catch (JsonException) { }
            }

            // Surrounding quotes are stripped so a bare JSON string body like "Not allowed" shows
            // without its quotes.
            return Shorten(text.Trim('"'));
        }

        private static bool LooksLikeHtml(string text)
        {
            // Null is treated as empty, so it is never HTML.
            return (text ?? "").TrimStart().StartsWith("<", StringComparison.Ordinal);
        }

        private static string? MatchTag(string html, string tag)
        {
            // The match is non-greedy and takes only the first occurrence of the tag, across line
            // breaks.
            var m = Regex.Match(html, $@"<{tag}[^>]*>(.*?)</{tag}>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return null;
            var inner = Regex.Replace(m.Groups[1].Value, @"<.*?>", " ");       // شيل أي تاج داخلي
            inner = WebUtility.HtmlDecode(Regex.Replace(inner, @"\s+", " ")).Trim(); // فك الترميز وضغط المسافات
            return string.IsNullOrWhiteSpace(inner) ? null : Shorten(inner);
        }

        private static string Shorten(string text, int max = 300)
        {
            // Text longer than 300 characters becomes its first 300 characters plus "...".
            return text.Length > max ? text[..max] + "..." : text;
        }

        private static string BuildUrl(string baseUrl, string path)
        {
            return $"{(baseUrl ?? "").Trim().TrimEnd('/')}/{path.TrimStart('/')}";
        }

        private static AuthenticationHeaderValue BasicAuth()
        {
            var credentials = Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes($"{ApiUser}:{ApiPassword}"));

            return new AuthenticationHeaderValue("Basic", credentials);
        }

        // ---------------------------------------------------------------
        // مزامنة الأصناف
        // ---------------------------------------------------------------

        // ترفع الأصناف غير المزامنة من مخزن البيانات المحلي على دفعات،
        // بعد تخطي الأصناف اللي ما تغيّرت عن نسخة السيرفر.
        public async Task<List<ItemDto>> UploadItems(
            string serviceBaseUrl,
            int branchId,
            Func<List<ItemDto>, Task> onBatchUploaded = null,
            IProgress<string> progress = null)
        {
            // 1. جلب الأصناف المحلية الجاهزة للرفع (التي لم يتم مزامنتها)
            var pendingItems = await _stockItemRepository.GetAllNotSyncedAsync();

            // 2. معالجة توليد المعرّفات العامة (GId) للأصناف التي لا تحمل معرفاً
            foreach (var item in pendingItems.Where(x => x.GId == Guid.Empty))
            {
                // The new GId is saved before the comparison step, because server rows are matched
                // by GId and an empty GId never matches.
                item.GId = Guid.NewGuid();
                await _stockItemRepository.UpdateGIdAsync(item.Id, item.GId);
            }


            // 3. نقارن مع أصناف السيرفر حتى ما نعيد رفع الصنف اللي ما تغيّر
            var allResults = new List<ItemDto>();
            // Checked after the GId step, so with nothing pending no request is sent to the server
            // at all.
            if (!pendingItems.Any())
                return allResults;
            var toUpload = await SkipUnchangedItemsAsync(serviceBaseUrl, branchId, pendingItems, onBatchUploaded, allResults, progress);

            if (toUpload.Count == 0)
            {
                return allResults;
            }
            var url = BuildUrl(serviceBaseUrl, "api/ApiItems/SaveSyncItem");
            // Batches of 100; 250 changed items give batches of 100, 100 and 50, sent one after
            // another.
            var batches = toUpload.Chunk(ItemsBatchSize).ToList();
            for (var i = 0; i < batches.Count; i++)
            {
                var batch = batches[i];
                var op = batches.Count > 1 ? $"رفع الأصناف (دفعة {i + 1} من {batches.Count})" : "رفع الأصناف";
                progress?.Report($"{op}: {batch.Length} صنف");
                // This upload passes canRetry as true, so a batch can be sent up to three times on
                // temporary faults.
                var json = await SendAsync(op, HttpMethod.Post, url, () => JsonContent.Create(batch), UploadTimeout, true, progress);
                var results = ParseJson<List<ItemDto>>(json, op, url) ?? new List<ItemDto>();

                // نبلّغ المستدعي بكل دفعة مرفوعة مباشرة، حتى لو فشلت الدفعات اللي بعدها
                if (onBatchUploaded != null)
                {
                    // The callback runs before the results are added, so a batch that was reported
                    // stays reported even if a later batch throws.
                    await onBatchUploaded(results);
                }
                allResults.AddRange(results);
            }

            return allResults;
        }

        // ما يعود الصنف للرفع إلا إذا فعلاً تغيّر عن السيرفر (الصنف الجديد والمعدّل فقط،
        // مو الصنف اللي ما تغيّر من ساعة رفعه): نقارن بيانات الجهاز ببيانات السيرفر،
        // والمتطابق يتعلّم مرفوع.
        // إذا فشلت المقارنة بأي شكل، ترفع كل شي (السلوك الآمن) - وعلى الكل ما رح نضيع تغيير لأنه
        // تغيير جديد = قيمة مختلفة عن السيرفر = يتعلّم من جديد بالكشف التالي.
        // الصنف اللي ما على السيرفر لسا (ما له نسخة بنفس الـ GId) بيضل يترفع دايماً.
        private async Task<List<ItemDto>> SkipUnchangedItemsAsync(
            string serviceBaseUrl,
            int branchId,
            List<ItemDto> pendingItems,
            Func<List<ItemDto>, Task> onBatchUploaded,
            List<ItemDto> allResults,
            IProgress<string> progress)
        {
            // نطلب أصناف الفرع أولاً من السيرفر للمقارنة
            var sw = Stopwatch.StartNew();
            JArray serverItems;
            try
            {
                progress?.Report("فحص الأصناف المتغيرة: جلب أصناف الفرع من السيرفر للمقارنة...");

                var url = BuildUrl(serviceBaseUrl, $"api/ApiItems/GetItemsByBranch?BranchId={branchId}");
                var json = await SendAsync("فحص الأصناف المتغيرة", HttpMethod.Get, url, null, LongTimeout, true, progress);
                // A body that is not a JSON array, or is empty, throws here and falls into the
                // catch below, so every pending item is uploaded.
                serverItems = JArray.Parse(json);
            }
            catch (Exception ex)
            {
                WriteLog("فحص الأصناف المتغيرة | تعذّرت المقارنة، رفع كل الأصناف: " + ex.Message);
                progress?.Report($"{"فحص الأصناف المتغيرة"}: تعذّرت المقارنة، سيتم رفع كل الأصناف ({pendingItems.Count})");
                return pendingItems;
            }

            try
            {
                var serverByGId = new Dictionary<Guid, JObject>();
                foreach (var s in serverItems.OfType<JObject>())
                {
                    // Only server rows with a parseable, non-empty GId can match; if two rows
                    // share a GId, the later one wins.
                    if (Guid.TryParse(GetField(s, "GId")?.ToString(), out var g) && g != Guid.Empty)
                        serverByGId[g] = s;
                }

                var toUpload = new List<ItemDto>();
                var unchanged = new List<ItemDto>();
                foreach (var item in pendingItems)
                {
                    // بيانات الجهاز زي ما هي حالياً (اللي رح تترفع لو ترفع)
                    var localJson = JObject.FromObject(item, CompareSerializer);

                    // A pending item whose GId has no server row is always uploaded, whatever its
                    // fields hold.
                    if (serverByGId.TryGetValue(item.GId, out var serverItem)
                        && IsSameSyncData(localJson, serverItem))
                    {
                        // متطابق مع السيرفر = ما تغيّر، فنعتبر الصنف مرفوع أصلاً
                        // وبدل ما نعيد الرفع (شغل ضايع)، نصفّي العلم مباشرة.
                        unchanged.Add(serverItem.ToObject<ItemDto>(CompareSerializer));
                        continue;
                    }

                    // جديد (ما على السيرفر) أو متعدّل (بيانات الجهاز غير بيانات السيرفر) = ارفعه
                    toUpload.Add(item);
                }

                // الأصناف اللي ما تغيّرت: صفّي علمها مباشرة (على دفعات متل الرفع العادي)
                if (unchanged.Count > 0)
                {
                    // Unchanged items are reported in groups of 500; 1,200 unchanged items give
                    // calls of 500, 500 and 200.
                    foreach (var batch in unchanged.Chunk(500))
                    {
                        var list = batch.ToList();
                        if (onBatchUploaded != null)
                            await onBatchUploaded(list);
                        allResults.AddRange(list);
                    }
                }

                var msg = $"{"فحص الأصناف المتغيرة"}: {unchanged.Count} صنف ما تغيّر (ما يحتاج رفع)، {toUpload.Count} صنف يحتاج رفع"+ $" | {sw.Elapsed.TotalSeconds:0.0} ث";
                WriteLog(msg);
                progress?.Report(msg);
                return toUpload;
            }
            catch (Exception ex)
            {
                WriteLog("فحص الأصناف المتغيرة | خطأ بالمقارنة، رفع كل الأصناف: " + ex.Message);
                progress?.Report($"{"فحص الأصناف المتغيرة"}: تعذّرت المقارنة، سيتم رفع كل الأصناف ({pendingItems.Count})");
                // Results gathered so far are cleared, so the list returned from UploadItems holds
                // only what the upload loop adds afterwards.
                allResults.Clear(); // حتى ما نعلّم الأصناف المغيّرة كمرفوعة بطريق الغلط
                return pendingItems;
            }
        }

        // جلب حقل من الـ JSON بدون حساسية لحالة الأحرف (GId مثلاً)
        private static JToken GetField(JObject obj, string name)
        {
            return obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        // مجموعة ثابتة من الحقول اللي نقارنها بين الجهاز والسيرفر (الاسم والكود والأسعار والتفعيلات).
        // أوّل فرق بأي حقل = الصنف اتعدّل ولازم يترفع كله (مو مقارنة باقي الحقول).
        private static readonly string[] SyncCompareFields = new[]
        {
            "ItemCode", "ItemName", "DisplayBuyPrice", "DisplaySellPrice",
            "IsSellTaxApplied", "IsSellTaxIncluded", "IsBuyTaxApplied", "IsBuyTaxIncluded",
            "IsStockRequired", "ParentItemId", "BranchId", "StoreId"
        };

        // تجاهل الحلقات المرجعية عند تحويل الصنف لـ JSON للمقارنة
        private static readonly JsonSerializer CompareSerializer = JsonSerializer.Create(
            new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

        // هل بيانات الصنفين متعادلة بكل الحقول المقارنة؟ نوع الرقم ممكن يختلف بين السيرفر
        // (Decimal) والجهاز (Double) - اختلاف بالتمثيل بس، بنفس القيمة، فنقارن رقمياً
        private static bool IsSameSyncData(JObject local, JObject server)
        {
            // Stops at the first differing field; fields outside SyncCompareFields never make an
            // item count as changed.
            foreach (var field in SyncCompareFields)
            {
                if (!SameValue(GetField(local, field), GetField(server, field)))
                    return false;
            }
            return true;
        }

        private static bool SameValue(JToken a, JToken b)
        {
            // A missing field and a JSON null both become an empty string, so an absent field on
            // one side matches a null on the other.
            string Norm(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
            // Empty, "0" and "false" all count as the default value, so null versus 0, or 0 versus
            // false, is treated as no change.
            bool IsDefault(string s) => s == "" || s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase);

            // رقم ورقم = مقارنة رقمية (التمثيل بس اللي تغيّر، مو القيمة)
            if (a is JValue va && b is JValue vb
                && (a.Type == JTokenType.Integer || a.Type == JTokenType.Float)
                && (b.Type == JTokenType.Integer || b.Type == JTokenType.Float))
            {
                return Math.Abs(Convert.ToDouble(va.Value, CultureInfo.InvariantCulture)
                    - Convert.ToDouble(vb.Value, CultureInfo.InvariantCulture)) < 0.0001;
            }

            var sa = Norm(a);
            var sb = Norm(b);
            // القيم الافتراضية متساوية (فاضي، 0، false على مين ما كان)
            if (IsDefault(sa) && IsDefault(sb)) return true;
            if (string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase)) return true;
            // نص رقم مع رقم (متل "0.00000" مقابل 0)
            if (double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out var na)
                && double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out var nb))
            {
                return Math.Abs(na - nb) < 0.0001;
            }
            // Anything else that differs after trimming and case-insensitive comparison means the
            // item changed.
            return false;
        }

        // ---------------------------------------------------------------
        // مزامنة الموردين
        // ---------------------------------------------------------------

        // تنزيل الموردين من السيرفر
        public async Task<List<Suppliers>> GetSuppliersAsync(string serviceBaseUrl, int branchId)
        {
            var url = BuildUrl(serviceBaseUrl, $"api/supplierapi/getsuppliersbybranchid?BranchId={branchId}");
            // This download is sent as a POST with no body.
            var json = await SendAsync("تنزيل الموردين", HttpMethod.Post, url, null, LongTimeout, true);
            return ParseJson<List<Suppliers>>(json, "تنزيل الموردين", url) ?? new List<Suppliers>();
        }

        // القسم: رفع الموردين الجدد
        public async Task<List<string>> AddSuppliersAsync(string serviceBaseUrl, List<Suppliers> newLocalSuppliers)
        {
            // An empty or null list returns without any request.
            if (newLocalSuppliers == null || !newLocalSuppliers.Any())
                return new List<string>();

            var url = BuildUrl(serviceBaseUrl, "api/supplierapi/SaveSyncSuppliers");
            var json = await SendAsync("رفع الموردين", HttpMethod.Post, url,
                () => JsonContent.Create(newLocalSuppliers), UploadTimeout, false);
            return ParseJson<List<string>>(json, "رفع الموردين", url) ?? new List<string>();
        }

        // ---------------------------------------------------------------
        // مزامنة فواتير المشتريات
        // ---------------------------------------------------------------

        // رفع دفعة من الفواتير للسيرفر.
        // النتيجة لكل فاتورة بالدفعة (النجاح + رقم الفاتورة اللي قبلها السيرفر أو الخطأ).
        public async Task<List<BillSyncResult>> UploadBuyBillsAsync(
            string serviceBaseUrl,
            List<BuyBill> bills,
            int batchSize = 50)
        {
            var allResults = new List<BillSyncResult>();
            if (bills == null || bills.Count == 0)
                return allResults;

            var url = BuildUrl(serviceBaseUrl, "api/BuyBillApi/UploadBuyBills");


            // A batch size of 50 turns 120 bills into 50, 50 and 20; a size of zero or less makes
            // Chunk throw.
            foreach (var batch in bills.Chunk(batchSize))
            {
                // Each bill batch gets a single attempt, and an exception stops the later batches
                // while results already collected are lost with it.
                var json = await SendAsync("رفع فواتير المشتريات", HttpMethod.Post, url,
                    () => JsonContent.Create(batch), UploadTimeout, false);
                var results = ParseJson<List<BillSyncResult>>(json, "رفع فواتير المشتريات", url);
                // An empty body for a batch adds nothing to the results.
                if (results != null)
                {
                    foreach (var r in results)
                    {
                        if (!r.Success)
                            Console.WriteLine($"فاتورة {r.LocalId} فشلت: {r.Error}");
                    }
                    allResults.AddRange(results);
                }
            }

            return allResults;
        }
    }
}
