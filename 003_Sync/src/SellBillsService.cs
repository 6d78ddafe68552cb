/*
 * Uploads local sell bills to a server one at a time, and only when no stock items are left
 * unsynced. For each bill it loads the detail lines, posts the bill as JSON with Basic
 * authentication, and marks it synced locally only after a success status. Progress goes to the
 * optional reporter before and after each bill and on each failure path. A failed bill is reported
 * and the loop moves on to the next one. The returned count covers only bills that were both
 * uploaded and marked.
 */
using DAL;
using Newtonsoft.Json;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Sync.Helper;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

public class SellBillsService
{
    private readonly ISellBillRepository _repository;
    private readonly StoreProxy _storeProxy;
    private readonly IStockItemRepository _stockItemRepository;
    public SellBillsService(ISellBillRepository repository, StoreProxy storeProxy, IStockItemRepository stockItemRepository)
    {
        _repository = repository;
        _storeProxy = storeProxy;
        _stockItemRepository = stockItemRepository;
    }
    /// <summary>
    /// Returns 0 without uploading anything while stock items are pending, and otherwise the number
    /// of bills synced. Every report uses ?., so progress may be null.
    /// </summary>
    public async Task<int> SyncAsync(string serverUrl, int branchId, IProgress<SyncBillProgress> progress = null)
    {
        int syncedCount = 0;

        try
        {
            // This check runs before the bills are read, so no bill is posted while any stock item
            // is still unsynced.
            var notSyncedStockItems = await _stockItemRepository.GetAllNotSyncedAsync();
            if (notSyncedStockItems.Count > 0)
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

            var bills = await _repository.GetSellbillAsync(false);

            if (bills == null || bills.Count == 0)
            {
                progress?.Report(new SyncBillProgress
                {
                    Current = 0,
                    Total = 0,
                    Percent = 100,
                    Message = "لا توجد فواتير للترحيل"
                });

                return 1;
            }

            // Captured once and used as the denominator for every per-bill percentage.
            int totalCount = bills.Count;

            // One client serves every bill in the loop, so the authorization and Accept headers
            // are set only once, here.
            using (HttpClient httpClient = new HttpClient())
            {
                string username = "superadmin";
                string password = "YOUR_PASSWORD";

                // A Basic credential is the text "user:password", turned into ASCII bytes and then
                // Base64-encoded for the Authorization header.
                var credentVal = $"{username}:{password}";
                var credentialBase64 = Convert.ToBase64String(
                    Encoding.ASCII.GetBytes(credentVal)
                );

                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", credentialBase64);

                // Accept is cleared before JSON is added, so JSON is the only media type
                // requested.
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json")
                );
              
                int currentIndex = 0;

                foreach (var item in bills)
                {
                    currentIndex++;

                    // This start-of-bill percentage counts only the bills already finished. For
                    // example, with 4 bills the third one starts at (2*100)/4 = 50 and ends at
                    // (3*100)/4 = 75.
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
                        var localBill = item;

                        // The details are fetched by the bill's GId and set on the bill before
                        // serialization, so the posted JSON carries the lines. The sync flag is
                        // later updated by Id instead.
                        var billDetailsList = await _repository.GetSellBillDetailsAsync(item.GId);
                        localBill.SellBillDetails = billDetailsList;

                        // Any trailing slash on serverUrl is removed, so the server address and
                        // the API path join with exactly one slash.
                        string _url = serverUrl.TrimEnd('/') + "/api/SellBillApi/UploadSellBill";

                        string json = JsonConvert.SerializeObject(item);

                        using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                        using (var response = await httpClient.PostAsync(_url, content))
                        {
                            string responseJson = await response.Content.ReadAsStringAsync();

                            // On a non-success status the bill is not marked as synced. The
                            // continue also skips the "processed" report further down.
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

                            // The bill is marked only after the server accepted the upload. If
                            // marking fails, the bill counts as uploaded but is not added to
                            // syncedCount.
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

                    }
                    catch (Exception ex)
                    {
                        // Catches any exception raised while loading, posting or marking this bill
                        // and reports its message. The loop then goes on to the next bill.
                        progress?.Report(new SyncBillProgress
                        {
                            Current = currentIndex,
                            Total = totalCount,
                            Percent = (int)((currentIndex * 100.0) / totalCount),
                            BillNumber = item.BillNumber.ToString(),
                            Message = $"خطأ في الفاتورة رقم {item.BillNumber}: {ex.Message}"
                        });
                    }

                    // Reached after a success or a caught exception, but not after a non-success
                    // status, because that path continues early.
                    progress?.Report(new SyncBillProgress
                    {
                        Current = currentIndex,
                        Total = totalCount,
                        Percent = (int)((currentIndex * 100.0) / totalCount),
                        BillNumber = item.BillNumber.ToString(),
                        Message = $"تمت معالجة الفاتورة رقم {item.BillNumber}"
                    });

                }

                // In this final summary, Current holds the synced count rather than the loop
                // index.
                progress?.Report(new SyncBillProgress
                {
                    Current = syncedCount,
                    Total = totalCount,
                    Percent = 100,
                    Message = $"تم ترحيل {syncedCount} من {totalCount} فاتورة"
                });

                return syncedCount;
            }
        }
        catch
        {
            throw;
        }
    }
}
