using System.Windows;
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

/// <summary>
/// <c>v:PasswordText.Value="{Binding Password}"</c>: a PasswordBox keeps its text out of bindings,
/// so this hands what is typed to the view-model (the box starts empty, as a stored password is
/// never shown; no default value, so the first binding attaches the box).
/// </summary>
public static class PasswordText
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached(
        "Value", typeof(string), typeof(PasswordText),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAttached));

    public static string? GetValue(DependencyObject element) => (string?)element.GetValue(ValueProperty);

    public static void SetValue(DependencyObject element, string value) => element.SetValue(ValueProperty, value);

    private static void OnAttached(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is PasswordBox box)
        {
            box.PasswordChanged -= OnPasswordChanged;
            box.PasswordChanged += OnPasswordChanged;
        }
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetValue(box, box.Password);
    }
}
