/*
 * Runs actions, value-returning functions or asynchronous work through a dispatcher, returning
 * awaitable tasks.
 */
namespace TorreNex.Application.Abstractions;

public interface IDispatcherService
{
    Task InvokeAsync(Action action);
    Task<T> InvokeAsync<T>(Func<T> func);
    Task InvokeAsync(Func<Task> action);
}
