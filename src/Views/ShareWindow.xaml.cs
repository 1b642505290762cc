/*
 * Shows the now-playing card in a single window where the user picks a format, then copies or
 * saves the rendered picture, or copies a text caption. Open keeps one instance in a static field
 * and reuses it until its Closed handler clears the field. Changing the format rearranges the card
 * and stores the format's name in settings. Copy, save and the shortcuts all render the card at
 * its current format at that moment and report how it went in Message.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BravoTra.Diagnostics;
using FMBrowser.Services;
using Microsoft.Win32;

namespace FMBrowser.Views;

/// <summary>
/// Share what's playing: the station and the song on a card, as a picture to paste into a post or to save.
///
/// A normal window: it stays open while they try a format.
/// </summary>
public partial class ShareWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// The one open window, or null; Open reuses it instead of making a second.
    /// </summary>
    static ShareWindow? _open;

    readonly MainViewModel _vm;

    ShareWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = Card.DataContext = _vm = vm;

        WindowFrame.Follow(this);

        Formats.ItemsSource = ShareFormat.All;
        // Starts on the format last chosen, as stored by OnFormatChanged.
        Formats.SelectedItem = ShareFormat.Named(vm.Settings.ShareFormat);
    }

    public static void Open(MainViewModel vm, Window? owner)
    {
        if (_open is not null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }

        _open = new ShareWindow(vm);
        // WPF only accepts an owner that has been shown, so a hidden owner means centring on the
        // screen instead.
        if (owner?.IsVisible == true) _open.Owner = owner;
        else _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Clearing the field on close lets the next Open build a fresh window.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    void OnFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Formats.SelectedItem is not ShareFormat f) return;
        Card.Arrange(f);
        _vm.Settings.ShareFormat = f.Name;
        // An earlier copy or save message described the old format, so it is cleared.
        Message.Text = "";
    }

    void OnCopy(object sender, RoutedEventArgs e) => Copy();

    /// <summary>
    /// Two things go onto the clipboard: the picture for anything that takes one, and the picture under the
    /// name PNG for the places that read only that.
    /// </summary>
    void Copy()
    {
        try
        {
            var image = ShareImage.Render(Card, Card.Format);
            var data = new DataObject();
            data.SetImage(image);
            data.SetData("PNG", new MemoryStream(ShareImage.Png(image)));
            // Passing true keeps the data on the clipboard after the app exits.
            Clipboard.SetDataObject(data, true);
            Message.Text = "Copied. Paste it into your post.";
        }
        catch (COMException ex)
        {
            // A COMException here usually means another program is holding the clipboard, so the
            // user is told to retry.
            AppLog.Warn("Share: copying the picture failed: " + ex.Message, null);
            Message.Text = "Couldn't copy it just then. Try again in a moment.";
        }
    }

    void OnSave(object sender, RoutedEventArgs e) => Save();

    void Save()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save picture",
            FileName = ShareImage.FileName(_vm.NowPlayingStation?.DisplayName, DateTime.Now),
            Filter = "PNG pictures (*.png)|*.png",
            DefaultExt = ".png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        // A cancelled dialog writes nothing and leaves the message unchanged.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            File.WriteAllBytes(dialog.FileName, ShareImage.Png(ShareImage.Render(Card, Card.Format)));
            Message.Text = $"Saved {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors are caught, and their text tells the user why.
            Message.Text = $"Couldn't save it there: {ex.Message}";
        }
    }

    void OnCopyWords(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(ShareImage.Caption(_vm.NowPlayingStation?.DisplayName, _vm.NowPlaying));
            Message.Text = "Copied the words.";
        }
        catch (COMException ex)
        {
            AppLog.Warn("Share: copying the words failed: " + ex.Message, null);
            Message.Text = "Couldn't copy them just then. Try again in a moment.";
        }
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();       // Escape closes it, as on a dialog
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) Copy();
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) Save();
        else return;
        // Only the three keys handled above reach this line, so all other keys still go on to the
        // controls.
        e.Handled = true;
    }
}
