using System.IO.Ports;
using System.Globalization;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// شاشة العميل (Pole Display) على منفذ تسلسلي: سطران × 20 حرفًا.
/// ترسل 0x0C لمسح الشاشة ثم نص السطرين. الحالة تتغير من خيط المنفذ أيضًا، فيُبلَّغ بها عبر StatusChanged.
/// </summary>
public static class CustomerDisplay
{
    /// <summary>
    /// Characters per line. Each write is a form feed plus two 20-character lines, 41 characters in
    /// all.
    /// </summary>
    private const int Width = 20;
    private static readonly object Gate = new();
    private static SerialPort _port;
    private static string _portName;
    private static int _baudRate;

    public static event Action StatusChanged;

    public static CustomerDisplayStatus Status { get; private set; }
    public static string StatusMessage { get; private set; } = "شاشة العميل غير متصلة";

    public static void Open(string port, int baud)
    {
        lock (Gate)
        {
            // Any earlier port is closed first, so reopening, even with a new port or baud rate,
            // never leaves two handles on the device.
            ClosePort();
            _portName = port;
            _baudRate = baud;
            SetStatus(CustomerDisplayStatus.Connecting, $"جاري الاتصال بشاشة العميل ({port})...");
            try
            {
                _port = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { WriteTimeout = 500 };
                // ErrorReceived runs on the port's own thread and outside Gate, so StatusChanged
                // handlers may be called off the UI thread.
                _port.ErrorReceived += (_, e) => SetStatus(CustomerDisplayStatus.Error, $"خطأ في شاشة العميل ({port}): {e.EventType}");
                _port.Open();
                SetStatus(CustomerDisplayStatus.Connected, $"شاشة العميل متصلة ({port})");
            }
            catch (Exception ex)
            {
                // A port that failed to open is disposed, so Show sees null and writes nothing.
                ClosePort();
                SetStatus(CustomerDisplayStatus.Error, $"تعذر فتح شاشة العميل ({port}): {ex.Message}");
            }
        }
    }

    public static void Close()
    {
        lock (Gate)
        {
            ClosePort();
            SetStatus(CustomerDisplayStatus.Off, "شاشة العميل غير متصلة");
        }
    }

    /// <summary>Opens the last port again and shows the welcome text.</summary>
    public static void Reconnect()
    {
        // Nothing to reconnect before the first Open.
        if (string.IsNullOrEmpty(_portName)) return;
        Open(_portName, _baudRate);
        ShowWelcome();
    }

    public static void ShowWelcome() => Show("WELCOME", "");

    /// <summary>
    /// Always a dot and two decimals, e.g. 12.5 → "12.50".
    /// </summary>
    public static void ShowTotal(double total) =>
        Show("TOTAL", total.ToString("0.00", CultureInfo.InvariantCulture));

    /// <summary>Clears the display and writes two lines, the second right-aligned.</summary>
    private static void Show(string line1, string line2)
    {
        lock (Gate)
        {
            // Writes are dropped silently while the display is not open.
            if (_port == null || !_port.IsOpen) return;
            try
            {
                // The first line is padded to 20 so the second starts on the next row. The second
                // is right-aligned, e.g. "TOTAL" then 15 spaces and "12.50".
                _port.Write("\x0C" + Fit(line1).PadRight(Width) + Fit(line2).PadLeft(Width));
            }
            catch (Exception ex)
            {
                // A failed write, such as the 500 ms timeout, closes the port. Only Open or
                // Reconnect brings it back.
                ClosePort();
                SetStatus(CustomerDisplayStatus.Error, $"انقطع الاتصال بشاشة العميل ({_portName}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Longer text is cut to its first 20 characters.
    /// </summary>
    private static string Fit(string text) => text.Length > Width ? text[..Width] : text;

    private static void ClosePort()
    {
        // Dispose still runs when Close throws.
        try { _port?.Close(); } catch { /* already gone */ }
        _port?.Dispose();
        _port = null;
    }

    /// <summary>
    /// Called both under Gate and, from ErrorReceived, without it.
    /// </summary>
    private static void SetStatus(CustomerDisplayStatus status, string message)
    {
        Status = status;
        StatusMessage = message;
        StatusChanged?.Invoke();
    }
}
