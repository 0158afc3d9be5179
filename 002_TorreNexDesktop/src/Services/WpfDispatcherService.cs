/*
 * Runs delegates on the WPF application's dispatcher and returns a task for their completion. When
 * no application or dispatcher exists, it runs them inline on the calling thread instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TorreNex.Application.Abstractions;

namespace TorreNex.Desktop.Services;

public sealed class WpfDispatcherService : IDispatcherService
{
    public Task InvokeAsync(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return Task.FromResult(func());
        }

        return dispatcher.InvokeAsync(func).Task;
    }

    public Task InvokeAsync(Func<Task> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return action();
        }

        // Unwrap turns the dispatcher's task-of-task into a task that completes when the async
        // delegate finishes, not merely when it starts.
        return dispatcher.InvokeAsync(action).Task.Unwrap();
    }
}
