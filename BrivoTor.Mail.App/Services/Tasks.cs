/*
 * Logs the failure of a task nobody awaits, so its fault isn't lost; success and cancellation log
 * nothing.
 */
using System.Threading.Tasks;

namespace BrivoTor.Mail.App.Services;

/// <summary>Gives a fire-and-forget task somewhere for its failure to go.</summary>
public static class Tasks
{
    public static void LogFaults(this Task task, string what)
    {
        // Both Not flags leave only faulted tasks, so Exception is never null here.
        task.ContinueWith(
            t => Log.Error(what, t.Exception.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
