/*
 * Exposes four status icons from the Stores assembly's image resources as pack-URI bitmaps. Each
 * property access constructs a new BitmapImage instead of returning a shared one.
 */
using System.Windows.Media.Imaging;

namespace SyteLix.Wpf.Helpers;

public static class ImagesPaths
{
    public static BitmapImage INCORRECT => new BitmapImage(new Uri("/Stores;component/Resources/Images/InCorrect.png", UriKind.Relative));
    public static BitmapImage WARNING => new BitmapImage(new Uri("/Stores;component/Resources/Images/Warning.png", UriKind.Relative));
    public static BitmapImage Question => new BitmapImage(new Uri("/Stores;component/Resources/Images/Question.png", UriKind.Relative));
    public static BitmapImage CORRECT => new BitmapImage(new Uri("/Stores;component/Resources/Images/Correct.png", UriKind.Relative));

}
