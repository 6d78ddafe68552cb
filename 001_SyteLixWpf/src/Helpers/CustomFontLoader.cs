/*
 * Registers each .ttf and .otf file directly inside a folder as a font private to the current
 * process through the GDI font functions, and can remove the same files again. Both methods scan
 * the folder the same way and pass the same flag. Calling UnloadFontsFromFolder with the path
 * given to LoadFontsFromFolder therefore releases what was added, as long as the folder's files
 * have not changed in between.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Runtime.InteropServices;

namespace SyteLix.Wpf.Helpers
{
    public static class CustomFontLoader
    {
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AddFontResourceEx(string lpFileName, uint fl, IntPtr pdv);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool RemoveFontResourceEx(string lpFileName, uint fl, IntPtr pdv);

        /// <summary>
        /// FR_PRIVATE keeps the added fonts visible only to this process. Removal passes the same
        /// flag because GDI expects it to match the one used when the font was added.
        /// </summary>
        private const uint FR_PRIVATE = 0x10;
        private const uint FR_NOT_ENUM = 0x20;

        public static void LoadFontsFromFolder(string fontsFolderPath)
        {
            // A missing folder makes the call do nothing instead of throwing.
            if (!Directory.Exists(fontsFolderPath))
                return;

            var fontFiles = Directory.GetFiles(fontsFolderPath, "*.ttf");
            var otfFiles = Directory.GetFiles(fontsFolderPath, "*.otf");

            foreach (var fontFile in fontFiles)
            {
                AddFontResourceEx(fontFile, FR_PRIVATE, IntPtr.Zero);
            }

            foreach (var fontFile in otfFiles)
            {
                AddFontResourceEx(fontFile, FR_PRIVATE, IntPtr.Zero);
            }
        }

        public static void UnloadFontsFromFolder(string fontsFolderPath)
        {
            if (!Directory.Exists(fontsFolderPath))
                return;

            var fontFiles = Directory.GetFiles(fontsFolderPath, "*.ttf");
            var otfFiles = Directory.GetFiles(fontsFolderPath, "*.otf");

            foreach (var fontFile in fontFiles)
            {
                RemoveFontResourceEx(fontFile, FR_PRIVATE, IntPtr.Zero);
            }

            foreach (var fontFile in otfFiles)
            {
                RemoveFontResourceEx(fontFile, FR_PRIVATE, IntPtr.Zero);
            }
        }
    }
}
