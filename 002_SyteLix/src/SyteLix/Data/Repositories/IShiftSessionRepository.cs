using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// إدارة الورديات: فتح/إغلاق الصندوق + حساب الرصيد المتوقع للصندوق.
    /// </summary>
    public interface IShiftSessionRepository
    {
        /// <summary>
        /// Returns null when the employee has no open shift.
        /// </summary>
        Task<ShiftSessionDto?> GetActiveShiftForEmployeeAsync(long empId);
        Task<long> OpenShiftAsync(ShiftSessionDto shift);

        /// <summary>حساب الرصيد النقدي المتوقع للوردية.</summary>
        Task<double> CalculateExpectedCashAsync(long shiftSessionId, double openingCash);

        Task CloseShiftAsync(ShiftSessionDto shift);
        /// <summary>
        /// modifiedBy is optional and defaults to null.
        /// </summary>
        Task UpdateOpeningCashAsync(long shiftId, double openingCash, string? modifiedBy = null);

        /// <summary>
        /// قراءة ورديات بمعرّفاتها.
        /// </summary>
        Task<List<ShiftSessionDto>> GetShiftsByIdsAsync(IEnumerable<long> ids);
    }
}
