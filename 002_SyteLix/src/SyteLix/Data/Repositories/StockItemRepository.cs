using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Extensions;
using SyteLix.Data.Helpers;
using SyteLix.Data.Import;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// Implements IStockItemRepository. The interface's BulkInsertSqlServer and BulkInsertSqlite
    /// are implemented explicitly further down and forward to the private methods of the same
    /// names.
    /// </summary>
    public class StockItemRepository : IStockItemRepository
    {
        /// <summary>
        /// A single context is shared by every method. The repository never disposes it, so the
        /// caller owns its lifetime.
        /// </summary>
        private readonly SyteLixContext _context;

        public StockItemRepository(SyteLixContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Reads the static StockSyncMode.IsOffline on every access, so it reflects the current
        /// global mode rather than a value captured at construction.
        /// </summary>
        public bool IsOfflineMode => StockSyncMode.IsOffline;

        /// <summary>
        /// Delegates to StockMover.ApplyAsync with this context, the move type fixed to
        /// ManualAdjust, and modifiedBy passed through.
        /// </summary>
        public Task ApplyStockMovementAsync(IEnumerable<StockMovementLine> lines,
            StockDirection direction, string? modifiedBy = null, bool save = false)
            => StockMover.ApplyAsync(_context, lines, direction,
                StockMoveType.ManualAdjust, modifiedBy: modifiedBy);

        /// <summary>
        /// Delegates to StockHistory with this context; a null from or to bound is passed along
        /// unchanged.
        /// </summary>
        public Task<List<StockMovementDto>> GetItemHistoryAsync(long itemId,
            DateTime? from = null, DateTime? to = null)
            => StockHistory.GetItemHistoryAsync(_context, itemId, from, to);

        private const double ImportVatRate = 0.15;

        /// <summary>
        /// بعد هذا العدد بدون إدخال ولا صنف واحد = الجدول عاطل.
        /// يوقف الاستيراد بدل ما يفشل 300 ألف صنف واحد واحد.
        /// </summary>
        private const int ImportAbortAfterFailures = 500;
        #region استيراد الأصناف من برنامج قديم

        /// <summary>
        /// The three item-addition methods forward to ItemAdditionsStore with this repository's
        /// context and do not check their arguments here.
        /// </summary>
        public Task<List<ItemAdditionDto>> GetItemAdditionsAsync()
            => ItemAdditionsStore.GetActiveAsync(_context);

        public Task<long> AddItemAdditionAsync(string name, string? addedBy = null)
            => ItemAdditionsStore.AddAsync(_context, name, addedBy);

        public Task<bool> DeleteItemAdditionAsync(long id)
            => ItemAdditionsStore.DeleteAsync(_context, id);

        /// <summary>
        /// Only stages the entity in the change tracker. Nothing reaches the database until
        /// SaveAsync, or another SaveChangesAsync on the same context, runs.
        /// </summary>
        public async Task AddAsync(StockItem item)
        {
           await _context.StockItems.AddAsync(item);
        }

        public async Task SaveAsync()
        {
            // FixNullValues is applied to the tracked entities before saving; the other methods in
            // this repository that call SaveChangesAsync directly do not call it.
            _context.FixNullValues();
           await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Chooses the insert path by provider: SqlBulkCopy on a separate connection for SQL
        /// Server, chunked EF saves in one transaction for SQLite. Any other provider gets
        /// NotSupportedException.
        /// </summary>
        public Task BulkInsertAsync(List<StockItem> items)
        {
            if (_context.Database.IsSqlServer())
                return BulkInsertSqlServer(items);
            if (_context.Database.IsSqlite())
                return BulkInsertSqlite(items);
            throw new NotSupportedException();
        }

        private async Task BulkInsertSqlite(List<StockItem> items)
        {
            // The transaction spans every chunk, so if any chunk fails nothing has been committed
            // when the transaction is disposed.
            using var transaction = await _context.Database.BeginTransactionAsync();
            // Chunks of 1000 keep the tracked set small; for example, 2500 items become saves of
            // 1000, 1000 and 500.
            foreach (var chunk in items.Chunk(1000))
            {
                await _context.StockItems.AddRangeAsync(chunk);
                _context.FixNullValues();
                await _context.SaveChangesAsync();
                // Clearing after each save stops saved entities from piling up, so each
                // SaveChanges only scans the current chunk.
                _context.ChangeTracker.Clear();
            }
            await transaction.CommitAsync();
        }

        private async Task BulkInsertSqlServer(List<StockItem> items)
        {
            // Opens a separate SqlConnection from the context's connection string, so this copy
            // runs outside any transaction the context has open.
            using var connection = new SqlConnection(_context.Database.GetConnectionString());
            await connection.OpenAsync();
            // BulkCopyTimeout 0 removes the time limit. Rows go to StockItems in batches of 5000,
            // and because no column mappings are added, columns are matched by ordinal.
            using var bulkCopy = new SqlBulkCopy(connection)
            {
                DestinationTableName = "StockItems",
                BatchSize = 5000,
                BulkCopyTimeout = 0
            };
            // Nulls are fixed on the list itself, because this path bypasses the context's change
            // tracker.
            EntityExtensions.FixNullValues(items);
            // DataTableHelper fixes the column layout, which must line up with the table's column
            // order for the ordinal mapping.
            DataTable table = DataTableHelper.ToDataTable(items);
            await bulkCopy.WriteToServerAsync(table);
        }

        /// <summary>
        /// Counts every row, soft-deleted ones included, since no IsDeleted filter is applied.
        /// </summary>
        public async Task<int> CountAsync()
        {
            return await _context.StockItems.CountAsync();
        }

        public async Task ClearAsync()
        {
            // SQL Server truncates the table, which also reseeds the identity. SQLite deletes
            // every row through ExecuteDeleteAsync. Any other provider falls through and nothing
            // is removed.
            if (_context.Database.IsSqlServer())
                await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE StockItems");
            else if (_context.Database.IsSqlite())
                await _context.StockItems.ExecuteDeleteAsync();
        }

        /// <summary>
        /// يستبدل كل الأصناف بالأصناف المستوردة: يجهز الوحدات والأصناف، يتحقق من كل صف،
        /// ثم يمسح القديم ويدخل الجديد في معاملة واحدة.
        /// </summary>
        public async Task<ItemsImportResult> ReplaceAllItemsFromImportAsync(
            IReadOnlyList<ImportedItemRow> rows, ItemsImportOptions options,
            IProgress<string>? progress = null)
        {
            // Per-row conversion and validation errors are collected in result.Failed instead of
            // stopping the import, so the final insert count can be lower than rows.Count.
            var result = new ItemsImportResult();
            // Null or empty input returns an empty result without touching the database.
            if (rows == null || rows.Count == 0)
                return result;
            // A null options object becomes defaults, so ToImportedEntity never receives null
            // options.
            options ??= new ItemsImportOptions();

            progress?.Report("جار تجهيز الوحدات...");
            // Built before anything is deleted, so existing unit ids are read from the rows about
            // to be replaced.
            Dictionary<string, long> packageIds = await BuildPackageMapAsync(rows);

            progress?.Report($"جار تجهيز {rows.Count:N0} صنف...");
            // One timestamp is shared by every imported row's AddDate and ModifyDate.
            DateTime now = DateTime.Now;
            var entities = new List<StockItem>(rows.Count);
            foreach (var r in rows)
            {
                try
                {
                    entities.Add(ToImportedEntity(r, options, packageIds, now));
                }
                catch (Exception ex)
                {
                    // Failures here come from ToImportedEntity, for example a Convert.ChangeType
                    // failure inside SetNum. The row is reported and skipped.
                    result.Failed.Add(new ImportIssue(r.Code, r.Name, "بيانات غير صالحة: " + ex.Message));
                }
            }

            // Drops whatever the context was tracking, since the rows are about to be replaced by
            // raw commands outside EF.
            _context.ChangeTracker.Clear();

            bool isSqlServer = _context.Database.IsSqlServer();
            // The provider check runs before the connection is opened. An unsupported provider
            // therefore fails after only the package-map query has run.
            if (!isSqlServer && !_context.Database.IsSqlite())
                throw new NotSupportedException("نوع قاعدة البيانات غير مدعوم للاستيراد");

            // Reuses the context's own connection. opened records whether this method opened it,
            // so the finally block closes only a connection it opened and leaves a caller's open
            // connection as it was.
            var conn = _context.Database.GetDbConnection();
            bool opened = false;
            if (conn.State != ConnectionState.Open)
            {
                await conn.OpenAsync();
                opened = true;
            }

            try
            {
                // The column map is read from the live database on every import, so the physical
                // schema decides which columns are written.
                BulkMap map = await GetBulkMapAsync(conn, isSqlServer);

                var valid = new List<StockItem>(entities.Count);
                // Length checks run before any deletion. Items that fail are reported by column
                // name and left out of valid, so they never reach the insert.
                foreach (var e in entities)
                {
                    string? error = ValidateForInsert(e, map);
                    if (error == null)
                        valid.Add(e);
                    else
                        result.Failed.Add(new ImportIssue(e.ItemCode ?? "", e.ItemName ?? "", error));
                }

                // The cast holds because the EF SQL Server provider works over
                // Microsoft.Data.SqlClient connections.
                if (isSqlServer)
                    await ReplaceAllSqlServerAsync((SqlConnection)conn, valid, map, progress, result);
                else
                    await ReplaceAllSqliteAsync(conn, valid, map, progress, result);
            }
            finally
            {
                if (opened)
                    await conn.CloseAsync();
                // Clearing again in finally drops anything tracked during the run, including when
                // an exception escapes.
                _context.ChangeTracker.Clear();
            }

            return result;
        }

        /// <summary>
        /// يبني خريطة اسم الوحدة ← رقمها: الوحدات الموجودة تحتفظ بأرقامها،
        /// والوحدات الجديدة من الملف تأخذ أرقاماً بعد أكبر رقم موجود.
        /// </summary>
        private async Task<Dictionary<string, long>> BuildPackageMapAsync(IReadOnlyList<ImportedItemRow> rows)
        {
            // Keys use ordinal comparison, so "Box" and "box" get separate ids. Existing rows with
            // a null, non-numeric or non-positive PackageId are skipped, and when one name appears
            // with several ids, the first one read wins. Example: existing Kg→3 and Box→7 give
            // maxId 7; file units Box, Piece and Carton then map to Box→7, Piece→8 and Carton→9.
            var map = new Dictionary<string, long>(StringComparer.Ordinal);

            // Takes distinct name/id pairs rather than names, so a name stored with two ids yields
            // two entries; the loop below keeps the first.
            var existing = await _context.StockItems
                .AsNoTracking()
                .Where(x => x.PackageName != null && x.PackageName != "")
                .Select(x => new { x.PackageName, x.PackageId })
                .Distinct()
                .ToListAsync();

            long maxId = 0;
            foreach (var p in existing)
            {
                // PackageId is boxed and converted with Convert.ToInt64 under invariant culture.
                // If the conversion throws, that row is skipped instead of failing the import.
                object? raw = p.PackageId;
                if (raw == null) continue;

                long id;
                try
                {
                    id = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                }
                catch
                {
                    continue;
                }

                if (id <= 0) continue;

                // maxId takes every valid id, including ids whose name is already mapped, so new
                // ids are always above any existing one.
                maxId = Math.Max(maxId, id);
                // Stored names are trimmed before they become keys; units from the file are used
                // as keys exactly as they arrive.
                string name = p.PackageName.Trim();
                if (!map.ContainsKey(name))
                    map[name] = id;
            }

            // Blank and whitespace-only units are skipped, and each distinct unit that is not
            // already mapped gets the next id.
            foreach (var unit in rows.Select(r => r.Unit).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct())
            {
                if (!map.ContainsKey(unit))
                    map[unit] = ++maxId;
            }

            return map;
        }

        /// <summary>
        /// Builds an untracked StockItem from one imported row. It gets a fresh GId, flags marking
        /// it as locally inserted, updated and unsynced, zero opening and current quantities, and
        /// the options' branch, store and year. Each Included flag is forced false when its tax is
        /// not applied, matching SplitTax, which ignores included in that case.
        /// </summary>
        private static StockItem ToImportedEntity(ImportedItemRow r, ItemsImportOptions o,
            Dictionary<string, long> packageIds, DateTime now)
        {
            var e = new StockItem
            {
                GId = Guid.NewGuid(),
                ItemCode = r.Code,
                ItemName = r.Name,
                PackageName = r.Unit ?? "",
                IsSellTaxApplied = o.IsSellTaxApplied,
                IsSellTaxIncluded = o.IsSellTaxApplied && o.IsSellTaxIncluded,
                IsBuyTaxApplied = o.IsBuyTaxApplied,
                IsBuyTaxIncluded = o.IsBuyTaxApplied && o.IsBuyTaxIncluded,
                IsStockRequired = o.IsStockRequired,
                BranchName = o.BranchName ?? "",
                StoreName = o.StoreName ?? "",
                IsDeleted = false,
                Issync = false,
                IsUpdated = true,
                Localinserted = true,
                AddDate = now,
                ModifyDate = now
            };

            double sell = r.SellPrice;
            // Example: with sell tax applied and included, 115 gives 115 with tax, 100 without and
            // a tax value of 15. Excluded, 100 gives 115, 100 and 15. Not applied, 100 gives 100,
            // 100 and 0.
            var (sellWithTax, sellNoTax) = SplitTax(sell, o.IsSellTaxApplied, o.IsSellTaxIncluded);
            // Numeric fields are set through SetNum by name, so each value is converted to
            // whatever numeric type the entity property declares.
            SetNum(e, "DisplaySellPrice", sell);
            SetNum(e, "SellPriceWithTax", sellWithTax);
            SetNum(e, "SellPriceNoTax", sellNoTax);
            SetNum(e, "SellPriceTaxVal", Math.Round(sellWithTax - sellNoTax, 4));

            // Buy prices are split the same way, but no buy tax-value field is written.
            double buy = r.LastBuyPrice;
            var (buyWithTax, buyNoTax) = SplitTax(buy, o.IsBuyTaxApplied, o.IsBuyTaxIncluded);
            SetNum(e, "DisplayBuyPrice", buy);
            SetNum(e, "BuyPriceWithTax", buyWithTax);
            SetNum(e, "BuyPriceNoTax", buyNoTax);

            SetNum(e, "OpeningQuantity", 0);
            SetNum(e, "CurrentQuantity", 0);

            // PackageId keeps its default when the unit is blank. Otherwise the id comes from
            // BuildPackageMapAsync's map, keyed by the unit exactly as given.
            if (!string.IsNullOrWhiteSpace(r.Unit) && packageIds.TryGetValue(r.Unit, out long packageId))
                SetNum(e, "PackageId", packageId);

            SetNum(e, "BranchId", o.BranchId);
            SetNum(e, "StoreId", o.StoreId);
            SetNum(e, "Year", o.Year);
            return e;
        }

        /// <summary>
        /// Returns the pair (with tax, without tax) at a 15% rate, rounding only the computed side
        /// to 4 decimals. When tax is not applied, both sides equal the price and included is
        /// ignored. Example: included 100 gives (100, 86.9565); excluded 100 gives (115, 100).
        /// </summary>
        private static (double WithTax, double NoTax) SplitTax(double price, bool applied, bool included)
        {
            if (!applied)
                return (price, price);
            return included
                ? (price, Math.Round(price / 1.15, 4))
                : (Math.Round(price * 1.15, 4), price);
        }

        /// <summary>
        /// تعديل جماعي: يطبّق الإجراء على الأصناف المحددة ويعيد احتساب أسعارها مع/بدون ضريبة
        /// كما في الاستيراد، ويعلّم ما تغيّر منها للمزامنة. يحفظ الكل مرة واحدة، ويرجع عدد ما تغيّر.
        /// </summary>
        public async Task<int> BulkUpdateItemsAsync(IReadOnlyCollection<long> ids, BulkItemAction action)
        {
            // Returns 0 for null or empty ids without querying. Duplicate ids are collapsed and
            // soft-deleted items are not loaded, so the count covers only live items whose flags
            // actually changed. One SaveChangesAsync at the end writes every change.
            if (ids == null || ids.Count == 0)
                return 0;

            var idList = ids.Distinct().ToList();
            var items = await _context.StockItems
                .Where(x => !x.IsDeleted && idList.Contains(x.Id))
                .ToListAsync();

            var now = DateTime.Now;
            int changed = 0;
            foreach (var item in items)
            {
                // Snapshot of the five flags any action can touch. Comparing against it below
                // skips items the action leaves as they were, such as ToStock on an item that
                // already requires stock.
                var before = (item.IsStockRequired, item.IsSellTaxApplied, item.IsSellTaxIncluded,
                    item.IsBuyTaxApplied, item.IsBuyTaxIncluded);
                // An action value outside these cases changes no flag, so the comparison below
                // skips the item.
                switch (action)
                {
                    case BulkItemAction.ToStock: item.IsStockRequired = true; break;
                    case BulkItemAction.ToService: item.IsStockRequired = false; break;
                    // Tax-included is always set together with tax-applied, so no action leaves an
                    // item included but not applied.
                    case BulkItemAction.SellTaxIncluded: (item.IsSellTaxApplied, item.IsSellTaxIncluded) = (true, true); break;
                    case BulkItemAction.SellTaxExcluded: (item.IsSellTaxApplied, item.IsSellTaxIncluded) = (true, false); break;
                    case BulkItemAction.SellNotTaxable: (item.IsSellTaxApplied, item.IsSellTaxIncluded) = (false, false); break;
                    case BulkItemAction.BuyTaxIncluded: (item.IsBuyTaxApplied, item.IsBuyTaxIncluded) = (true, true); break;
                    case BulkItemAction.BuyTaxExcluded: (item.IsBuyTaxApplied, item.IsBuyTaxIncluded) = (true, false); break;
                    case BulkItemAction.BuyNotTaxable: (item.IsBuyTaxApplied, item.IsBuyTaxIncluded) = (false, false); break;
                }
                if (before == (item.IsStockRequired, item.IsSellTaxApplied, item.IsSellTaxIncluded,
                        item.IsBuyTaxApplied, item.IsBuyTaxIncluded))
                    continue;

                // Prices are recomputed from the display prices with the new flags, as in the
                // import. Example: switching sell to excluded with DisplaySellPrice 100 gives 115
                // with tax, 100 without and 15 tax.
                var (sellWithTax, sellNoTax) = SplitTax(item.DisplaySellPrice, item.IsSellTaxApplied, item.IsSellTaxIncluded);
                item.SellPriceWithTax = sellWithTax;
                item.SellPriceNoTax = sellNoTax;
                item.SellPriceTaxVal = Math.Round(sellWithTax - sellNoTax, 4);
                (item.BuyPriceWithTax, item.BuyPriceNoTax) = SplitTax(item.DisplayBuyPrice, item.IsBuyTaxApplied, item.IsBuyTaxIncluded);

                // These flags put the item back into GetAllNotSyncedAsync's result set.
                item.Issync = false;
                item.IsUpdated = true;
                item.Localinserted = true;
                item.ModifyDate = now;
                changed++;
            }

            // Called even when nothing changed; EF then has no pending changes to write.
            await _context.SaveChangesAsync();
            return changed;
        }

        /// <summary>يضبط خاصية رقمية بالاسم ويحوّل القيمة لنوع الخاصية الفعلي</summary>
        private static void SetNum(StockItem e, string name, object? value)
        {
            // Property lookups are cached in a static plain Dictionary, so reads and writes go
            // under its lock. A name with no property is cached as null, so later calls skip
            // reflection for it too.
            PropertyInfo? prop;
            lock (_stockItemProps)
            {
                if (!_stockItemProps.TryGetValue(name, out prop))
                    _stockItemProps[name] = prop = typeof(StockItem).GetProperty(name);
            }

            // Unknown or read-only property names are ignored silently, so a misspelled name
            // leaves that field at its default.
            if (prop == null || !prop.CanWrite)
                return;

            // target strips Nullable<T>; for example, a long? property receives a value converted
            // to long.
            Type target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A null value is written only to reference types or Nullable<T> properties; a
            // non-nullable value type keeps its current value.
            if (value == null)
            {
                if (!prop.PropertyType.IsValueType || Nullable.GetUnderlyingType(prop.PropertyType) != null)
                    prop.SetValue(e, null);
                return;
            }

            // Values already of the target type are assigned as is. Others go through
            // Convert.ChangeType with invariant culture: int 0 into a double property becomes 0.0,
            // and a long too large for an int property throws OverflowException.
            prop.SetValue(e, target.IsInstanceOfType(value)
                ? value
                : Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
        }
       
        // أسماء عربية للأعمدة تظهر في رسائل أخطاء الاستيراد
        private static readonly System.Collections.Generic.Dictionary<string, string> ColumnArabicNames =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ItemCode"] = "كود الصنف",
                ["ItemName"] = "اسم الصنف",
                ["PackageName"] = "الوحدة",
                ["GId"] = "المعرف",
            };

        // ============================================================
        // أسماء محفوظة في الكاش لتسريع التعبئة
        // ============================================================

        // خريطة PropertyInfo حسب الاسم — للتعبئة السريعة
        private static readonly Dictionary<string, PropertyInfo?>
            _stockItemProps = new();

        // ============================================================
        // إدخال مجمّع (Bulk Insert) لمعالجة 290,000 صنف بسرعة
        // ============================================================

        /// <summary>وصف عمود للإدخال المجمّع</summary>
        private sealed class BulkColumn
        {
            /// <summary>
            /// Column name as the database reports it, so mappings and INSERT lists use the
            /// server's spelling.
            /// </summary>
            public string Name = "";
            public PropertyInfo? Prop;       // null → ثابت
            public object? ConstValue;       // للأعمدة الثابتة (مثل GId)
            /// <summary>
            /// Taken from the EF property, or from its type mapping when the property has none, and
            /// applied before the value is written.
            /// </summary>
            public Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter? Converter;
            /// <summary>
            /// CLR type with Nullable&lt;T&gt; and enum wrapping removed. It types the DataTable
            /// column in the SQL Server path and picks the fallback default for nulls.
            /// </summary>
            public Type ProviderType = typeof(object);   // النوع الممرر للقاعدة
            /// <summary>
            /// Mirrors the database column's nullability, not the model's. When false, nulls become
            /// DefaultOf values instead of DBNull.
            /// </summary>
            public bool Nullable = true;
            public int MaxLength;            // 0 = بدون قيد طول (للنصوص)

            // تعبير بارامتر مُنشأ من EF — يملك نوع القاعدة والتحويل الصحيحين
            public Microsoft.EntityFrameworkCore.Storage.RelationalTypeMapping? Mapping;

            /// <summary>
            /// Produces the value sent to the database for one entity. Constant columns return
            /// their stored value. Mapped columns read the property, pass it through the converter
            /// and cast enums to ProviderType, and a remaining null becomes DBNull or DefaultOf
            /// depending on Nullable. Example: a null string in a NOT NULL column becomes "", and a
            /// null DateTime becomes DateTime.Now.
            /// </summary>
            public object? GetValue(object entity)
            {
                if (Prop == null)
                    return ConstValue ?? DBNull.Value;

                object? val = Prop.GetValue(entity);

                // تحويل القيمة المحولة عند القراءة (double → decimal)
                if (val != null && Converter != null)
                    val = Converter.ConvertToProvider(val);

                // enum → حوّل لنوع القاعدة
                if (val != null && val.GetType().IsEnum)
                    val = Convert.ChangeType(val, ProviderType);

                if (val == null)
                    return Nullable ? DBNull.Value : DefaultOf(ProviderType);
                return val;
            }

            // قيمة افتراضية لكل نوع قاعدة معروف (نص فارغ، 0، التاريخ الآن)
            public static object DefaultOf(Type t)
            {
                // Each call creates a fresh value, but GetBulkMapAsync calls it once per constant
                // column, so every row of an import shares that single value.
                if (t == typeof(string)) return "";
                if (t == typeof(DateTime)) return DateTime.Now;
                if (t == typeof(DateTimeOffset)) return DateTimeOffset.Now;
                if (t == typeof(Guid)) return Guid.NewGuid();
                if (t == typeof(byte[])) return Array.Empty<byte>();
                // Any other value type gets its zero value, such as 0 for long, 0m for decimal and
                // false for bool.
                if (t.IsValueType)
                {
                    return Activator.CreateInstance(t)!;
                }
                return "";
            }
        }

        /// <summary>
        /// Column plan for one import: the table and schema names from the EF model, the ordered
        /// columns used both for INSERT parameters and for bulk-copy mappings, and the IsDeleted
        /// column when the model has one.
        /// </summary>
        private sealed class BulkMap
        {
            public string Table = "";
            public string? Schema;
            public List<BulkColumn> Columns = new();
            public BulkColumn? IsDeleted;   // لإزالة الأصناف القديمة بالمسح المطفي
        }

        /// <summary>
        /// What ReadDbColumnsAsync learns about one physical column. MaxLength stays 0 on SQLite
        /// and for SQL Server types without a length limit.
        /// </summary>
        private sealed class DbColumnInfo
        {
            public string Name = "";
            public string DataType = "";
            public bool NotNull;
            public bool HasDefault;
            public bool IsIdentity;
            public bool IsComputed;
            public int MaxLength;
        }

        /// <summary>
        /// Explicit interface member. It fixes null values on the tracked entities, then calls the
        /// private method, which also fixes the passed list.
        /// </summary>
        Task IStockItemRepository.BulkInsertSqlServer(List<StockItem> items)
        {
            _context.FixNullValues();
            return BulkInsertSqlServer(items);
        }

        /// <summary>
        /// Explicit interface member with no extra step; the transaction and chunking live in the
        /// private method.
        /// </summary>
        Task IStockItemRepository.BulkInsertSqlite(List<StockItem> items) => BulkInsertSqlite(items);

        /// <summary>يقرأ حقيقة أعمدة القاعدة (أنواع SQL ونُلّة وافتراضيات وحقول تلقائية)</summary>
        private static async Task<Dictionary<string, DbColumnInfo>> ReadDbColumnsAsync(System.Data.Common.DbConnection conn, bool isSqlServer, string table, string? schema)
        {
            // Column names are compared case-insensitively, so EF column names match whatever
            // casing the server reports.
            var res = new Dictionary<string, DbColumnInfo>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            if (isSqlServer)
            {
                // COLUMNPROPERTY needs an object id, built here from the quoted schema and table
                // names. A null @s falls back to the caller's default schema through
                // SCHEMA_NAME().
                cmd.CommandText = @"
SELECT c.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE,
       CASE WHEN c.COLUMN_DEFAULT IS NULL THEN 0 ELSE 1 END,
       ISNULL(c.CHARACTER_MAXIMUM_LENGTH, 0),
       ISNULL(COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.TABLE_SCHEMA) + '.' + QUOTENAME(c.TABLE_NAME)), c.COLUMN_NAME, 'IsIdentity'), 0),
       ISNULL(COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.TABLE_SCHEMA) + '.' + QUOTENAME(c.TABLE_NAME)), c.COLUMN_NAME, 'IsComputed'), 0)
