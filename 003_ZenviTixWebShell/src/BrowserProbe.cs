namespace ZenviTix.WebShell;

// Runs one request at a time and hands back its result only while the source
// it was started for is still the current one.
internal sealed class BrowserProbe
{
    private Task<string?>? pending;
    private string? source;

    internal string? Read(string currentSource, Func<Task<string?>> request)
    {
        if (pending == null)
        {
            source = currentSource;
            pending = request();
            // Observe a failure so it never surfaces as an unobserved exception.
            pending.ContinueWith(static t => _ = t.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        if (!pending.IsCompleted) return null;
        var task = pending; pending = null;
        var result = task.GetAwaiter().GetResult();
        return source == currentSource ? result : null;
    }
}
