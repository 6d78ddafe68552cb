namespace SyteLix.Wpf.MadaIntegration;

/// <summary>رد جهاز الدفع على طلب دفع واحد.</summary>
public class TerminalPaymentResult
{
    public bool IsSuccess { get; set; }
    public string ReferenceNumber { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
}
