using Newtonsoft.Json;

namespace SyteLix.Data.Helpers;

/// <summary>
/// يصنّف أخطاء المزامنة إلى أسباب واضحة مع خطوة حل لكل واحد.
///
/// المشكلة اللي يحلّها: نقطة التنزيل كانت ترمي "فشل تنزيل البيانات +
/// الرابط" ولا تعطي أي معلومة عن سبب الفشل، فالكاشير كان يعرف الرابط
/// ويعرف موقع قاعدة البيانات أوفلاين، لكنه ما كان يعرف هل المشكلة
/// إنترنت مقطوع، الدومين متوقف، السيرفر رافض، أو الملف تالف.
///
/// المبدأ: ما نسأل HTTP أبداً قبل ما نتأكد أن الجهاز يشوف الإنترنت
/// أصلاً. لأن فحص الاتصال نفسه يستهلك المهلة، فإذا الكاشير بدون إنترنت
/// كان نضيّع أول 15 ثانية نسأل سيرفر واصل له للتو صار أوفلاين.
/// </summary>
public static class SyncErrorClassifier
{
    /// <summary>
    /// One shared client with a 5 second limit per probe; at most two probes, so a full check waits
    /// about 10 seconds.
    /// </summary>
    private static readonly HttpClient ProbeClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    // الفحص 204 بدل الرئيس، فلا نحمّل أي صفحة. نستخدم مواقع ما تنحجب وعليها
    // ترافك من عندنا، عشان ما نطلع وهمياً غلط.
    private static readonly string[] ProbeUrls =
    {
        "https://www.google.com/generate_204",
        "https://www.microsoft.com/"
    };

