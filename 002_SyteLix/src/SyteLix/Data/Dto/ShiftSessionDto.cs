/*
 * Tracks one shift for binding and compares the cash counted at closing with the cash its sales
 * imply. ApplySummary copies a ShiftSummaryDto's totals into the plain sales and returns
 * properties. While Status is "Open" it also rebuilds ExpectedClosingCash as OpeningCash plus the
 * summary's net cash, and CashDifference and its label then follow from ActualClosingCash. Status
 * must hold its final value before ApplySummary runs, because a closed session keeps its stored
 * expected cash.
 */
using System;
using GalaSoft.MvvmLight;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// جلسة فترة العمل — يبدأ أن الكاشير يفتح حسابه ويقفله آخر النهار
    /// </summary>
    public class ShiftSessionDto : ObservableObject
    {
        public long Id { get; set; }
        public long BranchId { get; set; }
        public string BranchName { get; set; }
        public long? StoreId { get; set; }
        public string StoreName { get; set; }
        public long EmpId { get; set; }
        public string EmpName { get; set; }
        public DateTime OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
        /// <summary>
        /// This is an exact, case-sensitive match, so only the text "Open" counts as open and any
        /// other status is treated as closed.
        /// </summary>
        public bool IsOpen => Status == "Open";

        private double _openingCash;
        public double OpeningCash { get => _openingCash; set { _openingCash = value; RaisePropertyChanged(nameof(OpeningCash)); } }
        /// <summary>
        /// Text that fails to parse sets OpeningCash to 0 rather than keeping the old value.
        /// </summary>
        public string OpeningCashStr { get => OpeningCash.ToString(); set { OpeningCash = double.TryParse(value, out var d) ? d : 0; } }
        public double ExpectedClosingCash { get; set; }
        private double? _actualClosingCash;
        public double? ActualClosingCash
        {
            get => _actualClosingCash;
            set
            {
                _actualClosingCash = value;
                RaisePropertyChanged(nameof(ActualClosingCash));
                RaisePropertyChanged(nameof(CashDifference));
                RaisePropertyChanged(nameof(CashDifferenceLabel));
            }
        }
        /// <summary>
        /// Empty or unparsable text sets the amount to null, which sends the label back to its
        /// not-closed text.
        /// </summary>
        public string ActualClosingCashStr { get => ActualClosingCash?.ToString() ?? ""; set { ActualClosingCash = double.TryParse(value, out var d) ? d : null; } }
        public double CashDifference => (ActualClosingCash ?? 0) - ExpectedClosingCash;
        /// <summary>
        /// A difference under 0.005 counts as an exact match. Example: expected 500 and actual 480
        /// give -20 and the shortage text with 20.00, while actual 510 gives the surplus text with
        /// 10.00. An open session or a missing count shows the not-closed text.
        /// </summary>
        public string CashDifferenceLabel => (!IsOpen && ActualClosingCash.HasValue) ? (Math.Abs(CashDifference) < 0.005 ? "مطابق تمامًا" : (CashDifference > 0 ? $"زيادة {CashDifference:N2}" : $"عجز {Math.Abs(CashDifference):N2}")) : "لم تُقفل بعد";

        // ملخص الحركات المنفذة خلال الفترة
        public int TotalSalesCount { get; set; }
        public double TotalSalesAmount { get; set; }
        public double TotalCashSales { get; set; }
        public double TotalMadaSales { get; set; }
        public double TotalAjelSales { get; set; }
        public double TotalReturns { get; set; }
        public double TotalCashReturns { get; set; }
        public double TotalMadaReturns { get; set; }
        public double TotalAjelReturns { get; set; }
        public double NetSalesAmount { get => TotalSalesAmount - TotalReturns; }
        public double NetCashSales { get => TotalCashSales - TotalCashReturns; }
        public double NetMadaSales { get => TotalMadaSales - TotalMadaReturns; }
        public string Notes { get; set; }

        public void ApplySummary(ShiftSummaryDto s)
        {
            // A null summary changes nothing and raises no notice.
            if (s == null) return;
            TotalSalesCount = s.TotalCount;
            TotalSalesAmount = s.TotalAmount;
            TotalCashSales = s.CashAmount;
            TotalMadaSales = s.MadaAmount;
            TotalAjelSales = s.AjelAmount;
            TotalReturns = s.ReturnsAmount;
            TotalCashReturns = s.CashReturnsAmount;
            TotalMadaReturns = s.MadaReturnsAmount;
            TotalAjelReturns = s.AjelReturnsAmount;
            // للفترة المفتوحة: ExpectedClosingCash = OpeningCash + صافي الكاش
            if (IsOpen)
            {
                // Example: OpeningCash 200 and NetCash 350 give 550.
                ExpectedClosingCash = OpeningCash + s.NetCash;
            }
            // Only the difference and its label are announced; the copied totals are plain
            // properties and raise no notice of their own.
            RaisePropertyChanged(nameof(CashDifference));
            RaisePropertyChanged(nameof(CashDifferenceLabel));
        }

        /// <summary>Open أو Closed</summary>
        public string Status { get; set; } = "Open";
    }
}
