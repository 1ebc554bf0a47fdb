namespace CaldeTo.Core.Infrastructure;

/// <summary>
/// The core's only way to the UI thread: the app registers its dispatcher's two delegates at
/// launch. Before that (tests, command line) every thread counts as the UI thread and posted work
/// goes to the thread pool.
/// </summary>
public static class UiThread
{
    private static Func<bool>? _hasAccess;
    private static Action<Action>? _post;

    public static void Register(Func<bool> hasAccess, Action<Action> post)
    {
        _hasAccess = hasAccess;
        _post = post;
    }

    public static bool HasAccess => _hasAccess?.Invoke() ?? true;

    /// <summary>Always enqueues, even when called on the UI thread.</summary>
    public static void Post(Action action)
    {
        if (_post is { } post) post(action);
        else ThreadPool.QueueUserWorkItem(_ => action());
    }

    /// <summary>Runs inline on the UI thread, otherwise posts.</summary>
    public static void Run(Action action)
    {
        if (HasAccess) action();
        else Post(action);
    }

    /// <summary>Runs on the UI thread and hands back its result (or its exception).</summary>
    public static Task<T> RunAsync<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Run(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }
}
