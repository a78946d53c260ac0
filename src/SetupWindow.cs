/*
 * WPF setup dialog built in code. It fills its fields from an existing installation, checks the
 * user's entries through SetupModel.Validate, and runs SetupCore.Install on a worker thread while
 * progress updates the bar and status line. Afterwards it shows the device code and enables the
 * connection test. Render draws the same layout to a PNG file without showing the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SInv.Core;

namespace ALNOLIA.HealthAgent.Setup;

public sealed class SetupWindow : Window
{
    /// <summary>
    /// Null when nothing is installed. It is loaded again after each successful install.
    /// </summary>
    SetupCore.Existing? existing = SetupCore.LoadExisting(null);
    readonly List<(string Label, string Path)> shells = SetupModel.PowerShells();
    readonly TextBox code = new(), name = new(), deviceCode = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
    readonly ComboBox shell = new();
    readonly CheckBox system = new() { Content = "LocalSystem" };
    readonly ProgressBar bar = new() { Height = 16 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    readonly Button install = new() { Content = Lang.T("Installieren") }, test = new() { Content = Lang.T("Verbindung testen") };

    public SetupWindow()
    {
        Title = "IT SB Health Agent – Setup";
        Width = 520;
        Height = 480;
        name.Text = existing?.Settings.DeviceName ?? Environment.MachineName;
        shell.ItemsSource = shells.Select(s => s.Label);
        // FindIndex gives -1 when there is no installation or the saved path is not among the
        // found shells, and Math.Max then selects the first entry.
        shell.SelectedIndex = Math.Max(0, shells.FindIndex(s => s.Path == existing?.Settings.Interpreters.GetValueOrDefault("powershell")));
        // With no installation this stays null, leaving the box unchecked.
        system.IsChecked = existing?.LocalSystem;
        test.IsEnabled = existing is not null;
        install.Click += async (_, _) => await Install();
        // The button is enabled only once existing is non-null, which makes the null-forgiving
        // access hold.
        test.Click += async (_, _) => status.Text = (await SetupModel.TestConnectionAsync(existing!.Identity, existing.Pairing)).Message;
        StackPanel panel = new() { Background = Brushes.White };
        foreach (UIElement element in new UIElement[] { Label("Kopplungscode"), code, Label("Gerätename"), name, shell, system,
                     install, bar, status, Label("Gerätecode"), deviceCode, test })
            panel.Children.Add(element);
        Content = panel;
    }

    static TextBlock Label(string text) => new() { Text = Lang.T(text), Margin = new(0, 8, 0, 2) };

    async Task Install()
    {
        // Disabled so a second click cannot start a parallel install. It is enabled again after
        // both success and failure.
        install.IsEnabled = false;
        try
        {
            SetupOptions options = new()
            {
                Pairing = code.Text.Trim() is { Length: > 0 } text ? SetupModel.ParsePairing(text) : existing?.Pairing,
                DeviceName = name.Text,
                PowerShellPath = shells.ElementAtOrDefault(shell.SelectedIndex).Path ?? "",
                LocalSystem = system.IsChecked == true,
            };
            SetupModel.Validate(options);
            // Reusing the stored identity keeps the agent id and certificate the server already
            // knows.
            AgentIdentity identity = existing?.Identity ?? AgentIdentity.Create(options.DeviceName, null);
            // The progress callback runs on the worker thread, and Dispatcher.Invoke moves the
            // control updates onto the UI thread.
            await Task.Run(() => SetupCore.Install(options, identity, (percent, step) => Dispatcher.Invoke(() => (bar.Value, status.Text) = (percent, step))));
            deviceCode.Text = identity.DeviceCodeText(options.DeviceName, ["powershell"]);
            existing = SetupCore.LoadExisting(null);
            test.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Any failure, including parse and validation errors, is shown to the user rather than
            // ending the app.
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        install.IsEnabled = true;
    }

    public static int Render(string file)
    {
        SetupWindow window = new();
        Size size = new(window.Width, window.Height);
        var content = (UIElement)window.Content;
        // The window is never shown, so Measure and Arrange must run the layout pass before
        // rendering at 96 DPI.
        content.Measure(size);
        content.Arrange(new(size));
        RenderTargetBitmap bitmap = new((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        PngBitmapEncoder png = new() { Frames = { BitmapFrame.Create(bitmap) } };
        using FileStream stream = File.Create(file);
        png.Save(stream);
        return 0;
    }
}
