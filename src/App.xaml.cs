using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using FMBrowser.Models;
using FMBrowser.Services;
using FMBrowser.Views;

namespace FMBrowser;

/// <summary>
/// The program: its resources, what the command line asks of it, the start, and which form the
/// player is in — the main window, the mini player, the dock bar or the side panel.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// A gallery to use instead of the live one, from "--gallery=ADDRESS"; ThemeGallery uses it only
    /// when it is loopback.
    /// </summary>
    public static string? ThemeGalleryService { get; private set; }

    /// <summary>"--tutorial" shows the walkthrough again, however far it went before.</summary>
    public static bool Tutorial { get; private set; }

    private MainViewModel? _vm;
    private MainWindow? _main;

    /// <summary>The compact form on show, if any, and which one it is.</summary>
    private Window? _compact;
    private (bool Mini, DockSide Side) _form;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string? themeFile = null;
        foreach (var arg in e.Args)
        {
            if (arg.StartsWith("--gallery=", StringComparison.OrdinalIgnoreCase))
                ThemeGalleryService = arg["--gallery=".Length..];
            else if (arg.Equals("--tutorial", StringComparison.OrdinalIgnoreCase))
                Tutorial = true;
            // A theme file opened from Explorer arrives as its path.
            else if (arg.EndsWith(".fmtheme", StringComparison.OrdinalIgnoreCase) && File.Exists(arg))
                themeFile = arg;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            Crashed(args.Exception);
            Shutdown();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Crashed(args.ExceptionObject as Exception);

        var settings = AppSettings.Load();
        CustomThemes.Load();
        ThemeManager.Apply(settings.Theme);
        _vm = new MainViewModel(settings);
        _vm.BringForwardRequested += BringForward;
        _vm.PropertyChanged += OnViewModelChanged;
        // Closing the main window ends the program; a compact form hides it instead.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = _main = new MainWindow(_vm);
        _main.Show();
        // A mini player or dock left on at the last exit comes back.
        FollowForm();
        if (themeFile is not null)
            _vm.ImportThemeFile(themeFile);
        _ = _vm.StartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _vm?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The speakers go quiet and the settings are saved before anything else, then the failure is
    /// logged (and sent, where the user allowed it) and a short word is shown.
    /// </summary>
    private void Crashed(Exception? error)
    {
        _vm?.StopAfterCrash();
        if (error is not null)
            CrashReporter.Handled(error, "Running FM Browser");
        if (CrashReporter.AutoSend == true)
            _ = CrashReporter.SendLogsAsync();
        MessageBox.Show("FM Browser ran into a problem and has to close. Your stations and settings are saved.",
            "FM Browser", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>The body of an alert's toast was clicked: the player comes forward, in whatever form it is in.</summary>
    private void BringForward()
    {
        var window = _compact ?? _main;
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsMini) or nameof(MainViewModel.Docked))
            FollowForm();
    }

    /// <summary>
    /// Shows the form the view model asks for on the monitor the player is on now: the main
    /// window hides while a compact form shows, and comes back when none does. The two flags
    /// clear each other in their hooks, so a switch raises two changes; the second finds the
    /// form already on show.
    /// </summary>
    private void FollowForm()
    {
        if (_vm is null || _main is null) return;
        var form = (_vm.IsMini, _vm.Docked);
        if (form == _form) return;
        _form = form;

        var from = Monitors.BoundsOf(_compact ?? _main);
        var near = new PxPoint(from.Left + from.Width / 2, from.Top + from.Height / 2);
        CloseCompact();
        _compact = form switch
        {
            (true, _) => new MiniPlayer(_vm, CloseApp) { Near = near },
            (_, DockSide.Top or DockSide.Bottom) => new DockBar(_vm, form.Docked, near, CloseApp),
            (_, DockSide.Left or DockSide.Right) => new SidePanel(_vm, form.Docked, near, CloseApp),
            _ => null,
        };
        if (_compact is null)
        {
            _main.Show();
            _main.Activate();
            return;
        }
        _compact.Show();
        _main.Hide();
    }

    /// <summary>The compact form goes without closing the program, as each one's code asks.</summary>
    private void CloseCompact()
    {
        if (_compact is MiniPlayer mini)
            mini.CloseWithApp();
        else if (_compact is IDockedWindow docked)
            docked.CloseQuietly();
        _compact = null;
    }

    /// <summary>Closing any form of the player closes the program.</summary>
    private void CloseApp()
    {
        CloseCompact();
        _main?.Close();
    }
}