    /// <summary>
    /// يفحص هل الجهاز يشوف الإنترنت، ويرجّع false لو ما فيه شبكة أصلاً.
    /// يقرأ الرؤوس فقط، فلا يحمّل صفحة ولا يضيّع مهلة العملية الحقيقية.
    /// </summary>
    public static async Task<bool> HasInternetAsync()
    {
        // GetIsNetworkAvailable يسد قبل ما نلمس أي موقع، لو ما فيه كرت شغال.
        try
        {
            // If no interface is up, the answer is false without any request; if the check itself
            // throws, the probes decide.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                return false;
        }
        catch { }

        foreach (var u in ProbeUrls)
        {
            try
            {
                //^ مو العميدة: ترجع بالرؤوس فقط، خلاص نعرف وصل، ما نسحب جسم الرد.
                using var r = await ProbeClient.GetAsync(u, HttpCompletionOption.ResponseHeadersRead);
                // Any response at all, even an error status, proves the device can reach the
                // internet.
                return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// يفرّق بين ما يقدر على الإنترنت بسرعة: انقطاع كامل عن الراوتر، DNS،
    /// دومين منتهي، أو سيرفر فعلاً رافض.
    /// </summary>
    public static async Task<SyncErrorKind> DiagnoseConnectionFailureAsync(Exception ex)
    {
        // شهادة غلط أو منتهية: لازم نميّزها قبل أي فحص، لأن الفحص نفسه
        // ينجح ويخلينا نقول زورًا إن المشكلة شبكة.
        if (FindInner<System.Security.Authentication.AuthenticationException>(ex) != null)
            return SyncErrorKind.SslError;

        // Probing first means a dead connection is reported as NoInternet even if the socket error
        // says host not found.
        var online = await HasInternetAsync();
        if (!online) return SyncErrorKind.NoInternet;

        var sock = FindInner<System.Net.Sockets.SocketException>(ex);
        if (sock != null)
        {
            // Socket codes not listed here fall through to ServerUnreachable.
            switch (sock.SocketErrorCode)
            {
                //^ الاتصال انقطع بعد ما بدأ، فالوصول للسيرفر فعلياً مقطوع.
                case System.Net.Sockets.SocketError.ConnectionReset:
                case System.Net.Sockets.SocketError.ConnectionAborted:
                    return SyncErrorKind.ConnectionLost;
                case System.Net.Sockets.SocketError.HostNotFound:
                case System.Net.Sockets.SocketError.TryAgain:
                case System.Net.Sockets.SocketError.NoData:
                    return SyncErrorKind.ServerNotFound;
            }
        }

        // نت شغال بس ما لقينا سيرفرنا: دومين منتهي، أو سيرفر واقف،
        // أو جدار حماية يطفي الطلب بصمت.
        return SyncErrorKind.ServerUnreachable;
    }

    public static SyncErrorKind KindFromStatus(int code, string? serverMessage)
    {
        // A 5xx whose text mentions a timeout is treated as a server database timeout, ahead of
        // the 502/503/504 mappings.
        if (code >= 500 && LooksLikeDbTimeout(serverMessage))
            return SyncErrorKind.ServerDbTimeout;

        // Unlisted codes below 500, including 2xx and 3xx, map to Unknown.
        return code switch
        {
            401 or 403 => SyncErrorKind.AuthFailed,
            404 or 405 => SyncErrorKind.EndpointNotFound,
            400 or 413 or 415 or 422 => SyncErrorKind.DataRejected,
            408 or 504 => SyncErrorKind.Timeout,
            429 or 502 or 503 => SyncErrorKind.ServerUnavailable,
            >= 500 => SyncErrorKind.ServerError,
            _ => SyncErrorKind.Unknown,
        };
    }

    // الاستثناء يطلع من جسم الرد بدون تمييز، فنفحص النص عشان نفرّق
    // بين مهلة قاعدة البيانات على السيرفر وعطل داخلي ثاني.
    private static bool LooksLikeDbTimeout(string? msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) return false;
        return msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
            || msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
            || msg.Contains("انتهت المهلة")
            || msg.Contains("انتهت مهلة");
    }

    /// <summary>
    /// يترجم الاستثناء الخام إلى خطأ محوسب مع سبب وحل.
    /// الترتيب مهم: أي SocketException داخل HttpRequestException،
    /// فلازم نميّز انقطاع الإنترنت عن مجرد سيرفر واقف.
    /// </summary>
    public static SyncException FromException(Exception ex, string operation)
    {
        // إذا الأصل خطأ محوسب من مكان ثاني، لا نلبّسه طبقة جديدة.
        var existing = FindInner<SyncException>(ex);
        // An existing SyncException is returned as is, keeping its kind instead of wrapping it.
        if (existing != null) return existing;

        // شهادة غلط أو منتهية: لازم نميّزها قبل ما نطلع "ما خلصت"،
        // لأن المشكلة مو مهلة إطلاقاً.
        var sslEx = FindInner<System.Security.Authentication.AuthenticationException>(ex);
        if (sslEx != null)
            return new SyncException(operation, SyncErrorKind.SslError, null, null, null, inner: ex);

        // Cancellation is reported as a timeout, including one the user caused, since any
        // OperationCanceledException matches.
        if (FindInner<OperationCanceledException>(ex) != null
            || FindInner<TimeoutException>(ex) != null)
        {
            return new SyncException(operation, SyncErrorKind.Timeout,
                "العملية أخذت وقت أطول من المسموح", null, null, inner: ex);
        }

        var sock = FindInner<System.Net.Sockets.SocketException>(ex);
        // An HttpRequestException without a socket error falls to ConnectionLost; unlike
        // DiagnoseConnectionFailureAsync this does no probe, so it stays synchronous.
        if (sock != null || FindInner<System.Net.Http.HttpRequestException>(ex) != null)
        {
            // فصل ثم وصل بسرعة: النت رجع فعلاً، بس المنفذ ما صار متاح
            // لخدمتنا بعد، فمو معنى نقول للكاشير "افحص الراوتر".
            SyncErrorKind kind = sock?.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.ConnectionRefused => SyncErrorKind.ServerUnreachable,
                System.Net.Sockets.SocketError.HostNotFound
                    or System.Net.Sockets.SocketError.TryAgain
                    or System.Net.Sockets.SocketError.NoData => SyncErrorKind.ServerNotFound,
                _ => SyncErrorKind.ConnectionLost,
            };
            return new SyncException(operation, kind, null, null, null, inner: ex);
        }

        // غالباً قفل البيانات أو قاعدة تالفة أو مساحة خلصت، مو شبكة أبداً.
        if (FindInner<Microsoft.EntityFrameworkCore.DbUpdateException>(ex) != null
            || IsLocalDbException(ex))
        {
            return new SyncException(operation, SyncErrorKind.LocalDatabase,
                "تعذّر حفظ البيانات بقاعدة البيانات المحلية: " + DeepestMessage(ex),
                null, null, inner: ex);
        }

        if (FindInner<Newtonsoft.Json.JsonException>(ex) != null)
        {
            return new SyncException(operation, SyncErrorKind.InvalidResponse,
                null, null, null, inner: ex);
        }

        return new SyncException(operation, SyncErrorKind.Unknown,
            DeepestMessage(ex), null, null, inner: ex);
    }

    /// <summary>أسماء مزودات قاعدة البيانات الشائعة، نفحص اسم النوع بدل نص الرسالة.</summary>
    private static bool IsLocalDbException(Exception ex)
    {
        // Only the direct InnerException chain is walked, not the members of an
        // AggregateException.
        for (var e = ex; e != null; e = e.InnerException)
        {
            var t = e.GetType().Name;
            // Matches by type name so no database provider package is needed; any name containing
            // these strings counts.
            if (t.Contains("SqliteException") || t.Contains("SqlException")) return true;
        }
        return false;
    }

    /// <summary>
    /// أعمق رسالة من السلسلة، لأن الرسالة الخارجية في EF تقول "فشل الحفظ"
    /// وتطمّر السبب الحقيقي داخلها.
    /// </summary>
    public static string DeepestMessage(Exception ex)
    {
        var deepest = ex;
        while (deepest?.InnerException != null) deepest = deepest.InnerException;
        // Returns an empty string when the exception is null.
        return deepest?.Message ?? ex?.Message ?? "";
    }

    /// <summary>
    /// Searches the exception itself first, then each AggregateException member depth first, then
    /// the inner chain; the first match wins.
    /// </summary>
    public static T? FindInner<T>(Exception? ex) where T : Exception
    {
        while (ex != null)
        {
            if (ex is T typed) return typed;
            if (ex is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    var found = FindInner<T>(inner);
                    if (found != null) return found;
                }
            }
            ex = ex.InnerException;
        }
        return null;
    }

