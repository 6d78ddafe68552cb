using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace SyteLix.WPF.Services;

/// <summary>
/// إدارة تعدد اللغات — عربي (افتراضي) / إنجليزي.
/// الطريقة: ملفات XAML فيها مفاتيح نصوص (Resources/Lang/ar.xaml و en.xaml) تُدمج في ResourceDictionary.
/// </summary>
public static class LocalizationManager
{
    public const string Arabic = "ar";
    public const string English = "en";

    public static string CurrentLanguage { get; private set; } = Arabic;

    public static bool IsRightToLeft => CurrentLanguage == Arabic;

    // مسار ملف حفظ اللغة — يتذكر آخر لغة اختارها المستخدم
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyteLix", "language.txt");

    private const string LangFolder = "Resources/Lang/";

    /// <summary>يتغير لما نغير اللغة</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>يحمل اللغة المحفوظة (افتراضي عربي)</summary>
    public static void Initialize()
    {
        SetLanguage(LoadSavedLanguage(), save: false);
    }

    /// <summary>تغيير اللغة: يستبدل قاموس النصوص الحالي بقاموس اللغة الجديدة</summary>
    public static void SetLanguage(string language, bool save = true)
    {
        if (language != Arabic && language != English)
            language = Arabic;

        // Any language other than ar or en was already forced to Arabic above, so only those two
        // dictionaries are ever loaded.
        var dict = new ResourceDictionary { Source = new Uri("pack://application:,,,/Resources/Lang/" + language + ".xaml", UriKind.Absolute) };

        var merged = Application.Current.Resources.MergedDictionaries;
        // Removes every previously merged language dictionary by path before adding the new one;
        // without this, keys from both languages would stack and the earlier one could shadow the
        // new one.
        foreach (var old in merged.Where(d => d.Source != null && d.Source.OriginalString.Contains(LangFolder)).ToList())
            merged.Remove(old);
        merged.Add(dict);

        CurrentLanguage = language;
        if (save) SaveLanguage(language);
        // Raised after CurrentLanguage is updated, so handlers read the new value. Sender is null
        // because the class is static.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>تبديل اللغة: لو عربي بيصير إنجليزي والعكس</summary>
    public static void ToggleLanguage()
    {
        SetLanguage(CurrentLanguage == Arabic ? English : Arabic);
    }

    /// <summary>يجيب ترجمة نص معين حسب اللغة الحالية — يُستعمل في الكود (مش XAML) وقت الحاجة</summary>
    public static string T(string key)
    {
        // Returns the key itself when the resource is missing or not a string, so untranslated
        // text shows its key rather than failing.
        return Application.Current.TryFindResource(key) as string ?? key;
    }

    /// <summary>نفس T بس مع نص مركّب فيه تنسيق string.Format ({0}, {1}…) — عشان الجمل اللي فيها أرقام أو أسماء متغيرة</summary>
    public static string T(string key, params object[] args)
    {
        // Throws FormatException if the translated text has placeholders beyond the supplied
        // arguments.
        return string.Format(T(key), args);
    }

    private static string LoadSavedLanguage()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return File.ReadAllText(SettingsFile).Trim();
        }
        catch { /* لو الملف تالف أو مش مقروء — نرجع الافتراضي */ }
        return Arabic;
    }

    private static void SaveLanguage(string language)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, language);
        }
        catch { /* ما يوقف البرنامج لو ما قدر يحفظ اللغة */ }
    }
}
