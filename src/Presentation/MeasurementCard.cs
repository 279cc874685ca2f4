/*
 * Turns a before/after measurement result into a card model, then renders that model as text
 * lines, a one-line share string, or a 1080×1350 PNG drawn with WPF. From cleans the game, CPU and
 * GPU names through SafeText and returns null when there is no usable result. Lines, ShareText and
 * RenderPng all read the same model and format numbers and dates with the culture chosen by its Tr
 * flag. RenderPng relies on the fixed order of Lines, taking the title at index 0, runs at 4, date
 * at 5 and device at 6.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace PCOptimizer.Presentation;

// Paylaşılabilir ölçüm kartı. Yalnız bir ölçüm sonucu varsa üretilir; kullanıcı
// yolu ile makine/kullanıcı adı metin alanlarında maskelenir. Tüm çizim lokaldir.
internal static class MeasurementCard
{
    /// <summary>
    /// Card size in pixels; RenderPng renders at 96 DPI, so one WPF unit is one pixel.
    /// </summary>
    internal const int Width = 1080, Height = 1350;
    private const double MarginX = 96, MarginTop = 140, MarginBottom = 160;
    /// <summary>
    /// WPF reads this comma-separated list as a fallback chain and uses the second family when the
    /// first is not installed.
    /// </summary>
    private const string Family = "Segoe UI Variable, Segoe UI";
    internal const string Brand = "DALSARIX PC Optimizer";

    internal static CardModel From(MeasurementResult r, string game, string cpu, string gpu,
        DateTime when, bool tr)
    {
        // Callers get null instead of a model whenever either side of the comparison is missing,
        // so they must check before rendering or sharing.
        if (!r.HasResult || r.Before is null || r.After is null) return null;
        // GPU and CPU fall back to an empty string, which lets Lines and RenderPng leave the
        // device line out entirely.
        return new CardModel(SafeText(game, 48, tr ? "Oyun belirtilmedi" : "Game not set"),
            r.Before.MeanFps, r.After.MeanFps, r.Before.MeanLowOnePercent,
            r.After.MeanLowOnePercent, r.Before.ValidRuns, r.After.ValidRuns,
            r.Verdict, SafeText(gpu, 60, ""), SafeText(cpu, 60, ""), when, tr);
    }

    // Yol maskeleme + kontrol karakteri temizliği + sınır ile "…".
    internal static string SafeText(string value, int max, string fallback)
    {
        // A null value becomes empty, so it ends at the fallback below.
        string s = (value ?? "").Trim();
        // Any slash marks the value as a path, which is cut to its last segment without an
        // extension: "C:/Games/Foo/foo.exe" becomes "foo", and a trailing separator is dropped
        // first, so "D:\Games\Foo\" becomes "Foo".
        if (s.Contains('\\') || s.Contains('/'))
            s = Path.GetFileNameWithoutExtension(
                s.Replace('/', '\\').TrimEnd('\\').Split('\\').Last());
        s = DataPaths.Mask(s);
        // Names shorter than three characters are skipped so that very short machine or user names
        // do not blank out ordinary text; matching ignores case.
        foreach (string name in new[] { Environment.MachineName, Environment.UserName })
            if (name.Length >= 3)
                s = s.Replace(name, "…", StringComparison.OrdinalIgnoreCase);
        // Control characters are removed before the second trim, so a tab or newline at either end
        // does not survive.
        s = new string(s.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        // The ellipsis is added after cutting, so the result can be one character longer than max:
        // with max 5, "abcdefg" gives "abcde…".
        if (s.Length > max) s = s[..max].TrimEnd() + "…";
        // Input that is empty after all cleaning returns the caller's fallback.
        return s.Length == 0 ? fallback : s;
    }

    private static CultureInfo Culture(CardModel m) =>
        CultureInfo.GetCultureInfo(m.Tr ? "tr-TR" : "en-US");
    /// <summary>
    /// One decimal with group separators: 1234.56 prints as "1.234,6" under tr-TR and "1,234.6"
    /// under en-US.
    /// </summary>
    private static string N(double v, CardModel m) => v.ToString("N1", Culture(m));

    /// <summary>
    /// Any verdict other than NoDifference or Higher gets the "lower" wording.
    /// </summary>
    internal static string VerdictLine(CardModel m) => m.Verdict switch
    {
        MeasurementVerdict.NoDifference => m.Tr ? "Fark yok / ölçülemedi" : "No difference / not measurable",
        MeasurementVerdict.Higher => m.Tr ? "Sonra ölçümü daha yüksek çıktı" : "After measured higher",
        _ => m.Tr ? "Sonra ölçümü daha düşük çıktı" : "After measured lower"
    };

    internal static string Caveat(CardModel m) => m.Tr
        ? "Yalnız bu oyun, sahne ve bilgisayar için geçerli bir ölçüm sonucudur; bir FPS vaadi değildir."
        : "A measurement for this game, scene and PC only; it is not an FPS promise.";

    /// <summary>
    /// The order of these entries is fixed because RenderPng reads several of them by index.
    /// </summary>
    internal static IReadOnlyList<string> Lines(CardModel m)
    {
        var c = Culture(m);
        var lines = new List<string>
        {
            m.Game,
            (m.Tr ? "Ortalama FPS: " : "Average FPS: ") + N(m.BeforeAvg, m) + " → " + N(m.AfterAvg, m),
            (m.Tr ? "%1 low: " : "1% low: ") + N(m.BeforeLow, m) + " → " + N(m.AfterLow, m),
            VerdictLine(m),
            m.Tr ? $"Önce {m.RunsBefore} koşu, sonra {m.RunsAfter} koşu"
                 : $"{m.RunsBefore} runs before, {m.RunsAfter} runs after",
            m.Date.ToString("d MMMM yyyy", c)
        };
        // Empty GPU or CPU names are dropped, so one known part prints alone without a stray
        // separator.
        string device = string.Join(" · ", new[] { m.Gpu, m.Cpu }.Where(x => x.Length > 0));
        if (device.Length > 0) lines.Add(device);
        lines.Add(Caveat(m));
        lines.Add(Brand);
        return lines;
    }

    /// <summary>
    /// With 3 runs on each side, the English result reads like "Game: avg FPS 60.0 → 72.5, 1% low
    /// 40.0 → 45.0 (3+3 runs). After measured higher." followed by Brand.
    /// </summary>
    internal static string ShareText(CardModel m)
    {
        var samples = m.Tr ? $"{m.RunsBefore}+{m.RunsAfter} koşu" : $"{m.RunsBefore}+{m.RunsAfter} runs";
        return m.Game + ": " + (m.Tr ? "ort. FPS " : "avg FPS ")
            + N(m.BeforeAvg, m) + " → " + N(m.AfterAvg, m) + ", "
            + (m.Tr ? "%1 low " : "1% low ") + N(m.BeforeLow, m) + " → " + N(m.AfterLow, m)
            + " (" + samples + "). " + VerdictLine(m) + ". " + Brand;
    }

    private static Typeface Face(FontWeight w) =>
        new(new FontFamily(Family), FontStyles.Normal, w, FontStretches.Normal);

    /// <summary>
    /// Text is limited to two lines at the given width; anything longer is cut with a character
    /// ellipsis instead of overflowing the card.
    /// </summary>
    private static FormattedText Text(string s, double size, FontWeight weight, Brush brush,
        double maxWidth, bool tr) => new(s, CultureInfo.GetCultureInfo(tr ? "tr-TR" : "en-US"),
        FlowDirection.LeftToRight, Face(weight), size, brush, 1.0)
    { MaxTextWidth = maxWidth, MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Blocks are laid out top to bottom by advancing y by each block's measured height plus a
    /// fixed gap.
    /// </summary>
    internal static byte[] RenderPng(CardModel m)
    {
        // Brushes are frozen before drawing so the renderer can use them as immutable resources.
        Brush bg = Frozen("#101317"), fg = Frozen("#F2F4F7"), dim = Frozen("#9AA3AF"), rule = Frozen("#2A2F37");
        double x = MarginX, w = Width - 2 * MarginX;
        var visual = new DrawingVisual();
        using (DrawingContext d = visual.RenderOpen())
        {
            d.DrawRectangle(bg, null, new Rect(0, 0, Width, Height));
            double y = MarginTop;
            IReadOnlyList<string> labels = Lines(m);
            var head = Text(labels[0], 64, FontWeights.SemiBold, fg, w, m.Tr);
            d.DrawText(head, new Point(x, y)); y += head.Height + 12;
            var kind = Text(m.Tr ? "Önce → sonra ölçümü" : "Before → after measurement", 30,
                FontWeights.Normal, dim, w, m.Tr);
            d.DrawText(kind, new Point(x, y)); y += kind.Height + 56;

            d.DrawRectangle(rule, null, new Rect(x, y, w, 2)); y += 44;
            foreach (var (lbl, val) in new[]
            {
                (m.Tr ? "Ortalama FPS" : "Average FPS", N(m.BeforeAvg, m) + " → " + N(m.AfterAvg, m)),
                (m.Tr ? "%1 low" : "1% low", N(m.BeforeLow, m) + " → " + N(m.AfterLow, m))
            })
            {
                var a = Text(lbl, 30, FontWeights.Normal, dim, w, m.Tr);
                d.DrawText(a, new Point(x, y)); y += a.Height + 6;
                var b = Text(val, 84, FontWeights.SemiBold, fg, w, m.Tr);
                d.DrawText(b, new Point(x, y)); y += b.Height + 40;
            }
            d.DrawRectangle(rule, null, new Rect(x, y, w, 2)); y += 44;

            var verdict = Text(VerdictLine(m), 44, FontWeights.SemiBold, fg, w, m.Tr);
            d.DrawText(verdict, new Point(x, y)); y += verdict.Height + 14;
            // Indices 4 and 5 of Lines are the run counts and the date, joined here on one line.
            var runs = Text(labels[4] + " · " + labels[5], 28, FontWeights.Normal, dim, w, m.Tr);
            d.DrawText(runs, new Point(x, y)); y += runs.Height + 14;
            // This matches the condition under which Lines adds index 6, so that index exists
            // whenever it is read.
            if (m.Gpu.Length + m.Cpu.Length > 0)
            {
                var device = Text(labels[6], 26, FontWeights.Normal, dim, w, m.Tr);
                d.DrawText(device, new Point(x, y)); y += device.Height + 14;
            }
            var caveat = Text(Caveat(m), 26, FontWeights.Normal, dim, w, m.Tr);
            d.DrawText(caveat, new Point(x, y));
            var brand = Text(Brand, 26, FontWeights.SemiBold, dim, w, m.Tr);
            // The brand line is placed at a fixed distance from the bottom edge, whatever the
            // height of the content above it.
            d.DrawText(brand, new Point(x, Height - 120));
        }
        // Pbgra32 at 96 DPI gives a bitmap exactly Width by Height pixels with premultiplied
        // alpha.
        var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        // The encoded PNG is returned as a byte array, so nothing is written to disk here.
        return ms.ToArray();
    }

    private static Brush Frozen(string hex)
    {
        // ConvertFromString parses the "#RRGGBB" string into an opaque colour.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
