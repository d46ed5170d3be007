using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AutoIntake.Views;

/// <summary>
/// In-app pop-up explaining how to zip a folder before uploading.
/// </summary>
public partial class ZipHelpWindow : Window
{
    public ZipHelpWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The button is both default and cancel, so Enter and Escape both end up here.
    /// </summary>
    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
