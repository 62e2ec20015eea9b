/*
 * Builds one settings dialog per call and returns it with its first page already filled in,
 * without calling Show. CreateSettingsWindow places a borderless, transparent window beside the
 * sidebar and assembles a header, a navigation column, a scrolling page area and a footer. It then
 * creates the shared editors from the current preferences and attaches every event to a new
 * SettingsSession. That session holds every control and flag, so page builders and handlers reach
 * each other only through it. DisplayName and CurrentTheme are small lookups over accounts and
 * preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// A null accountId falls back to the first account; transferStart is honoured only while
    /// TransferFeatures.Enabled is true.
    /// </summary>
    private Window CreateSettingsWindow(Guid? accountId = null, bool transferStart = false)
    {
        // A fresh session per call keeps two open dialogs from sharing controls or flags.
        var session = new SettingsSession { window = this, accountId = accountId };
        session.dialog = new Window
        {
            Title = "InboxCabin settings",
            FontSize = 14,
            Owner = IsVisible ? this : null,
            Width = Math.Min(TransferFeatures.Enabled ? 1448 : 1344, SystemParameters.WorkArea.Width - 30),
            Height = Math.Min(TransferFeatures.Enabled ? 1086 : 1170, SystemParameters.WorkArea.Height - 30),
            MinWidth = 800,
            MinHeight = 520,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            ShowInTaskbar = false,
            Background = Brushes.Transparent,
            AllowsTransparency = true,
            Icon = BrandArt.AppImage(),
            WindowStartupLocation = WindowStartupLocation.Manual
        };

        // PointToScreen throws when the shell has no presentation source yet, so a shell that was
        // never shown gets the origin (0, 0). Otherwise the origin is 22 units right of the left
        // column and 65 down.
        var origin = PresentationSource.FromVisual(this) == null
            ? new Point(0, 0)
            : PointToScreen(new Point(left.Width + 22, 65));
        // PointToScreen returns device pixels, while Left and Top are device-independent units, so
        // each coordinate is divided by the DPI scale.
        var dpi = VisualTreeHelper.GetDpi(this);
        // Clamped so the whole dialog stays inside the work area. For example, 600 px at scale 1.5
        // gives 400; with a right edge of 1280 and a width of 1250, Min(400, 30) = 30, then Max(0,
        // 30) = 30.
        session.dialog.Left = Math.Max(SystemParameters.WorkArea.Left,
            Math.Min(origin.X / dpi.DpiScaleX, SystemParameters.WorkArea.Right - session.dialog.Width));
        session.dialog.Top = Math.Max(SystemParameters.WorkArea.Top,
            Math.Min(origin.Y / dpi.DpiScaleY, SystemParameters.WorkArea.Bottom - session.dialog.Height));
        // Runs before the close button looks up BareButton through the dialog's resources, since
        // FindResource throws when the key is missing.
        ShellVisuals.Theme(session.dialog);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = ShellVisuals.Brush("#D2E0EC"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(1)
        };
        // The grid sits between the window and the card so the resize grip can be layered over the
        // card.
        session.resizeLayer = new Grid();
        session.dialog.Content = session.resizeLayer;
        session.resizeLayer.Children.Add(card);
        AddResizeGrip(session.dialog, session.resizeLayer, 0, 0);
        var root = new DockPanel();
        card.Child = root;
        session.resizeLayer.SizeChanged += session.OnLayerSizeChanged;

        // Header: drag area, close button, badge and title.
        var header = new DockPanel
        {
            Height = 66,
            Background = ShellVisuals.Gradient("#DBE8F5", "#CADCEF", 90),
            Margin = new Thickness(0, 0, 0, 1)
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.MouseLeftButtonDown += session.OnHeaderMouseDown;

        var close = ShellVisuals.Action("", "x", false);
        close.ToolTip = "Close settings";
        close.Width = 38;
        close.Height = 38;
        close.Padding = new Thickness(7);
        close.Margin = new Thickness(8, 12, 14, 0);
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Style = (Style)session.dialog.FindResource("BareButton");
        // DockPanel docks children in the order they are added, so the close button claims the
        // right edge first, then the badge, and the titles fill what is left.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);

        header.Children.Add(new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(26),
            Margin = new Thickness(20, 0, 16, 0),
            Background = ShellVisuals.Gradient("#087EE0", "#0353AC", 90),
            Child = ShellVisuals.Glyph("settings", "#FFFFFF", 28)
        });

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(ShellVisuals.Text("Settings", 22, "#102345", true));
        titles.Children.Add(ShellVisuals.Text("Manage your inboxes and customize your experience", 14, "#647694", false));
        header.Children.Add(titles);

        // Body: navigation column on the left, page on the right.
        var body = new Grid();
        // The navigation width is chosen once from the initial dialog width. Widths above 1200
        // give 373 with transfers enabled or 350 without; above 1000 give 300; anything else gives
        // 230. A 1250-wide dialog with transfers enabled gets 373.
        body.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(session.dialog.Width > 1200
                ? (TransferFeatures.Enabled ? 373 : 350)
                : session.dialog.Width > 1000 ? 300 : 230)
        });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(body);

        session.nav = new StackPanel { Margin = new Thickness(12, 25, 12, 20) };
        var navScroll = new ScrollViewer
        {
            Content = session.nav,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = ShellVisuals.Gradient("#FCFDFF", "#F3F8FD", 0)
        };
        session.navBottom = new StackPanel { Margin = new Thickness(12, 8, 12, 20) };
        // Reuses the scroll viewer's brush so the bottom stack matches. NavBottom is added first
        // and docked at the bottom, so navScroll fills the remaining height.
        var navColumn = new DockPanel { Background = navScroll.Background };
        DockPanel.SetDock(session.navBottom, Dock.Bottom);
        navColumn.Children.Add(session.navBottom);
        navColumn.Children.Add(navScroll);
        body.Children.Add(navColumn);

        var page = new DockPanel { Margin = new Thickness(28, 20, 26, 0) };
        Grid.SetColumn(page, 1);
        body.Children.Add(page);

        // LastChildFill is false so Save keeps its own width instead of stretching. Remove docks
        // left, Save takes the far right, and Cancel, added after Save, sits just to its left.
        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 4, 0, 4) };
        DockPanel.SetDock(footer, Dock.Bottom);
        page.Children.Add(footer);

        session.remove = ShellVisuals.Action("Remove Inbox", "trash", false);
        session.remove.Foreground = ShellVisuals.Brush("#ED2637");
        session.remove.BorderBrush = ShellVisuals.Brush("#F3A3AC");
        DockPanel.SetDock(session.remove, Dock.Left);
        footer.Children.Add(session.remove);

        session.save = new Button
        {
            Content = "Save Settings",
            MinWidth = 130,
            Background = ShellVisuals.Gradient("#1089FA", "#0270E6", 90),
            Foreground = Brushes.White,
            BorderBrush = ShellVisuals.Brush("#0781F5"),
            FontWeight = FontWeights.SemiBold
        };
        DockPanel.SetDock(session.save, Dock.Right);
        footer.Children.Add(session.save);

        // With IsCancel set, pressing Escape raises this button's Click.
        session.cancel = new Button
        {
            Content = "Cancel",
            Margin = new Thickness(8, 0, 10, 0),
            IsCancel = true
        };
        DockPanel.SetDock(session.cancel, Dock.Right);
        footer.Children.Add(session.cancel);

        // Pages are built into this stack. Horizontal scrolling is disabled so the page content is
        // measured to the visible width.
        session.content = new StackPanel();
        page.Children.Add(new ScrollViewer
        {
            Content = session.content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        // Resets the per-dialog state before any handler is attached. SelectedTheme and
        // CommittedPreferences both start from the preferences in force when the dialog opens.
        session.transferPage = false;
        session.selectedTheme = preferences.ThemeId;
        session.committedPreferences = preferences;
        session.dialog.Closed += session.OnDialogClosed;
        session.editing = null;
        session.dirty = false;
        session.loading = false;
        session.chosenIcon = null;
        session.pendingIcon = null;

        // Editors shared by the pages.
        session.name = new TextBox();
        session.email = new TextBox();
        session.password = new CheckBox { Content = "Offer to save new or updated passwords" };
        session.preview = new Image { Width = 68, Height = 68 };
        session.thinLower = new CheckBox { Content = "Thin Lower Bar", IsChecked = preferences.ThinLowerBar };
        session.thin = new CheckBox { Content = "Thin sidebar — icons only", IsChecked = preferences.Thin };
        session.accent = new CheckBox { Content = "Show edge and lower diagonal accent", IsChecked = preferences.ShowAccent };
        // A null folder is shown as an empty, read-only box.
        session.downloadFolder = new TextBox { Text = preferences.DownloadFolder ?? "", IsReadOnly = true };
        // Stored values outside 44–90 are clamped, for example 100 becomes 90. Snapping to ticks
        // of 2 keeps values even.
        session.iconSize = new Slider
        {
            Minimum = 44,
            Maximum = 90,
            Value = Math.Clamp(preferences.IconSize, 44, 90),
            TickFrequency = 2,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        session.sidebarWidth = new Slider
        {
            Minimum = 72,
            Maximum = 164,
            Value = Math.Clamp(preferences.SidebarWidth, 72, 164),
            TickFrequency = 2,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        AutomationProperties.SetName(session.sidebarWidth, "Sidebar width");
        session.sidebarWidth.ValueChanged += session.OnSidebarWidthChanged;
        // Reads the current startup registration rather than a stored preference.
        session.startup = new CheckBox
        {
            Content = "Start InboxCabin when I sign in to Windows",
            IsChecked = StartupRegistration.Enabled
        };
        session.globalPasswords = new CheckBox
        {
            Content = "Offer to save passwords in new mailboxes",
            IsChecked = preferences.SavePasswords
        };

        // Handlers are attached only after every editor has its initial value, so setting those
        // values raises none of them.
        session.name.TextChanged += session.OnNameChanged;
        session.email.TextChanged += session.OnEmailChanged;
        session.downloadFolder.TextChanged += session.OnDownloadFolderChanged;
        session.iconSize.ValueChanged += session.OnIconSizeChanged;
        session.thinLower.Checked += session.OnThinLowerChecked;
        session.thinLower.Unchecked += session.OnThinLowerUnchecked;
        session.thin.Checked += session.OnThinChecked;
        session.thin.Unchecked += session.OnThinUnchecked;
        session.accent.Checked += session.OnAccentChecked;
        session.accent.Unchecked += session.OnAccentUnchecked;
        // These options also get the shared handlers, so toggling Thin, ThinLower or Accent raises
        // both its own handler and the shared one. Password, GlobalPasswords and Startup raise
        // only the shared handlers.
        foreach (var option in new[] { session.password, session.thin, session.thinLower, session.accent, session.globalPasswords, session.startup })
        {
            option.Checked += session.OnOptionChecked;
            option.Unchecked += session.OnOptionUnchecked;
        }

        session.dialog.Closing += session.OnDialogClosing;
        close.Click += session.OnCloseClick;
        session.cancel.Click += session.OnCancelClick;
        session.dialog.PreviewKeyDown += session.OnDialogPreviewKeyDown;
        session.referralPage = false;
        session.save.Click += session.OnSaveClick;
        session.remove.Click += session.OnRemoveClick;

        // When transfers are disabled, a transfer request falls back to an account page.
        if (transferStart && TransferFeatures.Enabled)
        {
            session.ShowTransferPage();
        }
        else
        {
            // Prefers the requested account, then the first one. With no accounts at all,
            // ShowAccount receives null.
            session.ShowAccount(accounts.FirstOrDefault(session.IsRequestedAccount) ?? accounts.FirstOrDefault());
        }
        return session.dialog;
    }

    private static string DisplayName(WebAccount a)
    {
        // A non-null CustomName always wins, even when it is empty.
        return a.CustomName ?? a.Name;
    }

    private AppearanceTheme CurrentTheme
    {
        get
        {
            // Looked up on every read, so it follows preferences.ThemeId, not the session's
            // unsaved SelectedTheme.
            return AppearanceThemes.Find(preferences.ThemeId);
        }
    }
}
