using System;
using System.Threading.Tasks;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    internal static class Wait
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Completes with the args of the first event raised after this call, or fails after the timeout.
        /// </summary>
        public static Task<T> For<T>(Action<EventHandler<T>> subscribe)
        {
            var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) => raised.TrySetResult(e));
            return raised.Task.WaitAsync(Timeout);
        }
    }
}
