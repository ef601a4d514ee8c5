/*
 * The main window's handlers: a write asks DangerDialog first when a pending change needs it,
 * skill choices go through SkillSlotViewModel.Select, skill learning is previewed and staged,
 * the language is switched and the backup folder opened. A field is held against the poll while
 * its text box has focus.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FftTrainer.Core;

namespace FftTrainer.App;

public partial class MainWindow : Window
{
    private readonly TrainerViewModel model;

    public MainWindow(TrainerViewModel model)
    {
        this.model = model;
        DataContext = model;
        InitializeComponent();
        ApplyLanguage();
    }

    public void ApplyLanguage()
    {
        UiLanguage language = Localizer.Instance.Language;
        FontFamily = new(language.SansFonts);
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(language.XmlLanguage);
    }

    private void BeginEdit(object sender, RoutedEventArgs e) => SetEditing(e.OriginalSource, true);

    private void EndEdit(object sender, RoutedEventArgs e) => SetEditing(e.OriginalSource, false);

    // The text box's binding resolves to the field itself or to the stat that wraps it.
    private static void SetEditing(object source, bool editing)
    {
        if (source is not TextBox box) return;
        var field = BindingOperations.GetBindingExpression(box, TextBox.TextProperty)?.ResolvedSource switch
        {
            EditableField edited => edited,
            StatViewModel stat => stat.Raw,
            _ => null,
        };
        if (field is not null) field.IsEditing = editing;
    }

    private async void Write(object sender, RoutedEventArgs e)
    {
        bool confirmed = false;
        if (model.NeedsConfirmation)
        {
            var danger = model.Pending.Where(field => field.IsDanger).ToArray();
            var dialog = new DangerDialog(string.Join("\n", model.Pending.Select(field => field.ChangeText)),
                secondaryHack: danger.Any(field => field.SecondaryHack is not null),
                departureRisk: danger.Any(field => field.Key is "Brave" or "Faith"),
                learning: danger.Any(field => field.LearningHack is not null)) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            confirmed = true;
        }
        await model.WriteAsync(confirmed);
    }

    private void SelectSkill(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: SkillSlotViewModel slot, SelectedItem: SkillCandidate candidate })
            slot.Select(candidate.Id);
    }

    private void PreviewLearning(object sender, RoutedEventArgs e) => model.SelectedUnit?.Learning.BeginPreview();

    private void StageLearning(object sender, RoutedEventArgs e) => model.StageLearning();

    private void SwitchLanguage(object sender, RoutedEventArgs e) =>
        Localizer.Instance.Language = UiLanguage.FromCode((sender as FrameworkElement)?.Tag as string);

    private void OpenBackups(object sender, RoutedEventArgs e)
    {
        if (model.BackupDirectory is not { } directory) return;
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
        catch (Exception ex) { model.ReportBackupError(ex.Message); }
    }
}
