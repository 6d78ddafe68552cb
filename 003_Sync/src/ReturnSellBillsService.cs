/*
 * Uploads unsynced return sell bills to the server one at a time over HTTP with basic
 * authentication and marks each accepted bill as synced. It refuses to start while any stock item
 * is unsynced, and reports each step through the optional progress sink; a failure on one bill is
 * reported and the loop moves on.
 */
using Newtonsoft.Json;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Sync.Helper;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

public class ReturnSellBillsService
{
    private readonly IReturnSellBillRepository _repository;
    private readonly StoreProxy _storeProxy;
    private readonly IStockItemRepository _stockItemRepository;

    public ReturnSellBillsService(IReturnSellBillRepository repository, StoreProxy storeProxy, IStockItemRepository stockItemRepository)
    {
        _repository = repository;
        _storeProxy = storeProxy;
        _stockItemRepository = stockItemRepository;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId, IProgress<SyncBillProgress> progress = null)
    {
        int syncedCount = 0;

        try
        {
            // Any unsynced stock item blocks the whole run, which returns 0 without sending
            // anything.
            var unSynced = await _stockItemRepository.GetAllNotSyncedAsync();
            if (unSynced.Count > 0)
            {
                progress?.Report(new SyncBillProgress
                {
                    Current = 0,
                    Total = 0,
                    Percent = 100,
                    Message = "يجب ترحيل الأصناف غير المتزامنة أولاً"
                });
                return 0;
            }

            var billsToSync = await _repository.GetReturnSellbillAsync(false);

            if (billsToSync == null || billsToSync.Count == 0)
            {
                progress?.Report(new SyncBillProgress
                {
                    Current = 0,
                    Total = 0,
                    Percent = 100,
                    Message = "لا توجد فواتير للترحيل"
                });
                // No bills to send returns 1, unlike the 0 of the blocked case above.
                return 1;
            }

            int totalCount = billsToSync.Count;

            // One client with one Basic header serves every bill in this run and is disposed when
            // the method ends.
            using var httpClient = new HttpClient();
            var username = "superadmin";
            var password = "<password>";
            var authHeader = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            int currentIndex = 0;

            foreach (var item in billsToSync)
            {
                currentIndex++;

                // Reported before the upload, so the percent covers bills already done: the 3rd of
                // 4 bills shows 50.
                progress?.Report(new SyncBillProgress
                {
                    Current = currentIndex,
                    Total = totalCount,
                    Percent = (int)(((currentIndex - 1) * 100.0) / totalCount),
                    BillNumber = item.BillNumber.ToString(),
                    Message = $"جاري ترحيل الفاتورة رقم {item.BillNumber}"
                });

                try
                {
                    // Details are loaded onto the bill here so the serialized JSON carries them.
                    item.Details = await _repository.GetReturnBillDetailsAsync(item.Id);

                    var url = serverUrl.TrimEnd('/') + "/api/SellBillApi/UploadReturnSellBill";
                    var json = JsonConvert.SerializeObject(item);

                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var response = await httpClient.PostAsync(url, content);

                    var responseString = await response.Content.ReadAsStringAsync();

                    // A non-success status leaves the bill unmarked and continues, which also
                    // skips the processed report at the end of the loop.
                    if (!response.IsSuccessStatusCode)
                    {
                        progress?.Report(new SyncBillProgress
                        {
                            Current = currentIndex,
                            Total = totalCount,
                            Percent = (int)((currentIndex * 100.0) / totalCount),
                            BillNumber = item.BillNumber.ToString(),
                            Message = $"فشل ترحيل الفاتورة رقم {item.BillNumber}: {response.StatusCode}"
                        });
                        continue;
                    }

                    // Marking runs only after the server accepted the bill; a false result means
                    // the upload happened but the bill is not counted.
                    bool updated = await _repository.UpdateBillSync(item.Id);

                    if (updated)
                    {
                        syncedCount++;
                    }
                    else
                    {
                        progress?.Report(new SyncBillProgress
                        {
                            Current = currentIndex,
                            Total = totalCount,
                            Percent = (int)((currentIndex * 100.0) / totalCount),
                            BillNumber = item.BillNumber.ToString(),
                            Message = $"تم رفع الفاتورة ولكن فشل تحديث حالة الترحيل رقم {item.BillNumber}"
                        });
                    }
                }
                catch (Exception ex)
                {
                    // An exception for one bill is reported and swallowed, so later bills still go
                    // up and the processed report below still fires.
                    progress?.Report(new SyncBillProgress
                    {
                        Current = currentIndex,
                        Total = totalCount,
                        Percent = (int)((currentIndex * 100.0) / totalCount),
                        BillNumber = item.BillNumber.ToString(),
                        Message = $"خطأ في الفاتورة رقم {item.BillNumber}: {ex.Message}"
                    });
                }

                // Percent after a bill counts it as done: the 3rd of 4 shows 75.
                progress?.Report(new SyncBillProgress
                {
                    Current = currentIndex,
                    Total = totalCount,
                    Percent = (int)((currentIndex * 100.0) / totalCount),
                    BillNumber = item.BillNumber.ToString(),
                    Message = $"تمت معالجة الفاتورة رقم {item.BillNumber}"
                });
            }

            // Current here is the synced count, not the position, so with one of 4 bills failed it
            // reads 3 while Percent is 100.
            progress?.Report(new SyncBillProgress
            {
                Current = syncedCount,
                Total = totalCount,
                Percent = 100,
                Message = $"تم ترحيل {syncedCount} من {totalCount} فاتورة"
            });

            return syncedCount;
        }
        catch
        {
            // Errors outside the per-bill try, such as from the two guard queries, propagate
            // unchanged.
            throw;
        }
    }
}
