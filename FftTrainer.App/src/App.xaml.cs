/*
 * The program's start: one instance per session (a second start activates the first), the saved
 * UI language, the game session and the trainer view-model over it, portraits, and the main
 * window. Snapshots from the session's poll loop reach the view-model on the UI thread.
 */
using System.Windows;
using FftTrainer.Core;
using FftTrainer.GameFiles;

namespace FftTrainer.App;

public partial class App : Application
{
    [STAThread]
    public static void Main()
    {
        using var instance = new SingleInstance();
        // False means another instance already holds the session; the using still disposes this
        // handle on return.
        if (!instance.EnterOrActivate()) return;
        var settings = UiSettings.Load(UiSettings.DefaultPath);
        // The language is set before any Localizer subscription exists, so this startup change
        // neither saves settings nor refreshes the model.
        Localizer.Instance.Language = UiLanguage.FromCode(settings.Language);

        var app = new App();
        app.InitializeComponent();
        var text = new GameTextCatalog();
        var gameText = new GameTextService(text);
        using var session = new GameSession();
        var model = new TrainerViewModel(session, new FftLayout(), text, new SaveBackups(),
            BattlePreferences.DefaultPath, gameText);
        var portraits = new PortraitCache(PortraitCache.DefaultDirectory);
        var window = new MainWindow(model);

        // The poll loop raises this off the UI thread. BeginInvoke queues the work without
        // blocking the poller. Ensure is called on every snapshot with the current game root.
        session.SnapshotChanged += snapshot => app.Dispatcher.BeginInvoke(() =>
        {
            model.ApplySnapshot(snapshot);
            portraits.Ensure(gameText.GameRoot);
        });
        // The converter's cache is reloaded first, then every unit in the roster and battle lists
        // re-raises its portrait binding.
        portraits.Updated += () => app.Dispatcher.BeginInvoke(() =>
        {
            ((PortraitConverter)app.Resources["Portrait"]).Reload();
            foreach (var unit in model.Units) unit.RefreshPortrait();
            foreach (var unit in model.Allies.Concat(model.Guests).Concat(model.Enemies)) unit.RefreshPortrait();
        });
        Localizer.Instance.PropertyChanged += (_, e) =>
        {
            // The indexer's "Item[]" notification is ignored; only a Language change triggers a
            // refresh and a save.
            if (e.PropertyName != nameof(Localizer.Language)) return;
            model.RefreshLanguage();
            window.ApplyLanguage();
            (settings with { Language = Localizer.Instance.Language.Code }).Save(UiSettings.DefaultPath);
        };
        // A second start's request restores and activates the window on the UI thread; WaitAsync
        // lets the listener's token cancel the wait. Listener errors are ignored.
        instance.StartListening(async token =>
        {
            await app.Dispatcher.InvokeAsync(() =>
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            }).Task.WaitAsync(token);
            return true;
        }, error => { });
        // Every handler is attached before Start, so the first snapshot is not missed.
        session.Start();
        // Run blocks until the window closes; the session and then the single-instance handle are
        // disposed after it returns.
        app.Run(window);
    }
}
