/*
 * Reads purchase and sale bills with raw SQL over the EF Core context's connection, and compares
 * each bill's items with the net QtyIn minus QtyOut of the StockMovements rows whose RefType and
 * RefId point at that bill. The list methods load bill headers and then give each bill a short
 * stock status, working in batches of ids. The single-bill methods build a BillView with its lines
 * and pass it, with the raw line rows in the same order, to AuditAsync. AuditAsync adds issues for
 * bad quantities, totals, deleted or loss-making items, ledger mismatches, manual reductions after
 * a purchase, duplicate purchase bills and stale last buy prices. Every query goes through the
 * nested Db wrapper, which reuses the context's connection and current transaction, and only
 * SELECT statements are sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SyteLix.Data.Context;

namespace SyteLix.Data.Helpers
{
    /// <summary>
    /// فاحص الفواتير: بيقرأ الفاتورة اللي بقاعدة البيانات + سجل حركة المخزون
    /// وبيطابق كل صنف بالفاتورة مع اللي انحرك بالمخزون فعليًا.
    /// يكشف حالات مثل: الصنف انباع وما انخصم من المخزون، الصنف انشرى وما انزاد للمخزون،
    /// الكمية غلط، الصنف محذوف، الصنف موجود بالفاتورة بس غير موجود بجدول الأصناف...
    /// كل الفحص قراءة فقط. ما يكتب شيء بالجداول اللي تشتغل فيها الواجهة.
    /// </summary>
    public static class BillInspector
    {
        /// <summary>
        /// Tolerance for comparing double quantities: two values closer than 0.0001 count as equal.
        /// IsLineOk and the item balance check both use it.
        /// </summary>
        private const double Eps = 0.0001;

        /// <summary>
        /// معلومات سجل الحركة: موجود أو لا، وتاريخ بدايته (لقطة النظام MoveType = 0 أو أول حركة).
        /// قبل هذا التاريخ لا يمكن التحقق من أثر الفاتورة على المخزون.
        /// </summary>
        private sealed class LedgerInfo
        {
            /// <summary>
            /// False when StockMovements has no rows, or when reading it threw (for example if the
            /// table is absent).
            /// </summary>
            public bool Exists;
            /// <summary>
            /// Date of the earliest MoveType 0 row, or else the earliest MoveDate of any row. A
            /// bill dated before it is reported as "before ledger" and its items are not compared.
            /// </summary>
            public DateTime? Start;
        }

        // نوع حركة التعديل اليدوي على رصيد الصنف.
        private const int MoveManualAdjust = 3;

        #region قائمة الفواتير

        /// <summary>قائمة فواتير المشتريات بالفترة (مع حالة كل فاتورة من تحقق المخزون).</summary>
        public static async Task<List<BillListRow>> GetPurchaseListAsync(SyteLixContext ctx,
            DateTime? from, DateTime? to, long? empId)
        {
            // Disposing at the end of the method closes the connection only if OpenAsync had to
            // open it.
            await using var db = await Db.OpenAsync(ctx);

            // The WHERE fragments and their parameters are built side by side, so each "@name" in
            // a fragment has a matching entry in ps.
            var where = new List<string>();
            var ps = new List<(string, object?)>();
            // From is inclusive from midnight of its day, and to is exclusive at the next
            // midnight, so the whole "to" day is included.
            AddDateRange(db, "b.BillDate", from, to, where, ps);
            // Matching on employee uses the EmpId column, while the row shows EmpName.
            if (empId.HasValue) { where.Add("b.EmpId = @emp"); ps.Add(("@emp", empId.Value)); }

            // Both counts come from correlated subqueries, so a bill with no detail rows gets
            // ItemsCount 0 and TotalQty 0 through COALESCE. The WHERE keyword is added only when
            // at least one condition exists.
            var sql =
@"
SELECT b.Id, b.BillNumber, b.BillDate, b.SupplierName, b.EmpName, b.PayMethodAr, b.PayMethodId,
       b.TotalBeforTax, b.Tax, b.Discount, b.Total, b.IsSync, b.IsSusbend,
       (SELECT COUNT(*) FROM BuyBillDetail d WHERE d.BuyBillId = b.Id) AS ItemsCount,
       (SELECT COALESCE(SUM(d.Quantity), 0) FROM BuyBillDetail d WHERE d.BuyBillId = b.Id) AS TotalQty
FROM BuyBill b" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + @"
ORDER BY b.BillDate DESC, b.Id DESC";

            // Each row arrives as a dictionary keyed by column name, ignoring case, with SQL NULL
            // as null.
            var raw = await db.QueryAsync(sql, ps.ToArray());
            // PayMethod shows the Arabic text when it is not blank, and otherwise the raw
            // PayMethodId value.
            var rows = raw.Select(r => new BillListRow
            {
                Kind = BillKind.Purchase,
                Id = L(r["Id"]), BillNumber = L(r["BillNumber"]), BillDate = Dt(r["BillDate"]),
                PartyName = S(r["SupplierName"]), EmpName = S(r["EmpName"]),
                PayMethod = FirstNonEmpty(S(r["PayMethodAr"]), S(r["PayMethodId"])),
                TotalBeforTax = D(r["TotalBeforTax"]), Tax = D(r["Tax"]), Discount = D(r["Discount"]),
                Total = D(r["Total"]), IsSync = B(r["IsSync"]), IsSuspended = B(r["IsSusbend"]),
                ItemsCount = (int)L(r["ItemsCount"]), TotalQuantity = D(r["TotalQty"]),
            }).ToList();

            // Statuses are filled after all rows exist, because FillListStatusAsync queries lines
            // and movements for many bill ids at once.
            await FillListStatusAsync(db, rows, BillKind.Purchase);
            return rows;
        }

        /// <summary>قائمة فواتير المبيعات بالفترة (مع حالة كل فاتورة من تحقق المخزون).</summary>
        public static async Task<List<BillListRow>> GetSalesListAsync(SyteLixContext ctx,
            DateTime? from, DateTime? to, long? empId)
        {
            await using var db = await Db.OpenAsync(ctx);

            // The sales query always starts with the IsDeleted filter, so its WHERE clause is
            // never empty and is joined without a check.
            var where = new List<string> { "b.IsDeleted = 0" };
            var ps = new List<(string, object?)>();
            AddDateRange(db, "b.BillDate", from, to, where, ps);
            if (empId.HasValue) { where.Add("b.EmpId = @emp"); ps.Add(("@emp", empId.Value)); }

            // Deleted detail lines are left out of both the item count and the quantity sum.
            var sql =
@"
SELECT b.Id, b.BillNumber, b.BillDate, b.CustomerName, b.EmpName, b.PayMethod,
       b.TotalBeforTax, b.Tax, b.Discount, b.Total, b.IsSync, b.IsSusbend,
       (SELECT COUNT(*) FROM SellBillDetails d WHERE d.SellBillId = b.Id AND d.IsDeleted = 0) AS ItemsCount,
       (SELECT COALESCE(SUM(d.Quantity), 0) FROM SellBillDetails d WHERE d.SellBillId = b.Id AND d.IsDeleted = 0) AS TotalQty
FROM SellBills b WHERE " + string.Join(" AND ", where) + @"
ORDER BY b.BillDate DESC, b.Id DESC";

            var raw = await db.QueryAsync(sql, ps.ToArray());
            // PayMethodName turns sale payment codes such as "1" or "Cash" into display names.
            var rows = raw.Select(r => new BillListRow
            {
                Kind = BillKind.Sale,
                Id = L(r["Id"]), BillNumber = L(r["BillNumber"]), BillDate = Dt(r["BillDate"]),
                PartyName = S(r["CustomerName"]), EmpName = S(r["EmpName"]), PayMethod = PayMethodName(S(r["PayMethod"])),
                TotalBeforTax = D(r["TotalBeforTax"]), Tax = D(r["Tax"]), Discount = D(r["Discount"]),
                Total = D(r["Total"]), IsSync = B(r["IsSync"]), IsSuspended = B(r["IsSusbend"]),
                ItemsCount = (int)L(r["ItemsCount"]), TotalQuantity = D(r["TotalQty"]),
            }).ToList();

            await FillListStatusAsync(db, rows, BillKind.Sale);
            return rows;
        }

        /// <summary>
        /// الحالة المختصرة لكل فاتورة بالقائمة: مطابقة / قبل تفعيل السجل / المخزون بالسيرفر / خطأ.
        /// المطابقة بسجل حركة المخزون برقم الفاتورة (RefId) لكل صنف.
        /// </summary>
        private static async Task FillListStatusAsync(Db db, List<BillListRow> rows, BillKind kind)
        {
            // An empty list returns at once with no queries.
            if (rows.Count == 0) return;

            // The ledger range is read once and shared by every bill in the list.
            var ledger = await LedgerInfoAsync(db);

            // المتوقع من الفاتورة (صنف→كمية/بونص/منتج مركب) والفعلي بالمخزون (صنف→صافي بسجل الحركة) جميع فواتير القائمة بدون تكرار
            var expected = new Dictionary<(long BillId, long ItemId), (double Qty, double Free, bool Req, bool Compound)>();
            // Keyed by (bill id, item id). An entry exists only for an item that has movements for
            // that bill.
            var actual = new Dictionary<(long BillId, long ItemId), double>();
            // Ids are processed 400 at a time and joined as numbers into an IN list. For example,
            // 1000 rows give three queries of 400, 400 and 200 ids.
            foreach (var part in rows.Select(r => r.Id).Chunk(400))
            {
                var inList = string.Join(",", part);

                // Lines are grouped per bill and item, so an item on several lines is summed. Req
                // is 1 if any of its lines has no StockItems row or a stock-required item.
                // Purchases have no free or compound quantities, so they return constant zeros for
                // those.
                var expSql = kind == BillKind.Purchase
                    ? @"SELECT d.BuyBillId AS BillId, d.ItemId, SUM(d.Quantity) AS Qty, 0 AS FreeQty, 0 AS IsCompound,
                               MAX(CASE WHEN s.Id IS NULL OR s.IsStockRequired = 1 THEN 1 ELSE 0 END) AS Req
                        FROM BuyBillDetail d LEFT JOIN StockItems s ON s.Id = d.ItemId
                        WHERE d.BuyBillId IN (" + inList + @") GROUP BY d.BuyBillId, d.ItemId"
                    : @"SELECT d.SellBillId AS BillId, d.ItemId, SUM(d.Quantity) AS Qty, SUM(COALESCE(d.FreeQuantity, 0)) AS FreeQty,
                               MAX(CASE WHEN d.IsCompound = 1 THEN 1 ELSE 0 END) AS IsCompound,
                               MAX(CASE WHEN s.Id IS NULL OR s.IsStockRequired = 1 THEN 1 ELSE 0 END) AS Req
                        FROM SellBillDetails d LEFT JOIN StockItems s ON s.Id = d.ItemId
                        WHERE d.IsDeleted = 0 AND d.SellBillId IN (" + inList + @") GROUP BY d.SellBillId, d.ItemId";

                // Req and Compound are stored as bools by comparing the aggregated value with 1.
                foreach (var r in await db.QueryAsync(expSql))
                    expected[(L(r["BillId"]), L(r["ItemId"]))] = (D(r["Qty"]), D(r["FreeQty"]), L(r["Req"]) == 1, L(r["IsCompound"]) == 1);

                // With no ledger, no movements are queried; every bill gets the "no ledger" status
                // below.
                if (!ledger.Exists) continue;

                // الحركات الفعلية لكل صنف بكل فاتورة (RefId = رقم الفاتورة)
                var actFilter = RefFilter(kind);
                // RefFilter limits movements to this bill kind, and RefId is matched against the
                // bill Id, not the BillNumber.
                var actSql = $@"SELECT RefId AS BillId, ItemId, SUM(QtyIn - QtyOut) AS Net
                                     FROM StockMovements WHERE {actFilter} AND RefId IN ({inList})
                                     GROUP BY RefId, ItemId";
                foreach (var r in await db.QueryAsync(actSql)) actual[(L(r["BillId"]), L(r["ItemId"]))] = D(r["Net"]);
            }

            // The checks run in order: no ledger, dated before the ledger start, online mode, no
            // items. The first one that matches sets the status and skips the item comparison.
            foreach (var row in rows)
            {
                if (!ledger.Exists) { row.StockStatus = AuditLevel.Info; row.StockStatusText = "لا يوجد سجل حركة"; continue; }
                // A bill with no date is not treated as being before the ledger start.
                if (ledger.Start.HasValue && row.BillDate.HasValue && row.BillDate.Value < ledger.Start.Value)
                { row.StockStatus = AuditLevel.Info; row.StockStatusText = "قبل تفعيل السجل"; continue; }
                // Reads the device mode once per bill. When not offline, quantities are treated as
                // kept on the server, so nothing is compared.
                if (!IsOfflineMode()) { row.StockStatus = AuditLevel.Info; row.StockStatusText = "المخزون بالسيرفر"; continue; }
                if (row.ItemsCount == 0) { row.StockStatus = AuditLevel.Warning; row.StockStatusText = "فاتورة بدون أصناف"; continue; }

                // Keys from both sides are merged. This checks a bill line that has no movement as
                // well as a movement for an item the bill does not contain.
                var keys = expected.Keys.Where(k => k.BillId == row.Id)
                    .Concat(actual.Keys.Where(k => k.BillId == row.Id)).Distinct();
                var bad = 0;
                foreach (var k in keys)
                {
                    // When the key is absent, e is the default tuple (zeros and false). hasLine is
                    // passed separately through ContainsKey, so that default is not taken for a
                    // real line.
                    expected.TryGetValue(k, out var e);
                    // No movement for the key leaves qty at 0, which is what IsLineOk compares
                    // against.
                    actual.TryGetValue(k, out var qty);
                    if (!IsLineOk(kind, expected.ContainsKey(k), e.Qty, e.Free, e.Req, e.Compound, row.IsSuspended, qty)) bad++;
                }

                // A suspended bill whose lines all pass shows the suspended text instead of
                // "matching".
                if (bad == 0) { row.StockStatus = AuditLevel.Ok; row.StockStatusText = row.IsSuspended ? "معلّقة" : "مطابق"; }
                else
                {
                    row.StockStatus = AuditLevel.Error;
                    // One bad item gets a singular message. More than one gets the count, for
                    // example "3 items don't match".
                    row.StockStatusText = bad == 1 ? "صنف غير مطابق" : $"{bad} أصناف غير مطابقة";
                }
            }
        }

        /// <summary>هل سطر الفاتورة متطابق مع حركة المخزون الفعلية؟</summary>
        private static bool IsLineOk(BillKind kind, bool hasLine, double qty, double free, bool req, bool compound, bool suspended, double actual)
        {
            // Rules apply in order, and the first return wins. A movement for an item that is not
            // on the bill is fine only if its net is zero.
            if (!hasLine) return Math.Abs(actual) < Eps;                            // حركة لصنف مو موجود بالفاتورة
            // A suspended bill with zero movement passes. A suspended bill that did move stock is
            // still checked by the normal rules below, so it passes if the amount is right.
            if (suspended && Math.Abs(actual) < Eps) return true;                   // المعلّقة لا تمس المخزون
            // A non-stock item passes with zero movement. If it did move, it is compared like a
            // stock item.
            if (!req && Math.Abs(actual) < Eps) return true;                        // الصنف غير مخزني
            // A purchase must add exactly its quantity, with free quantity and compound flags
            // ignored. For example, qty 10 passes only with a net of +10.
            if (kind == BillKind.Purchase) return Math.Abs(actual - qty) < Eps;
            // A compound sale line passes with zero movement, because its components are deducted
            // instead; otherwise it falls through to the normal deduction check.
            if (compound && Math.Abs(actual) < Eps) return true;                    // منتج مركب: المكونات تنخصم والمركب لا

            // البيع: الخصم بالكمية فقط، أو بالكمية مع البونص
            return Math.Abs(actual + qty) < Eps || Math.Abs(actual + qty + free) < Eps;
        }

        #endregion

        #region فاتورة المشتريات

        /// <summary>
        /// Returns null when no BuyBill row has this id. Otherwise it returns the header and lines
        /// with audit issues attached.
        /// </summary>
        public static async Task<BillView?> GetPurchaseBillAsync(SyteLixContext ctx, long billId)
        {
            await using var db = await Db.OpenAsync(ctx);

            var head = (await db.QueryAsync(@"
SELECT Id, BillNumber, BillDate, SupplierId, SupplierName, SupplierPhone, SupplierBillNo, EmpName,
       PayMethodAr, PayMethodId, TotalBeforTax, Tax, Discount, Total, PayedAmount, RemainAmount, IsSync, IsSusbend
FROM BuyBill WHERE Id = @id", ("@id", billId))).FirstOrDefault();
            if (head is null) return null;

            var bill = new BillView
            {
                Kind = BillKind.Purchase, Id = L(head["Id"]), BillNumber = L(head["BillNumber"]), BillDate = Dt(head["BillDate"]),
                PartyName = S(head["SupplierName"]), PartyPhone = S(head["SupplierPhone"]), PartyRef = S(head["SupplierBillNo"]),
                EmpName = S(head["EmpName"]),
                PayMethod = FirstNonEmpty(S(head["PayMethodAr"]), S(head["PayMethodId"])),
                TotalBeforTax = D(head["TotalBeforTax"]), Tax = D(head["Tax"]), Discount = D(head["Discount"]),
                Total = D(head["Total"]), Paid = D(head["PayedAmount"]), Remain = D(head["RemainAmount"]),
                IsSync = B(head["IsSync"]), IsSuspended = B(head["IsSusbend"])
            };
            // Kept aside because AuditAsync needs the supplier for the duplicate-bill check.
            var supplierId = L(head["SupplierId"]);

            // The LEFT JOIN still returns lines whose item is gone from StockItems, with StockId
            // null. Ordering by d.Id fixes the order that AuditAsync relies on when it pairs
            // rawLines with bill.Lines by index.
            var rawLines = await db.QueryAsync(@"
SELECT d.Id, d.ItemId, d.ItemName, d.Barcode, d.Quantity, d.BuyPriceNoTax, d.BuyPriceWithTax, d.IsBuyTaxIncluded,
       d.Tax, d.Discount, d.SubTotal,
       s.Id AS StockId, s.ItemCode, s.PackageName, s.CurrentQuantity, s.IsStockRequired, s.IsDeleted AS ItemDeleted,
       s.LastBuyPrice AS ItemLastBuyPrice
FROM BuyBillDetail d LEFT JOIN StockItems s ON s.Id = d.ItemId
WHERE d.BuyBillId = @id ORDER BY d.Id", ("@id", billId));

            // Line numbers in the view start at 1.
            int i = 0;
            foreach (var r in rawLines)
            {
                // The shown unit price follows the line's tax-included flag: the price with tax
                // when set, and the price without tax otherwise.
                var taxIncluded = B(r["IsBuyTaxIncluded"]);
                bill.Lines.Add(new BillLineView
                {
                    Index = ++i, ItemId = L(r["ItemId"]),
                    ItemCode = FirstNonEmpty(S(r["ItemCode"]), S(r["Barcode"])),
                    ItemName = S(r["ItemName"]), Unit = S(r["PackageName"]),
                    Quantity = D(r["Quantity"]),
                    UnitPrice = taxIncluded ? D(r["BuyPriceWithTax"]) : D(r["BuyPriceNoTax"]),
                    Discount = D(r["Discount"]), Tax = D(r["Tax"]), Total = D(r["SubTotal"]),
                    CurrentQuantity = D(r["CurrentQuantity"]),
                    IsStockRequired = r["StockId"] is null || B(r["IsStockRequired"]),
                    ItemMissing = r["StockId"] is null || B(r["ItemDeleted"])
                });
            }

            // The audit needs the finished lines, the raw rows in the same order, and the supplier
            // id.
            await AuditAsync(db, bill, rawLines, supplierId);
            return bill;
        }

        #endregion

        #region فاتورة المبيعات

        /// <summary>
        /// Same flow as the purchase bill, but deleted detail lines are skipped and there are extra
        /// sale-only fields.
        /// </summary>
        public static async Task<BillView?> GetSalesBillAsync(SyteLixContext ctx, long billId)
        {
            await using var db = await Db.OpenAsync(ctx);

            // Column lookups ignore case, so remainamount is read correctly whatever case the
            // result uses.
            var head = (await db.QueryAsync(@"
SELECT Id, BillNumber, BillDate, CustomerName, CustomerPhone, EmpName, PayMethod,
       TotalBeforTax, Tax, Discount, Total, PayedAmount, remainamount, IsSync, IsSusbend
FROM SellBills WHERE Id = @id", ("@id", billId))).FirstOrDefault();
            if (head is null) return null;

            var bill = new BillView
            {
                Kind = BillKind.Sale, Id = L(head["Id"]), BillNumber = L(head["BillNumber"]), BillDate = Dt(head["BillDate"]),
                PartyName = S(head["CustomerName"]), PartyPhone = S(head["CustomerPhone"]), EmpName = S(head["EmpName"]),
                PayMethod = PayMethodName(S(head["PayMethod"])),
                TotalBeforTax = D(head["TotalBeforTax"]), Tax = D(head["Tax"]), Discount = D(head["Discount"]),
                Total = D(head["Total"]), Paid = D(head["PayedAmount"]), Remain = D(head["remainamount"]),
                IsSync = B(head["IsSync"]), IsSuspended = B(head["IsSusbend"])
            };

            // The line's own PackageName is aliased LineUnit. Without the alias it would share a
            // key with s.PackageName in the case-insensitive row dictionary, and one would
            // overwrite the other.
            var rawLines = await db.QueryAsync(@"
SELECT d.Id, d.ItemId, d.ItemName, d.Barcode, d.PackageName AS LineUnit, d.Quantity, d.FreeQuantity,
       d.ItemDisplayPrice, d.Tax, d.ItemTax, d.Discount, d.SubTotal, d.ItemCoast, d.ItemProfit, d.IsCompound,
       s.Id AS StockId, s.ItemCode, s.PackageName, s.CurrentQuantity, s.IsStockRequired, s.IsDeleted AS ItemDeleted
FROM SellBillDetails d LEFT JOIN StockItems s ON s.Id = d.ItemId
WHERE d.SellBillId = @id AND d.IsDeleted = 0 ORDER BY d.Id", ("@id", billId));

            int i = 0;
            foreach (var r in rawLines)
            {
                // ItemTax is used when it is not zero. Otherwise the line's Tax column is shown.
                var itemTax = D(r["ItemTax"]);
                bill.Lines.Add(new BillLineView
                {
                    Index = ++i, ItemId = L(r["ItemId"]),
                    ItemCode = FirstNonEmpty(S(r["ItemCode"]), S(r["Barcode"])),
                    ItemName = S(r["ItemName"]),
                    Unit = FirstNonEmpty(S(r["LineUnit"]), S(r["PackageName"])),
                    Quantity = D(r["Quantity"]), FreeQuantity = D(r["FreeQuantity"]),
                    UnitPrice = D(r["ItemDisplayPrice"]), Discount = D(r["Discount"]),
                    Tax = Math.Abs(itemTax) > Eps ? itemTax : D(r["Tax"]), Total = D(r["SubTotal"]),
                    CurrentQuantity = D(r["CurrentQuantity"]),
                    IsStockRequired = r["StockId"] is null || B(r["IsStockRequired"]),
                    ItemMissing = r["StockId"] is null || B(r["ItemDeleted"])
                });
            }

            // Passes supplier id 0, because the duplicate check that uses it runs only for
            // purchases.
            await AuditAsync(db, bill, rawLines, 0);
            return bill;
        }

        #endregion

        #region التدقيق

        /// <summary>
        /// Adds issues to bill.Issues in a fixed order and sets ExpectedStock, ActualStock, Status
        /// and StatusText on each line. rawLines must have the same count and order as bill.Lines,
        /// since both are walked with a shared index.
        /// </summary>
        private static async Task AuditAsync(Db db, BillView bill, List<Dictionary<string, object?>> rawLines, long supplierId)
        {
            var kind = bill.Kind;
            var isPurchase = kind == BillKind.Purchase;
            var issues = bill.Issues;

            // An empty bill gets one Error. The per-line checks then find nothing, and the totals
            // check is skipped by its Count test.
            if (bill.Lines.Count == 0)
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Error, Title = "الفاتورة بدون أصناف",
                    Details = "الفاتورة محفوظة بدون أي صنف. احذفها لو كانت بالغلط."
                });

            // Zero or negative quantities are errors, one issue per line.
            foreach (var l in bill.Lines.Where(l => l.Quantity <= 0))
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Error, Title = "كمية غير صحيحة: " + l.ItemName,
                    Details = $"الكمية بالسطر رقم {l.Index} = {l.Quantity:0.##}"
                });

            // A price warning needs a positive quantity, so a line already reported for its
            // quantity is not reported again. Both the unit price and the line total must be zero
            // or below.
            foreach (var l in bill.Lines.Where(l => l.Quantity > 0 && l.UnitPrice <= 0 && l.Total <= 0))
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Warning, Title = "سعر صفر: " + l.ItemName,
                    Details = isPurchase
                        ? $"السطر رقم {l.Index} بسعر 0، فتكلفة الصنف ومتوسط سعر الشراء بيطلعون غلط."
                        : $"السطر رقم {l.Index} انباع بسعر 0."
                });

            // The bill passes if the line sum is within 0.05 of Total or of Total plus Discount.
            // For example, lines summing to 100 with Total 90 and Discount 10 raise no issue.
            var computed = bill.Lines.Sum(l => l.Total);
            if (bill.Lines.Count > 0 && Math.Abs(computed - bill.Total) > 0.05 &&
                Math.Abs(computed - (bill.Total + bill.Discount)) > 0.05)
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Warning, Title = "إجمالي الفاتورة لا يطابق مجموع السطور",
                    Details = $"مجموع السطور {computed:N2} بينما إجمالي الفاتورة {bill.Total:N2} (الفرق {computed - bill.Total:N2})."
                });

            // Deleted or missing items only get a warning, because their balance cannot appear in
            // stock.
            foreach (var l in bill.Lines.Where(l => l.ItemMissing))
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Warning, Title = "الصنف محذوف: " + l.ItemName,
                    Details = "الصنف ما عاد موجود (أو محذوف) بجدول الأصناف، فرصيده ما يظهر بالمخزون."
                });

            // Loss check for sales: profit below -0.01 with a positive cost. Lines with zero cost
            // are not flagged.
            if (!isPurchase)
            {
                int kk = 0;
                foreach (var r in rawLines)
                {
                    var l = bill.Lines[kk++];
                    var profit = D(r["ItemProfit"]);
                    var cost = D(r["ItemCoast"]);
                    if (profit < -0.01 && cost > 0)
                        issues.Add(new BillAuditIssue
                        {
                            Level = AuditLevel.Warning, Title = "بيع بخسارة: " + l.ItemName,
                            Details = $"التكلفة {cost:N2} والربح {profit:N2}. راجع سعر البيع أو تكلفة الصنف."
                        });
                }
            }

            // This note is informational only. Suspended bills are still compared below under
            // IsLineOk's suspended rule.
            if (bill.IsSuspended)
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Info, Title = "الفاتورة معلّقة",
                    Details = "المعلّقة مسودة وما تأثر على المخزون لين تنحفظ."
                });

            // ===== التحقق من أثر الفاتورة على المخزون =====
            var ledger = await LedgerInfoAsync(db);
            // Set to false by any of the three conditions below. Only the first that applies adds
            // its issue, because they are chained with else-if.
            var canCheck = true;

            // Any failure while reading StockMovements also ends up here, because LedgerInfoAsync
            // reports it as no ledger.
            if (!ledger.Exists)
            {
                canCheck = false;
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Info, Title = "لا يوجد سجل حركة للمخزون",
                    Details = "ما نقدر نتأكد من أثر الفاتورة على المخزون لأن سجل الحركة غير مفعّل."
                });
            }
            else if (ledger.Start.HasValue && bill.BillDate.HasValue && bill.BillDate.Value < ledger.Start.Value)
            {
                canCheck = false;
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Info, Title = "الفاتورة قبل تفعيل سجل الحركة",
                    Details = $"سجل الحركة بدأ {ledger.Start:yyyy/MM/dd HH:mm}، فما نقدر نتحقق من أثر هالفاتورة على المخزون."
                });
            }
            else if (!IsOfflineMode())
            {
                // Online mode is checked last, so a missing ledger or an old bill is reported
                // first.
                canCheck = false;
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Info, Title = "المخزون يُدار من السيرفر",
                    Details = "الجهاز شغّال أونلاين (Work = 1)، فالكميات تتعدّل بالسيرفر مو بالجهاز."
                });
            }

            // Expected movement is set even when checking is impossible. It is +quantity for a
            // purchase, -quantity for a sale, and 0 for suspended or non-stock lines; free
            // quantity is not included.
            foreach (var l in bill.Lines)
                l.ExpectedStock = (bill.IsSuspended || !l.IsStockRequired) ? 0 : (isPurchase ? l.Quantity : -l.Quantity);

            // Returning here also skips the foreign-movement, balance, manual-reduction, duplicate
            // and last-price checks below.
            if (!canCheck)
            {
                foreach (var l in bill.Lines) { l.Status = AuditLevel.Info; l.StatusText = "لا يمكن التحقق"; }
                return;
            }

            // ===== المطابقة الدقيقة: كل حركة انعملت لهالفاتورة =====
            var net = new Dictionary<long, double>();      // صنف → صافي حركات هذه الفاتورة
            // Smallest movement Id among this bill's movements. If it stays 0, no movement was
            // found and the manual-reduction query is skipped.
            var firstBillMoveId = 0L;                      // أول حركة للفاتورة (للكشف عن الإنقاص اليدوي)
            // One row per item with this bill's net movement and the lowest movement Id for that
            // item.
            foreach (var r in await db.QueryAsync(
                @"SELECT ItemId, SUM(QtyIn - QtyOut) AS Net, MIN(Id) AS FirstId FROM StockMovements
                   WHERE " + RefFilter(kind) + " AND RefId = @id GROUP BY ItemId", ("@id", bill.Id)))
            {
                net[L(r["ItemId"])] = D(r["Net"]);
                var fid = L(r["FirstId"]);
                // Keeps the lowest first Id across all items of the bill.
                if (firstBillMoveId == 0 || fid < firstBillMoveId) firstBillMoveId = fid;
            }

            // An item on several lines is checked once, against the summed quantities of its
            // group.
            var byItem = bill.Lines.GroupBy(l => l.ItemId).ToList();

            // المنتجات المركبة بالفاتورة: المكونات تنخصم والمركب نفسه لا
            var compoundSet = new HashSet<long>();
            // Compound flags exist only on sale lines. They are read by index from rawLines,
            // relying on its shared order with bill.Lines.
            if (!isPurchase)
            {
                int k = 0;
                foreach (var r in rawLines)
                {
                    if (B(r["IsCompound"])) compoundSet.Add(bill.Lines[k].ItemId);
                    k++;
                }
            }

            foreach (var grp in byItem)
            {
                var totalQty = grp.Sum(l => l.Quantity);
                var totalFree = grp.Sum(l => l.FreeQuantity);
                // The group counts as stock-required only when all of its lines are.
                var required = grp.All(l => l.IsStockRequired);
                // An item with no movement for this bill gets an actual of 0.
                net.TryGetValue(grp.Key, out var act);

                var ok = IsLineOk(kind, true, totalQty, totalFree, required, compoundSet.Contains(grp.Key), bill.IsSuspended, act);

                // The group's actual net is shared across its lines in proportion to quantity. For
                // example, a net of -10 over lines of 4 and 6 gives -4 and -6. A total quantity of
                // 0 divides by 1 instead.
                foreach (var l in grp)
                {
                    // توزيع الحركة الفعلية على الأسطر بنفس نسبة الكمية
                    l.ActualStock = grp.Count() == 1 ? act : act * (l.Quantity / (totalQty == 0 ? 1 : totalQty));
                    l.Status = ok ? AuditLevel.Ok : AuditLevel.Error;
                    // Failure text tells "not added" or "not deducted" (zero movement) apart from
                    // "quantity differs".
                    l.StatusText = ok ? (!required ? "صنف غير مخزني" : bill.IsSuspended ? "معلّقة" : "مطابق")
                        : (Math.Abs(act) < Eps ? (isPurchase ? "لم يُضف للمخزون" : "لم يُخصم من المخزون") : "الكمية غير مطابقة");
                }

                if (!ok)
                {
                    var name = grp.First().ItemName;
                    // The expected text shows only the summed quantity, without free quantity.
                    var expText = isPurchase ? "إضافة " + totalQty.ToString("0.##") : "خصم " + totalQty.ToString("0.##");
                    // A positive actual reads as added and a negative one as deducted, shown as a
                    // positive number.
                    var actText = Math.Abs(act) < Eps ? "لم يتأثر المخزون أبدًا" :
                        (act > 0 ? "انضاف " + act.ToString("0.##") : "انخصم " + (-act).ToString("0.##"));
                    issues.Add(new BillAuditIssue
                    {
                        Level = AuditLevel.Error,
                        Title = isPurchase
                            ? (Math.Abs(act) < Eps ? "لم يُضف للمخزون: " + name : "كمية الشراء غير مطابقة: " + name)
                            : (Math.Abs(act) < Eps ? "لم يُخصم من المخزون: " + name : "كمية الخصم غير مطابقة: " + name),
                        Details = "المفروض: " + expText + " | الفعلي: " + actText + ". يرجى مراجعة رصيد الصنف وحركته."
                    });
                }
            }

            // حركة مخزون لأصناف ما هي بالفاتورة (غالبًا انحذف السطر من فاتورة محفوظة)
            foreach (var kv in net.Where(kv => byItem.All(g => g.Key != kv.Key) && Math.Abs(kv.Value) > Eps))
            {
                // Reached for items that moved on this bill but are on none of its lines, when the
                // net is not zero. The name falls back to "item number N" if the item row is gone.
                var name = await ItemNameAsync(db, kv.Key);
                issues.Add(new BillAuditIssue
                {
                    Level = AuditLevel.Error,
                    Title = "حركة مخزون لصنف غير موجود بالفاتورة: " + name,
                    Details = $"صافي الحركة {kv.Value:+0.##;-0.##} على هالفاتورة رغم إن الصنف مو فيها. غالبًا انحذف السطر وما انعكس أثره."
                });
            }

            // هل رصيد الصنف الحالي يطابق مجموع حركاته بالسجل؟
            var itemIds = byItem.Select(g => g.Key).ToList();
            // There are no item ids only when the bill has no lines, so the remaining checks are
            // skipped.
            if (itemIds.Count == 0) return;
            var inList = string.Join(",", itemIds);

            // For each item on the bill, CurrentQuantity is compared with the sum of all its
            // movements from every source, not just this bill. Items with no movements at all are
            // skipped.
            foreach (var r in await db.QueryAsync(
                @"
SELECT s.Id, s.ItemName, s.CurrentQuantity, s.IsStockRequired,
       (SELECT COALESCE(SUM(m.QtyIn - m.QtyOut), 0) FROM StockMovements m WHERE m.ItemId = s.Id) AS Ledger,
       (SELECT COUNT(*) FROM StockMovements m WHERE m.ItemId = s.Id) AS Moves
FROM StockItems s WHERE s.Id IN (" + inList + ")"))
            {
                if (L(r["Moves"]) == 0) continue;
                var currentQty = D(r["CurrentQuantity"]);
                var ledgerSum = D(r["Ledger"]);
                // A mismatch is an error. The negative-balance warning is checked only when the
                // balance matches, and only for stock-required items.
                if (Math.Abs(currentQty - ledgerSum) > Eps)
                {
                    issues.Add(new BillAuditIssue
                    {
                        Level = AuditLevel.Error,
                        Title = "رصيد الصنف لا يطابق حركته: " + S(r["ItemName"]),
                        Details = $"الرصيد الحالي {currentQty:0.##} ومجموع الحركات {ledgerSum:0.##} (الفرق {(currentQty - ledgerSum):+0.##;-0.##}). فيه تعديل على الكمية ما انسجّل."
                    });
                }
                else if (currentQty < 0 && B(r["IsStockRequired"]))
                {
                    issues.Add(new BillAuditIssue
                    {
                        Level = AuditLevel.Warning, Title = "رصيد سالب: " + S(r["ItemName"]),
                        Details = $"الرصيد الحالي {currentQty:0.##}. غالبًا فيه مشتريات ما انسجّلت أو جرد يحتاج تعديل."
                    });
                }
            }

            // إنقاص يدوي للرصيد بعد الفاتورة (ممكن يمحي أثر المشتريات بالمخزون)
            if (isPurchase && firstBillMoveId > 0)
            {
                // Manual adjustments (MoveType 3) that took quantity out, with Id greater than
                // this bill's first movement. Movement Id order is what "after the bill" means
                // here.
                var reductions = await db.QueryAsync(
                    @"
SELECT ItemId, ItemName, COUNT(*) AS Cnt, SUM(QtyOut) AS Qty, MAX(MoveDate) AS LastDate
FROM StockMovements
WHERE MoveType = " + MoveManualAdjust + @" AND QtyOut > 0 AND Id > @first AND ItemId IN (" + inList + @")
GROUP BY ItemId, ItemName", ("@first", firstBillMoveId));

                // One to five affected items each get their own warning. More than five give a
                // single summary listing the first five.
                if (reductions.Count > 0 && reductions.Count <= 5)
                {
                    foreach (var r in reductions)
                        issues.Add(new BillAuditIssue
                        {
                            Level = AuditLevel.Warning, Title = "الكمية انقصت يدويًا بعد الفاتورة: " + S(r["ItemName"]),
                            Details = $"بعد هالفاتورة انقص الرصيد يدويًا {D(r["Qty"]):0.##} ({L(r["Cnt"])} مرة، آخرها {Dt(r["LastDate"]):yyyy/MM/dd HH:mm}). تأكد إن المشتريات ما انمسحت."
                        });
                }
                else if (reductions.Count > 5)
                {
                    // The sample shows each item name with its reduced quantity, taken from the
                    // first five grouped rows.
                    var sample = string.Join("، ", reductions.Take(5).Select(r => $"{S(r["ItemName"])} ({D(r["Qty"]):0.##})"));
                    issues.Add(new BillAuditIssue
                    {
                        Level = AuditLevel.Warning, Title = $"{reductions.Count} صنف انقصت كميتهم يدويًا بعد الفاتورة",
                        Details = $"إجمالي الإنقاص {reductions.Sum(r => D(r["Qty"])):0.##}. منهم: {sample}... تأكد إن المشتريات ما انمسحت (راجع حركة الصنف)."
                    });
                }
            }

            // فاتورة مكررة: نفس المورد + نفس الأصناف والكميات (قد تكون إدخال لنفس الفاتورة مرتين)
            if (isPurchase && bill.Lines.Count > 0)
            {
                // The signature groups lines by item, orders by item id, sums quantities and
                // formats them to four decimals. For example, lines (7,2), (3,1), (7,1) give
                // "3:1|7:3".
                var mine = Signature(bill.Lines.Select(l => (l.ItemId, l.Quantity)));
                // Candidates share the supplier and have the same number of detail lines,
                // excluding this bill. Their contents are compared by signature below.
                var sameCount = await db.QueryAsync(
                    @"
SELECT b.Id, b.BillNumber, b.BillDate FROM BuyBill b
WHERE b.Id <> @id AND b.SupplierId = @sup
  AND (SELECT COUNT(*) FROM BuyBillDetail d WHERE d.BuyBillId = b.Id) = @cnt",
                    ("@id", bill.Id), ("@sup", supplierId), ("@cnt", bill.Lines.Count));

                foreach (var c in sameCount)
                {
                    // Each candidate's lines are read with a separate query.
                    var lines = await db.QueryAsync(
                        "SELECT ItemId, Quantity FROM BuyBillDetail WHERE BuyBillId = @b", ("@b", L(c["Id"])));
                    // Only an exact signature match raises the warning, so a different quantity on
                    // any item means no duplicate.
                    if (Signature(lines.Select(o => (L(o["ItemId"]), D(o["Quantity"])))) == mine)
                    {
                        issues.Add(new BillAuditIssue
                        {
                            Level = AuditLevel.Warning,
                            Title = $"فاتورة مكررة؟ مطابقة للفاتورة رقم {L(c["BillNumber"])}",
                            Details = $"نفس المورد ونفس الأصناف والكميات بالضبط (فاتورة بتاريخ {Dt(c["BillDate"]):yyyy/MM/dd HH:mm}). لو هي نفس الفاتورة، احذف وحدة منهم عشان المخزون ما ينحسب مرتين."
                        });
                    }
                }
            }

            // بطاقة الصنف بالمخزون: هل "آخر سعر شراء" محدّث من آخر فاتورة مشتريات؟
            if (isPurchase && !bill.IsSuspended)
            {
                // لكل صنف: رقم آخر فاتورة مشتريات غير معلّقة فيها الصنف
                var lastBuyBills = (await db.QueryAsync(@"
SELECT d.ItemId, b.Id AS BillId, b.BillDate FROM BuyBillDetail d JOIN BuyBill b ON b.Id = d.BuyBillId
WHERE b.IsSusbend = 0 AND d.ItemId IN (" + inList + ")"))
                    .Select(r => (ItemId: L(r["ItemId"]), BillId: L(r["BillId"]), Date: Dt(r["BillDate"]) ?? DateTime.MinValue))
                    .GroupBy(p => p.ItemId).ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.Date)
                        .ThenByDescending(p => p.BillId).First().BillId);

                // lastBuyBills maps each item to its newest non-suspended purchase bill, by date
                // then by Id, with a missing date sorting as DateTime.MinValue. The counter counts
                // lines whose item card price differs.
                int mismatch = 0;
                int i = 0;
                foreach (var r in rawLines)
                {
                    var l = bill.Lines[i++];
                    // Only lines where this bill is that item's newest purchase are compared.
                    // Older bills are expected to differ from the card.
                    if (!lastBuyBills.TryGetValue(l.ItemId, out var expectSource) || expectSource != bill.Id) continue;

                    var qty = D(r["Quantity"]);
                    // Effective unit cost is (qty × price without tax − discount) / qty. For
                    // example, 4 at 10 with a discount of 2 gives 9.5. A quantity of 0 or less
                    // uses the raw price.
                    var unitPrice = qty > 0 ? (qty * D(r["BuyPriceNoTax"]) - D(r["Discount"])) / qty : D(r["BuyPriceNoTax"]);
                    // A difference above 0.01 from the item's LastBuyPrice counts as not updated.
                    if (Math.Abs(D(r["ItemLastBuyPrice"]) - unitPrice) > 0.01) mismatch++;
                }

                // The count in the title is the number of mismatched lines.
                if (mismatch > 0)
                    issues.Add(new BillAuditIssue
                    {
                        Level = AuditLevel.Info, Title = "آخر سعر شراء غير محدّث ببطاقة " + mismatch + " صنف",
                        Details = "اضغط \"إعادة احتساب أسعار الشراء\" بتقرير المشتريات عشان تتحدّث من الفواتير."
                    });
            }
        }

        #endregion

        #region تقرير الأصناف

        /// <summary>حالة كل صنف بالمخزون + آخر تحركات الشراء والبيع.</summary>
        public static async Task<List<InventoryRow>> GetInventoryAsync(SyteLixContext ctx)
        {
            // Builds one row per non-deleted item, then adds purchase and sale totals from two
            // grouped queries.
            await using var db = await Db.OpenAsync(ctx);

            var raw = await db.QueryAsync(@"
SELECT Id, ItemCode, ItemName, PackageName, DisplayBuyPrice, DisplaySellPrice, LastBuyPrice, MidBuyPrice,
       CurrentQuantity, IsStockRequired
FROM StockItems WHERE IsDeleted = 0");
            var rows = raw.Select(r => new InventoryRow
            {
                Id = L(r["Id"]), ItemCode = S(r["ItemCode"]), ItemName = S(r["ItemName"]), Unit = S(r["PackageName"]),
                DisplayBuyPrice = D(r["DisplayBuyPrice"]), DisplaySellPrice = D(r["DisplaySellPrice"]),
                LastBuyPrice = D(r["LastBuyPrice"]), MidBuyPrice = D(r["MidBuyPrice"]),
                CurrentQuantity = D(r["CurrentQuantity"]), IsStockRequired = B(r["IsStockRequired"])
            }).ToList();
            // Grouping guards against repeated Id rows. The first row for each Id receives the
            // totals.
            var byId = rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());

            // Purchase totals skip suspended bills. Items not in byId, such as deleted ones, are
            // ignored.
            foreach (var r in await db.QueryAsync(@"
SELECT d.ItemId, COUNT(DISTINCT d.BuyBillId) AS Bills, SUM(d.Quantity) AS Qty, MAX(b.BillDate) AS LastDate
FROM BuyBillDetail d JOIN BuyBill b ON b.Id = d.BuyBillId
WHERE b.IsSusbend = 0
GROUP BY d.ItemId"))
            {
                if (byId.TryGetValue(L(r["ItemId"]), out var row))
                {
                    row.PurchaseBills = (int)L(r["Bills"]);
                    row.PurchasedQty = D(r["Qty"]);
                    row.LastPurchaseDate = Dt(r["LastDate"]);
                }
            }

            // Sale totals skip deleted bills and deleted lines. Unlike purchases, they do not
            // filter on the suspended flag.
            foreach (var r in await db.QueryAsync(@"
SELECT d.ItemId, COUNT(DISTINCT d.SellBillId) AS Bills, SUM(d.Quantity) AS Qty, MAX(b.BillDate) AS LastDate
FROM SellBillDetails d JOIN SellBills b ON b.Id = d.SellBillId
WHERE d.IsDeleted = 0 AND b.IsDeleted = 0
GROUP BY d.ItemId"))
            {
                if (byId.TryGetValue(L(r["ItemId"]), out var row))
                {
                    row.SalesBills = (int)L(r["Bills"]);
                    row.SoldQty = D(r["Qty"]);
                    row.LastSaleDate = Dt(r["LastDate"]);
                }
            }

            return rows;
        }

        #endregion

        #region ادوات

        /// <summary>
        /// Thin query helper over the context's DbConnection. It returns every row as a dictionary
        /// and remembers whether it opened the connection itself.
        /// </summary>
        private sealed class Db : IAsyncDisposable
        {
            private DbConnection _conn = null!;
            /// <summary>
            /// True only when OpenAsync opened the connection, so disposal leaves an already-open
            /// context connection open.
            /// </summary>
            private bool _opened;
            /// <summary>
            /// Chooses whether DateParam sends text or a DateTime.
            /// </summary>
            private bool _sqlite;
            /// <summary>
            /// The context's active transaction, if any. Commands are attached to it so they run
            /// inside it, which some ADO.NET providers require when a transaction is open.
            /// </summary>
            private DbTransaction? _tx;

            public static async Task<Db> OpenAsync(SyteLixContext ctx)
            {
                var conn = ctx.Database.GetDbConnection();
                var opened = false;
                // Opens the connection only if it is not already open, and records that it did.
                if (conn.State != ConnectionState.Open)
                {
                    await conn.OpenAsync();
                    opened = true;
                }
                return new Db
                {
                    _conn = conn, _opened = opened,
                    _sqlite = ctx.Database.IsSqlite(),
                    _tx = ctx.Database.CurrentTransaction?.GetDbTransaction()
                };
            }

            // بـ SQLite التواريخ مخزّنة نص بصيغة yyyy-MM-dd HH:mm:ss، فلازم المعامل يكون بنفس الصيغة عشان تصح المقارنة
            public object DateParam(DateTime d) => _sqlite ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : d;

            /// <summary>
            /// Reads the whole result into memory. NULL becomes null, and a repeated column name
            /// keeps the last value because keys ignore case.
            /// </summary>
            public async Task<List<Dictionary<string, object?>>> QueryAsync(string sql, params (string, object?)[] ps)
            {
                await using var cmd = _conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.Transaction = _tx;
                foreach (var (name, val) in ps)
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = name;
                    // A null parameter value is sent as DBNull.
                    p.Value = val ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }

                var list = new List<Dictionary<string, object?>>();
                await using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                            d[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        list.Add(d);
                    }
                }
                return list;
            }

            /// <summary>
            /// Closes the connection only if this wrapper opened it.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                if (_opened) await _conn.CloseAsync();
            }
        }

        /// <summary>شرط حركات سجل المخزون اللي مصدرها فواتير هالنوع.</summary>
        private static string RefFilter(BillKind kind) =>
            kind == BillKind.Purchase
                ? "RefType = 'BuyBill'"
                : "RefType LIKE '%Sell%' AND RefType NOT LIKE '%Return%'";

        /// <summary>أول حركة لسجل الحركة (تاريخ بداية التسجيل): لقطة النظام أو أول حركة</summary>
        private static async Task<LedgerInfo> LedgerInfoAsync(Db db)
        {
            // Any exception, such as a missing table, is reported as no ledger instead of failing
            // the audit.
            try
            {
                // Returns a single aggregate row. The CASE inside MIN picks the earliest snapshot
                // (MoveType 0) date, or NULL if there is none.
                var r = (await db.QueryAsync(
                    "SELECT MIN(CASE WHEN MoveType = 0 THEN MoveDate END) AS Snap, MIN(MoveDate) AS First, COUNT(*) AS Cnt FROM StockMovements")).First();
                // Zero rows means no ledger, even though the query itself succeeded.
                if (L(r["Cnt"]) == 0) return new LedgerInfo { Exists = false };
                // With no snapshot row, the start falls back to the earliest movement date.
                return new LedgerInfo { Exists = true, Start = Dt(r["Snap"]) ?? Dt(r["First"]) };
            }
            catch
            {
                return new LedgerInfo { Exists = false };
            }
        }

        private static async Task<string> ItemNameAsync(Db db, long itemId)
        {
            // Extra lookup per item, used only for movements on items that are not on the bill.
            var rows = await db.QueryAsync("SELECT ItemName FROM StockItems WHERE Id = @i", ("@i", itemId));
            return rows.FirstOrDefault() is { } r ? S(r["ItemName"]) : $"صنف رقم {itemId}";
        }

        /// <summary>
        /// هل الجهاز يشتغل أوفلاين (الكميات تتعدّل محليًا)؟ لو صار خطأ نعتبره أوفلاين.
        /// </summary>
        private static bool IsOfflineMode()
        {
            // If reading the mode throws, the device is treated as offline, which allows the stock
            // comparison to run.
            try { return StockSyncMode.IsOffline; }
            catch { return true; }
        }

        // <= نهاية اليوم
        private static void AddDateRange(Db db, string column, DateTime? from, DateTime? to, List<string> where, List<(string, object?)> ps)
        {
            // The lower bound is midnight of the from day, sent as SQLite text or as a DateTime
            // depending on the provider.
            if (from.HasValue) { where.Add(column + " >= @from"); ps.Add(("@from", db.DateParam(from.Value.Date))); }
            // The upper bound is midnight after the to day, and it is exclusive. For example, a to
            // value at 15:30 still includes that whole day.
            if (to.HasValue) { where.Add(column + " < @to"); ps.Add(("@to", db.DateParam(to.Value.Date.AddDays(1)))); }
        }

        /// <summary>
        /// Known codes and names map to Arabic labels, and blank stays blank. Any other value is
        /// returned as it was given, without trimming.
        /// </summary>
        private static string PayMethodName(string pm) => pm.Trim() switch
        {
            "Cash" or "1" => "نقدي",
            "Credit" or "Installments" or "2" => "آجل",
            "Mada" or "3" => "شبكة",
            "CashMada" or "4" => "مختلط",
            "" => "",
            _ => pm
        };

        /// <summary>
        /// Returns "" when every value is null or whitespace.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

        /// <summary>
        /// A null or DBNull value gives an empty string, and numbers are formatted with the
        /// invariant culture.
        /// </summary>
        private static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        /// <summary>
        /// Null, DBNull or anything that cannot be converted gives 0.
        /// </summary>
        private static double D(object? v) { try { return v is null or DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; } }
        /// <summary>
        /// Same rule as D: missing or unconvertible values give 0.
        /// </summary>
        private static long L(object? v) { try { return v is null or DBNull ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; } }
        /// <summary>
        /// Accepts real bools, the strings "1" or "true" (any case), and numbers where any non-zero
        /// is true. Everything else is false.
        /// </summary>
        private static bool B(object? v)
        {
            if (v is null or DBNull) return false;
            if (v is bool b) return b;
            if (v is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            try { return Convert.ToInt64(v) != 0; } catch { return false; }
        }
        /// <summary>
        /// A DateTimeOffset becomes local time. Text is parsed with the invariant culture and
        /// treated as local, and unparsable text gives null.
        /// </summary>
        private static DateTime? Dt(object? v)
        {
            if (v is null or DBNull) return null;
            if (v is DateTime d) return d;
            if (v is DateTimeOffset dto) return dto.LocalDateTime;
            return DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dd) ? dd : null;
        }

        /// <summary>بصمة سطور الفاتورة (أصناف وكميات) — لكشف الفواتير المكررة</summary>
        internal static string Signature(IEnumerable<(long ItemId, double Quantity)> lines) =>
            string.Join("|", lines
                .GroupBy(x => x.ItemId).OrderBy(x => x.Key)
                .Select(x => $"{x.Key}:{x.Sum(y => y.Quantity):0.####}"));

        #endregion
    }
}
