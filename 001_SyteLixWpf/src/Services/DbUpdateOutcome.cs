using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Sync;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace SyteLix.Wpf.Services;

/// <summary>
/// نتيجة فحص/تطبيق تحديث قاعدة البيانات.
/// </summary>
public enum DbUpdateOutcome { NothingToRun, Success, Cancelled, Failed }