    /// <summary>
    /// Unlisted kinds, including Unknown, get the general failure title.
    /// </summary>
    public static string TitleOf(SyncErrorKind kind) => kind switch
    {
        SyncErrorKind.NoInternet => "لا يوجد اتصال بالإنترنت",
        SyncErrorKind.ServerNotFound => "عنوان السيرفر غير معروف",
        SyncErrorKind.ServerUnreachable => "السيرفر لا يستجيب",
        SyncErrorKind.ConnectionLost => "انقطع الاتصال أثناء العملية",
        SyncErrorKind.Timeout => "انتهت مهلة الانتظار",
        SyncErrorKind.DownloadTimeout => "البيانات ما اكتمل تنزيلها",
        SyncErrorKind.ServerDbTimeout => "قاعدة بيانات السيرفر تأخرت",
        SyncErrorKind.ServerUnavailable => "السيرفر غير متاح حالياً",
        SyncErrorKind.ServerError => "خطأ داخلي في السيرفر",
        SyncErrorKind.AuthFailed => "رفض صلاحية الدخول للسيرفر",
        SyncErrorKind.EndpointNotFound => "الخدمة غير موجودة على السيرفر",
        SyncErrorKind.DataRejected => "السيرفر رفض البيانات",
        SyncErrorKind.InvalidResponse => "رد غير مفهوم من السيرفر",
        SyncErrorKind.InvalidUrl => "رابط السيرفر غير صحيح",
        SyncErrorKind.SslError => "مشكلة في شهادة الأمان",
        SyncErrorKind.LocalDatabase => "خطأ في قاعدة البيانات المحلية",
        _ => "فشلت المزامنة",
    };

