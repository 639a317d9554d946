// Stand-in for Windows.Foundation's async types (IAsyncOperation<T>, IAsyncAction), for
// System.Runtime.InteropServices.WindowsRuntime.AsyncInfo and for the AsTask/GetAwaiter
// extensions: each operation wraps a real Task.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
        void GetResults();
    }

    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            // The token passed in is always CancellationToken.None, so nothing can cancel the task
            // through the returned operation, unlike Windows, where cancelling the operation
            // signals that token.
            return new TaskOperation<TResult>(taskProvider(CancellationToken.None));
        }

        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider)
        {
            var task = taskProvider(CancellationToken.None);
            return new TaskOperation<object>(task.ContinueWith(done => { done.GetAwaiter().GetResult(); return (object)null; }));
        }
    }

    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        internal readonly Task<TResult> Task;

        internal TaskOperation(Task<TResult> task)
        {
            Task = task;
        }

        public TResult GetResults()
        {
            return Task.GetAwaiter().GetResult();
        }

        void IAsyncAction.GetResults()
        {
            GetResults();
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((TaskOperation<TResult>)source).Task;
        }

        public static Task AsTask(this IAsyncAction source)
        {
            return ((TaskOperation<object>)source).Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
