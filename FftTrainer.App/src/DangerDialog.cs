/*
 * Builds a borderless modal confirmation window whose title, heading and warning text are chosen
 * by three flags. The caller's change list is shown below the warnings in a scrolling area. The
 * window sets DialogResult to true when the user confirms and false when they go back, which
 * closes a window opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using FftTrainer.Core;

namespace FftTrainer.App;
sealed class DangerDialog : Window {
    public DangerDialog(string  changes, bool secondaryHack = false, bool departureRisk = true, bool learning = false) {
        // The learning flag takes precedence over secondaryHack. For example, learning=true with
        // secondaryHack=true still selects "ui.learn.title", and the leave-risk title is used only
        // when both flags are false.
        Title = Localizer.T(learning ? "ui.learn.title" : secondaryHack ? "ui.secondaryHackRisk.title" : "ui.leaveRisk.title");
        Width = 500;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)FindResource("Panel");
        UiLanguage language = Localizer.Instance.Language;
        FontFamily = new(language.SansFonts);
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(language.XmlLanguage);
        // WindowStyle.None removes the system title bar, so the top 42 pixels act as the drag
        // caption, with no glass frame and no resize border.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new() { CaptionHeight = 42, GlassFrameThickness = new(0), ResizeBorderThickness = new(0) });
        var body = new StackPanel { Margin = new(26) };
        body.Children.Add(new TextBlock { Text = Localizer.T(learning ? "ui.learn.title" : secondaryHack ? "ui.secondaryHackRisk.title" : "ui.leaveRisk.heading"),
            FontFamily = new(language.SerifFonts), Foreground = (Brush)FindResource("Seal"), FontSize = 22, Margin = new(0,0,0,18) });
        // Each warning section is added only when its flag is set. With departureRisk=false and
        // secondaryHack=true, the hack warning appears without leading blank lines, but the
        // learning warning is always prefixed with "\n\n", even when nothing precedes it.
        body.Children.Add(new TextBlock { Text = (departureRisk ? Localizer.T("ui.leaveRisk.body") : "")
            + (secondaryHack ? (departureRisk ? "\n\n" : "") + Localizer.T("core.skill.hackWarning") : "")
            + (learning ? "\n\n" + Localizer.T("core.learn.warning") : ""),
            TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new(0,0,0,16) });
        // Caps a long change list at 280 pixels with its own scrollbar, so the window stays under
        // its 650-pixel MaxHeight.
        body.Children.Add(new ScrollViewer { MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = changes, Foreground = (Brush)FindResource("Gold"), TextWrapping = TextWrapping.Wrap } });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new(0,24,0,0) };
        var cancel = new Button {
            Content = Localizer.T("ui.leaveRisk.back"), IsCancel = true, Margin = new(0,0,12,0) };
        // IsCancel makes Escape raise this Click as well.
        cancel.Click += (_, _) => DialogResult = false;
        var confirm = new Button {
            Content = Localizer.T("ui.leaveRisk.confirm"), Style = (Style)FindResource("Primary") };
        confirm.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel); buttons.Children.Add(confirm); body.Children.Add(buttons);
        Content = new Border { BorderBrush = (Brush)FindResource("Seal"), BorderThickness = new(1), Child = body };
        // Starting focus on the back button means the first keyboard activation goes back rather
        // than confirming.
        Loaded += (_, _) => cancel.Focus();
    }
    void No(object e, RoutedEventArgs args) => DialogResult = false;
    void Yes(object e, RoutedEventArgs args) => DialogResult = true;
}
