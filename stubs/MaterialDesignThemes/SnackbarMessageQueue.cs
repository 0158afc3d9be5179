// Stand-in for MaterialDesignThemes.Wpf.SnackbarMessageQueue (package not served): holds each message for the given time.
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class SnackbarMessageQueue
{
    private readonly TimeSpan _messageDuration;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    public SnackbarMessageQueue(TimeSpan messageDuration)
    {
        _messageDuration = messageDuration;
    }

    /// <summary>The messages still within their duration, oldest first.</summary>
    public ObservableCollection<object> Messages { get; } = new();

    public void Enqueue(object content)
    {
        Messages.Add(content);
        var timer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = _messageDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Messages.Remove(content);
        };
        timer.Start();
    }
}
