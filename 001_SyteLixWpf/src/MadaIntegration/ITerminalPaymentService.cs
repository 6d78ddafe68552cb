/*
 * A payment-terminal contract with an availability flag and an asynchronous request to pay an
 * amount.
 */
using System.Threading.Tasks;

namespace SyteLix.Wpf.MadaIntegration;

public interface ITerminalPaymentService
{
    bool IsAvailable { get; }

    Task<TerminalPaymentResult> RequestPaymentAsync(double amount);
}
