using System;
using System.Threading.Tasks;

/// <summary>
/// Runs work on Unity's main thread through UnityMainThreadDispatcher and hands the result back as
/// a task.
/// </summary>
public static class UnityThreadRunner
{
    public static Task<T> RunAsync<T>(Func<T> work)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (UnityMainThreadDispatcher.Instance == null)
        {
            completion.SetException(new InvalidOperationException("UnityMainThreadDispatcher is not initialized!"));
            return completion.Task;
        }

        UnityMainThreadDispatcher.Enqueue(() =>
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }
}
