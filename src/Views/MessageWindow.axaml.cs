using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AutoIntake.Views;

/// <summary>
/// In-app pop-up (heading, body, Yes/No) styled to match the app.
/// Use Ask for a choice, Show for an alert.
/// </summary>
public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null "no" gives a single-button alert: NoButton stays hidden as declared in the markup,
    /// and Escape gets no cancel binding.
    /// </summary>
    private MessageWindow(string heading, string body, string yes, string? no) : this()
    {
        Heading.Text = heading;
        Body.Text = body;
        YesButton.Content = yes;
        // The true result is what Ask compares against.
        YesButton.Click += (_, _) => Close(true);
        if (no is not null)
        {
            NoButton.Content = no;
            NoButton.IsVisible = true;
            NoButton.IsCancel = true;   // Escape = No / cancel
            // Closing the window another way yields a null result, which Ask also reports as
            // false.
            NoButton.Click += (_, _) => Close(false);
        }
    }

    /// <summary>Show an informational message with a single OK button.</summary>
    public static Task Show(Window owner, string heading, string body)
        => new MessageWindow(heading, body, "OK", null).ShowDialog(owner);

    /// <summary>Show a question; resolves true for Yes, false for No.</summary>
    public static async Task<bool> Ask(Window owner, string heading, string body, string yes, string no)
        => await new MessageWindow(heading, body, yes, no).ShowDialog<bool?>(owner) == true;
}
