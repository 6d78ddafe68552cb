using SyteLix.Data.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// طبقة بيانات ربط ZATCA: تجلب فواتير المبيعات/المرتجع مع حالة الإرسال،
    /// وتبني محتوى الفاتورة بصيغة الإرسال، وتحفظ نتيجة الإرسال.
    /// </summary>
    public interface IZatcaRepository
    {
        /// <summary>
        /// Both dates are required here, unlike most reports; All in type or status means no
        /// filtering on that field.
        /// </summary>
        Task<List<ZatcaBillDto>> GetBillsAsync(
            System.DateTime fromDate, System.DateTime toDate,
            ZatcaInvoiceType type, ZatcaStatus status, string keyword);

        /// <summary>
        /// محتوى الفاتورة بصيغة الإرسال.
        /// </summary>
        Task<object?> GetInvoiceAsync(long billId, ZatcaInvoiceType type);

        /// <summary>
        /// هل الفاتورة أُرسلت فعلاً لهيئة الـ ZATCA.
        /// </summary>
        Task<bool> IsSentAsync(long billId, ZatcaBillKind kind);
        /// <summary>
        /// kind is needed because sale and return bills can share the same numeric id.
        /// </summary>
        Task UpdateZatcaResultAsync(long billId, ZatcaBillKind kind, ZatcaResult result, string sentBy);
    }
}
