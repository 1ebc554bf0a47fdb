/*
 * Shows one preview window for a file, reusing a single window across calls to Present and
 * swapping its content for each file. ShowFile first releases the previous media player or PDF
 * document. It then sizes and places the window by preview category and builds an image, media,
 * PDF, text or generic info view. Views that fail to load fall back to the generic view through
 * Replace, which also releases resources. Release runs on each file change and on close, so at
 * most one player and one PDF are held at once. Both open buttons launch the current _path in the
 * shell's default app.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Files;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Views.Files;
using CaldeTo.Views.Pdf;
using Windows.System;

namespace CaldeTo.Views.Common;

/// <summary>Vista previa estilo Quick Look: ventana con Mica y el icono de la app.
/// Pulsar espacio o Escape la cierra.</summary>
internal sealed class QuickPreviewWindow : Window
{
    /// <summary>
    /// The one open instance, or null when none is open.
    /// </summary>
    private static QuickPreviewWindow? _current;

    public static void Present(string path)
    {
        if (_current is null)
        {
            _current = new QuickPreviewWindow();
            // Clearing the field on close makes the next Present build a new window instead of
            // calling ShowFile on a closed one.
            _current.Closed += (_, _) => _current = null;
        }
        // An already open window just swaps its content to the new file.
        _current.ShowFile(path);
    }

    private readonly Grid _root = new();
    private readonly Grid _body = new();
    private readonly TextBlock _name = new()
    {
        FontSize = 14, FontWeight = FontWeights.SemiBold,
        MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Path of the file being shown, read by OpenWithDefaultApp; ShowFile sets it before any view
    /// is built.
    /// </summary>
    private string _path = "";
    /// <summary>
    /// Kept only so Release can dispose it when the file changes or the window closes.
    /// </summary>
    private PdfDocument? _pdf;
    /// <summary>
    /// Kept only so Release can stop and detach it.
    /// </summary>
    private MediaPlayerElement? _player;
    /// <summary>
    /// GenericView collapses this button because that view has its own open button; ShowFile makes
    /// it visible again for each file.
    /// </summary>
    private readonly Button _headerOpen = new();

    private QuickPreviewWindow()
    {
        SystemBackdrop = new MicaBackdrop();
        // A missing or unreadable icon is ignored; the window works without it.
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory,
            "Assets", "Brand", "CaldeTo.ico")); } catch { }

        // Row 0 is the header at its natural height; row 1 is the body and takes the remaining
        // space.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(_name);
        _headerOpen.Content = OpenLabel();
        _headerOpen.Click += (_, _) => OpenWithDefaultApp();
        Grid.SetColumn(_headerOpen, 1);
        header.Children.Add(_headerOpen);
        _root.Children.Add(header);

        Grid.SetRow(_body, 1);
        _root.Children.Add(_body);
        Content = _root;

        // Escape o espacio cierran la vista previa.
        _root.PreviewKeyDown += (_, e) =>
        {
            // Marking the key handled before closing keeps a focused control, such as the text box
            // or the media controls, from also acting on the key.
            if (e.Key == VirtualKey.Escape || e.Key == VirtualKey.Space)
            {
                e.Handled = true;
                Close();
            }
        };
        // Stops playback and disposes the PDF when the window is closed by any means.
        Closed += (_, _) => Release();
    }

    /// <summary>
    /// Builds a new element on each call, since one UIElement can only have one parent and both the
    /// header and the generic view need a label.
    /// </summary>
    private static UIElement OpenLabel() => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 6,
        Children =
        {
            new FontIcon { Glyph = "\uE8A7", FontSize = 13 },
            new TextBlock { Text = Loc.T("Abrir con la app predeterminada") }
        }
    };

    private void Release()
    {
        if (_player != null)
        {
            // Pauses first, then detaches the player from the element so the element no longer
            // holds it.
            _player.MediaPlayer?.Pause();
            _player.SetMediaPlayer(null);
            _player = null;
        }
        _pdf?.Dispose();
        _pdf = null;
    }

    private void ShowFile(string path)
    {
        // Frees the previous file's player or PDF before the new content is built.
        Release();
        _path = path;
        var name = System.IO.Path.GetFileName(path);
        Title = name;
        _name.Text = name;
        _body.Children.Clear();
        // Reset here because the previous file may have ended in the generic view, which collapses
        // it.
        _headerOpen.Visibility = Visibility.Visible;

        // The owner and the minimum size of 360 by 260 are applied on every call, including when
        // the window is reused.
        var owner = WindowHelpers.MainWindowHandle;
        WindowHelpers.SetOwner(this, owner);
        WindowHelpers.SetMinimumSize(this, 360, 260);
        var kind = PreviewCategory(name);
        // Window size depends on the category. For example, an audio file gets 520 by 300 and an
        // unrecognised type gets 520 by 420.
        var (w, h) = kind switch
        {
            FileCategory.Image => (900d, 680d),
            FileCategory.Video => (960d, 600d),
            FileCategory.Audio => (520d, 300d),
            FileCategory.Pdf => (820d, 900d),
            FileCategory.Code or FileCategory.Text => (820d, 640d),
            _ => (520d, 420d)
        };
        // Positions the window relative to the owner at the chosen size.
        WindowHelpers.Place(this, owner, w, h);

        // Each builder may return GenericView itself when loading fails; that collapses the header
        // button.
        UIElement content = kind switch
        {
            FileCategory.Image => ImageView(path),
            FileCategory.Video or FileCategory.Audio => MediaView(path),
            FileCategory.Pdf => PdfView(path),
            FileCategory.Text or FileCategory.Code => TextView(path, kind == FileCategory.Code),
            _ => GenericView(path)
        };
        _body.Children.Add(content);
        // Activating brings a reused window back to the front.
        Activate();
    }

    /// <summary>Categoría para la vista previa: añade a <see cref="FileKind"/> las
    /// extensiones que allí no están.</summary>
    private static FileCategory PreviewCategory(string name)
    {
        // A FileKind answer other than Generic always wins. The table below only adds extensions
        // FileKind leaves as Generic, lowercased so that ".INI" matches ".ini".
        var kind = FileKind.Of(name);
        if (kind != FileCategory.Generic) return kind;
        return System.IO.Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".wmv" or ".asf" or ".3gp" or ".3g2" or ".mpg" or ".mts" or ".mpeg" or ".m2ts" or ".ts" => FileCategory.Video,
            ".wma" or ".mid" or ".opus" or ".midi" => FileCategory.Audio,
            ".ico" or ".jxr" or ".jfif" or ".avif" => FileCategory.Image,
            ".tsv" or ".cfg" or ".ini" or ".srt" or ".vtt" or ".conf" or ".toml" => FileCategory.Text,
            _ => kind
        };
    }

    private UIElement ImageView(string path)
    {
        var bmp = new BitmapImage();
        var image = new Image { Source = bmp, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        // Zoom y desplazamiento con el ScrollViewer.
        var scroll = new ScrollViewer
        {
            Content = image, ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = 1, MaxZoomFactor = 8,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto
        };
        // Capping the image at the viewport makes Stretch.Uniform fit it to the window at zoom 1.
        // For a 880 by 620 viewport, the image is at most 880 by 620, and zooming up to 8x
        // enlarges it from there.
        scroll.SizeChanged += (_, _) =>
        {
            image.MaxWidth = scroll.ViewportWidth;
            image.MaxHeight = scroll.ViewportHeight;
        };
        // A decode failure is reported after the view is already in place, so it replaces the
        // whole body rather than being returned.
        image.ImageFailed += (_, _) => Replace(GenericView(path));
        // When the path cannot be turned into a Uri, the generic view is returned right away.
        try { bmp.UriSource = new Uri(path); }
        catch { return GenericView(path); }
        return scroll;
    }

    private UIElement MediaView(string path)
    {
        try
        {
            var player = new MediaPlayerElement
            {
                AreTransportControlsEnabled = true, AutoPlay = true,
                Stretch = Stretch.Uniform,
                Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path))
            };
            // Si el archivo no se puede reproducir, se muestra la vista genérica.
            player.Loaded += (_, _) =>
            {
                // The inner MediaPlayer is only read once the element has loaded; if it is still
                // null, no failure handler is attached.
                var mp = player.MediaPlayer;
                if (mp == null) return;
                // The failure event can arrive off the UI thread, so the swap to the generic view
                // is queued on the window's dispatcher.
                mp.MediaFailed += (_, e) => { DispatcherQueue.TryEnqueue(() => Replace(GenericView(path))); };
            };
            _player = player;
            return player;
        }
        catch { return GenericView(path); }
    }

    private UIElement PdfView(string path)
    {
        // A null result means the document could not be opened.
        var doc = PdfDocument.Open(path);
        if (doc == null) return GenericView(path);
        // Stored so that Release disposes it when the file changes or the window closes.
        _pdf = doc;
        var pages = new PdfPagesView();
        pages.Load(doc);
        return pages;
    }

    private UIElement TextView(string path, bool monospace)
    {
        string text;
        try
        {
            // Como máximo 2 MiB: protege de los archivos de log enormes.
            using var fs = System.IO.File.OpenRead(path);
            // The buffer is the smaller of the file size and 2 MiB. A 5 MiB log gets 2,097,152
            // bytes; a 10-byte file gets 10 bytes. Text past the cap is not shown.
            var buffer = new byte[Math.Min(fs.Length, 2 * 1024 * 1024)];
            // With throwOnEndOfStream set to false, a shorter stream gives a smaller count instead
            // of an exception, and only the bytes read are decoded.
            var read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            // If the 2 MiB cut splits a UTF-8 sequence, strict decoding fails and Decode moves on
            // to its next encoding.
            text = Decode(buffer.AsSpan(0, read));
        }
        catch { return GenericView(path); }

        var tb = new TextBox
        {
            Text = NormalizeLines(text), IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = monospace
                ? TextWrapping.NoWrap      // codigo sin ajuste, como macOS
                : TextWrapping.Wrap,       // texto plano ajusta a la ventana
            FontFamily = monospace
                ? new FontFamily("Cascadia Mono, Consolas")
                : new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 13, BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            Padding = new Thickness(16, 12, 16, 12)
        };
        // These attached values let the TextBox's inner scroller show bars when needed, so
        // unwrapped code can scroll sideways.
        ScrollViewer.SetVerticalScrollBarVisibility(tb, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(tb, ScrollBarVisibility.Auto);
        return tb;
    }

    // WinUI's multiline TextBox uses a bare "\r" as line break; CRLF and LF are
    // converted to CR.
    private static string NormalizeLines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\n', '\r');

    /// <summary>BOM (UTF-8/UTF-16) si lo hay; si no, UTF-8 estricto, luego Windows-1252
    /// y por último Latin-1.</summary>
    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        // BOM checks come first and the BOM bytes are dropped before decoding. For example, FF FE
        // 41 00 decodes as UTF-16 little-endian to "A".
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            return System.Text.Encoding.UTF8.GetString(bytes[3..]);
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
            return System.Text.Encoding.Unicode.GetString(bytes[2..]);
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
            return System.Text.Encoding.BigEndianUnicode.GetString(bytes[2..]);
        // Strict UTF-8 throws on any invalid byte, which moves decoding on to the fallbacks; plain
        // ASCII always decodes here.
        try { return new System.Text.UTF8Encoding(false, true).GetString(bytes); }
        catch
        {
            // Code page 1252 is only available when a code-page provider is registered; otherwise
            // it throws. Latin-1 then maps each byte to one character and cannot fail.
            try { return System.Text.Encoding.GetEncoding(1252).GetString(bytes); }
            catch { return System.Text.Encoding.Latin1.GetString(bytes); }
        }
    }

    private UIElement GenericView(string path)
    {
        // Collapsed because this view has its own open button; this also applies when the view
        // arrives through Replace.
        _headerOpen.Visibility = Visibility.Collapsed;
        var name = System.IO.Path.GetFileName(path);
        long size = 0;
        // Size stays 0 when the file cannot be read.
        try { size = new System.IO.FileInfo(path).Length; } catch { }
        // Uses the XamlRoot scale when the content is in a live tree, otherwise the scale of the
        // window's own handle.
        var scale = _root.XamlRoot?.RasterizationScale ?? WindowHelpers.Scale(WindowHelpers.Hwnd(this));
        var panel = new StackPanel
        {
            Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(30)
        };
        panel.Children.Add(new Image
        {
            Source = FileIconCache.LocalIcon(path, 128, scale),
            Width = 128, Height = 128
        });
        panel.Children.Add(new TextBlock
        {
            Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        });
        panel.Children.Add(new TextBlock
        {
            Text = CaldeTo.Core.Files.FileKind.DisplayName(CaldeTo.Core.Files.FileKind.Of(name)) + " · " + Format.Bytes(size),
            FontSize = 13, TextAlignment = TextAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        var open = new Button { Content = OpenLabel(), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        open.Click += (_, _) => OpenWithDefaultApp();
        panel.Children.Add(open);
        return panel;
    }

    /// <summary>
    /// Also calls Release, so a player whose media failed is detached before the generic view
    /// replaces it.
    /// </summary>
    private void Replace(UIElement element)
    {
        Release();
        _body.Children.Clear();
        _body.Children.Add(element);
    }

    private void OpenWithDefaultApp()
    {
        // Shell execution hands the path to whatever app is associated with it; failures are only
        // logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Vista previa", "abrir: " + ex.Message); }
    }
}
