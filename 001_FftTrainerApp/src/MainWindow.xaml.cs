/*
 * The main window's handlers: a write asks DangerDialog first when a pending change needs it,
 * skill choices go through SkillSlotViewModel.Select, skill learning is previewed and staged,
 * single pending changes are reverted, the language is switched and the backup folder opened.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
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

    private void RevertField(object sender, RoutedEventArgs e) => ((sender as FrameworkElement)?.DataContext as EditableField)?.Revert();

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
