using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Import;

public interface IStockItemRepository
{
    /// <summary>
    /// True حين يعمل النظام بقاعدة بيانات SQLite محلية (وضع الأوفلاين).
    /// </summary>
    bool IsOfflineMode { get; }

    // Add single item
    Task AddAsync(StockItem item);

    /// <summary>
    /// تطبيق حركة على أرصدة الأصناف من فاتورة المبيعات/المشتريات/المرتجع.
    /// direction: In = شراء/مرتجع مبيع, Out = بيع/مرتجع شراء.
    /// </summary>
    Task ApplyStockMovementAsync(
        IEnumerable<StockMovementLine> lines,
        StockDirection direction,
        string? modifiedBy = null,
        bool save = false);

    /// <summary>
    /// كل حركات صنف معيّن مع الرصيد المتحرك.
    /// from/to: حصر العرض في المدى.
    /// </summary>
    Task<List<StockMovementDto>> GetItemHistoryAsync(long itemId, DateTime? from = null, DateTime? to = null);

    /// <summary>إضافة سجل "صنف جديد مضاف" يدوياً؛ يرجع معرّف السطر.</summary>
    Task<long> AddItemAdditionAsync(string name, string? addedBy = null);

    /// <summary>حذف سجل أصناف مضافة بمعرّفه.</summary>
    Task<bool> DeleteItemAdditionAsync(long id);

    /// <summary>كل سجلات "الأصناف المضافة".</summary>
    Task<List<ItemAdditionDto>> GetItemAdditionsAsync();

    /// <summary>
    /// استبدال كل الأصناف (StockItem) من قائمة صفوف مستوردة.
    /// progress: تقرير تقدّم اختياري.
    /// </summary>
    Task<ItemsImportResult> ReplaceAllItemsFromImportAsync(
        IReadOnlyList<ImportedItemRow> rows,
        ItemsImportOptions options,
        IProgress<string>? progress = null);

    /// <summary>تطبيق إجراء واحد على عدة أصناف بدفعة واحدة.</summary>
    Task<int> BulkUpdateItemsAsync(IReadOnlyCollection<long> ids, BulkItemAction action);

    // Delete all items
    Task ClearAsync();

    // Get package item data by barcode/code
    Task<ItemDto?> GetItemPackageByCodeAsync(string code, bool weightItems, int weightBarcodeType = 0);

    // Search items by code or name for cashier UI
    Task<List<ItemDto>> SearchByCodeOrNameAsync(string keyword, int take = 50);

    // Get all active, non-deleted items (needed for recalculating package amounts after tax change)
    Task<List<ItemDto>> GetAllActiveAsync();




    /// <summary>
    /// Three bulk paths exist because the backing store is either SQL Server or SQLite; see
    /// IsOfflineMode.
    /// </summary>
    Task BulkInsertAsync(List<StockItem> items);

    Task BulkInsertSqlServer(List<StockItem> items);

    Task BulkInsertSqlite(List<StockItem> items);






    /// <summary>
    /// Items still waiting to be synced; MarkItemsAsSyncedAsync clears the flag on the ones that
    /// were sent.
    /// </summary>
    Task<List<ItemDto>> GetAllNotSyncedAsync();
    Task<bool> SaveLocalItemAsync(LocalStockItemDto dto);
    Task<string> GenerateNextItemCodeAsync();

    Task<LocalStockItemDto?> GetLocalItemByCodeAsync(string itemCode);

    // Check if item code already exists for another item
    Task<LocalStockItemDto?> IsItemCodeExistsAsync(string itemCode, Guid currentGId);

    // تحديث فقط الـ GId للصنف الموجود
    Task UpdateGIdAsync(long id, Guid gId);

    // Mark multiple items as synced
    Task<int> MarkItemsAsSyncedAsync(List<ItemDto> items);
    /// <summary>
    /// Items whose sync failed are kept apart from the ones not yet synced.
    /// </summary>
    Task<List<ItemDto>> GetAllSyncedErrorAsync();
    /// <summary>
    /// Returns a nullable long, so null means no movement was found for the item other than
    /// currentGId.
    /// </summary>
    Task<long?> IsItemmovmentExistsAsync(long ItemId, Guid currentGId);
    Task<int> CountAsync();
    Task<List<ItemDto>> GetItemsByCategoryAsync(long categoryId);

    /// <summary>
    /// حذف صنف من القاعدة المحلية فقط.
    /// يرجع false إذا لم يُوجد الصنف.
    /// </summary>
    Task<bool> DeleteLocalItemAsync(long itemId);
}
