using Microsoft.Web.WebView2.Core;

namespace ZenviTix.WebShell;

// Disposes the views and waits, up to a timeout, for the WebView2 browser
// process to exit; returns whether it exited in time.
public static class BrowserShutdown
{
    public static async Task<bool> CloseAsync(CoreWebView2Environment? environment,
        Action disposeViews, TimeSpan timeout)
    {
        if (environment == null)
        {
            disposeViews();
            return true;
        }
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnExited(object? sender, CoreWebView2BrowserProcessExitedEventArgs e) => exited.TrySetResult();
        environment.BrowserProcessExited += OnExited;
        try
        {
            disposeViews();
            return await Task.WhenAny(exited.Task, Task.Delay(timeout)) == exited.Task;
        }
        finally
        {
            environment.BrowserProcessExited -= OnExited;
        }
    }
}
