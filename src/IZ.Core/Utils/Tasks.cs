using System;
using System.Threading.Tasks;

namespace IZ.Core.Utils;

public static class Tasks
{
    /// <summary>Completes once <paramref name="condition"/> holds, asking every <paramref name="pollMilliseconds"/>.</summary>
    public static async Task WaitUntil(Func<bool> condition, int pollMilliseconds = 10)
    {
        while (!condition())
            await Task.Delay(pollMilliseconds);
    }

    /// <summary>Runs the task without awaiting it; a failure is logged by the task scheduler's unobserved handler.</summary>
    public static void Forget(this Task task) =>
        task.ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
}
