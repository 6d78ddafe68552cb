/*
 * Holds the signed-in user as a static CurrentUserDto. SetUser replaces it with a new object and
 * Clear sets it to null, so readers must handle null.
 */
using SyteLix.Data.Dto;
using System.Windows;
using System.Windows.Interop;


namespace SyteLix.Wpf.Helpers;

#nullable enable
public static class SessionService
{
    public static CurrentUserDto? CurrentUser { get; private set; }
    public static bool IsSetupMode { get; set; }
   
    public static void SetUser(long id, string userName, string fullName)
    {
        CurrentUser = new CurrentUserDto
        {
            Id = id,
            UserName = userName,
            FullName = fullName
        };
    }

    public static void Clear()
    {
        CurrentUser = null;
    }
}
