/*
 * Builds a borderless modal warning window in code that lists pending changes and asks the user to
 * go back or confirm. Setting DialogResult closes the window and gives ShowDialog its return
 * value: true from the confirm button, false from the back button or Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using FftTrainer.Core;

namespace FftTrainer.App;

/// <summary>Shown before a write-back with changes the in-game research
/// screen cannot display: the assignment is otherwise undone the moment the
/// player enters it and cancels.</summary>
internal sealed class DangerDialog : Window
{
    public DangerDialog(string changes)
    {
        this.Title = Localizer.T("ui.leaveRisk.title");
        Width = 500;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With no system frame, the WindowChrome below makes the top 42 pixels act as a caption,
        // so the window can still be dragged. The Border set as Content supplies the visible edge.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The "Panel", "Seal", "Gold" and "Primary" resources must be reachable from this window.
        // FindResource throws if a key is missing.
        Background = (Brush)FindResource("Panel");
        var lang = Localizer.Instance.Language;
        FontFamily = new FontFamily(lang.SansFonts);
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(lang.XmlLanguage);
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 42,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(0),
        });

        var body = new StackPanel { Margin = new Thickness(26) };
        body.Children.Add(new TextBlock
        {
            Text = Localizer.T("ui.leaveRisk.heading"),
            FontFamily = new FontFamily(lang.SerifFonts),
            Foreground = (Brush)FindResource("Seal"),
            FontSize = 22,
            Margin = new Thickness(0, 0, 0, 18),
        });
        body.Children.Add(new TextBlock
        {
            Text = Localizer.T("ui.leaveRisk.body"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 16),
        });
        // The change list scrolls after 280 pixels, so a long list cannot push the buttons past
        // the window's 650-pixel cap.
        body.Children.Add(new ScrollViewer
        {
            MaxHeight = 280,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = changes,
                Foreground = (Brush)FindResource("Gold"),
                TextWrapping = TextWrapping.Wrap,
            },
        });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0),
        };
        var cancel = new Button
        {
            Content = Localizer.T("ui.leaveRisk.back"),
            IsCancel = true,
            Margin = new Thickness(0, 0, 12, 0),
        };
        // Assigning DialogResult only works on a window opened with ShowDialog and closes it.
        cancel.Click += (_, _) => DialogResult = false;
        var confirm = new Button { Content = Localizer.T("ui.leaveRisk.confirm"), Style = (Style)FindResource("Primary") };
        confirm.Click += (_, _) => DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(confirm);
        body.Children.Add(actions);
        Content = new Border
        {
            BorderBrush = (Brush)FindResource("Seal"),
            BorderThickness = new Thickness(1),
            Child = body,
        };
        // Keyboard focus starts on the back button, and the confirm button is not marked
        // IsDefault.
        Loaded += (_, _) => cancel.Focus();
    }
}
