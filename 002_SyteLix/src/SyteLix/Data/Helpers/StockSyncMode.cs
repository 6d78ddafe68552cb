namespace SyteLix.Data.Helpers;

/// <summary>
/// How this device keeps stock, from the Sync:Work setting: 1 means the quantities are kept on
/// the head-office server; any other value means they are moved locally (offline).
/// </summary>
public static class StockSyncMode
{
    public static int Work { get; set; } = 2;

    public static bool IsOffline => Work != 1;
}
