using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Repositories;

/// <summary>
/// Centralised source of truth for the cashier-shift cash drawer math.
///
/// The kinds of values can be:
///   - English codes:   "Cash" | "Mada" | "installments"
///   - Arabic display strings:
///         "نقد" | "شبكة" | "آجل"   plus the hybrid "نقد + شبكة" (Cash + مدى)
///
/// Sources used for classification:
///   - <see cref="SellBill.PayMethod"/> / <see cref="SellBill.PayMethodAr"/> for sales
///   - <see cref="ReturnSellBills.PayMethodAr"/>, <see cref="ReturnSellBills.PayMethodId"/>
///     and <see cref="ReturnSellBills.PayMethodId2"/> for returns, in that order.
///
/// When a return's own fields don't classify, the original sale is looked up
/// via SellBillId.
///
/// Drawer math:
///   Mada means the customer paid by card.   Drawer += 0.
///   Cash means real cash.                   Drawer += amount.
///   Ajel means on-account, not cash.        Drawer += 0.
///   CashMada -- split between cash and card. Drawer += (Total - Madapayed):
///       Madapayed = the portion that went on the card.
///       Total     = bill net.
///     E.g. Total=55, Madapayed=20 → Cash=35, Mada=20.
/// </summary>
public static class ShiftCashCalculator
{
    /// <summary>
    /// Map an Arabic / English / Cash+Mada string to a PayKind.
    /// Match order matters: Cash+Mada is checked first so it doesn't fall through
    /// the single-method checks below.
    /// </summary>
    public static PayKind Classify(params string?[] values)
    {
        foreach (var raw in values)
        {
            // Blank or null entries are skipped so the next source gets a chance; the first
            // non-blank value that matches any kind wins, and later values are never read.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Lowercasing only affects the English codes; the Arabic substrings match unchanged.
            var v = raw.Trim().ToLowerInvariant();

            // Check the hybrid kind first so the single-method checks don't
            // swallow it.
            if (v == "cashmada" ||
                (v.Contains("cash") && v.Contains("mada")) ||
                (v.Contains("نقد") && v.Contains("شبكة")))
                return PayKind.CashMada;

            // Cash+Mada has already returned above, so any remaining value containing "نقد" is
            // single cash. This test precedes the card test, so a value mentioning both a cash
            // word and "card" or "visa" counts as Cash.
            if (v == "cash" || v.Contains("نقد")) return PayKind.Cash;
            if (v == "mada" || v.Contains("شبكة") || v.Contains("مدى")
                            || v.Contains("card") || v.Contains("visa")) return PayKind.Mada;
            // Both spellings of the credit word are accepted, with and without the hamza on the
            // alef.
            if (v == "installments" || v.Contains("آجل") || v.Contains("اجل")) return PayKind.Ajel;
        }
        // Reached when every value is blank or none of them matches a known kind.
        return PayKind.Unknown;
    }

    /// <summary>
    /// CashMada and Unknown both map to the cash label here.
    /// </summary>
    public static string ToArabic(PayKind kind) => kind switch
    {
        PayKind.Mada    => "شبكة",
        PayKind.Ajel    => "آجل",
        _               => "نقد" // everything else → cash
    };

    /// <summary>
    /// Per-return breakdown — which bucket each return belongs to, keyed by return id.
    /// Falls back to the original sale when the return's own fields don't classify.
    /// </summary>
    public static async Task<Dictionary<long, PayKind>> ResolveReturnKindsAsync(
        SyteLixContext context,
        IReadOnlyCollection<ReturnSellBills> returns)
    {
        var byReturnId = new Dictionary<long, PayKind>();
        // Returns early without querying the database when there is nothing to resolve.
        if (returns == null || returns.Count == 0) return byReturnId;

        // Pre-fetch the source sales for any return that needs the fallback lookup.
        var originalIds = returns.Select(r => r.SellBillId).Distinct().ToList();
        // The originals are fetched for all returns in a single query, not one per return, even
        // though only the unclassified ones use them.
        var originals = await context.SellBills
            .AsNoTracking()
            .Where(x => originalIds.Contains(x.Id))
            .Select(x => new { x.Id, x.PayMethod, x.PayMethodAr })
            .ToDictionaryAsync(x => x.Id);

        foreach (var r in returns)
        {
            var k = Classify(r.PayMethodAr, r.PayMethodId, r.PayMethodId2);
            // Only a return that classifies as Unknown from its own fields takes the original
            // sale's method; a return whose sale is missing or deleted stays Unknown.
            if (k == PayKind.Unknown && originals.TryGetValue(r.SellBillId, out var orig))
            {
                k = Classify(orig.PayMethod, orig.PayMethodAr);
            }
            // The indexer overwrites, so a duplicate return id keeps the kind of its last
            // occurrence.
            byReturnId[r.Id] = k;
        }
        return byReturnId;
    }

