/*
 * The setup wizard, built in code in the splash screen's manner. One page asks for the install
 * folder, the world and the account; --add-account hides the folder and --repair hides the account
 * fields. Its button installs the game client and Ashita into the folder (not when only adding an
 * account), copies the programs, saves the settings and the account, starts the installed launcher
 * and ends setup. --render-screens draws the page in each mode to a PNG, and --selftest prepares a
 * launch for a saved account without writing anything and reports what it would run.
 * CopyPrograms, which the splash screen's update and --copy-test also use, copies the unpacked
 * programs into an install folder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clowder.Core;
using Clowder.Core.Client;

namespace Clowder.Installer;

public sealed class MainWindow : Window
{
    private enum Mode { Install, AddAccount, Repair }

    private static readonly SolidColorBrush Field = new(Color.FromRgb(0x17, 0x17, 0x14));
    private static readonly SolidColorBrush Edge = new(Color.FromRgb(0x45, 0x45, 0x3A));

    private readonly Mode _mode;
    /// <summary>Set through an object initializer for screens drawn off-screen, so Loaded does no work.</summary>
    private bool _preview;
    private readonly TextBox _folder = new();
    private readonly ComboBox _world = new();
    private readonly TextBox _username = new();
    private readonly PasswordBox _password = new();
    private readonly CheckBox _newAccount = new() { Content = "This is a new account: create it on first play", Foreground = SplashWindow.TextBrush, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _status = new() { FontSize = 16, Foreground = SplashWindow.TextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 10) };
    private readonly Border _fill = new() { Background = SplashWindow.Lime, CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
    private readonly Border _track = new() { Background = SplashWindow.Track, CornerRadius = new CornerRadius(6), Height = 12, Width = 620, ClipToBounds = true };
    private readonly Button _go = new()
    {
        FontSize = 19, FontWeight = FontWeights.SemiBold, Padding = new Thickness(26, 10, 26, 10), Margin = new Thickness(0, 16, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x1A, 0x02)),
        Background = SplashWindow.Lime, BorderBrush = SplashWindow.Lime, BorderThickness = new Thickness(2), Cursor = System.Windows.Input.Cursors.Hand,
    };

    public MainWindow() : this(App.RepairMode ? Mode.Repair : App.AddAccountMode ? Mode.AddAccount : Mode.Install) { }

    private MainWindow(Mode mode)
    {
        _mode = mode;
        Title = "Clowder Setup";
        Width = 720; Height = 540;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Brand/clowder-99.ico"));
        FontFamily = (FontFamily)Application.Current.FindResource("AppFont");

        var settings = Store().Load();
        _folder.Text = settings.InstallRoot.Length > 0 ? settings.InstallRoot : RuntimePaths.DefaultInstallRoot(App.TestMode);
        foreach (var world in Enum.GetValues<ClowderWorld>())
            _world.Items.Add(new ComboBoxItem { Content = WorldInfo.Name(world), Tag = world });
        _world.SelectedIndex = Array.IndexOf(Enum.GetValues<ClowderWorld>(), settings.LastWorld);

        var panel = new StackPanel { Margin = new Thickness(48, 28, 48, 22) };
        panel.Children.Add(new TextBlock
        {
            FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = SplashWindow.Lime,
            Text = mode switch { Mode.AddAccount => "Add a Clowder account", Mode.Repair => "Repair Clowder", _ => "Install Clowder" },
        });
        if (mode != Mode.AddAccount) AddField(panel, "Install folder", _folder);
        if (mode != Mode.Repair)
        {
            AddField(panel, "World", _world);
            AddField(panel, "User name", _username);
            AddField(panel, "Password", _password);
            panel.Children.Add(_newAccount);
        }
        _status.Text = mode == Mode.AddAccount ? "The account is saved for the launcher." : "The game and its files are downloaded into this folder.";
        panel.Children.Add(_status);
        _track.Child = _fill;
        panel.Children.Add(_track);
        _go.Content = mode switch { Mode.AddAccount => "Add account", Mode.Repair => "Repair", _ => "Install and play" };
        panel.Children.Add(_go);
        Content = panel;

        // The button is off while a run goes on; a failure turns it back on so the user can try again.
        _go.Click += async (_, _) => { _go.IsEnabled = false; await RunAsync(); };
        Loaded += (_, _) =>
        {
            if (_preview) return;
            if (App.RenderFolder is { } folder) RenderScreens(folder);
            else if (App.SelfTestWorld is { } world && App.SelfTestReport is { } report) SelfTest(world, report);
            else return;
            Application.Current.Shutdown();
        };
    }

    private static SettingsStore Store() => new(RuntimePaths.SettingsPath(App.TestMode));

    private static void AddField(Panel panel, string label, Control field)
    {
        panel.Children.Add(new TextBlock { Text = label, FontSize = 15, Foreground = SplashWindow.Soft, Margin = new Thickness(0, 12, 0, 4) });
        field.FontSize = 17;
        field.Padding = new Thickness(6, 4, 6, 4);
        if (field is not ComboBox)
        {
            field.Foreground = SplashWindow.TextBrush;
            field.Background = Field;
            field.BorderBrush = Edge;
        }
        panel.Children.Add(field);
    }

    /// <summary>Creates the folder and copies the unpacked programs into it, replacing older copies.</summary>
    public static void CopyPrograms(string installRoot)
    {
        Directory.CreateDirectory(installRoot);
        foreach (var file in Payload.ProgramFiles)
            File.Copy(Path.Combine(Payload.Directory, file), Path.Combine(installRoot, file), overwrite: true);
    }

    private async Task RunAsync()
    {
        var folder = _folder.Text.Trim();
        var username = _username.Text.Trim();
        var password = _password.Password;
        var world = (ClowderWorld)((ComboBoxItem)_world.SelectedItem).Tag;
        var settings = Store().Load();
        // The same account entered again replaces its saved copy instead of taking a new place.
        var index = settings.Accounts.FindIndex(a => a.World == world && a.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (_mode != Mode.Repair && (username.Length == 0 || password.Length == 0))
        {
            _status.Text = "Enter the account's user name and password.";
            _go.IsEnabled = true;
            return;
        }
        if (_mode != Mode.Repair && index < 0 && settings.Accounts.Count >= ClowderSettings.MaxAccounts)
        {
            _status.Text = $"Clowder keeps up to {ClowderSettings.MaxAccounts} accounts. Remove one in the launcher, then add this one.";
            _go.IsEnabled = true;
            return;
        }

        try
        {
            var paths = new ClientPaths(folder);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            var engine = new ClientInstallEngine(paths, http);
            if (_mode != Mode.AddAccount)
            {
                var channel = await ClientChannel.FetchAsync(http,
                    EndpointOverrides.ClientChannel(Payload.Directory, new Uri(ClientChannel.DefaultUrl)), CancellationToken.None);
                var progress = new Progress<StepProgress>(ShowStep);
                await engine.InstallGameAsync(channel, progress, CancellationToken.None);
                await engine.InstallAshitaAsync(channel, progress, CancellationToken.None);
                await Task.Run(() => CopyPrograms(folder));
            }
            settings.InstallRoot = folder;
            settings.LoaderRoot = paths.AshitaDir;
            settings.InstalledRelease = engine.InstalledRelease() ?? "";
            settings.TestMode = App.TestMode;
            if (_mode != Mode.Repair)
            {
                var account = new ClowderAccount
                {
                    Username = username, World = world, ProtectedPassword = SettingsStore.ProtectPassword(password),
                    CreateOnFirstPlay = _newAccount.IsChecked == true,
                };
                if (index >= 0) settings.Accounts[index] = account;
                else settings.Accounts.Add(account);
                settings.SelectedAccount = index >= 0 ? index : settings.Accounts.Count - 1;
                settings.LastWorld = world;
            }
            Store().Save(settings);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(folder, Payload.ProgramFiles[0]), UseShellExecute = true,
            });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _status.Text = "Setup could not finish: " + ex.Message;
            _go.IsEnabled = true;
        }
    }

    private void ShowStep(StepProgress step)
    {
        _fill.Width = step.Indeterminate || step.Total <= 0 ? 0 : _track.Width * Math.Clamp((double)step.Done / step.Total, 0, 1);
        _status.Text = $"Step {step.Step} of {step.StepCount}: {step.Title}\n{step.Detail}"
            + (step.IsBytes ? $" ({step.Done / 1048576.0:F0} of {step.Total / 1048576.0:F0} MB)" : "");
    }

    /// <summary>Draws the page in each of its modes, off-screen, to a PNG in the folder.</summary>
    private static void RenderScreens(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var mode in Enum.GetValues<Mode>())
        {
            var window = new MainWindow(mode) { _preview = true, Left = -20000, Top = -20000, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show();
            SplashWindow.SaveSnapshot(window, Path.Combine(folder, $"wizard-{mode.ToString().ToLowerInvariant()}.png"));
            window.Close();
        }
    }

    /// <summary>
    /// Prepares the launch of the saved install for that world's saved account, writing nothing,
    /// and reports the masked command line and boot arguments, or why it could not.
    /// </summary>
    private static void SelfTest(ClowderWorld world, string report)
    {
        string text;
        try
        {
            var settings = Store().Load();
            var account = settings.Accounts.FirstOrDefault(a => a.World == world)
                ?? throw new InvalidOperationException($"No account is saved for {WorldInfo.Name(world)}.");
            var plan = GameLauncher.Prepare(settings.Loader, settings.LoaderRoot,
                Path.Combine(settings.InstallRoot, WorldInfo.LoaderFile(world)),
                EndpointOverrides.Load(settings.InstallRoot, world), account.Username,
                SettingsStore.UnprotectPassword(account.ProtectedPassword ?? "") ?? "",
                settings.Display, settings.DisplayConfigured, writeProfile: false, settings.Controller, account.CreateOnFirstPlay);
            text = plan.MaskedCommandLine + Environment.NewLine + plan.MaskedBootArguments;
        }
        catch (Exception ex) { text = ex.Message; }
        File.WriteAllText(report, text + Environment.NewLine);
    }
}
