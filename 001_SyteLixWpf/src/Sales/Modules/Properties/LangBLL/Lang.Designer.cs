namespace Sales.Modules.Properties.LangBLL {
    /// <summary>
    ///   قالب تصنيف تم إنشاؤه بواسطة الفئة StronglyTypedResourceBuilder
    ///   باستخدام أداة مثل ResGen أو Visual Studio.
    ///   لإضافة أو إزالة عضو، قم بتحرير ملف .ResX ثم أعد تشغيل ResGen
    ///   باستخدام الخيار /str أو أعد بناء مشروع VS الخاص بك.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Lang {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Lang() {
        }
        
        /// <summary>
        ///   إرجاع مثيل ResourceManager المخزن مؤقتًا المستخدم بواسطة هذه الفئة.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Sales.Modules.Properties.LangBLL.Lang", typeof(Lang).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   يتجاوز خاصية CurrentUICulture الخاصة بمؤشر الترابط الحالي لجميع
        ///   عمليات البحث عن الموارد باستخدام فئة القالب القوي هذه.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب الادمن.
        /// </summary>
        public static string Admin_Tap {
            get {
                return ResourceManager.GetString("Admin_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الفرع.
        /// </summary>
        public static string Branch {
            get {
                return ResourceManager.GetString("Branch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ مخزن.
        /// </summary>
        public static string Branshes_Tap {
            get {
                return ResourceManager.GetString("Branshes_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب العملاء.
        /// </summary>
        public static string Clients_Tap {
            get {
                return ResourceManager.GetString("Clients_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ انشاء الكود.
        /// </summary>
        public static string Code_Create {
            get {
                return ResourceManager.GetString("Code_Create", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تعديل.
        /// </summary>
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب المصاريف.
        /// </summary>
        public static string Expenses_Tap {
            get {
                return ResourceManager.GetString("Expenses_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب المالية.
        /// </summary>
        public static string Finance_Tap {
            get {
                return ResourceManager.GetString("Finance_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب المخزن.
        /// </summary>
        public static string Inventory_Tap {
            get {
                return ResourceManager.GetString("Inventory_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب الاصناف.
        /// </summary>
        public static string Items_Tap {
            get {
                return ResourceManager.GetString("Items_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الغاء تكرار الباركود.
        /// </summary>
        public static string Itm_BarcodCopy {
            get {
                return ResourceManager.GetString("Itm_BarcodCopy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الباركود.
        /// </summary>
        public static string Itm_Barcode {
            get {
                return ResourceManager.GetString("Itm_Barcode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ سعر الشراء.
        /// </summary>
        public static string Itm_BuyPrice {
            get {
                return ResourceManager.GetString("Itm_BuyPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تاريخ الصلاحية.
        /// </summary>
        public static string Itm_ExprDate {
            get {
                return ResourceManager.GetString("Itm_ExprDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ ضريبة مدخلة.
        /// </summary>
        public static string Itm_InTax {
            get {
                return ResourceManager.GetString("Itm_InTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ اسم الصنف.
        /// </summary>
        public static string Itm_ItemName {
            get {
                return ResourceManager.GetString("Itm_ItemName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ أقل سعر بيع.
        /// </summary>
        public static string Itm_MinPrice {
            get {
                return ResourceManager.GetString("Itm_MinPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ ملاحظات.
        /// </summary>
        public static string Itm_Note {
            get {
                return ResourceManager.GetString("Itm_Note", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ سعر البيع.
        /// </summary>
        public static string Itm_Price {
            get {
                return ResourceManager.GetString("Itm_Price", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ السعر شامل الضريبة.
        /// </summary>
        public static string Itm_PriceIncludeTax {
            get {
                return ResourceManager.GetString("Itm_PriceIncludeTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تاريخ الانتاج.
        /// </summary>
        public static string Itm_ProdDate {
            get {
                return ResourceManager.GetString("Itm_ProdDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الكمية الحالية.
        /// </summary>
        public static string Itm_Qty {
            get {
                return ResourceManager.GetString("Itm_Qty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ حفظ.
        /// </summary>
        public static string Itm_Save {
            get {
                return ResourceManager.GetString("Itm_Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ حفظ و طباعة.
        /// </summary>
        public static string Itm_Save_Print {
            get {
                return ResourceManager.GetString("Itm_Save_Print", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ بحث عن الصنف.
        /// </summary>
        public static string Itm_Search {
            get {
                return ResourceManager.GetString("Itm_Search", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الضريبة.
        /// </summary>
        public static string Itm_Tax {
            get {
                return ResourceManager.GetString("Itm_Tax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الوحدة.
        /// </summary>
        public static string Itm_Unit {
            get {
                return ResourceManager.GetString("Itm_Unit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ القسم الرئيسي.
        /// </summary>
        public static string Main_Cat {
            get {
                return ResourceManager.GetString("Main_Cat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الرئيسية.
        /// </summary>
        public static string MainM {
            get {
                return ResourceManager.GetString("MainM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ جديد.
        /// </summary>
        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ طباعة الباركود.
        /// </summary>
        public static string Print_Code {
            get {
                return ResourceManager.GetString("Print_Code", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب المشتريات.
        /// </summary>
        public static string Purchases_Tap {
            get {
                return ResourceManager.GetString("Purchases_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تحديث.
        /// </summary>
        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب التقارير.
        /// </summary>
        public static string Reports_Tap {
            get {
                return ResourceManager.GetString("Reports_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ الغاء فاتورة.
        /// </summary>
        public static string SalBill_Delete {
            get {
                return ResourceManager.GetString("SalBill_Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ خصم.
        /// </summary>
        public static string SalBill_Discount {
            get {
                return ResourceManager.GetString("SalBill_Discount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ فاتورة جديدة.
        /// </summary>
        public static string SalBill_New {
            get {
                return ResourceManager.GetString("SalBill_New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ سداد.
        /// </summary>
        public static string SalBill_Pay {
            get {
                return ResourceManager.GetString("SalBill_Pay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ طباعة الفاتورة.
        /// </summary>
        public static string SalBill_Print {
            get {
                return ResourceManager.GetString("SalBill_Print", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ حفظ فاتورة.
        /// </summary>
        public static string SalBill_Save {
            get {
                return ResourceManager.GetString("SalBill_Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ بحث عن الصنف.
        /// </summary>
        public static string SalBill_Search_Item {
            get {
                return ResourceManager.GetString("SalBill_Search_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تعليق فاتورة.
        /// </summary>
        public static string SalBill_Susbend {
            get {
                return ResourceManager.GetString("SalBill_Susbend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب المبيعات.
        /// </summary>
        public static string Sales_Tap {
            get {
                return ResourceManager.GetString("Sales_Tap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ بحث.
        /// </summary>
        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ القسم الفرعي.
        /// </summary>
        public static string Sub_Cat {
            get {
                return ResourceManager.GetString("Sub_Cat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ المورد.
        /// </summary>
        public static string Supplier {
            get {
                return ResourceManager.GetString("Supplier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   يبحث عن سلسلة مترجمة مشابهة لـ تبويب الموردين.
        /// </summary>
        public static string Supplier_Tap {
            get {
                return ResourceManager.GetString("Supplier_Tap", resourceCulture);
            }
        }
    }
}
