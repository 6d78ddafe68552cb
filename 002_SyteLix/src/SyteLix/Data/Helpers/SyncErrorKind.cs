namespace SyteLix.Data.Helpers;

/// <summary>
/// نوع خطأ المزامنة.
/// </summary>
public enum SyncErrorKind
{
    /// <summary>غير مصنّف — الرسالة الخام للسيرفر هي الإجابة.</summary>
    Unknown,
    /// <summary>انقطع الاتصال بالإنترنت.</summary>
    NoInternet,
    /// <summary>اسم السيرفر غير موجود في DNS.</summary>
    ServerNotFound,
    /// <summary>السيرفر غير متجاوب حالياً.</summary>
    ServerUnreachable,
    /// <summary>انقطع الاتصال أثناء الإرسال.</summary>
    ConnectionLost,
    /// <summary>انتهت مهلة انتظار السيرفر.</summary>
    Timeout,
    /// <summary>لم يكتمل تحميل البيانات من السيرفر خلال المهلة.</summary>
    DownloadTimeout,
    /// <summary>انتهت مهلة قاعدة بيانات السيرفر أثناء معالجة الطلب.</summary>
    ServerDbTimeout,
    /// <summary>السيرفر مؤقتًا غير متاح (503/504).</summary>
    ServerUnavailable,
    /// <summary>خطأ داخلي في السيرفر (5xx).</summary>
    ServerError,
    /// <summary>اسم مستخدم/كلمة مرور غير صحيحين.</summary>
    AuthFailed,
    /// <summary>العنوان غير صحيح (404).</summary>
    EndpointNotFound,
    /// <summary>السيرفر رفض أو لم يحفظ بيانات صنف بعينه.</summary>
    DataRejected,
    /// <summary>استجابة غير متوقعة من السيرفر.</summary>
    InvalidResponse,
    /// <summary>العنوان المكتوب لا يمثل عنوان سيرفر صحيح.</summary>
    InvalidUrl,
    /// <summary>خطأ شهادة الأمان (https).</summary>
    SslError,
    /// <summary>خطأ في قاعدة البيانات المحلية (SQLite).</summary>
    LocalDatabase
}
