/*
 * Builds the WPF pieces of a referral screen and checks the Authenticode signature of shipped
 * program files. The layout helpers are stacked on one another: Text and Frame are the base
 * styling, and Gift, AmazonMark, CopyButton and Heading compose them into the Header and Overview
 * panels. Overview reads a JSON object with "url", "counts" and "rewards" and hands back its two
 * copy buttons through out parameters. ReleaseIntegrity runs WinVerifyTrust on each listed file in
 * a directory and then compares the signer's certificate subject with a fixed string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenviTix.WebShell;

internal static class ReferralLayout
{
    /// <summary>
    /// Line height scales with font size, so the default 16 gives 22.4. Text always wraps, so it
    /// needs a width limit from its parent to break lines.
    /// </summary>
    internal static TextBlock Text(string value, double size = 16, bool bold = false, string color = "#61779B") => new()
    {
        Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = ShellVisuals.Brush(color), TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.4
    };

    /// <summary>
    /// The 12 bottom margin spaces frames that are stacked in a StackPanel; callers that nest a
    /// frame inside a row reset it.
    /// </summary>
    internal static Border Frame(UIElement content, string color = "#FFFFFF") => new()
    {
        Child = content, Background = ShellVisuals.Brush(color), BorderBrush = ShellVisuals.Brush("#D4E3F4"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 12)
    };

    /// <summary>
    /// Draws in a fixed 48 by 48 coordinate space and lets the Image scale it to size, so Gift(26)
    /// and Gift(56) show the same shape.
    /// </summary>
    internal static Image Gift(double size = 48)
    {
        var blue = ShellVisuals.Gradient("#00B6FF", "#0076FF", 90);
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The transparent rectangle pins the drawing bounds to the full 48 by 48 box. Without
            // it, DrawingImage would size itself to the painted shapes, and the gift would shift
            // and stretch.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 48, 48));
            dc.DrawRoundedRectangle(blue, null, new Rect(4, 15, 40, 10), 2, 2);
            dc.DrawRoundedRectangle(blue, null, new Rect(7, 28, 34, 18), 2, 2);
            dc.DrawRectangle(Brushes.White, null, new Rect(22, 15, 4, 31));
            dc.DrawGeometry(null, new Pen(ShellVisuals.Brush("#0785FF"), 3), Geometry.Parse("M 24,14 C 8,16 9,1 16,4 C 21,5 24,12 24,14 M 24,14 C 40,16 39,1 32,4 C 27,5 24,12 24,14"));
        }
        // Freezing makes the drawing immutable before it is wrapped in a DrawingImage.
        drawing.Freeze();
        return new Image { Source = new DrawingImage(drawing), Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Overlays a large "a" glyph and a drawn arrow in one 96 by 110 grid; both children fill the
    /// same cell.
    /// </summary>
    internal static FrameworkElement AmazonMark()
    {
        var grid = new Grid { Width = 96, Height = 110 };
        grid.Children.Add(new TextBlock
        {
            Text = "a", FontFamily = new FontFamily("Georgia"), FontSize = 104, FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -25, 0, 0)
        });
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // As in Gift, this transparent rectangle keeps the drawing at the grid's full size, so
            // the arrow stays at its coordinates and is not stretched.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 96, 110));
            var smile = new Pen(ShellVisuals.Brush("#FF9900"), 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, smile, Geometry.Parse("M 13,88 C 32,104 60,105 82,87 M 72,87 C 77,85 83,84 86,85 C 87,89 85,95 82,99"));
        }
        drawing.Freeze();
        grid.Children.Add(new Image { Source = new DrawingImage(drawing) });
        AutomationProperties.SetName(grid, "Amazon gift card");
        return grid;
    }

    /// <summary>
    /// An empty label gives an icon-only button. The tooltip and automation name then fall back to
    /// "Copy referral link", so screen readers still have a name. A null label throws on Length.
    /// </summary>
    internal static Button CopyButton(string label, Action action, bool primary = true)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(ShellVisuals.Glyph("copy", primary ? "#FFFFFF" : "#087EFF", 20));
        if (label.Length > 0) content.Children.Add(new TextBlock { Text = label, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content, Padding = new Thickness(18, 14, 18, 14), MinHeight = 60,
            Foreground = primary ? Brushes.White : ShellVisuals.Brush("#087EFF"), Background = primary ? ShellVisuals.Gradient("#00ACFF", "#0066F5", 90) : Brushes.Transparent,
            BorderBrush = primary ? ShellVisuals.Brush("#00A1FF") : Brushes.Transparent,
            ToolTip = label.Length > 0 ? label : "Copy referral link"
        };
        AutomationProperties.SetName(button, label.Length > 0 ? label : "Copy referral link");
        // Each call adds its own handler, and the button only forwards the click to the caller's
        // action.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Row of a blue icon and an 18pt title, with a 12 gap under it before the section body.
    /// </summary>
    private static StackPanel Heading(string title, string icon)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        row.Children.Add(ShellVisuals.Glyph(icon, "#0785FF", 22));
        var titleText = Text(title, 18, true, "#091C50");
        titleText.Margin = new Thickness(12, 0, 0, 0);
        row.Children.Add(titleText);
        return row;
    }

    internal static StackPanel Header()
    {
        var panel = new StackPanel();
        var gift = Gift(56);
        gift.Margin = new Thickness(0, 0, 0, 15);
        panel.Children.Add(gift);
        panel.Children.Add(Text("Earn $20 Amazon Gift Cards for Emails You’re Already Sending.", 28, true, "#091C50"));
        var intro = Text("Copy and paste the two-line message below your email signature. When someone signs up through your referral link, you can earn rewards.", 20, false, "#61779B");
        intro.Margin = new Thickness(0, 8, 0, 20);
        panel.Children.Add(intro);

        // Three columns: the two offer cards take equal star widths, and the middle 14-wide column
        // is an empty gap.
        var offers = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        offers.ColumnDefinitions.Add(new ColumnDefinition());
        offers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        offers.ColumnDefinitions.Add(new ColumnDefinition());

        // Local function that closes over offers. Each call wraps an image and its two text lines
        // in a Frame, recolours the frame, and places it in the given column.
        void Offer(int column, FrameworkElement image, string title, string copy, string color, string border)
        {
            var grid = new Grid { MinHeight = 132 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(image);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            text.Children.Add(Text(title, 22, true, "#091C50"));
            var copyText = Text(copy, 18, false, "#61779B");
            copyText.Margin = new Thickness(0, 5, 0, 0);
            text.Children.Add(copyText);
            // The Frame bottom margin and padding are kept and then overridden, so only the border
            // colour, fill and padding differ from the default frame.
            var border_ = Frame(grid, color);
            border_.BorderBrush = ShellVisuals.Brush(border);
            border_.Padding = new Thickness(14, 20, 16, 20);
            Grid.SetColumn(border_, column);
            offers.Children.Add(border_);
        }

        Offer(0, AmazonMark(), "$20 Amazon Gift Card", "Earn a $20 Amazon gift card for each qualifying paid user who signs up through your referral link.", "#FFF9EE", "#FFE1B5");
        Offer(2, new Image { Source = BrandArt.AppImage(), Width = 88, Height = 88 }, "$25 InboxCabin Credit", "Or choose a $25 credit toward an eligible annual InboxCabin renewal instead.", "#EDF7FF", "#BBDCFF");
        panel.Children.Add(offers);
        return panel;
    }

    /// <summary>
    /// Stacks three frames: the signature card, the three steps, and the stats. The copy buttons
    /// are returned through out parameters so the caller keeps a reference to them after building.
    /// Any missing JSON property makes GetProperty throw, so data must carry url, counts.clicks,
    /// counts.signups and rewards with status and choice on each item.
    /// </summary>
    internal static StackPanel Overview(JsonElement data, Action copySignature, Action copyLink, out Button signatureButton, out Button linkButton)
    {
        var leftPair = new StackPanel();
        var signaturePanel = new StackPanel();
        signaturePanel.Children.Add(Heading("Your Referral Signature", "link"));
        var signatureHint = Text("Copy and paste this two-line message below your email signature:", 16, false, "#61779B");
        signatureHint.Margin = new Thickness(0, 0, 0, 12);
        signaturePanel.Children.Add(signatureHint);
        var signatureRow = new Grid();
        signatureRow.ColumnDefinitions.Add(new ColumnDefinition());
        signatureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        // The Auto column sizes to the Copy Signature button; the badge takes the remaining width.
        signatureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        signaturePanel.Children.Add(signatureRow);
        var badge = new StackPanel();
        var managedInboxes = Text("Managing Multiple Inboxes? Try InboxCabin.", 16, false, "#0085FF");
        managedInboxes.TextDecorations = TextDecorations.Underline;
        badge.Children.Add(managedInboxes);
        badge.Children.Add(Text("Referral Link - I may earn a commission.", 14, false, "#61779B"));
        var badgeFrame = Frame(badge, "#FBFDFF");
        badgeFrame.Margin = new Thickness(0);
        badgeFrame.Padding = new Thickness(14);
        badgeFrame.CornerRadius = new CornerRadius(7);
        signatureRow.Children.Add(badgeFrame);
        signatureButton = CopyButton("Copy Signature", copySignature);
        signatureButton.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(signatureButton, 2);
        signatureRow.Children.Add(signatureButton);
        leftPair.Children.Add(Frame(signaturePanel));

        var steps = new StackPanel();
        steps.Children.Add(Heading("It’s Simple", "list"));
        var stepGrid = new Grid();
        for (var i = 0; i < 3; i++) stepGrid.ColumnDefinitions.Add(new ColumnDefinition());
        steps.Children.Add(stepGrid);
        var labels = new[] { "Copy Signature", "Paste in Your Emails", "Earn Rewards" };
        var copy = new[]
        {
            "Click the button above to copy your referral signature.", "Add it below your email signature (2 lines).",
            "When someone signs up and becomes a qualifying paid user, you earn rewards."
        };
        for (var i = 0; i < 3; i++)
        {
            // Outer margins are zero on the first column's left and the last column's right, so
            // the steps line up with the frame padding. The inner columns get the gaps where the
            // chevrons sit.
            var column = new Grid { Margin = new Thickness(i == 0 ? 0 : 14, 4, i == 2 ? 0 : 20, 10) };
            column.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            column.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(column, i);
            stepGrid.Children.Add(column);
            column.Children.Add(new Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(24), VerticalAlignment = VerticalAlignment.Top,
                Background = ShellVisuals.Gradient("#F0F7FF", "#DFEEFF", 90),
                Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 21, FontWeight = FontWeights.Bold, Foreground = ShellVisuals.Brush("#0785FF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            var text = new StackPanel { Margin = new Thickness(10, 5, 0, 0) };
            Grid.SetColumn(text, 1);
            column.Children.Add(text);
            text.Children.Add(Text(labels[i], 14, true, "#091C50"));
            var stepText = Text(copy[i], 15, false, "#61779B");
            stepText.Margin = new Thickness(0, 8, 0, 0);
            text.Children.Add(stepText);
            if (i < 2)
            {
                var chevron = ShellVisuals.Glyph("chevron-right", "#56759A", 18);
                chevron.HorizontalAlignment = HorizontalAlignment.Right;
                // A negative right margin pushes each chevron into the 20 gap between step
                // columns. The last step gets no chevron.
                chevron.Margin = new Thickness(0, 0, -18, 0);
                Grid.SetColumn(chevron, 1);
                column.Children.Add(chevron);
            }
        }
        leftPair.Children.Add(Frame(steps));
        var stats = new StackPanel();
        stats.Children.Add(Heading("Your Referral Stats", "signal"));
        var statsRow = new Grid();
        // The link area takes 2.1 star widths against 1 for each metric, so it gets 2.1/5.1, about
        // 41 percent of the row.
        statsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) statsRow.ColumnDefinitions.Add(new ColumnDefinition());
        stats.Children.Add(statsRow);

        var linkArea = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        linkArea.Children.Add(Text("Your Referral Link", 14, false, "#213B63"));
        var linkRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The link button is added and docked right before the text box. The DockPanel's last
        // child fills the rest, which gives the box all the remaining width.
        linkButton = CopyButton("", copyLink, false);
        linkButton.Padding = new Thickness(8);
        linkButton.MinHeight = 34;
        DockPanel.SetDock(linkButton, Dock.Right);
        linkRow.Children.Add(linkButton);
        var linkBox = new TextBox
        {
            Text = data.GetProperty("url").GetString(), IsReadOnly = true, FontSize = 14, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Padding = new Thickness(8), VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(linkBox, "Your referral link");
        linkRow.Children.Add(linkBox);
        linkArea.Children.Add(new Border { Child = linkRow, BorderBrush = ShellVisuals.Brush("#C9DDF2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Background = ShellVisuals.Brush("#FBFDFF") });
        statsRow.Children.Add(linkArea);

        var counts = data.GetProperty("counts");
        // Only rewards with status "claimed" count. Choice "credit_25" adds 25 and any other
        // choice adds 20. For example, one claimed credit_25 and one claimed gift card give 45,
        // shown as "$45".
        var claimed = data.GetProperty("rewards").EnumerateArray().Where(r => r.GetProperty("status").GetString() == "claimed")
            .Sum(r => r.GetProperty("choice").GetString() == "credit_25" ? 25 : 20);
        // Clicks and signups use JsonElement.ToString, which shows a JSON number's raw text as
        // written. The reward sum uses the invariant culture so no group separators appear.
        var values = new[] { ("Total Clicks", counts.GetProperty("clicks").ToString()), ("Signups", counts.GetProperty("signups").ToString()), ("Rewards Earned", "$" + claimed.ToString(CultureInfo.InvariantCulture)) };
        for (var i = 0; i < 3; i++)
        {
            var item = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            item.Children.Add(Text(values[i].Item1, 14, false, "#213B63"));
            var valueRow = new StackPanel { Orientation = Orientation.Horizontal };
            var valueText = Text(values[i].Item2, 27, true, "#091C50");
            valueText.Margin = new Thickness(0, 7, 0, 0);
            valueRow.Children.Add(valueText);
            if (i == 2)
            {
                var rewardGift = Gift(26);
                rewardGift.Margin = new Thickness(9, 8, 0, 0);
                valueRow.Children.Add(rewardGift);
            }
            item.Children.Add(valueRow);
            var metric = new Border
            {
                BorderBrush = ShellVisuals.Brush("#DAE5F1"), BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(12, 0, 4, 0), Child = item
            };
            // Metrics go in columns 1 to 3 because column 0 holds the link area. Each metric's
            // left border draws the divider.
            Grid.SetColumn(metric, i + 1);
            statsRow.Children.Add(metric);
            if (i == 0) metric.ToolTip = "Consented referral visits, not email opens.";
            if (i == 2) metric.ToolTip = "Value of claimed rewards in your latest 500 reward records. Pending and unclaimed rewards are listed below.";
        }
        leftPair.Children.Add(Frame(stats));
        return leftPair;
    }
}

internal static class ReleaseIntegrity
{
    /// <summary>
    /// All five names must exist in the directory and verify for VerifyDirectory to succeed.
    /// </summary>
    private static readonly string[] OwnedFiles =
    {
        "ZenviTix.Web.exe", "ZenviTix.Web.dll", "ZenviTix.Licensing.dll", "ZenviTix.Infrastructure.dll", "ZenviTix.Core.dll"
    };
    internal const string Publisher = "CN=Example Publisher LLC, O=Example Publisher LLC, L=Sample City, S=Sample State, C=US";

    /// <summary>
    /// All stops at the first file that fails, so later files are not checked after a failure.
    /// </summary>
    internal static bool VerifyDirectory(string directory)
        => OwnedFiles.All(name => VerifyFile(Path.Combine(directory, name)));

    /// <summary>
    /// Returns true only when WinVerifyTrust reports status 0 and the signing certificate's subject
    /// equals Publisher exactly. A missing file or one of the caught exception types gives false;
    /// other exceptions propagate.
    /// </summary>
    internal static bool VerifyFile(string path)
    {
        if (!File.Exists(path)) return false;
        // Size must be the marshalled struct size. The path is marshalled as a native wide string
        // when the struct is copied to unmanaged memory.
        var info = new FileInfoNative { Size = (uint)Marshal.SizeOf<FileInfoNative>(), Path = path };
        var nativeInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoNative>());
        try
        {
            Marshal.StructureToPtr(info, nativeInfo, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = nativeInfo,
                StateAction = 1, ProviderFlags = 0x00001010
            };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            int status;
            try
            {
                status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            finally
            {
                // Setting StateAction to 2 and calling again releases the state held by the first
                // call. It runs in finally so the state is freed even if the verify call throws.
                data.StateAction = 2;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            if (status != 0) return false;
            // The subject comparison is an ordinal string match, so any difference in attribute
            // order, spacing or case makes it fail.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return certificate.Subject == Publisher;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return false;
        }
        finally
        {
            // DestroyStructure frees the native path string made by StructureToPtr before the
            // block itself is freed, so both allocations are released.
            Marshal.DestroyStructure<FileInfoNative>(nativeInfo);
            Marshal.FreeHGlobal(nativeInfo);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoNative
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr Policy, Sip;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr State, Url;
        public uint ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
