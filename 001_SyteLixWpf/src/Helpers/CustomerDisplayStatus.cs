/*
 * Four states with fixed values 0 to 3: Off, Connecting, Connected and Error.
 */
namespace SyteLix.Wpf.Helpers
{
    public enum CustomerDisplayStatus
    {
        Off = 0,
        Connecting = 1,
        Connected = 2,
        Error = 3
    }
}
