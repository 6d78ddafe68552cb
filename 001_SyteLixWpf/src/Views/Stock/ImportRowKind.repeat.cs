/*
 * Declares the seven states an import row can be in, Ready through Failed.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SyteLix.Wpf.Views.Stock
{
    public enum ImportRowKind
    {
        Ready,
        Invalid,
        Duplicate,
        Processing,
        Added,
        Updated,
        Failed
    }
}