    /// <summary>
    /// Pure read-only summary for a shift.
    /// Only the columns needed for the math are projected from the sales;
    /// bills and returns are then classified in memory.
    /// </summary>
    public static async Task<ShiftSummaryDto> GetSummaryAsync(SyteLixContext context, long shiftSessionId)
    {
        // Non-deleted, non-suspended sales of the shift, projected to the
        // columns used for the bucket math.
        var groupKinds = await context.SellBills
            .AsNoTracking()
            .Where(x => x.ShiftSessionId == shiftSessionId && !x.IsDeleted && !x.IsSusbend)
            .Select(x => new
            {
                x.Total,
                x.PayMethod,
                x.PayMethodAr,
                x.Madapayed,
            })
            .ToListAsync();

        // TotalAmount includes Unknown-kind bills, which land only in OtherAmount below.
        var summary = new ShiftSummaryDto
        {
            // TotalCount       = every non-deleted, non-suspended sale (incl.
            //                    آجل credit bills). Used on the "عدد المبيعات" tile.
            TotalCount = groupKinds.Count,
            // TotalAmount      = gross value of those sales regardless of payment
            //                    method, so آجل credit bills still count toward
            //                    the total even though they add 0 to the cash drawer.
            TotalAmount = groupKinds.Sum(x => x.Total),
        };

        foreach (var k in groupKinds)
        {
            // The English code is tried before the Arabic display string.
            switch (Classify(k.PayMethod, k.PayMethodAr))
            {
                case PayKind.Cash:
                    summary.CashAmount  += k.Total;
                    break;
                case PayKind.Mada:
                    summary.MadaAmount  += k.Total;
                    break;
                case PayKind.Ajel:
                    summary.AjelAmount  += k.Total;
                    break;
                case PayKind.CashMada:
                    // Drawer keeps (Total − Madapayed); Mada gets Madapayed.
                    // Madapayed is clamped to [0, Total] so the drawer never
                    // goes negative and the card never doubles up.
                    var mada = Math.Min(Math.Max(k.Madapayed, 0), k.Total);
                    // CashMadaAmount holds the whole bill, while its cash and card shares are also
                    // added to CashAmount and MadaAmount. Adding all three counts the split bill
                    // twice. E.g. Total=55, Madapayed=80 clamps to 55, giving Mada +55 and Cash
                    // +0.
                    summary.CashMadaAmount += k.Total;
                    summary.MadaAmount      += mada;
                    summary.CashAmount      += k.Total - mada;
                    break;
                default:
                    summary.OtherAmount += k.Total;
                    break;
            }
        }

        // Returns: pull raw rows + classify in memory.
        var returns = await context.ReturnSellBills
            .AsNoTracking()
            .Where(x => x.ShiftSessionId == shiftSessionId && !x.IsDeleted)
            .ToListAsync();

        // Returns that don't classify on their own are resolved via the original
        // sale so we know WHICH bucket the refund came from.
        var returnKindById = await ResolveReturnKindsAsync(context, returns);

        foreach (var r in returns)
        {
            // Every returned row has a key here because ResolveReturnKindsAsync adds one entry per
            // return.
            switch (returnKindById[r.Id])
            {
                case PayKind.Mada:
                    summary.MadaReturnsAmount += r.Total;
                    summary.MadaReturnsCount++;
                    break;
                case PayKind.Ajel:
                    summary.AjelReturnsAmount += r.Total;
                    summary.AjelReturnsCount++;
                    break;
                // Unknown returns are treated as cash refunds, unlike unknown sales, which go to
                // OtherAmount.
                default: // Cash + CashMada + Unknown all decrement the cash drawer.
                    summary.CashReturnsAmount += r.Total;
                    summary.CashReturnsCount++;
                    break;
            }
        }

        // These totals cover every return, so they equal the sum of the three per-bucket figures.
        summary.ReturnsCount  = returns.Count;
        summary.ReturnsAmount = returns.Sum(r => r.Total);

        return summary;
    }
}
