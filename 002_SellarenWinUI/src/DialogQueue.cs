namespace Sellaren.WinUI;

/// <summary>
/// Runs queued asynchronous work one piece at a time, in the order it was queued: a window shows
/// one ContentDialog at a time, so each dialog waits for the one before it to close.
/// </summary>
internal sealed class DialogQueue
{
    private Task _tail = Task.CompletedTask;

    /// <summary>Starts <paramref name="work"/> once everything queued before it has finished.</summary>
    public Task<T> EnqueueAsync<T>(Func<Task<T>> work)
    {
        Task<T> next = RunAfterAsync(_tail, work);
        _tail = next;
        return next;
    }

    private static async Task<T> RunAfterAsync<T>(Task previous, Func<Task<T>> work)
    {
        try
        {
            await previous;
        }
        catch
        {
            // An earlier dialog's failure belongs to the caller that queued it.
        }
        return await work();
    }
}
