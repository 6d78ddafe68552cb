namespace SyteLix.Wpf.MadaIntegration;

/// <summary>
/// قسم PaymentTerminal في appsettings.json. Provider "None" (or empty) means no terminal is
/// connected.
/// </summary>
public class PaymentTerminalSettings
{
    public string Provider { get; set; } = "None";
}
