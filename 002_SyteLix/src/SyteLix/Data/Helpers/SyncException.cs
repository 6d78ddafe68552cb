namespace SyteLix.Data.Helpers;

/// <summary>
/// خطأ مزامنة محوسب: يحمل النوع والخارطة النصية التي تنعرض للمستخدم.
/// الرسالة تبقى عربية قابلة للقراءة لأنها تطلع كما هي بمربع الخطأ.
/// </summary>
public class SyncException : Exception
{
    public string? Operation { get; }
    public int? StatusCode { get; }
    public string? Url { get; }
    public SyncErrorKind Kind { get; }
    public string Reason { get; }
    public string? Advice { get; }

    public TimeSpan? Elapsed { get; }

    /// <summary>عنوان المربع يطلع من النوع نفسه، مو من الرسالة المركّبة.</summary>
    public string Title => SyncErrorClassifier.TitleOf(Kind);

    /// <summary>النسخة القديمة: تركيب قديم (اسم العملية، السبب النصي، الرابط).</summary>
    public SyncException(string operation, string reason, string url,
        int? statusCode = null, Exception? inner = null)
        : this(operation, SyncErrorKind.Unknown, reason, null, url, statusCode, null, inner)
    { }

    /// <summary>
    /// A null reason or advice is replaced by the classifier default for the kind, both in the
    /// message and in the properties, so Reason is never null.
    /// </summary>
    public SyncException(string operation, SyncErrorKind kind, string? reason,
        string? advice, string? url, int? statusCode = null,
        TimeSpan? elapsed = null, Exception? inner = null)
        : base(BuildMessage(operation, reason ?? SyncErrorClassifier.DefaultReason(kind),
            advice ?? SyncErrorClassifier.AdviceOf(kind), url, statusCode), inner)
    {
        Operation = operation;
        Kind = kind;
        Reason = reason ?? SyncErrorClassifier.DefaultReason(kind);
        Advice = advice ?? SyncErrorClassifier.AdviceOf(kind);
        Url = url;
        StatusCode = statusCode;
        Elapsed = elapsed;
    }

    /// <summary>
    /// Message layout: "فشل op: reason", then the code in brackets, then advice and URL on their
    /// own lines, each only when present.
    /// </summary>
    private static string BuildMessage(string operation, string reason,
        string? advice, string? url, int? statusCode)
    {
        var msg = new System.Text.StringBuilder($"فشل {operation}: {reason}");
        if (statusCode.HasValue) msg.Append($" [كود {statusCode}]");
        if (!string.IsNullOrWhiteSpace(advice)) msg.Append($"\nالحل: {advice}");
        if (!string.IsNullOrWhiteSpace(url)) msg.Append($"\nالرابط: {url}");
        return msg.ToString();
    }
}
