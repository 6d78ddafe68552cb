using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Receipt or payment voucher. PartyId refers to a customer for a receipt and to a supplier for
    /// a payment, so the same number can name two different parties depending on Type; any lookup
    /// or join must filter on Type first. Category is nullable and is meant to be set only on
    /// payment vouchers. Amount is documented as positive, and the direction of the money comes
    /// from Type, not from the sign of Amount. A new instance gets DateTime.Now as its VoucherDate
    /// and a fresh GId.
    /// </summary>
    public class Voucher
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Voucher type: Receipt or Payment
        /// </summary>
        public VoucherType Type { get; set; }

        /// <summary>
        /// Serial number for this voucher type
        /// </summary>
        public long VoucherNumber { get; set; }

        /// <summary>
        /// Party Id: Customer for receipts, Supplier for payments
        /// </summary>
        public long PartyId { get; set; }

        /// <summary>
        /// Party name (for display when loading from DB)
        /// </summary>
        public string PartyName { get; set; }

        /// <summary>
        /// Expense category (used for payment vouchers only)
        /// </summary>
        public ExpenseCategory? Category { get; set; }

        /// <summary>
        /// Amount (positive)
        /// </summary>
        public double Amount { get; set; }

        /// <summary>
        /// Payment method: Cash, Credit Card, Bank Transfer
        /// </summary>
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Notes/description
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Employee Id who created the voucher
        /// </summary>
        public long EmpId { get; set; }

        /// <summary>
        /// Employee name
        /// </summary>
        public string EmpName { get; set; }

        /// <summary>
        /// Branch Id
        /// </summary>
        public long BranchId { get; set; }

        /// <summary>
        /// Branch name
        /// </summary>
        public string BranchName { get; set; }

        /// <summary>
        /// Voucher date
        /// </summary>
        public DateTime VoucherDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Public UUID between Systems
        /// </summary>
        public Guid GId { get; set; } = Guid.NewGuid();
    }
}
