// Test-side shim: WPF's Dispatcher, running the work at once on the calling thread.
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public T Invoke<T>(Func<T> callback) => callback();
        public Task InvokeAsync(Action callback)
        {
            callback();
            return Task.CompletedTask;
        }
    }
}