    public static string DefaultReason(SyncErrorKind kind) => kind switch
    {
        SyncErrorKind.NoInternet => "جهاز الكاشير غير متصل بالإنترنت",
        SyncErrorKind.ServerNotFound =>
            "الإنترنت شغال، لكن ما قدرنا نوصل لعنوان السيرفر (الاسم غلط أو الدومين متوقف)",
        SyncErrorKind.ServerUnreachable => "الإنترنت شغال، لكن السيرفر ما يستجيب",
        SyncErrorKind.ConnectionLost => "انقطع الاتصال أثناء نقل البيانات",
        SyncErrorKind.Timeout => "السيرفر ما رد بالوقت المحدد",
        SyncErrorKind.DownloadTimeout => "السيرفر بدأ يرسل البيانات لكن ما خلص بالوقت المحدد",
        SyncErrorKind.ServerDbTimeout => "قاعدة البيانات على السيرفر أخذت وقت أطول من المسموح لها",
        SyncErrorKind.ServerUnavailable => "السيرفر متوقف مؤقتاً أو عليه ضغط",
        SyncErrorKind.ServerError => "صار خطأ برمجي داخل السيرفر أثناء تنفيذ العملية",
        SyncErrorKind.AuthFailed => "السيرفر رفض بيانات الدخول",
        SyncErrorKind.EndpointNotFound => "الرابط المطلوب غير موجود على السيرفر",
        SyncErrorKind.DataRejected => "السيرفر رفض البيانات المرسلة",
        SyncErrorKind.InvalidResponse => "السيرفر رجّع بيانات بشكل غير متوقع",
        SyncErrorKind.InvalidUrl => "رابط السيرفر في الإعدادات غير صحيح",
        SyncErrorKind.SslError => "تعذّر التحقق من شهادة الأمان (SSL) حق السيرفر",
        SyncErrorKind.LocalDatabase => "تعذّر حفظ البيانات في قاعدة البيانات المحلية",
        _ => "حدث خطأ غير متوقع",
    };

    /// <summary>
    /// خطوات الحل، Windows ما يعطي كشف كيبل خاص، فنوجّهه لفتص الموقع
    /// اللي نفسه اللي يستخدمه التطبيق، وهذا أصدق من أي حل عام.
    /// </summary>
    public static string? AdviceOf(SyncErrorKind kind) => kind switch
    {
        SyncErrorKind.NoInternet =>
            "تأكد من كيبل الشبكة أو الواي فاي، وجرّب تفتح أي موقع من المتصفح، وبعدها أعد المزامنة.",
        SyncErrorKind.ServerNotFound =>
            "تأكد من رابط السيرفر (Sync:RemoteUrl) في ملف appsettings.json، وأن الدومين ما انتهى اشتراكه.",
        SyncErrorKind.ServerUnreachable =>
            "السيرفر أو الخدمة عليه متوقفة. حاول بعد دقائق، ولو استمر تواصل مع مسؤول السيرفر.",
        SyncErrorKind.ConnectionLost =>
            "الإنترنت غير مستقر. أعد المزامنة، ولو تكرر افحص جودة الاتصال أو الراوتر.",
        SyncErrorKind.Timeout =>
            "السيرفر بطيء أو يجهّز بيانات كثيرة. جرّب مرة ثانية، ولو تكرر بنفس العملية فالمشكلة بأداء السيرفر.",
        SyncErrorKind.DownloadTimeout =>
            "حجم البيانات كبير أو الإنترنت بطيء. جرّب على اتصال أسرع، ولو تكرر فالسيرفر يحتاج يرسل البيانات على دفعات.",
        SyncErrorKind.ServerDbTimeout =>
            "المشكلة بالسيرفر نفسه، مو بالإنترنت ولا بالتطبيق، وزيادة وقت الانتظار هنا ما تحلها. بلّغ مسؤول السيرفر يراجع الاستعلام أو مهلة قاعدة البيانات.",
        SyncErrorKind.ServerUnavailable => "السيرفر قيد الصيانة أو مضغوط. حاول بعد دقائق.",
        SyncErrorKind.ServerError => "أرسل رسالة الخطأ لمسؤول السيرفر، فالمشكلة بكود السيرفر.",
        SyncErrorKind.AuthFailed => "بيانات دخول الـ API غير صحيحة أو تغيّرت على السيرفر.",
        SyncErrorKind.EndpointNotFound => "غالباً نسخة السيرفر أقدم من التطبيق. حدّث السيرفر أو تأكد من الرابط.",
        SyncErrorKind.DataRejected => "راجع رسالة السيرفر لمعرفة البيانات المرفوضة.",
        SyncErrorKind.InvalidResponse => "افتح الرابط من المتصفح وشوف وش يطلع. غالباً تحويل لصفحة تسجيل دخول أو نسخة سيرفر مختلفة.",
        SyncErrorKind.InvalidUrl => "صحّح Sync:RemoteUrl في appsettings.json، لازم يبدأ بـ http:// أو https://",
        SyncErrorKind.SslError => "تأكد أن شهادة السيرفر سارية، وأن تاريخ ووقت جهاز الكاشير صحيحين.",
        SyncErrorKind.LocalDatabase => "تأكد من مساحة القرص وأن ملف قاعدة البيانات مو مفتوح من برنامج ثاني.",
        _ => null,
    };
}
