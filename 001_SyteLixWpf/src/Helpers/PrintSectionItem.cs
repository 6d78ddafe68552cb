/*
 * Represents one bill section that the user can tick or untick for printing. IsSelected starts as
 * true and raises PropertyChanged on every set, even when the value does not change, so bound
 * checkboxes stay in sync.
 */
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// عنصر من عناصر الفاتورة يمكن اختياره أو إلغاء اختياره.
/// </summary>
public class PrintSectionItem : INotifyPropertyChanged
{
    public string Key { get; set; }
    public string DisplayName { get; set; }
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
