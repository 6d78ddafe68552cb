namespace SyteLix.Data.Helpers
{
    /// <summary>
    /// ملاحظة فحص واحدة على عملية أو فاتورة - يعرضها الـ UI بشكل موحّد.
    /// </summary>
    public class BillAuditIssue
    {
        /// <summary>مستوى الخطورة (مطابق - تحذير - خطأ - معلومة).</summary>
        public AuditLevel Level { get; set; }

        /// <summary>أيقونة موجزة حسب المستوى (للعرض داخل النافذة).</summary>
        public string Icon
        {
            // Any level other than Error, Warning or Info, including Ok, shows the check mark, so
            // a new enum member falls through to it unless a case is added.
            get
            {
                switch (Level)
                {
                    // Order of cases does not matter here; each level maps to exactly one symbol.
                    case AuditLevel.Error: return "⛔";
                    case AuditLevel.Warning: return "⚠";
                    case AuditLevel.Info: return "ℹ";
                    default: return "✓";
                }
            }
        }

        /// <summary>عنوان موجز يحدد طبيعة الملاحظة.</summary>
        public string Title { get; set; } = "";

        /// <summary>تفاصيل الملاحظة.</summary>
        public string Details { get; set; } = "";
    }
}
