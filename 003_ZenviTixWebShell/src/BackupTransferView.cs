using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZenviTix.WebShell;

/// <summary>The backup and transfer panel: a code for another computer, and encrypted backup files.</summary>
internal sealed class BackupTransferView : StackPanel
{
    public readonly Button Generate = Action("Generate transfer code", "key", true);
    public readonly Button Copy = Action("Copy code", "copy");
    public readonly Button Email = Action("Email code to myself", "mail");
    public readonly Button Print = Action("Print code", "download");
    public readonly Button CancelTransfer = Action("Cancel transfer", "x");
    public readonly Button RestoreCode = Action("Restore from Transfer Code", "upload");
    public readonly Button CreateBackup = Action("Create encrypted backup file", "lock");
    public readonly Button RestoreBackup = Action("Restore from backup file", "upload");
    public readonly TextBlock PasswordStatus = Label("", 14, "#637CAB");
    public readonly TextBlock Message = Label("", 14, "#B42E49");
    readonly TextBlock code = Label("", 30, "#091C50", true);
    public readonly TextBlock Countdown = Label("", 13, "#637CAB");
    readonly StackPanel codePanel = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 8) };

    public BackupTransferView()
    {
        Children.Add(Label("Move to another computer", 20, "#091C50", true));
        Children.Add(Label("Generate a single-use code here, then enter it in InboxCabin on the other computer. Your setup is encrypted for that computer alone.", 14, "#637CAB"));
        Children.Add(Generate);
        AutomationProperties.SetName(code, "Transfer code");
        foreach (var element in new UIElement[] { code, Countdown, Copy, Email, Print, CancelTransfer }) codePanel.Children.Add(element);
        Children.Add(codePanel);
        Children.Add(PasswordStatus);
        Children.Add(RestoreCode);
        Children.Add(Label("Encrypted backup", 20, "#091C50", true));
        Children.Add(Label("A backup file is protected by a passphrase that only you know.", 14, "#637CAB"));
        Children.Add(CreateBackup);
        Children.Add(RestoreBackup);
        Children.Add(Message);
    }

    public static TextBlock Label(string text, double size = 14, string color = "#637CAB", bool bold = false)
    {
        var label = ShellVisuals.Text(text, size, color, bold);
        label.Margin = new Thickness(0, 4, 0, 4);
        return label;
    }

    public static Button Action(string label, string glyph, bool primary = false) => ShellVisuals.Action(label, glyph, primary);

    public void ShowCode(string value, long expiresAtMs)
    {
        code.Text = value.Length == 8 ? value[..4] + "-" + value[4..] : value;
        Countdown.Text = "Expires at " + DateTimeOffset.FromUnixTimeMilliseconds(expiresAtMs).ToLocalTime().ToString("t") + ". Single use.";
        codePanel.Visibility = Visibility.Visible;
        Generate.IsEnabled = false;
    }

    public void WaitingForApproval() => PasswordStatus.Text = "Waiting for the other computer to enter the code…";

    public void ShowTransferring() => PasswordStatus.Text = "Sending your encrypted setup…";

    public void HideCode()
    {
        codePanel.Visibility = Visibility.Collapsed;
        code.Text = Countdown.Text = "";
        Generate.IsEnabled = true;
    }
}

/// <summary>The empty window's restore view: a transfer code from another computer, or a backup file.</summary>
internal sealed class TransferWelcomeView : StackPanel
{
    public readonly TextBox TransferCode = new() { MaxLength = 32, FontSize = 20, Padding = new Thickness(12), Margin = new Thickness(0, 10, 0, 8) };
    public readonly Button RestoreCode = BackupTransferView.Action("Restore from Transfer Code", "upload", true);
    public readonly Button RestoreBackup = BackupTransferView.Action("Restore from backup file", "download");
    public readonly TextBlock Message = BackupTransferView.Label("", 14, "#B42E49");

    public TransferWelcomeView()
    {
        MaxWidth = 520;
        Margin = new Thickness(24);
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(BackupTransferView.Label("Welcome to InboxCabin", 22, "#091C50", true));
        Children.Add(BackupTransferView.Label("Add a mailbox from the rail, or bring your setup from another computer.", 14, "#637CAB"));
        AutomationProperties.SetName(TransferCode, "Transfer code");
        Children.Add(TransferCode);
        Children.Add(RestoreCode);
        Children.Add(RestoreBackup);
        Children.Add(Message);
    }
}
