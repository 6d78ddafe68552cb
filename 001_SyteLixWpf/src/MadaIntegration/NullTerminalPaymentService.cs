// Stand-in for the card terminal (a device that can't be had here): the service used when no
// terminal is configured. It is never available and approves no payment.
using System.Threading.Tasks;

namespace SyteLix.Wpf.MadaIntegration;

public sealed class NullTerminalPaymentService : ITerminalPaymentService
{
    public bool IsAvailable => false;

    public Task<TerminalPaymentResult> RequestPaymentAsync(double amount) =>
        Task.FromResult(new TerminalPaymentResult
        {
            IsSuccess = false,
            ResponseMessage = "لا يوجد جهاز دفع متصل"
        });
}
