/*
 * Turns fast keyboard bursts into a single command call. Setting BarcodeCommand on a UIElement
 * hooks its preview text and key events. Typed characters collect in a buffer kept per element in
 * a private attached property, and Enter hands the trimmed buffer to the command. A gap longer
 * than MaxInterKeyDelayMilliseconds between characters throws away what came before, so slow hand
 * typing does not build up a full code. Input whose original source is a PasswordBox or ComboBox
 * is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorreNex.Desktop.Behaviors;

public static class BarcodeScannerBehavior
{
    /// <summary>
    /// Changing this value is what attaches or detaches the handlers; a value that is not an
    /// ICommand, null included, leaves the element unhooked.
    /// </summary>
    public static readonly DependencyProperty BarcodeCommandProperty =
        DependencyProperty.RegisterAttached("BarcodeCommand", typeof(ICommand), typeof(BarcodeScannerBehavior),
            new PropertyMetadata(null, OnBarcodeCommandChanged));

    /// <summary>
    /// Default 70 ms. It limits the gap between characters, and doubled it limits how old the last
    /// character may be when Enter arrives.
    /// </summary>
    public static readonly DependencyProperty MaxInterKeyDelayMillisecondsProperty =
        DependencyProperty.RegisterAttached("MaxInterKeyDelayMilliseconds", typeof(int), typeof(BarcodeScannerBehavior),
            new PropertyMetadata(70));

    /// <summary>
    /// Default 4; a trimmed buffer shorter than this is dropped on Enter without calling the
    /// command.
    /// </summary>
    public static readonly DependencyProperty MinimumBarcodeLengthProperty =
        DependencyProperty.RegisterAttached("MinimumBarcodeLength", typeof(int), typeof(BarcodeScannerBehavior),
            new PropertyMetadata(4));

    /// <summary>
    /// The buffer is stored on the element itself, so each hooked element gathers its own
    /// characters; GetBuffer creates it on first use.
    /// </summary>
    private static readonly DependencyProperty BufferProperty =
        DependencyProperty.RegisterAttached("Buffer", typeof(System.Text.StringBuilder), typeof(BarcodeScannerBehavior),
            new PropertyMetadata(null));

    /// <summary>
    /// The MinValue default makes the first character always look like it followed a long gap.
    /// </summary>
    private static readonly DependencyProperty LastInputUtcProperty =
        DependencyProperty.RegisterAttached("LastInputUtc", typeof(DateTime), typeof(BarcodeScannerBehavior),
            new PropertyMetadata(DateTime.MinValue));

    public static ICommand? GetBarcodeCommand(DependencyObject element) => (ICommand?)element.GetValue(BarcodeCommandProperty);
    public static void SetBarcodeCommand(DependencyObject element, ICommand? value) => element.SetValue(BarcodeCommandProperty, value);
    public static int GetMaxInterKeyDelayMilliseconds(DependencyObject element) => (int)element.GetValue(MaxInterKeyDelayMillisecondsProperty);
    public static void SetMaxInterKeyDelayMilliseconds(DependencyObject element, int value) => element.SetValue(MaxInterKeyDelayMillisecondsProperty, value);
    public static int GetMinimumBarcodeLength(DependencyObject element) => (int)element.GetValue(MinimumBarcodeLengthProperty);
    public static void SetMinimumBarcodeLength(DependencyObject element, int value) => element.SetValue(MinimumBarcodeLengthProperty, value);

    private static System.Text.StringBuilder GetBuffer(DependencyObject element)
    {
        var buffer = (System.Text.StringBuilder?)element.GetValue(BufferProperty);
        if (buffer is not null)
        {
            return buffer;
        }

        buffer = new System.Text.StringBuilder();
        element.SetValue(BufferProperty, buffer);
        return buffer;
    }

    private static DateTime GetLastInputUtc(DependencyObject element) => (DateTime)element.GetValue(LastInputUtcProperty);
    private static void SetLastInputUtc(DependencyObject element, DateTime value) => element.SetValue(LastInputUtcProperty, value);

    /// <summary>
    /// Handlers are removed before being added so that repeated assignments never subscribe them
    /// twice; an element that is not a UIElement is silently ignored.
    /// </summary>
    private static void OnBarcodeCommandChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not UIElement element)
        {
            return;
        }

        element.PreviewTextInput -= HandlePreviewTextInput;
        element.PreviewKeyDown -= HandlePreviewKeyDown;

        if (e.NewValue is ICommand)
        {
            element.PreviewTextInput += HandlePreviewTextInput;
            element.PreviewKeyDown += HandlePreviewKeyDown;
        }
    }

    private static void HandlePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not DependencyObject element || ShouldIgnoreInput(e.OriginalSource))
        {
            return;
        }

        var now = DateTime.UtcNow;
        var buffer = GetBuffer(element);
        var last = GetLastInputUtc(element);
        // With the 70 ms default, characters at 0, 30 and 60 ms stay together; one arriving 100 ms
        // after the previous clears the buffer and starts a new one with itself.
        if ((now - last).TotalMilliseconds > GetMaxInterKeyDelayMilliseconds(element))
        {
            buffer.Clear();
        }

        // The event is not marked handled, so the typed text still reaches the focused control.
        buffer.Append(e.Text);
        SetLastInputUtc(element, now);
    }

    private static void HandlePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DependencyObject element || e.Key != Key.Enter || ShouldIgnoreInput(e.OriginalSource))
        {
            return;
        }

        var buffer = GetBuffer(element);
        var value = buffer.ToString().Trim();
        var age = DateTime.UtcNow - GetLastInputUtc(element);
        // Clearing before the checks means every Enter ends a scan attempt, even one that is then
        // rejected.
        buffer.Clear();

        // With the defaults, "12345" whose last character came 100 ms ago is passed on; if it came
        // 150 ms ago (over 140) it is dropped.
        if (value.Length < GetMinimumBarcodeLength(element) || age.TotalMilliseconds > GetMaxInterKeyDelayMilliseconds(element) * 2)
        {
            return;
        }

        var command = GetBarcodeCommand(element);
        if (command is not null && command.CanExecute(value))
        {
            command.Execute(value);
            // Enter is consumed only when the command ran, so a rejected scan's Enter still
            // reaches the control as a normal key.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Text and Enter coming from these controls neither fill the buffer nor trigger the command.
    /// </summary>
    private static bool ShouldIgnoreInput(object originalSource) =>
        originalSource is PasswordBox || originalSource is ComboBox;
}
