using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZenviTix.WebShell;

/// <summary>The license-key dialog. It closes with true only when the client has access afterwards.</summary>
public sealed class SubscriptionWindow : Window
{
    readonly SubscriptionClient client;
    readonly TextBox key = new() { MaxLength = 64, FontSize = 16, Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 8) };
    readonly TextBlock message = BackupTransferView.Label("", 14, "#B42E49");

    /// <summary>Set when the user chose to bring the setup and license over from another computer instead.</summary>
    public bool RestoreRequested { get; private set; }

    public SubscriptionWindow(SubscriptionClient client)
    {
        this.client = client;
        Title = "Activate InboxCabin";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShellVisuals.Theme(this);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(BackupTransferView.Label(client.HasAccess ? client.StatusLabel : "Enter your license key", 22, "#091C50", true));
        panel.Children.Add(BackupTransferView.Label("Your key is in your purchase email. Activation registers this computer with your subscription.", 14, "#637CAB"));
        AutomationProperties.SetName(key, "License key");
        panel.Children.Add(key);
        message.Text = client.Message;
        panel.Children.Add(message);
        var activate = ShellVisuals.Action("Activate", "key", true);
        activate.IsDefault = true;
        activate.Click += async (_, _) =>
        {
            activate.IsEnabled = false;
            message.Text = "Checking your license…";
            if (await client.RefreshAsync(key.Text, true)) { DialogResult = true; return; }
            message.Text = client.Message;
            activate.IsEnabled = true;
        };
        panel.Children.Add(activate);
        var buy = ShellVisuals.Action("Choose a plan online", "user");
        buy.Click += (_, _) => Process.Start(new ProcessStartInfo("https://zendaza.example/account/") { UseShellExecute = true });
        panel.Children.Add(buy);
        var restore = ShellVisuals.Action("Restore from another computer", "upload");
        restore.Click += (_, _) => { RestoreRequested = true; Close(); };
        panel.Children.Add(restore);
        Content = panel;
        Closing += (_, _) => key.Clear();
    }
}
