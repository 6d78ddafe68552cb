using System.IO;

namespace SyteLix.Wpf.Helpers;

/// <summary>قراءة ملف شعار الفرع.</summary>
public static class BranchLogoHelper
{
    /// <summary>
    /// The logo file's bytes; a relative path is taken from the program folder. Null when the path
    /// is empty or the file can't be read.
    /// </summary>
    public static byte[] ReadLogoFile(string imgUrl)
    {
        if (string.IsNullOrWhiteSpace(imgUrl)) return null;
        try
        {
            var path = imgUrl.Trim();
            if (!Path.IsPathRooted(path)) path = Path.Combine(AppContext.BaseDirectory, path);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch
        {
            return null;
        }
    }
}
