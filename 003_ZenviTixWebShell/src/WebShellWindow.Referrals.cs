using System.Windows;
using System.Windows.Controls;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>One referral pane: where it is shown, its status line, its cards and its requests.</summary>
    sealed partial class ReferralPane
    {
        public WebShellWindow window = null!;
        public StackPanel host = null!;
        public StackPanel pane = null!;
        public Window owner = null!;
        TextBlock? status;

        /// <summary>Shows a note or an error on the pane's status line.</summary>
        internal void ShowStatus(string text, bool isError)
        {
            if (status is null) pane.Children.Add(status = WebShellWindow.Label("", 14, false));
            status.Text = text;
            status.Foreground = ShellVisuals.Brush(isError ? "#B42E49" : "#647694");
        }

        /// <summary>A titled card added to <paramref name="parent"/>; its content goes into the returned panel.</summary>
        internal StackPanel AddCard(string title, Panel parent, string background)
        {
            var card = new StackPanel();
            card.Children.Add(WebShellWindow.Label(title, 15, true));
            parent.Children.Add(new Border
            {
                Child = card, Background = ShellVisuals.Brush(background), BorderBrush = ShellVisuals.Brush("#D4E3F4"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10)
            });
            return card;
        }

        /// <summary>Builds the pane again with fresh data.</summary>
        internal void Reload()
        {
            host.Children.Remove(pane);
            window.ShowReferralPane(host, owner);
        }

        internal void Send(string route, object payload) => _ = SendAsync(route, payload);

        internal void OpenTerms() => window.OpenExternal("https://mailrail.example/referral-terms");
    }
}
