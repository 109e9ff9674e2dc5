// Stand-in for TaskEx of Microsoft.Bcl.Async (not served): the Run, Delay and WhenAll calls the
// device libraries make, handed on to Task. It is declared in the global namespace so that every
// calling file sees it without another using (not all of them import System or
// System.Threading.Tasks).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public static class TaskEx
{
    public static Task Run(Action action)
    {
        return Task.Run(action);
    }

    public static Task<TResult> Run<TResult>(Func<TResult> function)
    {
        return Task.Run(function);
    }

    public static Task Delay(int millisecondsDelay)
    {
        return Task.Delay(millisecondsDelay);
    }

    public static Task WhenAll(IEnumerable<Task> tasks)
    {
        return Task.WhenAll(tasks);
    }
}
