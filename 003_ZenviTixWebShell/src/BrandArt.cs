/*
 * Supplies the app's images: the packaged logo, and a square image per mailbox taken from its
 * saved icon files or else from a placeholder badge with its transparent border trimmed. Export
 * renders the logo at seven sizes and writes a 256-pixel PNG plus a multi-image ICO whose entries
 * embed those PNG encodings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenviTix.WebShell;

public static class BrandArt
{
    private static SolidColorBrush Color(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    public static ImageSource AppImage()
        => new BitmapImage(new Uri("pack://application:,,,/ZenviTix.Web;component/Assets/inboxcabin.png"));

    // Deterministic image for accounts without a loaded provider favicon.
    public static ImageSource AccountImage(WebAccount a, string root)
    {
        string[] placeholders = ["01_house_mail_blue.png", "03_house_mail_teal.png", "04_house_mail_purple.png", "05_house_mail_red.png", "02_house_mail_blue_alt.png"];
        // Tries the account's own icon first, then the provider icon only when it was saved for
        // the same email. Names with any directory part are skipped, so files are read only from
        // the Icons folder under root.
        foreach (var file in new[] { a.IconFile, a.ProviderIconEmail == a.Email ? a.ProviderIconFile : null })
        if (!string.IsNullOrEmpty(file) && Path.GetFileName(file) == file)
            try
            {
                // Decode the saved large icon once. Small account chips
                // reuse this frozen source and rely on WPF's renderer
                // downscale, avoiding one decoded source per mailbox/chip.
                var large = new BitmapImage(); large.BeginInit();
                large.CacheOption = BitmapCacheOption.OnLoad; large.DecodePixelWidth = 512; large.UriSource = new Uri(Path.Combine(root, "Icons", file)); large.EndInit(); large.Freeze();
                var side = Math.Min(large.PixelWidth, large.PixelHeight);
                // Crops to a centred square: a 512x384 decode gives side 384 and the rect (64, 0,
                // 384, 384).
                var square = new CroppedBitmap(large, new Int32Rect((large.PixelWidth - side) / 2, (large.PixelHeight - side) / 2, side, side));
                square.Freeze();
                return square;
            }
            catch { }
        // PlaceholderPalette.Index must return 0 to 4 to fall within the five file names.
        return TrimTransparentPadding(new BitmapImage(new Uri("pack://application:,,,/ZenviTix.Web;component/Assets/Placeholders/" + placeholders[PlaceholderPalette.Index(a)])));
    }

    // House badges carry square transparent padding; removing it lets the
    // badge fill the circular mask instead of appearing scaled-down.
    public static BitmapSource TrimTransparentPadding(BitmapSource original)
    {
        var pixels = new FormatConvertedBitmap(original, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Rows are 4 bytes per pixel with no padding. Checked arithmetic throws OverflowException
        // instead of wrapping for huge images.
        var width = pixels.PixelWidth; var height = pixels.PixelHeight; var stride = checked(width * 4);
        var data = new byte[checked(stride * height)]; pixels.CopyPixels(data, stride, 0);
        var left = width; var top = height; var right = -1; var bottom = -1;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (data[y * stride + x * 4 + 3] > 16) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        // If no pixel passes the threshold, right stays at -1 and left at width, so a fully
        // transparent image comes back unchanged. For a 100x100 badge that is opaque from 10 to 89
        // on both axes, the crop is (10, 10, 80, 80).
        if (right < left) return original;
        var trimmed = new CroppedBitmap(original, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        trimmed.Freeze(); return trimmed;
    }

    // Packaging-only assets.
    public static void Export(string directory)
    {
        Directory.CreateDirectory(directory);
        var pngs = new List<byte[]>();
        int[] sizes = [16, 24, 32, 48, 64, 128, 256];
        foreach (var size in sizes)
        {
            // The logo artwork is already full-bleed and carries its own
            // rounding, so render it as-is — no backdrop, transparent corners.
            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
                ctx.DrawImage(AppImage(), new Rect(0, 0, size, size));
            }
            var rtb = new RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            pngs.Add(ms.ToArray());
            if (size == 256) File.WriteAllBytes(Path.Combine(directory, "zenvitix.png"), ms.ToArray());
        }
        using var fs = File.Create(Path.Combine(directory, "zenvitix.ico"));
        using var bw = new BinaryWriter(fs);
        // ICO header: reserved 0, type 1 for icons, then the image count.
        bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)sizes.Length);
        // Image data starts after the 6-byte header and one 16-byte directory entry per size, so
        // the first PNG begins at 6 + 7 * 16 = 118.
        var offset = 6 + sizes.Length * 16;
        for (var index = 0; index < sizes.Length; index++)
        {
            // The format stores width and height in one byte each, where 0 means 256.
            bw.Write((byte)(sizes[index] == 256 ? 0 : sizes[index]));
            bw.Write((byte)(sizes[index] == 256 ? 0 : sizes[index]));
            // Colour count 0, one plane and 32 bits per pixel, followed by the PNG's byte length
            // and its offset in the file.
            bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)32);
            bw.Write(pngs[index].Length);
            bw.Write(offset);
            offset += pngs[index].Length;
        }
        // The PNGs are written in directory order, so each recorded offset matches its data.
        foreach (var png in pngs) bw.Write(png);
    }
}
