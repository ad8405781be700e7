/*
 * Builds a fixed-size modal dialog with a key box, a red status line and an Activate button.
 * Clicking Activate trims the key, disables the button and awaits LicenseGate.ActivateAsync, which
 * stores the key and token in settings on success. A success sets DialogResult to true, telling
 * EnsureAsync to reload the token and validate it. A failure shows the returned message and
 * re-enables the button. Closing the window without success makes EnsureAsync report cancellation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaldeTo.Host;

/// <summary>
/// Small modal window that asks the user to paste their license key. On success
/// it persists the key + the activation's server-issued token, then closes with DialogResult=true.
///
/// UI uses native WPF controls.
/// </summary>
public sealed class LicenseWindow : Window
{
    public LicenseWindow(string url, string machineId, SettingsStore settings)
    {
        _url = url;
        _machineId = machineId;
        _settings = settings;
        Title = "TaldeTo License";
        Width = 460; Height = 220;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock
        {
            Text = "Enter your license key (TW-XXXX-XXXX-XXXX). It will be registered to this PC and verified with our server each time the app starts.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        _keyBox = new TextBox
        {
            FontSize = 15,
            Padding = new Thickness(6),
        };
        root.Children.Add(_keyBox);
        _status = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.IndianRed,
            TextWrapping = TextWrapping.Wrap,
        };
        root.Children.Add(_status);
        _btn = new Button
        {
            Content = "Activate",
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(0, 8, 0, 8),
        };
        // ActivateAsync turns network exceptions into a failure message, so errors surface in the
        // status line rather than escaping this async handler.
        _btn.Click += async (_, _) => await OnActivateAsync();
        root.Children.Add(_btn);
        Content = root;
    }

    private async Task OnActivateAsync()
    {
        var key = _keyBox.Text.Trim();
        if (key.Length == 0)
        {
            _status.Text = "Please enter your license key.";
            return;
        }
        // Disabling the button stops a second activation request while the first is still waiting
        // on the server.
        _btn.IsEnabled = false;
        _status.Text = "Checking with server…";
        var (ok, msg) = await LicenseGate.ActivateAsync(_url, key, _machineId, _settings);
        // A true DialogResult is what makes ShowDialog return true in EnsureAsync, which then
        // re-reads the freshly stored token.
        if (ok) { DialogResult = true; Close(); return; }
        _status.Text = msg;
        _btn.IsEnabled = true;
    }

    private readonly string _url;
    private readonly string _machineId;
    private readonly SettingsStore _settings;
    private readonly TextBox _keyBox;
    private readonly TextBlock _status;
    private readonly Button _btn;
}
