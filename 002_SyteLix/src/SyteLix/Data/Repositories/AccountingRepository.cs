/*
 * Reads and writes vouchers through an Entity Framework Core context, and builds customer and
 * supplier account statements and balance lists from sell bills, sales returns, buy bills and
 * receipt or payment vouchers. The add, update and delete methods only stage changes in the
 * context, and nothing is written until SaveAsync runs. The statement methods turn each source
 * record into a StatementRow with a debit and a credit, and BuildStatement sorts these rows and
 * carries a running balance. The balance methods add per-party totals into a dictionary through
 * Tally, then Finish rounds and sorts them. Both paths use Outstanding and IsCredit, so a bill's
 * paid part is worked out the same way everywhere.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Dto;

namespace SyteLix.Data.Repositories;

public class AccountingRepository : IAccountingRepository
{
    /// <summary>
    /// Shared by every method. Changes staged by AddVoucherAsync, UpdateVoucherAsync and
    /// DeleteVoucherAsync stay pending in this context until SaveAsync is called.
    /// </summary>
    private readonly SyteLixContext _context;

    /// <summary>
    /// Compared with the numeric payment type in IsCredit. The text form "2" is checked separately
    /// there.
    /// </summary>
    private const int PayInstallments = 2;

    public AccountingRepository(SyteLixContext context)
    {
        _context = context;
    }

    /// <summary>
    /// الرقم التالي لسلسلة المستند بحسب النوع.
    /// </summary>
    public async Task<long> GetNextVoucherNumberAsync(VoucherType type)
    {
        // Takes the highest existing number for this type and adds one, so each voucher type is
        // numbered on its own. When the type has no vouchers yet, FirstOrDefaultAsync yields 0 and
        // the first number becomes 1.
        return (await _context.Vouchers
            .Where(x => x.Type == type)
            .OrderByDescending(x => x.VoucherNumber)
            .Select(x => x.VoucherNumber)
            .FirstOrDefaultAsync()) + 1;
    }

    public async Task AddVoucherAsync(Voucher voucher)
    {
        // This only stages the insert. The row reaches the database when SaveAsync is called.
        await _context.Vouchers.AddAsync(voucher);
    }

    public async Task<List<Voucher>> GetVouchersAsync(VoucherType type, DateTime? fromDate, DateTime? toDate)
    {
        var query = _context.Vouchers.AsNoTracking()
            .Where(x => x.Type == type);
        // fromDate is cut to midnight and is inclusive. toDate becomes an exclusive bound at
        // midnight of the following day, so a toDate of 15:30 still includes every voucher from
        // that whole day.
        if (fromDate.HasValue)
            query = query.Where(x => x.VoucherDate >= fromDate.Value.Date);
        if (toDate.HasValue)
            query = query.Where(x => x.VoucherDate < toDate.Value.Date.AddDays(1));

        // Newest first. Vouchers on the same date are ordered by the higher voucher number first.
        return await query
            .OrderByDescending(x => x.VoucherDate)
            .ThenByDescending(x => x.VoucherNumber)
            .ToListAsync();
    }

    /// <summary>
    /// يفصل أي نسخة أخرى متتبَّعة من المستند ثم يعلّمه للتحديث.
    /// </summary>
    public Task UpdateVoucherAsync(Voucher voucher)
    {
        if (voucher == null) throw new ArgumentNullException(nameof(voucher));

        // EF Core refuses to track two instances with the same key. Any other tracked copy is
        // therefore detached first, or Update would throw.
        var tracked = _context.Vouchers.Local.FirstOrDefault(x => x.Id == voucher.Id);
        if (tracked != null && !ReferenceEquals(tracked, voucher))
            _context.Entry(tracked).State = EntityState.Detached;

        // Update marks the entity as Modified, so all of its columns are written at SaveAsync. No
        // I/O happens here, which is why a completed task is returned.
        _context.Vouchers.Update(voucher);
        return Task.CompletedTask;
    }

    public async Task DeleteVoucherAsync(long id)
    {
        // FindAsync looks at tracked entities before it queries. An unknown id is ignored without
        // error.
        var entity = await _context.Vouchers.FindAsync(id);
        if (entity != null) _context.Vouchers.Remove(entity);
    }

    /// <summary>
    /// Uses the same inclusive date window as GetVouchersAsync, but only for Expense vouchers,
    /// ordered by date alone.
    /// </summary>
    public async Task<List<Voucher>> GetExpensesAsync(DateTime? fromDate, DateTime? toDate)
    {
        var query = _context.Vouchers.AsNoTracking()
            .Where(x => x.Type == VoucherType.Expense);
        if (fromDate.HasValue)
            query = query.Where(x => x.VoucherDate >= fromDate.Value.Date);
        if (toDate.HasValue)
            query = query.Where(x => x.VoucherDate < toDate.Value.Date.AddDays(1));

        return await query
            .OrderByDescending(x => x.VoucherDate)
            .ToListAsync();
    }

    /// <summary>
    /// كشف حساب عميل يُبنى من الفواتير والمرتجعات والسندات:
    /// رصيد العميل = مجموع المدين − مجموع الدائن.
    /// المدين: قيمة كل فاتورة بيع، وقيمة المرتجع المسترد للعميل نقداً.
    /// الدائن: المدفوع من كل فاتورة، وقيمة كل مرتجع، وسندات القبض المسجَّل فيها PartyId للعميل.
    /// </summary>
    public async Task<List<AccountStatementRowDto>> GetCustomerStatementAsync(long customerId, DateTime? fromDate, DateTime? toDate)
    {
        // Exclusive upper bound, set to the day after toDate. fromDate is deliberately not applied
        // to the queries, because rows before it are needed by BuildStatement to compute the
        // opening balance.
        var to = toDate.HasValue ? toDate.Value.Date.AddDays(1) : (DateTime?)null;
        var rows = new List<StatementRow>();

        // فواتير البيع الصحيحة لهذا العميل (غير محذوفة، لم تُعلَّق).
        var sellQuery = _context.SellBills.AsNoTracking()
            .Where(x => x.CustomerId == customerId && !x.IsDeleted && !x.IsSusbend);
        if (to.HasValue)
            sellQuery = sellQuery.Where(x => x.BillDate < to.Value);

        var sellBills = await sellQuery
            .Select(x => new
            {
                x.BillDate,
                x.BillNumber,
                x.Total,
                x.RemainAmount,
                x.PayedAmount,
                x.IsPayed,
                x.PaymentTypeID,
                x.PayMethod
            })
            .ToListAsync();

        foreach (var x in sellBills)
        {
            // A negative total is clamped to zero before anything else uses it.
            var total = Math.Max(x.Total, 0);
            // Example: a total of 1000 with RemainAmount 300 gives outstanding 300 and paid 700.
            // The row then carries debit 1000 and credit 700 and is labelled as partly paid.
            var outstanding = Outstanding(total, x.RemainAmount, x.PayedAmount, x.IsPayed, IsCredit(x.PaymentTypeID, x.PayMethod));
            var paid = Math.Round(total - outstanding, 2);
            // Order 0 places sell bills before returns (1) and receipts (2) when they fall on the
            // same date.
            rows.Add(new StatementRow(
                x.BillDate, 0, x.BillNumber,
                $"فاتورة بيع رقم {x.BillNumber} {PaymentState(outstanding, paid)}",
                total, paid));
        }

        // مرتجعات العميل.
        var returnQuery = _context.ReturnSellBills.AsNoTracking()
            .Where(x => x.CustomerId == customerId && !x.IsDeleted);
        if (to.HasValue)
            returnQuery = returnQuery.Where(x => x.BillDate < to.Value);

        var returns = await returnQuery
            .Select(x => new { x.BillDate, x.ReturnBillNumber, x.BillNumber, x.Total, x.PayMethodId, x.PayMethodAr })
            .ToListAsync();

        // المرتجع غير الآجل يُسترد للعميل نقداً، والآجل يُخصم من حسابه.
        foreach (var x in returns)
        {
            var total = Math.Max(x.Total, 0);
            // A return counts as refunded in cash only when neither pay-method field marks it as
            // credit. A cash refund of 200 gets debit 200 and credit 200, so the balance does not
            // change. A credit return gets credit 200 only, which lowers the balance by 200.
            var refundedInCash = !IsCredit(null, x.PayMethodId) && !IsCredit(null, x.PayMethodAr);
            // ReturnBillNumber is used when it is positive. Otherwise the original bill number
            // labels the row.
            var returnNo = x.ReturnBillNumber > 0 ? x.ReturnBillNumber : x.BillNumber;
            rows.Add(new StatementRow(x.BillDate, 1, returnNo,
                refundedInCash
                    ? $"مرتجع مبيعات رقم {returnNo} (مسترد للعميل)"
                    : $"مرتجع مبيعات رقم {returnNo} (خصم من الحساب)",
                refundedInCash ? total : 0, total));
        }

        // سندات القبض من العميل.
        var voucherQuery = _context.Vouchers.AsNoTracking()
            .Where(x => x.Type == VoucherType.Receipt && x.PartyId == customerId);
        if (to.HasValue)
            voucherQuery = voucherQuery.Where(x => x.VoucherDate < to.Value);

        var vouchers = await voucherQuery
            .Select(x => new { x.VoucherDate, x.VoucherNumber, x.Amount })
            .ToListAsync();

        // Each receipt is credited in full against the customer. Only receipts whose PartyId
        // equals this customer id are included.
        foreach (var x in vouchers)
            rows.Add(new StatementRow(x.VoucherDate, 2, x.VoucherNumber,
                $"سند قبض رقم {x.VoucherNumber}",
                0, x.Amount));

        // false makes each row's net effect debit minus credit, so a positive balance means the
        // customer owes money.
        return BuildStatement(rows, fromDate, false);
    }

    /// <summary>
    /// كشف حساب مورد. المدين: مدفوع الفواتير + سندات الصرف؛ الدائن: قيمة الفواتير.
    /// الرصيد = مجموع الدائن - مجموع المدين (الموجب = للمورد).
    /// </summary>
    public async Task<List<AccountStatementRowDto>> GetSupplierStatementAsync(long supplierId, DateTime? fromDate, DateTime? toDate)
    {
        var to = toDate.HasValue ? toDate.Value.Date.AddDays(1) : (DateTime?)null;
        var rows = new List<StatementRow>();

        var buyQuery = _context.BuyBill.AsNoTracking()
            .Where(x => x.SupplierId == supplierId && !x.IsSusbend);
        if (to.HasValue)
            buyQuery = buyQuery.Where(x => x.BillDate < to.Value);

        var buyBills = await buyQuery
            .Select(x => new
            {
                x.BillDate,
                x.BillNumber,
                x.Total,
                x.RemainAmount,
                x.PayedAmount,
                x.IsPayed,
                x.PayMethodId,
                x.PayMethodAr
            })
            .ToListAsync();

        foreach (var x in buyBills)
        {
            var total = Math.Max(x.Total, 0);
            // Buy bills are checked by their two pay-method fields only, since no numeric payment
            // type is passed.
            var credit = IsCredit(null, x.PayMethodId) || IsCredit(null, x.PayMethodAr);
            var outstanding = Outstanding(total, x.RemainAmount, x.PayedAmount, x.IsPayed, credit);
            var paid = Math.Round(total - outstanding, 2);
            // This mirrors the sell side. Paid goes to debit and the full total to credit, so the
            // net raises the supplier balance by the outstanding amount. Example: an unpaid 500
            // credit bill gives credit 500 and debit 0, so the balance rises by 500.
            rows.Add(new StatementRow(x.BillDate, 0, x.BillNumber,
                $"فاتورة شراء رقم {x.BillNumber} {PaymentState(outstanding, paid)}",
                paid, total));
        }

        var voucherQuery = _context.Vouchers.AsNoTracking()
            .Where(x => x.Type == VoucherType.Payment && x.PartyId == supplierId);
        if (to.HasValue)
            voucherQuery = voucherQuery.Where(x => x.VoucherDate < to.Value);

        var vouchers = await voucherQuery
            .Select(x => new { x.VoucherDate, x.VoucherNumber, x.Amount })
            .ToListAsync();

        // Payment vouchers are debits and lower the amount owed to the supplier.
        foreach (var x in vouchers)
            rows.Add(new StatementRow(x.VoucherDate, 2, x.VoucherNumber,
                $"سند صرف رقم {x.VoucherNumber}",
                x.Amount, 0));

        // true makes each row's net effect credit minus debit, so a positive balance is owed to
        // the supplier.
        return BuildStatement(rows, fromDate, true);
    }

    /// <summary>
    /// أرصدة جميع العملاء. رصيد كل فاتورة = قيمتها − المسدد منها.
    /// الرصيد = المجموع − المحصّل (الموجب = مدين للمحل).
    /// </summary>
    public async Task<List<PartyBalanceDto>> GetCustomerBalancesAsync()
    {
        // Keyed by customer id. Entries are created on first use by Tally.
        var acc = new Dictionary<long, PartyBalanceDto>();

        // Bills whose CustomerId is null or not positive are left out of every balance.
        var sells = await _context.SellBills.AsNoTracking()
            .Where(x => x.CustomerId != null && x.CustomerId > 0 && !x.IsDeleted && !x.IsSusbend)
            .Select(x => new
            {
                Id = x.CustomerId!.Value,
                x.CustomerName,
                x.Total,
                x.RemainAmount,
                x.PayedAmount,
                x.IsPayed,
                x.PaymentTypeID,
                x.PayMethod
            })
            .ToListAsync();
        foreach (var x in sells)
        {
            var total = Math.Max(x.Total, 0);
            var outstanding = Outstanding(total, x.RemainAmount, x.PayedAmount, x.IsPayed, IsCredit(x.PaymentTypeID, x.PayMethod));
            var t = Tally(acc, x.Id);
            // The debit takes the full bill value and the credit takes only the paid part, so each
            // bill adds exactly its outstanding amount to the balance.
            t.TotalDebit += total;
            t.TotalCredit += total - outstanding;
            // The first non-blank name seen on a bill is kept. It can still be replaced by the
            // Customers table below.
            if (string.IsNullOrWhiteSpace(t.PartyName))
                t.PartyName = x.CustomerName;
        }

        // جدول المرتجعات.
        var returns = await _context.ReturnSellBills.AsNoTracking()
            .Where(x => x.CustomerId != null && x.CustomerId > 0 && !x.IsDeleted)
            .Select(x => new { Id = x.CustomerId!.Value, x.Total, x.PayMethodId, x.PayMethodAr })
            .ToListAsync();
        foreach (var x in returns)
        {
            var total = Math.Max(x.Total, 0);
            var refundedInCash = !IsCredit(null, x.PayMethodId) && !IsCredit(null, x.PayMethodAr);
            var t = Tally(acc, x.Id);
            t.TotalCredit += total;
            // As in the statement, a cash refund raises both sides equally and nets to zero, while
            // a credit return only lowers the balance.
            if (refundedInCash)
                t.TotalDebit += total;
        }

        var vouchers = await _context.Vouchers.AsNoTracking()
            .Where(x => x.Type == VoucherType.Receipt && x.PartyId > 0)
            .Select(x => new { x.PartyId, x.PartyName, x.Amount })
            .ToListAsync();
        foreach (var x in vouchers)
        {
            // A receipt for a party with no bills still creates an entry through Tally, which can
            // leave that party with a negative balance.
            var t = Tally(acc, x.PartyId);
            t.TotalCredit += x.Amount;
            if (string.IsNullOrWhiteSpace(t.PartyName))
                t.PartyName = x.PartyName;
        }

        // اسم العميل من جدول العملاء عند توفره.
        var names = await _context.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.CustomerName })
            .ToListAsync();
        // A non-blank name from the Customers table overrides names taken from bills or vouchers.
        // Customers with no transactions are never added, because only keys already in the
        // dictionary are updated.
        foreach (var n in names)
        {
            if (acc.TryGetValue(n.Id, out var t) && !string.IsNullOrWhiteSpace(n.CustomerName))
                t.PartyName = n.CustomerName;
        }

        return Finish(acc.Values, creditIncreasesBalance: false);
    }

    /// <summary>
    /// أرصدة جميع الموردين. الرصيد = قيمة الفواتير − المدفوع منها.
    /// الرصيد الموجب = على المحل (للمورد).
    /// </summary>
    public async Task<List<PartyBalanceDto>> GetSupplierBalancesAsync()
    {
        var acc = new Dictionary<long, PartyBalanceDto>();

        var buys = await _context.BuyBill.AsNoTracking()
            .Where(x => x.SupplierId > 0 && !x.IsSusbend)
            .Select(x => new
            {
                x.SupplierId,
                x.SupplierName,
                x.Total,
                x.RemainAmount,
                x.PayedAmount,
                x.IsPayed,
                x.PayMethodId,
                x.PayMethodAr
            })
            .ToListAsync();
        foreach (var x in buys)
        {
            var total = Math.Max(x.Total, 0);
            var credit = IsCredit(null, x.PayMethodId) || IsCredit(null, x.PayMethodAr);
            var outstanding = Outstanding(total, x.RemainAmount, x.PayedAmount, x.IsPayed, credit);
            // For each bill, the full total is credited and the paid part is debited, so the net
            // effect is the outstanding amount owed to the supplier.
            var t = Tally(acc, x.SupplierId);
            t.TotalCredit += total;
            t.TotalDebit += total - outstanding;
            if (string.IsNullOrWhiteSpace(t.PartyName))
                t.PartyName = x.SupplierName;
        }

        var vouchers = await _context.Vouchers.AsNoTracking()
            .Where(x => x.Type == VoucherType.Payment && x.PartyId > 0)
            .Select(x => new { x.PartyId, x.PartyName, x.Amount })
            .ToListAsync();
        foreach (var x in vouchers)
        {
            var t = Tally(acc, x.PartyId);
            t.TotalDebit += x.Amount;
            if (string.IsNullOrWhiteSpace(t.PartyName))
                t.PartyName = x.PartyName;
        }

        var names = await _context.Suppliers.AsNoTracking()
            .Select(s => new { s.Id, s.SupplierName })
            .ToListAsync();
        foreach (var n in names)
        {
            // Same override as for customers: a non-blank name from the Suppliers table wins, and
            // only suppliers already in the dictionary are touched.
            if (acc.TryGetValue(n.Id, out var t) && !string.IsNullOrWhiteSpace(n.SupplierName))
                t.PartyName = n.SupplierName;
        }

        return Finish(acc.Values, creditIncreasesBalance: true);
    }

    /// <summary>
    /// تقريب المبالغ إلى منزلتين عشريتين وترتيب الأرصدة تنازلياً. الدائن يرفع الرصيد عند
    /// الموردين (لهم) وينزّله عند العملاء (عليهم).
    /// </summary>
    private static List<PartyBalanceDto> Finish(IEnumerable<PartyBalanceDto> rows, bool creditIncreasesBalance)
    {
        // The DTOs are changed in place. The balance is calculated from the already rounded
        // totals.
        var list = rows.ToList();
        foreach (var r in list)
        {
            r.TotalDebit = Math.Round(r.TotalDebit, 2);
            r.TotalCredit = Math.Round(r.TotalCredit, 2);
            r.Balance = Math.Round(creditIncreasesBalance
                ? r.TotalCredit - r.TotalDebit
                : r.TotalDebit - r.TotalCredit, 2);
            // A party with no known name is shown as "#" followed by its id.
            if (string.IsNullOrWhiteSpace(r.PartyName))
                r.PartyName = $"#{r.PartyId}";
        }
        // Largest balance first, meaning the customers who owe most or the suppliers owed most
        // come first.
        return list.OrderByDescending(r => r.Balance).ToList();
    }

    private static PartyBalanceDto Tally(Dictionary<long, PartyBalanceDto> acc, long id)
    {
        // Get-or-create, so every caller receives the single shared DTO for that id.
        if (!acc.TryGetValue(id, out var t))
        {
            t = new PartyBalanceDto { PartyId = id };
            acc[id] = t;
        }
        return t;
    }

    /// <summary>
    /// هل الفاتورة آجلة؟ الطريقة 2 هي "آجل" في قاعدة البيانات، وقد تُسجَّل
    /// بالاسم النصي، لذا يُفحص الحقلان معاً.
    /// </summary>
    private static bool IsCredit(int? paymentTypeId, string? payMethod)
    {
        // The text is trimmed and then compared exactly against the listed values. A null or blank
        // text, together with a non-matching type, means the bill is not credit.
        if (paymentTypeId == PayInstallments) return true;
        var m = payMethod?.Trim();
        return m == "2" || m == "آجل" || m == "اجل";
    }

    /// <summary>
    /// المتبقي من فاتورة. حين تُسجَّل RemainAmount تكون هي المرجع.
    /// وإن لم تُسجَّل وكانت الفاتورة آجلة غير مكتملة، فما تبقى = قيمتها − ما دُفع منها،
    /// وإلا فهي مكتملة ولا شيء عليها.
    /// </summary>
    private static double Outstanding(double total, double remain, double payed, bool isPayed, bool isCredit)
    {
        // A recorded remainder is capped at the total, so a remainder of 1200 on a 1000 bill gives
        // 1000. A remainder of zero or less falls through to the checks below.
        if (remain > 0) return Math.Min(remain, total);
        if (isCredit && !isPayed)
            return Math.Max(0, total - Math.Min(Math.Max(payed, 0), total));
        // A bill that is not credit, or is marked paid, with no recorded remainder is treated as
        // fully settled.
        return 0;
    }

    private static string PaymentState(double outstanding, double paid)
    {
        // The label is paid when nothing is outstanding, partly paid when something has been paid,
        // and credit otherwise.
        if (outstanding <= 0) return "(مدفوعة)";
        return paid > 0 ? "(دفع جزئي)" : "(آجل)";
    }


    /// <summary>
    /// An immutable statement line. Order breaks ties between sources on the same date.
    /// </summary>
    private sealed class StatementRow
    {
        public StatementRow(DateTime date, int order, long number, string description, double debit, double credit)
        {
            Date = date;
            Order = order;
            Number = number;
            Description = description;
            // Amounts are rounded once here, so every later sum works with two-decimal values.
            Debit = Math.Round(debit, 2);
            Credit = Math.Round(credit, 2);
        }

        public DateTime Date { get; }
        public int Order { get; }
        public long Number { get; }
        public string Description { get; }
        public double Debit { get; }
        public double Credit { get; }
    }

    /// <summary>
    /// يرتب الحركات ويحسب الرصيد المتراكم. الرصيد الافتتاحي (ما قبل fromDate)
    /// يُجمَّع في صف واحد أمام فترة العرض.
    /// </summary>
    private static List<AccountStatementRowDto> BuildStatement(List<StatementRow> rows, DateTime? fromDate, bool creditIncreasesBalance)
    {
        // Net is the sign rule that decides whether a credit raises or lowers the running balance.
        double Net(StatementRow r) => creditIncreasesBalance ? r.Credit - r.Debit : r.Debit - r.Credit;

        // Rows are sorted by date, then by source order (bill, return, voucher), then by document
        // number.
        var ordered = rows
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Order)
            .ThenBy(x => x.Number)
            .ToList();

        var result = new List<AccountStatementRowDto>();

        double running = 0;
        if (fromDate.HasValue)
        {
            var start = fromDate.Value.Date;
            // Rows from before midnight of fromDate are folded into the opening balance. A row
            // timed exactly at that midnight stays in the period.
            var before = ordered.Where(x => x.Date < start).ToList();
            ordered = ordered.Where(x => x.Date >= start).ToList();

            // An opening row is added only when earlier rows exist, otherwise the running balance
            // starts at zero with no opening row. Example: earlier customer rows with debit 1500
            // and credit 500 give an opening balance of 1000.
            if (before.Count > 0)
            {
                running = Math.Round(before.Sum(Net), 2);
                result.Add(new AccountStatementRowDto
                {
                    Date = start,
                    Description = "رصيد افتتاحي (ما قبل الفترة)",
                    Debit = 0,
                    Credit = 0,
                    Balance = running
                });
            }
        }

        foreach (var r in ordered)
        {
            // Rounding after each step stops floating-point drift from building up across many
            // rows.
            running = Math.Round(running + Net(r), 2);
            result.Add(new AccountStatementRowDto
            {
                Date = r.Date,
                Description = r.Description,
                Debit = r.Debit,
                Credit = r.Credit,
                Balance = running
            });
        }

        return result;
    }

    public async Task SaveAsync()
    {
        // Writes every change staged in this context so far with one SaveChangesAsync call.
        await _context.SaveChangesAsync();
    }
}
