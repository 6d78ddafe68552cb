namespace SyteLix.Wpf.MadaIntegration;

/// <summary>يختار خدمة جهاز الدفع حسب الإعدادات.</summary>
public static class TerminalServiceFactory
{
    /// <summary>
    /// No terminal driver ships with the program, so every provider, "None" included, gets the
    /// null service, which never reports itself available.
    /// </summary>
    public static ITerminalPaymentService Create(PaymentTerminalSettings settings) =>
        new NullTerminalPaymentService();
}
