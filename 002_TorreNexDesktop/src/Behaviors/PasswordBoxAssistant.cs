/*
 * Lets a PasswordBox's Password take part in data binding through the BoundPassword attached
 * property. Setting BindPassword to true subscribes to PasswordChanged, whose handler copies the
 * box's text into BoundPassword. Changes that reach BoundPassword from the binding source are
 * written back into the box. The private UpdatingPassword flag is raised around the outward copy
 * so that copy is not pushed straight back into the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorreNex.Desktop.Behaviors;

public static class PasswordBoxAssistant
{
    /// <summary>
    /// Default is the empty string; the change callback acts only when the target is a PasswordBox.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant),
            new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

    public static readonly DependencyProperty BindPasswordProperty =
        DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxAssistant),
            new PropertyMetadata(false, OnBindPasswordChanged));

    /// <summary>
    /// Re-entrancy guard; it is true only while HandlePasswordChanged is copying the box's text
    /// out.
    /// </summary>
    private static readonly DependencyProperty UpdatingPasswordProperty =
        DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant),
            new PropertyMetadata(false));

    public static string GetBoundPassword(DependencyObject dependencyObject) =>
        (string)dependencyObject.GetValue(BoundPasswordProperty);

    public static void SetBoundPassword(DependencyObject dependencyObject, string value) =>
        dependencyObject.SetValue(BoundPasswordProperty, value);

    public static bool GetBindPassword(DependencyObject dependencyObject) =>
        (bool)dependencyObject.GetValue(BindPasswordProperty);

    public static void SetBindPassword(DependencyObject dependencyObject, bool value) =>
        dependencyObject.SetValue(BindPasswordProperty, value);

    private static bool GetUpdatingPassword(DependencyObject dependencyObject) =>
        (bool)dependencyObject.GetValue(UpdatingPasswordProperty);

    private static void SetUpdatingPassword(DependencyObject dependencyObject, bool value) =>
        dependencyObject.SetValue(UpdatingPasswordProperty, value);

    private static void OnBindPasswordChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not PasswordBox passwordBox)
        {
            return;
        }

        // Detach first so that setting true twice cannot subscribe twice; setting false just
        // leaves the handler detached.
        passwordBox.PasswordChanged -= HandlePasswordChanged;
        if ((bool)e.NewValue)
        {
            passwordBox.PasswordChanged += HandlePasswordChanged;
        }
    }

    private static void OnBoundPasswordChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not PasswordBox passwordBox || GetUpdatingPassword(passwordBox))
        {
            return;
        }

        // A null bound value clears the box instead of failing.
        passwordBox.Password = e.NewValue?.ToString() ?? string.Empty;
    }

    private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox)
        {
            return;
        }

        // The flag must be set before SetBoundPassword so that OnBoundPasswordChanged skips
        // writing the same text back into the box it came from.
        SetUpdatingPassword(passwordBox, true);
        SetBoundPassword(passwordBox, passwordBox.Password);
        SetUpdatingPassword(passwordBox, false);
    }
}
