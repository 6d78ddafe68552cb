using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SyteLix.Wpf.Services;

/// <summary>
/// نوع الرسالة التنبيهية.
/// </summary>
public enum UpdateNoticeKind { Info, Success, Warning, Error }
