/*
 * Disposes the views and waits for the browser process to exit, subscribing before disposal so an
 * early exit is not missed. Returns true on exit, false on timeout, and true at once when there is
 * no environment.
 */
using Microsoft.Web.WebView2.Core;

namespace ZenviTix.WebShell;

public static class BrowserShutdown
{
    public static async Task<bool> CloseAsync(
        CoreWebView2Environment? environment, Action disposeViews, TimeSpan timeout)
    {
        if (environment is null) { disposeViews(); return true; }
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, CoreWebView2BrowserProcessExitedEventArgs e) => exited.TrySetResult();
        environment.BrowserProcessExited += Handler;
        try { disposeViews(); return await Task.WhenAny(exited.Task, Task.Delay(timeout)) == exited.Task; }
        finally { environment.BrowserProcessExited -= Handler; }
    }
}
