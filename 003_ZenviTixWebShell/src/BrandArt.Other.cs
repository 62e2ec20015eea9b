using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace ZenviTix.WebShell;

public static class BrandArt
{
    private static SolidColorBrush Color(string hex) => new((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
    public static ImageSource AppImage() => new BitmapImage(new Uri("pack://application:,,,/ZenviTix.Web;component/Assets/inboxcabin.png"));
    // An account tile uses the account's own saved icon, or the saved provider
    // icon when it belongs to the account's current address, both read from
    // the Icons folder. Without a usable file a placeholder is shown.
    public static ImageSource AccountImage(WebAccount account, string root)
    {
        foreach (var name in new[] { account.IconFile, account.ProviderIconEmail == account.Email ? account.ProviderIconFile : null })
        {
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) continue;
            try
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.DecodePixelWidth = 512;
                source.UriSource = new Uri(Path.Combine(root, "Icons", name));
                source.EndInit();
                source.Freeze();
                // Crop odd-sized icons to their centred square.
                var side = Math.Min(source.PixelWidth, source.PixelHeight);
                var tile = new CroppedBitmap(source, new Int32Rect((source.PixelWidth - side) / 2,
                    (source.PixelHeight - side) / 2, side, side));
                tile.Freeze();
                return tile;
            }
            catch
            {
                // A torn, truncated, or tampered saved file falls through to the
                // next candidate or the placeholder instead of failing tile render.
            }
        }
        // A deterministic placeholder per account while no icon has been saved.
        var placeholders = new[] { "01_house_mail_blue.png", "03_house_mail_teal.png", "04_house_mail_purple.png", "05_house_mail_red.png", "02_house_mail_blue_alt.png" };
        return TrimTransparentPadding(new BitmapImage(new Uri("pack://application:,,,/ZenviTix.Web;component/Assets/Placeholders/" + placeholders[PlaceholderPalette.Index(account)])));
    }

    // Crops the transparent padding around an image so only its visible area
    // remains; a fully transparent image is returned unchanged.
    public static BitmapSource TrimTransparentPadding(BitmapSource original)
    {
        var bitmap = new FormatConvertedBitmap(original, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        bitmap.CopyPixels(pixels, stride, 0);
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (pixels[y * stride + x * 4 + 3] <= 16) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }
        if (right < left) return original;
        var cropped = new CroppedBitmap(original, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        cropped.Freeze();
        return cropped;
    }

    public static void Export(string directory)
    {
        Directory.CreateDirectory(directory);
        var frames = new List<byte[]>();
        var sizes = new[] { 16, 24, 32, 48, 64, 128, 256 };
        foreach (var size in sizes)
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen()) context.DrawImage(AppImage(), new Rect(0, 0, size, size));
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream(); encoder.Save(stream); frames.Add(stream.ToArray());
            if (size == 256) File.WriteAllBytes(Path.Combine(directory, "zenvitix.png"), stream.ToArray());
        }
        using var ico = File.Create(Path.Combine(directory, "zenvitix.ico"));
        using var writer = new BinaryWriter(ico);
        writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)sizes.Length);
        var offset = 6 + sizes.Length * 16;
        for (var i = 0; i < sizes.Length; i++)
        {
            writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
            writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)32); writer.Write(frames[i].Length); writer.Write(offset);
            offset += frames[i].Length;
        }
        foreach (var frame in frames) writer.Write(frame);
    }
}
