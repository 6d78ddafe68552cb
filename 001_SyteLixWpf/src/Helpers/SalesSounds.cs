using System.Collections.Concurrent;
using System.IO;
using System.Media;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// تنبيهات شاشة البيع. تحاول تشغيل ملف wav من مجلد Sounds (قابل للتخصيص)،
/// وإذا لم يوجد تُولَّد النغمة برمجياً فلا يعتمد البرنامج على ملفات خارجية.
/// التشغيل غير متزامن ولا يُوقِف الواجهة (الصوت لا يعيق العمل).
/// </summary>
public static class SalesSounds
{
    /// <summary>
    /// One player per sound name is created and loaded on first use; adding a file later has no
    /// effect until restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SoundPlayer> _cache = new();

    public static void PlaySuccess()
        => Play("success", () => Tones([(1400, 70), (0, 30), (1900, 90)]), 0.55);

    public static void PlayError()
        => Play("error", () => Tones([(320, 280)]), 0.70);

    public static void PlayWarning()
        => Play("warning", () => Tones([(950, 160), (520, 160), (950, 160), (520, 160), (950, 160), (520, 260)]), 1.0);

    private static void Play(string name, Func<(int freq, int ms)[]> tones, double volume)
    {
        try
        {
            // GetOrAdd may run the factory more than once under concurrent first calls; only one
            // player is kept.
            var player = _cache.GetOrAdd(name, _ =>
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", name + ".wav");
                // ملف المستخدم يفوز وإلا النغمة المولّدة
                SoundPlayer p = File.Exists(file) ? new SoundPlayer(file) : new SoundPlayer(new MemoryStream(BuildWav(tones(), volume)));
                p.Load();
                return p;
            });
            // Play is asynchronous; a new call on the same player restarts the sound instead of
            // overlapping it.
            player.Play();
        }
        catch
        {
            // Any failure, such as a corrupt wav file, falls back to the system beep, and even
            // that failure is swallowed so checkout is never interrupted.
            try { SystemSounds.Beep.Play(); } catch { }
        }
    }

    private static (int, int)[] Tones(params (int, int)[] t) => t;

    // توليد WAV PCM 16-بت/22.05kHz مونو من تسلسل نغمات (تردد=0 ⇒ صمت)
    private static byte[] BuildWav((int freq, int ms)[] tones, double volume)
    {
        const int rate = 22050;
        int samples = 0;
        // Integer division truncates per tone; example: 70 ms gives 22050*70/1000 = 1543 samples.
        foreach (var (_, dur) in tones) samples += rate * dur / 1000;

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Two bytes per sample for 16-bit mono; the RIFF size is 36 header bytes plus the data.
        int dataBytes = samples * 2;
        bw.Write("RIFF".ToCharArray());
        bw.Write(36 + dataBytes);
        bw.Write("WAVE".ToCharArray());
        bw.Write("fmt ".ToCharArray());
        bw.Write(16);
        bw.Write((short)1);            // PCM
        bw.Write((short)1);            // mono
        bw.Write(rate);
        // Byte rate is rate times block align (2), which must match the mono 16-bit format.
        bw.Write(rate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write("data".ToCharArray());
        bw.Write(dataBytes);

        // The 0.9 factor leaves headroom below the 16-bit maximum; volume is clamped to 0 to 1.
        var amp = 32767 * Math.Clamp(volume, 0, 1) * 0.9;
        foreach (var (freq, dur) in tones)
        {
            int n = rate * dur / 1000;
            // Fade-in and fade-out span at most 110 samples (about 5 ms), and a sixth of the tone
            // when it is short.
            int fadeN = Math.Min(n / 6, 110);   // إزالة الطقطقة في البداية/النهاية
            for (int i = 0; i < n; i++)
            {
                double env = 1.0;
                if (i < fadeN) env = (double)i / fadeN;
                else if (i > n - fadeN) env = (double)(n - i) / fadeN;
                double s = freq <= 0 ? 0 : Math.Sin(2 * Math.PI * freq * i / rate) * amp * env;
                bw.Write((short)s);
            }
        }
        bw.Flush();
        return ms.ToArray();
    }
}
