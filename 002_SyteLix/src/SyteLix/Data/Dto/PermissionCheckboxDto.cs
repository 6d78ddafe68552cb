/*
 * One permission shown as a checkbox: PermissionKey identifies it, DisplayName and DisplayOrder
 * place it in a list, and IsAllowed raises a notification on every assignment, even when the value
 * is unchanged.
 */
using GalaSoft.MvvmLight;

namespace SyteLix.Data.Dto
{
    public class PermissionCheckboxDto : ObservableObject
    {
        private bool _isAllowed;

        public string PermissionKey { get; set; }
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }

        public bool IsAllowed
        {
            get => _isAllowed;
            set { _isAllowed = value; RaisePropertyChanged(nameof(IsAllowed)); }
        }
    }
}
