/*
 * Refit interface for the server's sales endpoints: each method posts a simplified or tax invoice,
 * or its sales-return counterpart, as the JSON body and returns the server's ZatcaResult.
 */
using Refit;
using SyteLix.Data.Dto;
using System.Threading.Tasks;

namespace SyteLix.Wpf.Services
{
    public interface IZatcaProxy
    {
        [Post("/api/Sales/send-simplified-bill")]
        Task<ZatcaResult> SendSimpleBill([Body] SellBillSimplifiedInvoice sellBill);

        [Post("/api/Sales/send-tax-bill")]
        Task<ZatcaResult> SendTaxBill([Body] SellBillStandaredInvoice sellBill);

        // إشعار إرجاع المبيعات
        [Post("/api/Sales/send-return-simplified-bill")]
        Task<ZatcaResult> SendReturnSimpleBill([Body] ReturnSellBillSimplifiedInvoice sellBill);

        [Post("/api/Sales/send-return-tax-bill")]
        Task<ZatcaResult> SendReturnTaxBill([Body] ReturnSellBillStandaredInvoice sellBill);
    }
}