FROM INFORMATION_SCHEMA.COLUMNS c
WHERE c.TABLE_NAME = @t AND c.TABLE_SCHEMA = COALESCE(@s, SCHEMA_NAME())";
                var p1 = cmd.CreateParameter(); p1.ParameterName = "@t"; p1.Value = table; cmd.Parameters.Add(p1);
                var p2 = cmd.CreateParameter(); p2.ParameterName = "@s"; p2.Value = (object?)schema ?? DBNull.Value; cmd.Parameters.Add(p2);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // CHARACTER_MAXIMUM_LENGTH is NULL for non-text types and -1 for max types;
                    // both end up as 0, which means no length check.
                    var ml = Convert.ToInt32(r.GetValue(4));
                    res[r.GetString(0)] = new DbColumnInfo
                    {
                        Name = r.GetString(0),
                        DataType = r.GetString(1),
                        NotNull = string.Equals(r.GetString(2), "NO", StringComparison.OrdinalIgnoreCase),
                        HasDefault = Convert.ToInt32(r.GetValue(3)) == 1,
                        MaxLength = ml > 0 ? ml : 0,
                        IsIdentity = Convert.ToInt32(r.GetValue(5)) == 1,
                        IsComputed = Convert.ToInt32(r.GetValue(6)) == 1
                    };
                }
            }
            else
            {
                cmd.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\")";
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    string dt = r.IsDBNull(2) ? "" : r.GetString(2);
                    // An INTEGER primary key is SQLite's rowid alias and is assigned
                    // automatically, so it is treated like an identity column and left out of
                    // inserts.
                    bool pk = Convert.ToInt64(r.GetValue(5)) > 0;
                    res[r.GetString(1)] = new DbColumnInfo
                    {
                        Name = r.GetString(1),
                        DataType = dt,
                        NotNull = Convert.ToInt64(r.GetValue(3)) == 1,
                        HasDefault = !r.IsDBNull(4),
                        IsIdentity = pk && dt.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)
                    };
                }
            }
            return res;
        }

        /// <summary>يحوّل نوع عمود من القاعدة إلى نوع CLR المناسب لتمريره في SqlParameter</summary>
        private static Type ClrTypeForDbType(string dbType)
        {
            // Substring tests run in order, so narrower names come first: "bigint" and "smallint"
            // before the generic "int", and the exact "real" before the "real" substring test.
            // Examples: "int" gives long, "numeric(18,4)" gives decimal, "datetime2" gives
            // DateTime and "nvarchar" gives string. Only used to type constants for NOT NULL
            // columns the model does not map.
            var t = (dbType ?? "").ToLowerInvariant();
            if (t.Contains("uniqueidentifier")) return typeof(Guid);
            if (t == "bit") return typeof(bool);
            if (t.Contains("bigint")) return typeof(long);
            if (t.Contains("smallint")) return typeof(short);
            if (t.Contains("tinyint")) return typeof(byte);
            if (t.Contains("int")) return typeof(long);
            if (t.Contains("decimal") || t.Contains("numeric") || t.Contains("money")) return typeof(decimal);
            if (t == "real") return typeof(float);
            if (t.Contains("float") || t.Contains("double") || t.Contains("real")) return typeof(double);
            if (t.Contains("date") || t.Contains("time")) return typeof(DateTime);
            return typeof(string);
        }

        /// <summary>
        /// يبني خريطة الأعمدة لجدول الأصناف حسب EF نفسه — أسماء الجدول والخصائص والتحويلات
        /// تجي من Model، وحقيقة الأعمدة (النوع والنُلّة والحقول التلقائية) تجي من القاعدة.
        /// الأعمدة الإجبارية في القاعدة اللي ما لها خاصية بالـ Model ولا قيمة افتراضية
        /// تنعطى قيمة ثابتة افتراضية حسب نوعها.
        /// </summary>
        private async Task<BulkMap> GetBulkMapAsync(System.Data.Common.DbConnection conn, bool isSqlServer)
        {
            // Resolves the entity's table and schema from the model and reads the physical
            // columns. It then adds one BulkColumn for each mapped property the database accepts a
            // value for, and one constant column for each remaining NOT NULL column without a
            // default. Throws when the entity is not in the model or no columns come back, for
            // example when the table name is wrong.
            var map = new BulkMap();
            var mutable = _context.Model.FindEntityType(typeof(StockItem))
                          ?? throw new InvalidOperationException("StockItem غير معرّف بالـ Model");

            string table = mutable.GetTableName() ?? "StockItems";
            string? schema = mutable.GetSchema();
            // The store-object identifier makes GetColumnName return the column name for this
            // specific table.
            var sid = StoreObjectIdentifier.Table(table, schema);

            Dictionary<string, DbColumnInfo> dbCols =
                await ReadDbColumnsAsync(conn, isSqlServer, table, schema);
            if (dbCols.Count == 0)
                throw new InvalidOperationException($"تعذر قراءة أعمدة الجدول {table} من القاعدة");

            map.Table = table;
            map.Schema = schema;

            // Collects the columns already covered by properties, so the second loop adds
            // constants only for unmapped ones.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (IProperty p in mutable.GetProperties())
            {
                if (p.PropertyInfo == null) continue;     // shadow property

                var colName = p.GetColumnName(sid);
                if (string.IsNullOrEmpty(colName)) continue;

                // يستثني الحقول التلقائية والمحسوبة ومفتاح auto-increment،
                // بينما المفتاح المولّد بالعميل (ValueGenerated=Never) يمرّ
                if (!dbCols.TryGetValue(colName, out var dbInfo)) continue;
                // Identity and computed columns are filled by the server, so they get no value
                // from the import.
                if (dbInfo.IsIdentity || dbInfo.IsComputed) continue;
                if (p.IsPrimaryKey() && p.ValueGenerated != ValueGenerated.Never) continue;
                if (p.ValueGenerated == ValueGenerated.OnAddOrUpdate ||
                    dbInfo.DataType.Equals("timestamp", StringComparison.OrdinalIgnoreCase) ||
                    dbInfo.DataType.Equals("rowversion", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The relational type mapping is kept so InsertRowByRow can create parameters with
                // the matching database type.
                var m = p.GetRelationalTypeMapping();
                var conv = p.GetValueConverter() ?? m.Converter;
                // Example: a double property stored as decimal through a converter gets provType
                // decimal, an int? property gets int, and an enum without a converter gets its
                // underlying integer type.
                Type provType = conv?.ProviderClrType ?? p.ClrType;
                provType = Nullable.GetUnderlyingType(provType) ?? provType;
                if (provType.IsEnum) provType = Enum.GetUnderlyingType(provType);

                // MaxLength is kept only for string provider types, which limits ValidateForInsert
                // to text columns.
                var col = new BulkColumn
                {
                    Name = dbInfo.Name,
                    Prop = p.PropertyInfo,
                    Converter = conv,
                    ProviderType = provType,
                    Nullable = !dbInfo.NotNull,
                    MaxLength = provType == typeof(string) ? dbInfo.MaxLength : 0,
                    Mapping = m,
                };
                map.Columns.Add(col);
                handled.Add(dbInfo.Name);

                // Remembering IsDeleted lets DeleteAllForImportAsync fall back to a soft delete.
                if (p.Name == "IsDeleted")
                    map.IsDeleted = col;
            }

            // أعمدة في قاعدة البيانات غير مسماة بالـ Model
            foreach (var dbInfo in dbCols.Values)
            {
                // Only columns that would reject an insert with no value get a constant: NOT NULL,
                // no default, not identity and not computed. Nullable or defaulted unmapped
                // columns are left out so the server fills them.
                if (handled.Contains(dbInfo.Name)) continue;
                if (!dbInfo.NotNull || dbInfo.HasDefault || dbInfo.IsIdentity || dbInfo.IsComputed)
                    continue;

                var t = ClrTypeForDbType(dbInfo.DataType);
                map.Columns.Add(new BulkColumn
                {
                    Name = dbInfo.Name,
                    ProviderType = t,
                    ConstValue = BulkColumn.DefaultOf(t),
                    Nullable = false,
                });
            }

            return map;
        }

        /// <summary>
        /// Example: "ItemCode" gives its Arabic label followed by " (ItemCode)"; a column without a
        /// label is returned unchanged.
        /// </summary>
        private static string ColTitle(string col)
            => ColumnArabicNames.TryGetValue(col, out string? ar) ? ar + " (" + col + ")" : col;

        /// <summary>
        /// يتحقق من صلاحية الصف قبل ما يدخل للقاعدة.
        /// يرجع رسالة الخطأ بالعربي إذا نص أطول من المسموح بالعمود،
        /// و null إذا كل شي سليم.
        /// </summary>
        private static string? ValidateForInsert(StockItem e, BulkMap map)
        {
            // Reports only the first over-long column per item. Constant columns and columns with
            // MaxLength 0 are skipped, so on SQLite, where no lengths are read, every item passes.
            // Example: a 62-character name against a limit of 50 returns a message naming the
            // column with 62 and 50.
            foreach (var col in map.Columns)
            {
                if (col.MaxLength <= 0 || col.Prop == null) continue;
                // Reads through GetValue, so any converter is applied before the length is
                // measured.
                if (col.GetValue(e) is string s && s.Length > col.MaxLength)
                    return $"{ColTitle(col.Name)} أطول من المسموح ({s.Length} حرف، الحد {col.MaxLength})";
            }
            return null;
        }

        // رسالة الخادم الخامة طويلة وبالإنجليزي — نحوّلها لرسالة يفهمها المستخدم
        private static string FriendlyDbError(Exception ex)
        {
            // Checks run in order and the first match wins, so a message containing both NOT NULL
            // and UNIQUE is reported as a missing field. The column name is the run of letters,
            // digits and underscores after "StockItems."; for example, SQLite's "NOT NULL
            // constraint failed: StockItems.ItemCode" yields ItemCode with its Arabic label.
            // Unrecognised messages are returned raw behind a generic prefix.
            string m = ex.Message ?? "";
            // اسم العمود بعد "StockItems." في رسائل الخادم
            string? col = null;
            int at = m.IndexOf("StockItems.", StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                var rest = m.Substring(at + "StockItems.".Length);
                col = new string(rest.TakeWhile(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            }

            if (m.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("Cannot insert the value NULL", StringComparison.OrdinalIgnoreCase))
                return "حقل إجباري فارغ" + (col != null ? ": " + ColTitle(col) : "");
            if (m.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("duplicate key", StringComparison.OrdinalIgnoreCase))
                return "قيمة مكررة" + (col != null ? ": " + ColTitle(col) : "") + " (موجودة لصنف ثاني)";
            if (m.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
                return "مرتبط ببيانات غير موجودة (Foreign Key)";
            if (m.Contains("truncated", StringComparison.OrdinalIgnoreCase))
                return "قيمة أطول من المسموح بالقاعدة";
            if (m.Contains("overflow", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("out of range", StringComparison.OrdinalIgnoreCase))
                return "رقم خارج الحد المسموح";
            return "خطأ بالقاعدة: " + m;
        }

        /// <summary>
        /// يحيط أسماء الجداول والأعمدة بالأقواس دائماً — اسم مثل "Order"
        /// يصير كلمة محجوزة ويوقع أخطاء تركيب.
        /// </summary>
        internal static string tn(string n) => "[" + n.Replace("]", "]]") + "]";        // SQL Server
        /// <summary>
        /// Both quoting helpers escape by doubling the closing delimiter: tn turns a]b into [a]]b],
        /// and tp doubles embedded double quotes. Each is passed to InsertRowByRow to match its
        /// provider.
        /// </summary>
        internal static string tp(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";   // SQLite

        /// <summary>
        /// يمسح الأصناف القديمة داخل نفس الـ transaction:
        /// إذا فشل المسح وعرف الـ Model عمود IsDeleted يعمل مسحاً مطفياً.
        /// يرجع true إذا كان المسح مطفياً
        /// </summary>
        private static async Task<bool> DeleteAllForImportAsync(
            System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx,
            string quotedTable, string? quotedIsDeleted)
        {
            // Tries a hard DELETE first and returns false when it works. Only a DbException
            // triggers the soft-delete UPDATE, and only when the model has IsDeleted; otherwise
            // the exception propagates to the caller. The UPDATE touches only rows still at 0, so
            // rows soft-deleted earlier keep their state.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // A timeout of 0 lets the delete on a very large table run without a time limit.
            cmd.CommandTimeout = 0;
            cmd.CommandText = "DELETE FROM " + quotedTable;
            try
            {
                await cmd.ExecuteNonQueryAsync();
                return false;
            }
            catch (System.Data.Common.DbException)
                when (quotedIsDeleted != null)
            {
                // مرتبطة بحركات → مسح مطفي
                cmd.CommandText = $"UPDATE {quotedTable} SET {quotedIsDeleted} = 1 WHERE {quotedIsDeleted} = 0";
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
        }

        /// <summary>
        /// يدخل الأصناف صنف صنف بأمر قاعدة جاهز، بدون SqlBulkCopy وبدون DataTable.
        /// الأبطأ لكن لو صف فيه خطأ يسجّله ويكمّل بالباقي بدل ما يفشل الكل.
        /// </summary>
        private static void InsertRowByRow(
            System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx,
            BulkMap map, Func<string, string> q, string quotedTable,
            List<StockItem> entities, IProgress<string>? progress,
            ItemsImportResult result)
        {
            // Builds one INSERT with parameters @p0 to @pN in map.Columns order and reuses it for
            // every entity, changing only the parameter values. Rows run one by one inside the
            // caller's transaction, so a failing row is recorded and skipped while the inserted
            // rows wait for the caller's commit. Runs synchronously even though its callers are
            // async.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandTimeout = 0;
            cmd.CommandText =
                $"INSERT INTO {quotedTable} " +
                $"({string.Join(",", map.Columns.Select(c => q(c.Name)))}) " +
                $"VALUES ({string.Join(",", map.Columns.Select((_, i) => "@p" + i))})";

            var ps = new System.Data.Common.DbParameter[map.Columns.Count];
            for (int i = 0; i < ps.Length; i++)
            {
                var c = map.Columns[i];
                // EF's type mapping creates a parameter with the matching database type and
                // nullability. Constant columns have no mapping and get a plain provider
                // parameter, whose type the provider infers from the assigned value.
                if (c.Mapping != null)
                    ps[i] = c.Mapping.CreateParameter(cmd, "@p" + i, null, c.Nullable,
                        System.Data.ParameterDirection.Input);
                else
                {
                    ps[i] = cmd.CreateParameter();
                    ps[i].ParameterName = "@p" + i;
                }
                cmd.Parameters.Add(ps[i]);
            }
            // تحضير الأمر مرة واحدة لكل الصفوف
            try { cmd.Prepare(); }
            catch { /* مزود لا يدعم التحضير — يشتغل بدون تحضير */ }

            // n counts attempts for progress reporting; inserted and failed count outcomes for the
            // abort rule and the result.
            int n = 0, failed = 0, inserted = 0;
            foreach (var e in entities)
            {
                try
                {
                    for (int i = 0; i < ps.Length; i++)
                        ps[i].Value = map.Columns[i].GetValue(e);
                    cmd.ExecuteNonQuery();
                    inserted++;
                }
                catch (Exception ex)
                    when (ex is System.Data.Common.DbException
                       || ex is InvalidCastException || ex is FormatException
                       || ex is OverflowException)
                {
                    // Only database, cast, format and overflow errors count as bad rows; any other
                    // exception ends the import before commit. Under the abort rule, 500 failures
                    // with no success stop the run, but a single earlier success turns the rule
                    // off for the rest of the run.
                    failed++;
                    result.Failed.Add(new ImportIssue(e.ItemCode ?? "", e.ItemName ?? "", FriendlyDbError(ex)));

                    // أمان من ضياع الوقت: إذا أول الصفوف كلها تعذّر إدخالها =
                    // الجدول عاطل، توقّف فوراً بدل ما تفشل الـ 300 ألف بالواحد.
                    if (inserted == 0 && failed >= ImportAbortAfterFailures)
                        throw new InvalidOperationException(
                            $"فشل أول {failed} صنف بنفس الوقت، تم إيقاف الاستيراد. السبب: {FriendlyDbError(ex)}", ex);
                }

                // Reports every 20000 attempted rows, at 20000, 40000 and so on, showing the
                // successful count.
                if (++n % 20000 == 0)
                    progress?.Report($"تم إدخال {inserted:N0} من {entities.Count:N0} صنف...");
            }
            // Added rather than assigned, so it sums with whatever the result already holds.
            result.Inserted += inserted;
        }


        /// <summary>
        /// نسخة SQL Server — تجهيز البيانات كله بالذاكرة ثم المسح والنسخ المجمّع
        /// في معاملة واحدة، ولو فشل النسخ المجمّع يرجع للإدخال صنف صنف.
        /// </summary>
        private static async Task ReplaceAllSqlServerAsync(SqlConnection conn,
            List<StockItem> entities, BulkMap map, IProgress<string>? progress,
            ItemsImportResult result)
        {
            // The name is schema-qualified when the model sets a schema, such as
            // [dbo].[StockItems], and otherwise just [StockItems].
            string table = map.Schema == null ? tn(map.Table) : tn(map.Schema) + "." + tn(map.Table);
            string? isDeletedCol = map.IsDeleted == null ? null : tn(map.IsDeleted.Name);

            // ---------- تحضير البيانات في الذاكرة مرة واحدة ----------
            progress?.Report("جار تجهيز البيانات للإدخال...");
            // Entities whose values throw in GetValue are recorded here and left out of ready, so
            // neither the bulk copy nor the fallback sees them.
            var dt = new DataTable();
            // DataTable columns use ProviderType and the database column names, which the
            // bulk-copy mappings below match by name.
            foreach (var c in map.Columns)
                dt.Columns.Add(c.Name, c.ProviderType);
            // BeginLoadData suspends notifications and constraint checks while rows are added;
            // EndLoadData restores them.
            dt.BeginLoadData();
            // One object array is reused for every row, since Rows.Add copies its values into a
            // new DataRow.
            var row = new object[map.Columns.Count];
            var ready = new List<StockItem>(entities.Count);
            for (int k = 0; k < entities.Count; k++)
            {
                var e = entities[k];
                try
                {
                    for (int i = 0; i < row.Length; i++)
                        row[i] = map.Columns[i].GetValue(e);
                    dt.Rows.Add(row);
                    ready.Add(e);
                }
                catch (Exception ex)
                {
                    result.Failed.Add(new ImportIssue(e.ItemCode ?? "", e.ItemName ?? "", "بيانات غير صالحة: " + ex.Message));
                }
            }
            dt.EndLoadData();

            // ---------- المسح + النسخ المجمّع في معاملة ----------
            // عند فشل النسخ المجمّع نرجع للإدخال صف صف، لكل صف أمر قاعدة جاهز.
            SqlTransaction tx;
            try
            {
                // SqlBulkCopy does not join a transaction on its own, so this transaction is
                // passed to it explicitly below.
                tx = (SqlTransaction)await conn.BeginTransactionAsync();
                using (tx)
                {
                    progress?.Report("جار حذف الأصناف القديمة...");
                    // The delete shares the transaction with the copy, so a failed copy also rolls
                    // back the delete.
                    result.UsedSoftDelete = await DeleteAllForImportAsync(conn, tx, table, isDeletedCol);

                    progress?.Report($"جار إدخال {ready.Count:N0} صنف...");
                    // TableLock makes the copy take a bulk-update lock on the whole table.
                    using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, tx))
                    {
                        bulk.DestinationTableName = table;
                        bulk.BatchSize = 10000;
                        bulk.BulkCopyTimeout = 0;
                        bulk.NotifyAfter = 20000;
                        // Mapping by name makes column order irrelevant; table columns outside the
                        // map are left to their defaults.
                        foreach (var c in map.Columns)
                            bulk.ColumnMappings.Add(c.Name, c.Name);
                        // Fires every NotifyAfter rows, that is at 20000, 40000 and so on.
                        bulk.SqlRowsCopied += (_, a) =>
                            progress?.Report($"تم إدخال {a.RowsCopied:N0} من {ready.Count:N0} صنف...");
                        await bulk.WriteToServerAsync(dt);
                    }

                    progress?.Report("جار حفظ التغييرات...");
                    await tx.CommitAsync();
                    // Every ready row is counted, because the committed copy holds all of them.
                    result.Inserted = ready.Count;
                    return;
                }
            }
            catch (Exception ex) when (ex is SqlException || ex is InvalidOperationException)
            {
                // Leaving the using block without a commit disposes the transaction, which rolls
                // back the delete and any copied rows before the fallback starts. Exception types
                // other than SqlException and InvalidOperationException propagate instead.
                progress?.Report("فيه أصناف بها أخطاء — جار الإدخال صنف صنف لتجاوزها...");
            }

            // ---------- بديل: إدخال صنف صنف ----------
            // الصف اللي يعلّق يتسجل ويتخطى، والباقي يكمّل لآخره.
            dt.Dispose();
            // A fresh transaction repeats the delete, so UsedSoftDelete reflects this second
            // attempt.
            tx = (SqlTransaction)await conn.BeginTransactionAsync();
            using (tx)
            {
                progress?.Report("جار حذف الأصناف القديمة...");
                result.UsedSoftDelete = await DeleteAllForImportAsync(conn, tx, table, isDeletedCol);
                // tn is passed so the INSERT column list uses bracket quoting.
                InsertRowByRow(conn, tx, map, tn, table, ready, progress, result);
                progress?.Report("جار حفظ التغييرات...");
                // The commit keeps every row InsertRowByRow inserted; the rows it skipped are
                // already in result.Failed.
                await tx.CommitAsync();
            }
        }

        /// <summary>نسخة SQLite — نفس الفكرة، ADO مباشر صنف صنف داخل معاملة واحدة</summary>
        private static async Task ReplaceAllSqliteAsync(System.Data.Common.DbConnection conn,
            List<StockItem> entities, BulkMap map, IProgress<string>? progress,
            ItemsImportResult result)
        {
            // Only the table name is quoted, with no schema. The whole replace runs in one
            // transaction, so an abort thrown from InsertRowByRow also rolls back the delete.
            string table = tp(map.Table);
            using var tx = await conn.BeginTransactionAsync();

            progress?.Report("جار حذف الأصناف القديمة...");
            result.UsedSoftDelete = await DeleteAllForImportAsync(conn, tx, table,
                map.IsDeleted == null ? null : tp(map.IsDeleted.Name));

            progress?.Report($"جار إدخال {entities.Count:N0} صنف...");
            InsertRowByRow(conn, tx, map, tp, table, entities, progress, result);

            progress?.Report("جار حفظ التغييرات...");
            await tx.CommitAsync();
        }



        /// <summary>
        /// First tries the whole scanned code as an item code, and only if that fails reads it as a
        /// weighed barcode: at least 13 characters starting with 99, the item code at positions 2
        /// to 6 and a five-digit value at 7 to 11, with anything after ignored. Example:
        /// 9912345005009 gives item 12345 and value 500, which means price 5.00 for type 1, or 0.5
        /// kg at the full price for type 2. Any other type returns null.
        /// </summary>
        public async Task<ItemDto?> GetItemPackageByCodeAsync(string code, bool weightItems, int weightBarcodeType)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            code = code.Trim();

            // 1) الباركود كاملاً هو كود الصنف
            var item = await FindByCodeAsync(code);
            if (item != null)
                return MapToDto(item, code, item.DisplaySellPrice, null);

            // 2) باركود موزون: 99 + كود الصنف (5) + ثقل أو سعر (5)
            if (!code.StartsWith("99") || code.Length <= 12) return null;

            string itemCode = code.Substring(2, 5);
            // NumberStyles.None accepts digits only, so a sign, space or decimal point makes the
            // barcode unreadable and null is returned.
            if (!double.TryParse(code.Substring(7, 5), NumberStyles.None,
                    CultureInfo.InvariantCulture, out double value))
                return null;

            item = await FindByCodeAsync(itemCode);
            if (item == null) return null;

            switch (weightBarcodeType)
            {
                case 1: // بسعر: القيمة هي السعر
                    return MapToDto(item, code, value / 100.0, null);
                case 2: // بثقل: السعر الكامل، الثقل بالكيلو
                    return MapToDto(item, code, item.DisplaySellPrice, value / 1000.0);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Compares against the trimmed stored code, so codes saved with spaces still match.
        /// Soft-deleted items are excluded, and with no ordering the first match the database
        /// returns is used.
        /// </summary>
        private Task<StockItem?> FindByCodeAsync(string code)
        {
            return _context.StockItems
                .AsNoTracking()
                .FirstOrDefaultAsync(x => !x.IsDeleted && x.ItemCode.Trim() == code);
        }

        /// <summary>
        /// Barcode is set to the scanned text, not the stored code. Quantity is set only for
        /// weighed barcodes and otherwise keeps the DTO's default.
        /// </summary>
        private static ItemDto MapToDto(StockItem s, string barcode, double sellPrice, double? quantity)
        {
            var dto = new ItemDto
            {
                ItemId = Convert.ToInt32(s.Id),
                ItemName = s.ItemName,
                Barcode = barcode,
                DisplaySellPrice = sellPrice,
                IsSellTaxApplied = s.IsSellTaxApplied,
                DisplayBuyPrice = s.DisplayBuyPrice,
                MinSellPrice = s.MinSellPrice,
                CurrentQuantity = s.CurrentQuantity,
                IsSellTaxIncluded = Convert.ToBoolean(s.IsSellTaxIncluded),
                IsBuyTaxApplied = s.IsBuyTaxApplied,
                IsBuyTaxIncluded = Convert.ToBoolean(s.IsBuyTaxIncluded),
                Hasoffer = s.Hasoffer,
                OfferDisplaySellPrice = s.OfferDisplaySellPrice,
                OfferQuantity = s.OfferQuantity
            };
            if (quantity.HasValue) dto.Quantity = quantity.Value;
            return dto;
        }

        /// <summary>
        /// Maps an entity to the editing DTO; PackagePieces and DefaultQuantityInSell are always 1,
        /// whatever the item.
        /// </summary>
        private static LocalStockItemDto ToLocalDto(StockItem x)
        {
            return new LocalStockItemDto
            {
                Id = x.Id,
                GId = x.GId,
                ItemCode = x.ItemCode,
                ItemName = x.ItemName,
                MainCategoryId = x.MainCategoryId,
                SubCategoryId = x.SubCategoryId,

                DisplaySellPrice = x.DisplaySellPrice,
                SellPriceWithTax = x.SellPriceWithTax,
                SellPriceNoTax = x.SellPriceNoTax,
                SellPriceTaxVal = x.SellPriceTaxVal,
                IsSellTaxApplied = x.IsSellTaxApplied,
                IsSellTaxIncluded = x.IsSellTaxIncluded,
                MinSellPrice = x.MinSellPrice,

                DisplayBuyPrice = x.DisplayBuyPrice,
                BuyPriceWithTax = x.BuyPriceWithTax,
                BuyPriceNoTax = x.BuyPriceNoTax,
                IsBuyTaxApplied = x.IsBuyTaxApplied,
                IsBuyTaxIncluded = x.IsBuyTaxIncluded,

                OpeningQuantity = x.OpeningQuantity,
                CurrentQuantity = x.CurrentQuantity,
                MinStock = x.MinStock,
                IsStockRequired = x.IsStockRequired,

                IsWeightItem = x.IsWeightItem,
                HasPrivateDiscount = x.HasPrivateDiscount,
                DiscountPercent = x.DiscountPercent,

                PackageId = x.PackageId,
                PackageName = x.PackageName,
                PackagePieces = 1,
                DefaultQuantityInSell = 1,

                Issync = x.Issync
            };
        }
        #endregion
        #region بدل تشغيل كود SQL
        /// <summary>
        /// Returns up to take non-deleted items whose code or name contains the trimmed keyword,
        /// highest Id first.
        /// </summary>
        public async Task<List<ItemDto>> SearchByCodeOrNameAsync(string keyword, int take = 50)
        {
            keyword = keyword.Trim();

            return await _context.StockItems
                .AsNoTracking()
                .Where(x => !x.IsDeleted &&
                            (x.ItemCode.Contains(keyword) || x.ItemName.Contains(keyword)))
                .OrderByDescending(x => x.Id)
                .Take(take)
                .Select(x => new ItemDto
                {
                    ItemId = x.Id,
                    ItemName = x.ItemName,
                    Barcode = x.ItemCode,
                    DisplaySellPrice = x.DisplaySellPrice,
                    IsSellTaxApplied = x.IsSellTaxApplied,
                    DisplayBuyPrice = x.DisplayBuyPrice,
                    MinSellPrice = x.MinSellPrice,
                    CurrentQuantity = x.CurrentQuantity,
                    IsSellTaxIncluded = x.IsSellTaxIncluded,
                    IsBuyTaxApplied = x.IsBuyTaxApplied,
                    IsBuyTaxIncluded = x.IsBuyTaxIncluded,
                    Hasoffer = x.Hasoffer,
                    OfferDisplaySellPrice = x.OfferDisplaySellPrice,
                    OfferQuantity = x.OfferQuantity
                })
                .ToListAsync();
        }
        #endregion

        #region أقسام الأصناف

        /// <summary>
        /// كل الأصناف غير المحذوفة مرتبة من الأحدث للأقدم.
        /// </summary>
        public async Task<List<ItemDto>> GetAllActiveAsync()
        {
            // Sorts by AddDate and then ModifyDate, both newest first, so rows with the same
            // AddDate are ordered by their last modification. Includes the sync error fields,
            // unlike the lighter searches.
            return await _context.StockItems
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderByDescending(x => x.AddDate)      // الأحدث أولاً
                .ThenByDescending(x => x.ModifyDate)
                .Select(x => new ItemDto
                {
                    Id = x.Id,
                    ItemId = x.Id,
                    GId = x.GId,
                    ItemName = x.ItemName,
                    Barcode = x.ItemCode,
                    ItemCode = x.ItemCode,
                    DisplaySellPrice = x.DisplaySellPrice,
                    SellPriceWithTax = x.SellPriceWithTax,
                    SellPriceNoTax = x.SellPriceNoTax,
                    SellPriceTaxVal = x.SellPriceTaxVal,
                    IsSellTaxApplied = x.IsSellTaxApplied,
                    IsSellTaxIncluded = x.IsSellTaxIncluded,
                    MinSellPrice = x.MinSellPrice,
                    DisplayBuyPrice = x.DisplayBuyPrice,
                    BuyPriceWithTax = x.BuyPriceWithTax,
                    BuyPriceNoTax = x.BuyPriceNoTax,
                    IsBuyTaxApplied = x.IsBuyTaxApplied,
                    IsBuyTaxIncluded = x.IsBuyTaxIncluded,
                    openingQuantity = x.OpeningQuantity,
                    CurrentQuantity = x.CurrentQuantity,
                    MinStock = x.MinStock,
                    IsStockRequired = x.IsStockRequired,
                    IsWeightItem = x.IsWeightItem,
                    HasPrivateDiscount = x.HasPrivateDiscount,
                    DiscountPercent = x.DiscountPercent,
                    PackageId = x.PackageId,
                    PackageName = x.PackageName,
                    MainCategoryId = x.MainCategoryId,
                    SubCategoryId = x.SubCategoryId,
                    SubCategryName = x.SubCategryName,
                    Hasoffer = x.Hasoffer,
                    OfferDisplaySellPrice = x.OfferDisplaySellPrice,
                    OfferQuantity = x.OfferQuantity,
                    IsSync = x.Issync,
                    IsSyncError = x.IsSyncError,
                    SyncError=x.SyncError,
                    ItemColor = x.ItemColor
                })
                .ToListAsync();
        }

        /// <summary>
        /// الأصناف التي لم تصل للسيرفر بعد: المُدخلة أو المعدّلة محلياً ولسا ما تزامنت.
        /// </summary>
        public async Task<List<ItemDto>> GetAllNotSyncedAsync()
        {
            try
            {
                // Selects items changed locally and not yet accepted by the server: not deleted,
                // Issync false, and Localinserted and IsUpdated both true. Code1 and Code2 both
                // carry ItemCode. Items flagged with a sync error still appear here while they
                // stay unsynced.
                return await _context.StockItems
                    .AsNoTracking()
                    .Where(x =>
                     !x.IsDeleted && !x.Issync && x.Localinserted && x.IsUpdated)

                    .OrderBy(x => x.ItemName)
                    .Select(x => new ItemDto
                    {
                        ItemId = x.Id,
                        ItemName = x.ItemName,
                        Barcode = x.ItemCode,
                        DisplaySellPrice = x.DisplaySellPrice,
                        IsSellTaxApplied = x.IsSellTaxApplied,
                        DisplayBuyPrice = x.DisplayBuyPrice,
                        MinSellPrice = x.MinSellPrice,
                        CurrentQuantity = x.CurrentQuantity,
                        IsSellTaxIncluded = x.IsSellTaxIncluded,
                        Hasoffer = x.Hasoffer,
                        OfferDisplaySellPrice = x.OfferDisplaySellPrice,
                        OfferQuantity = x.OfferQuantity,
                        GId = x.GId,
                        ItemCode = x.ItemCode,
                        Code2 = x.ItemCode,
                        Code1 = x.ItemCode,
                        StoreId = x.StoreId,
                        BranchId = x.BranchId,
                        BranchName = x.BranchName,
                        StoreName=x.StoreName,
                        IsBuyTaxApplied=x.IsBuyTaxApplied,
                        IsBuyTaxIncluded=x.IsBuyTaxIncluded,
                        IsStockRequired = x.IsStockRequired,

                        ParentItemId = x.ParentItemId,
                        MainCategoryId = x.MainCategoryId,
                    })
                    .ToListAsync();
            }
            catch (Exception ex)
            {

                throw;
            }
         
        }




        /// <summary>
        /// الأصناف المُدخلة أو المعدّلة محلياً التي رجع السيرفر عند مزامنتها بخطأ
        /// (مثلاً كود مكرر عن صنف ثاني).
        /// </summary>
        public async Task<List<ItemDto>> GetAllSyncedErrorAsync()
        {
            try
            {
                // Items the server rejected: not deleted, IsSyncError set, and still marked as
                // locally inserted and updated. MarkItemsAsSyncedAsync's failure branch leaves
                // exactly these flags, while its success branch clears IsSyncError and both local
                // flags.
                return await _context.StockItems
                    .AsNoTracking()
                    .Where(x =>
                               !x.IsDeleted
                               && x.IsSyncError == true
                               && x.IsUpdated == true
                               && x.Localinserted==true)
                    .OrderBy(x => x.ItemName)
                    .Select(x => new ItemDto
                    {
                        ItemId = x.Id,
                        ItemName = x.ItemName,
                        Barcode = x.ItemCode,
                        DisplaySellPrice = x.DisplaySellPrice,
                        IsSellTaxApplied = x.IsSellTaxApplied,
                        DisplayBuyPrice = x.DisplayBuyPrice,
                        MinSellPrice = x.MinSellPrice,
                        CurrentQuantity = x.CurrentQuantity,
                        IsSellTaxIncluded = x.IsSellTaxIncluded,
                        Hasoffer = x.Hasoffer,
                        OfferDisplaySellPrice = x.OfferDisplaySellPrice,
                        OfferQuantity = x.OfferQuantity,
                        GId = x.GId,
                        ItemCode = x.ItemCode,
                        Code2 = x.ItemCode,
                        Code1 = x.ItemCode,
                        StoreId = x.StoreId,
                        BranchId = x.BranchId,
                        BranchName = x.BranchName,
                        StoreName = x.StoreName,
                        IsBuyTaxApplied = x.IsBuyTaxApplied,
                        IsBuyTaxIncluded = x.IsBuyTaxIncluded,
                        IsStockRequired = x.IsStockRequired,

                        SyncError = x.SyncError,
                        IsSyncError = x.IsSyncError,

                        MainCategoryId = x.MainCategoryId,
                    })
                    .ToListAsync();
            }
            catch (Exception ex)
            {

                throw;
            }

        }


        /// <summary>
        /// إدخال صنف جديد أو تعديل صنف موجود.
        /// </summary>
        public async Task<bool> SaveLocalItemAsync(LocalStockItemDto dto)
        {
            // Returns false without saving for a null DTO or a blank code or name, and true after
            // a save. The DTO is changed in place: code and name are trimmed, an empty GId is
            // replaced with a new one, and Id and GId are written back after the save.
            if (dto == null)
                return false;

            if (string.IsNullOrWhiteSpace(dto.ItemCode) || string.IsNullOrWhiteSpace(dto.ItemName))
                return false;

            // ---------- تنظيف المسافات الزائدة ----------
            dto.ItemCode = dto.ItemCode.Trim();
            dto.ItemName = dto.ItemName.Trim();

            if (dto.GId == Guid.Empty)
                dto.GId = Guid.NewGuid();

            StockItem? entity = null;

            // 1) البحث بالـ Id
            if (dto.Id > 0)
            {
                // The Id lookup runs first, then the GId lookup. A DTO whose Id is unknown locally
                // but whose GId matches still updates that item instead of creating a duplicate.
                entity = await _context.StockItems
                    .FirstOrDefaultAsync(x => x.Id == dto.Id);
            }

            // 2) إذا لم يوجد بالـ Id، نبحث بالـ GId
            if (entity == null)
            {
                entity = await _context.StockItems
                    .FirstOrDefaultAsync(x => x.GId == dto.GId);
            }

            bool isNew = entity == null;

            // القيم السابقة قبل التعديل — لحساب فرق الرصيد وتسجيل التغييرات في StockHistory
            double oldQty = 0;
            double oldSell = 0;
            double oldBuy = 0;
            string oldName = "";
            string oldCode = "";
            bool oldStockRequired = false;
            bool oldBuyTaxApplied = false;
            bool oldBuyTaxIncluded = false;
            double oldOpeningQty = 0;

            if (!isNew)
            {
                // نعيد تحميل الصنف من القاعدة حتى لا نحسب الفرق من قيم قديمة بالكونتكست
                await _context.Entry(entity).ReloadAsync();

                // These old values feed both the opening-quantity delta below and
                // LogItemSaveAsync's list of changes.
                oldQty = entity.CurrentQuantity;
                oldOpeningQty = entity.OpeningQuantity;
                oldSell = entity.DisplaySellPrice;
                oldBuy = entity.DisplayBuyPrice;
                oldName = entity.ItemName ?? "";
                oldCode = entity.ItemCode ?? "";
                oldStockRequired = entity.IsStockRequired;
                oldBuyTaxApplied = entity.IsBuyTaxApplied;
                oldBuyTaxIncluded = Convert.ToBoolean(entity.IsBuyTaxIncluded);
            }

            // 3) إنشاء جديد
            if (isNew)
            {
                // The new entity takes its GId from the DTO, so the caller's GId stays the same
                // across the save.
                entity = new StockItem
                {
                    GId = dto.GId,
                    IsDeleted = false,
                    Issync = false,
                    AddDate = DateTime.Now
                };

                _context.StockItems.Add(entity);
            }

            entity.ItemName = dto.ItemName;
            entity.ItemCode = dto.ItemCode;
            entity.MainCategoryId = dto.MainCategoryId;
            // A null SubCategoryId is stored as 0.
            entity.SubCategoryId = dto.SubCategoryId ?? 0;
            entity.SubCategryName = dto.SubCategoryName;
            entity.DisplaySellPrice = dto.DisplaySellPrice;
            entity.SellPriceWithTax = dto.SellPriceWithTax;
            entity.SellPriceNoTax = dto.SellPriceNoTax;
            entity.SellPriceTaxVal = dto.SellPriceTaxVal;
            entity.IsSellTaxApplied = dto.IsSellTaxApplied;
            entity.IsSellTaxIncluded = dto.IsSellTaxIncluded;
            entity.DisplayBuyPrice = dto.DisplayBuyPrice;
            entity.BuyPriceWithTax = dto.BuyPriceWithTax;
            entity.BuyPriceNoTax = dto.BuyPriceNoTax;
            entity.IsBuyTaxApplied = dto.IsBuyTaxApplied;
            // إذا صار الشراء غير خاضع للضريبة، يبقى "السعر شامل الضريبة" بلا أثر —
            // نعامله كأنه غير مفعّل.
            entity.IsBuyTaxIncluded = dto.IsBuyTaxApplied && dto.IsBuyTaxIncluded;
            entity.MinSellPrice = dto.MinSellPrice;

            entity.OpeningQuantity = dto.OpeningQuantity;

           
            // Example for an existing item: current 40, stored opening 10 and new opening 15 give
            // a current quantity of 45. Movements recorded since are kept, and the DTO's
            // CurrentQuantity is ignored.
            if (isNew)
            {
                // صنف جديد: رصيده الحالي يُقرأ من الشاشة مباشرة
                entity.CurrentQuantity = dto.CurrentQuantity;
            }
            else
            {
                // صنف موجود: الرصيد الحالي يتغير بالحركات، فنضيف له فرق الرصيد الافتتاحي فقط
                entity.CurrentQuantity = oldQty + (Convert.ToDouble(dto.OpeningQuantity) - oldOpeningQty);
            }

            entity.MinStock = dto.MinStock;
            entity.IsStockRequired = dto.IsStockRequired;
            entity.IsWeightItem = dto.IsWeightItem;
            entity.HasPrivateDiscount = dto.HasPrivateDiscount;
            entity.DiscountPercent = dto.DiscountPercent;

            entity.PackageId = dto.PackageId;

            // A blank package name leaves the stored name as it was, while PackageId is always
            // overwritten.
            if (!string.IsNullOrWhiteSpace(dto.PackageName))
                entity.PackageName = dto.PackageName;

            entity.BranchId = dto.BranchId;
            entity.StoreId = dto.StoreId;
            entity.BranchName = dto.BranchName ?? "";
            entity.StoreName = dto.StoreName ?? "";
            entity.Year = dto.Year;

            // الصنف أُدخل/عُدّل محلياً وينتظر المزامنة
            entity.Issync = false;
            entity.IsUpdated = true;
            entity.Localinserted = true;

            entity.ModifyDate = DateTime.Now;

            // Saved before logging, so a new item already has its database Id for the history
            // entry.
            await _context.SaveChangesAsync();

            dto.Id = entity.Id;
            dto.GId = entity.GId;

            await LogItemSaveAsync(entity, isNew, oldQty, oldSell, oldBuy,
                oldName, oldCode, oldStockRequired, oldBuyTaxApplied,
                oldBuyTaxIncluded);

            return true;
        }

        /// <summary>
        /// يسجل في كارت الصنف (StockHistory) إنشاء الصنف، أو التعديلات المباشرة
        /// على الرصيد والأسعار والبيانات من صفحة الصنف نفسها.
        /// </summary>
        private async Task LogItemSaveAsync(StockItem entity, bool isNew,
            double oldQty, double oldSell, double oldBuy,
            string oldName, string oldCode,
            bool oldStockRequired, bool oldBuyTaxApplied, bool oldBuyTaxIncluded)
        {
            // For a new item, one ItemCreated entry records the starting quantity as QtyIn, or as
            // QtyOut when it is negative. For an edit, fields are compared exactly, doubles
            // included, and one entry is written only when the quantity or a tracked field
            // changed: ManualAdjust when the quantity moved, otherwise CostChange. Example:
            // quantity 40 to 45 plus a new sell price gives ManualAdjust, QtyIn 5, balance 40 to
            // 45, and the price change in Notes.
            double newQty = entity.CurrentQuantity;

            if (isNew)
            {
                // أول سجل في كارت الصنف
                await StockHistory.LogAsync(_context, new StockHistoryEntry
                {
                    ItemId = entity.Id,
                    ItemGId = entity.GId,
                    ItemCode = entity.ItemCode ?? "",
                    ItemName = entity.ItemName ?? "",
                    MoveType = StockMoveType.ItemCreated,
                    QtyIn = newQty > 0 ? newQty : 0,
                    QtyOut = newQty < 0 ? -newQty : 0,
                    BalanceBefore = 0,
                    BalanceAfter = newQty,
                    UnitPrice = entity.DisplayBuyPrice,
                    RefType = "StockItem",
                    RefId = entity.Id,
                    Notes = $"سعر البيع: {entity.DisplaySellPrice} | سعر الشراء: {entity.DisplayBuyPrice}"
                });
                return;
            }

            // تعديل صنف موجود: نسجل فقط لو فيه تغيير فعلي
            var changes = new List<string>();

            if (oldName != (entity.ItemName ?? ""))
                changes.Add($"الاسم: من ({oldName}) إلى ({entity.ItemName})");
            if (oldCode != (entity.ItemCode ?? ""))
                changes.Add($"الكود: من ({oldCode}) إلى ({entity.ItemCode})");
            if (oldSell != entity.DisplaySellPrice)
                changes.Add($"سعر البيع: من {oldSell} إلى {entity.DisplaySellPrice}");
            if (oldBuy != entity.DisplayBuyPrice)
                changes.Add($"سعر الشراء: من {oldBuy} إلى {entity.DisplayBuyPrice}");
            if (oldStockRequired != entity.IsStockRequired)
                changes.Add(entity.IsStockRequired ? "صار يتطلب مخزون" : "صار لا يتطلب مخزون");
            if (oldBuyTaxApplied != entity.IsBuyTaxApplied)
                changes.Add(entity.IsBuyTaxApplied ? "الشراء صار خاضع للضريبة" : "الشراء صار غير خاضع للضريبة");
            if (oldBuyTaxIncluded != Convert.ToBoolean(entity.IsBuyTaxIncluded))
                changes.Add(Convert.ToBoolean(entity.IsBuyTaxIncluded) ? "سعر الشراء صار شامل الضريبة" : "سعر الشراء صار غير شامل الضريبة");

            double qtyDelta = newQty - oldQty;
            if (qtyDelta == 0 && changes.Count == 0)
                return;

            // لو الكمية تغيرت مع أو بدون تغييرات ثانية، نسجل صفاً واحداً
            await StockHistory.LogAsync(_context, new StockHistoryEntry
            {
                ItemId = entity.Id,
                ItemGId = entity.GId,
                ItemCode = entity.ItemCode ?? "",
                ItemName = entity.ItemName ?? "",
                MoveType = qtyDelta != 0 ? StockMoveType.ManualAdjust : StockMoveType.CostChange,
                QtyIn = qtyDelta > 0 ? qtyDelta : 0,
                QtyOut = qtyDelta < 0 ? -qtyDelta : 0,
                BalanceBefore = oldQty,
                BalanceAfter = newQty,
                UnitPrice = entity.DisplayBuyPrice,
                RefType = "StockItem",
                RefId = entity.Id,
                Notes = string.Join(" | ", changes)
            });
        }


        /// <summary>
        /// ينشئ كود الصنف الجديد.
        /// </summary>
        public async Task<string> GenerateNextItemCodeAsync()
        {
           // Looks only at five-character codes between 00000 and 99999 in string order, highest
           // first, and takes the first all-digit one as the current maximum. Example: a highest
           // numeric code of 00042 gives 00043, and no such code at all gives 00001. D5 pads to at
           // least five digits, so 99999 is followed by 100000.
           var codes = _context.StockItems.AsNoTracking()
                .Where(x => x.ItemCode != null && x.ItemCode.Length == 5 && (string.Compare(x.ItemCode,"00000") >= 0 && string.Compare(x.ItemCode,"99999") <= 0        //عدم استخدام الباركود الموزون   '00000' – '99999'
                )
                )
                .OrderByDescending(x => x.ItemCode)
                .Select(x => x.ItemCode)
                .AsAsyncEnumerable();

            // Codes inside the range that contain non-digit characters are skipped.
            string lastCode = null;
            await foreach (var c in codes)
            {
                if (c.All(ch => ch >= '0' && ch <= '9'))
                {
                    lastCode = c;
                    break;
                }
            }


            if (string.IsNullOrWhiteSpace(lastCode))
                return "00001";

            int number = int.Parse(lastCode);

            return (number + 1).ToString("D5");
        }

       
        /// <summary>
        /// يجيب الصنف غير المحذوف صاحب الكود المحدد، أو null إذا ما في.
        /// </summary>
        public async Task<LocalStockItemDto?> GetLocalItemByCodeAsync(string itemCode)
        {
            // Matches the stored code exactly, trimming only the argument, unlike FindByCodeAsync,
            // which also trims the stored column.
            itemCode = itemCode?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(itemCode)) return null;

            var x = await _context.StockItems
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.ItemCode == itemCode)
                .FirstOrDefaultAsync();

            return x == null ? null : ToLocalDto(x);
        }
        /// <summary>
        /// Returns another live item with the same code, excluding the item whose GId is
        /// currentGId, so an item being edited does not match itself; null means the code is free.
        /// </summary>
        public async Task<LocalStockItemDto?> IsItemCodeExistsAsync(string itemCode, Guid currentGId)
        {
            itemCode = itemCode?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(itemCode)) return null;

           
            var x = await _context.StockItems
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.ItemCode == itemCode && x.GId != currentGId)
                .FirstOrDefaultAsync();

            return x == null ? null : ToLocalDto(x);
        }

        /// <summary>
        /// يحذف صنف محلياً حذفاً ناعماً (IsDeleted) ويعلّمه للمزامنة،
        /// ثم يسجل الحذف في كارت الصنف.
        /// </summary>
        /// <param name="itemId">معرف الصنف المراد حذفه</param>
        /// <returns></returns>
        public async Task<bool> DeleteLocalItemAsync(long itemId)
        {
            // Soft delete: the row stays, IsDeleted is set, and the item is queued for sync
            // through Issync false and IsUpdated true. Returns false and writes nothing when no
            // item has that Id.
            StockItem last = await _context.StockItems.FirstOrDefaultAsync(x => x.Id == itemId);
            if (last != null)
            {
                last.IsDeleted = true;
                last.Issync = false;
                last.IsUpdated = true;
                last.ModifyDate = DateTime.Now;

                await _context.SaveChangesAsync();

                // رصيد الصنف وقت الحذف — الحذف الناعم ما يمسح قيمة CurrentQuantity
                double balAtDelete = await _context.StockItems
                    .AsNoTracking()
                    .Where(x => x.Id == itemId)
                    .Select(x => x.CurrentQuantity)
                    .FirstOrDefaultAsync();

                // The history entry moves no stock; before and after both hold the balance re-read
                // after the save.
                await StockHistory.LogAsync(_context, new StockHistoryEntry
                {
                    ItemId = last.Id,
                    ItemGId = last.GId,
                    ItemCode = last.ItemCode ?? "",
                    ItemName = last.ItemName ?? "",
                    MoveType = StockMoveType.ItemDeleted,
                    BalanceBefore = balAtDelete,
                    BalanceAfter = balAtDelete,
                    RefType = "StockItem",
                    RefId = last.Id,
                    Notes = "تم حذف الصنف"
                });

                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the number of referencing lines: non-deleted sale lines plus every purchase line
        /// for the item. A result of 0 means neither table references it.
        /// </summary>
        public async Task<long?> IsItemmovmentExistsAsync(long ItemId, Guid currentGId)
        {
            int sales =  await _context.SellBillDetails
             .AsNoTracking()
             .Where(x => !x.IsDeleted && x.ItemId == ItemId
             )
             .CountAsync();

            int buys = await _context.BuyBillDetail
             .AsNoTracking()
             .Where(x => x.ItemId == ItemId
             )
             .CountAsync();
            
            return sales + buys;    
        }
        /// <summary>
        /// يحدث قيمة GId للصنف المحدد عن طريق Id
        /// </summary>
        /// <param name="id">معرف الصنف</param>
        /// <param name="gId">قيمة GId الجديدة</param>
        public async Task UpdateGIdAsync(long id, Guid gId)
        {
            // Does nothing when the Id is unknown. Only GId and ModifyDate change; the sync flags
            // are left as they are.
            var item = await _context.StockItems.FirstOrDefaultAsync(x => x.Id == id);
            if (item is null) return;

            item.GId = gId;
            item.ModifyDate = DateTime.Now;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// تحديث حالة المزامنة للأصناف بعد نجاح/فشل إرسالها للنظام المركزي.
        /// </summary>
        public async Task<int> MarkItemsAsSyncedAsync(List<ItemDto> items)
        {
            // Entries are keyed by GId: nulls and empty GIds are dropped, and for duplicate GIds
            // the last entry wins. Returns items.Count, the size of the input list rather than the
            // number of rows updated, or 0 when nothing usable was passed.
            if (items == null || items.Count == 0)
                return 0;

            var byGid = items
                .Where(x => x != null && x.GId != Guid.Empty)
                .GroupBy(x => x.GId)
                .ToDictionary(g => g.Key, g => g.Last());

            if (byGid.Count == 0)
                return 0;

            // One timestamp marks every item in the call. GIds are handled in chunks of
            // ImportAbortAfterFailures (500), each loaded, updated and saved on its own, so a
            // failure in a later chunk leaves the earlier chunks saved.
            var now = DateTime.Now;

            // تقسيم الأصناف لدفعات من 500 لتخفيف الضغط على القاعدة
            foreach (var chunk in byGid.Keys.Chunk(ImportAbortAfterFailures))
            {
                var entities = await _context.StockItems
                    .Where(x => !x.IsDeleted && chunk.Contains(x.GId))
                    .ToListAsync();

                foreach (var item in entities)
                {
                    var d = byGid[item.GId];

                    // Success clears the local-change flags, which removes the item from
                    // GetAllNotSyncedAsync and GetAllSyncedErrorAsync. Failure keeps those flags
                    // and stores the server's message.
                    if (!d.IsSyncError)
                    {
                        item.Issync = true;
                        item.IsSyncError = false;
                        item.SyncDate = now;

                        item.Localinserted = false;
                        item.IsUpdated = false;
                    }
                    else
                    {
                        // فشل بالسيرفر (مثلاً كود مكرر): يبقى غير متزامن مع سبب الفشل
                        item.Issync = false;
                        item.SyncError = d.SyncError;
                        item.IsSyncError = true;
                        item.SyncDate = now;
                    }
                }
                await _context.SaveChangesAsync();
            }

            return items.Count;
        }


        /// <summary>
        /// استرجاع الأصناف حسب قسم الصنف
        /// </summary>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public async Task<List<ItemDto>> GetItemsByCategoryAsync(long categoryId)
        {
            // Filters on MainCategoryId only, so an item whose sub-category matches is not
            // returned by that alone; results are ordered by name.
            return await _context.StockItems
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.MainCategoryId == categoryId)
                .OrderBy(x => x.ItemName)
                .Select(x => new ItemDto
                {
                    ItemId = x.Id,
                    ItemName = x.ItemName,
                    Barcode = x.ItemCode,
                    DisplaySellPrice = x.DisplaySellPrice,
                    DisplayBuyPrice = x.DisplayBuyPrice,
                    MinSellPrice = x.MinSellPrice,

                    IsSellTaxApplied = x.IsSellTaxApplied,
                    IsSellTaxIncluded = x.IsSellTaxIncluded,
                    IsBuyTaxApplied = x.IsBuyTaxApplied,
                    IsBuyTaxIncluded = x.IsBuyTaxIncluded,

                    CurrentQuantity = x.CurrentQuantity,

                    Hasoffer = x.Hasoffer,
                    OfferDisplaySellPrice = x.OfferDisplaySellPrice,
                    OfferQuantity = x.OfferQuantity
                })
                .ToListAsync();
        }
        #endregion

    }
}
