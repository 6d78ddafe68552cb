/*
 * Models a purchase bill for data binding. Header fields are plain auto-properties, while the
 * totals, the selected detail row and the detail collection raise PropertyChanged through the MVVM
 * Light base class, so a bound view refreshes when they change. A new instance starts with a fresh
 * GId, the current local time as BillDate and PayMethodId "3". Nothing here computes Total from
 * TotalBeforTax, Tax or Discount, so the code that edits the details must set all four itself.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;

namespace SyteLix.Data.Dto
{
    public class BuyBillDto : ViewModelBase
    {
        /// <summary>
        /// NewGuid runs on each construction, so every instance starts with its own GId until
        /// something overwrites it, even an instance later filled from stored data.
        /// </summary>
        public Guid GId { get; set; } = Guid.NewGuid();
        public DateTime BillDate { get; set; } = DateTime.Now;
        public string PayMethodId { get; set; } = "3";
        public BuyBillDto()
        {
        }

        /// <summary>
        /// The auto-properties from here down to Notes raise no change notification, so a bound
        /// view does not see later assignments to them.
        /// </summary>
        public long Id { get; set; }
        public long BillNumber { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string SupplierPhone { get; set; }
        public string SupplierBillNo { get; set; }
        public DateTime? DueDate { get; set; }
        public string BuyOrderNumber { get; set; }
        public long EmpId { get; set; }
        public string EmpName { get; set; }
        public long BranchId { get; set; }
        public string BranchName { get; set; }
        public long StoreId { get; set; }
        public string PayMethodAr { get; set; }

        public double PayedAmount { get; set; }
        public double RemainAmount { get; set; }
        public bool IsPayed { get; set; }
        public string Notes { get; set; }

        #region PropertyChanged

        double _totalBeforTax;
        public double TotalBeforTax
        {
            get { return _totalBeforTax; }
            set
            {
                // Returning early on an equal value avoids redundant notifications; with double
                // comparison, assigning NaN always counts as a change because NaN never equals
                // itself.
                if (_totalBeforTax == value)
                { return; }
                _totalBeforTax = value;
                RaisePropertyChanged(nameof(TotalBeforTax));
            }
        }
        double _tax;
        public double Tax
        {
            get { return _tax; }
            set
            {
                if (_tax == value)
                { return; }
                _tax = value;
                RaisePropertyChanged(nameof(Tax));
            }
        }
        double _discount;
        public double Discount
        {
            get { return _discount; }
            set
            {
                if (_discount == value)
                { return; }
                _discount = value;
                RaisePropertyChanged(nameof(Discount));
            }
        }
        double _total;
        public double Total
        {
            get { return _total; }
            set
            {
                if (_total == value)
                { return; }
                _total = value;
                RaisePropertyChanged(nameof(Total));
            }
        }
        public bool IsSusbend { get; set; }
        public string Statement { get; set; }
        BuyBillDetailDto _selectedDetail;
        public BuyBillDetailDto SelectedDetail
        {
            get { return _selectedDetail; }
            set
            {
                if (_selectedDetail == value)
                { return; }
                _selectedDetail = value;
                RaisePropertyChanged(nameof(SelectedDetail));
            }
        }

        /// <summary>
        /// Initialized here so a new bill starts with an empty, non-null list and rows can be added
        /// at once.
        /// </summary>
        ObservableCollection<BuyBillDetailDto> _buyBillDetailDtos = new ObservableCollection<BuyBillDetailDto>();
        public ObservableCollection<BuyBillDetailDto> BuyBillDetailDtos
        {
            get { return _buyBillDetailDtos; }
            set
            {
                // Comparison is by reference, so assigning the same collection raises nothing.
                // Rows added or removed in place notify through the collection's own
                // CollectionChanged, not through this property.
                if (_buyBillDetailDtos == value)
                { return; }
                _buyBillDetailDtos = value;
                RaisePropertyChanged(nameof(BuyBillDetailDtos));
            }
        }

        #endregion
    }
}
