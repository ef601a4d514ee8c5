/*
 * Mirrors a running game session into observable, editable fields for gil, the roster, inventory
 * and poaching items, and battle units, then writes staged edits back. ApplySnapshot is the
 * inbound path: each snapshot sets the connection state, rebuilds the battle groups through
 * RefreshBattle, and refreshes or creates item and unit view models. Everything is cleared first
 * when the snapshot's Generation differs from the loaded one. Every field is hooked through Watch,
 * so any change in dirtiness recomputes Pending and the Undo state. WriteAsync is the outbound
 * path: it validates, sets busy (which makes CanEdit false and ignores snapshots), takes a backup,
 * and sends the edits tagged with the captured generation. Battle toggles are pushed to the
 * session with an increasing optionsVersion, and snapshots only overwrite them once they echo that
 * version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FftTrainer.GameFiles;

namespace FftTrainer.Core;

public sealed class TrainerViewModel : ObservableObject
{
    readonly GameTextCatalog text;
    private readonly IGameSession session;
    private readonly SaveBackups? backups;
    private readonly FftLayout layout;
    /// <summary>
    /// Generation of the game state the current view models belong to. ApplySnapshot updates it
    /// only after RefreshBattle has compared it, and writes and skill staging are tagged with it.
    /// </summary>
    private long generation;
    /// <summary>
    /// Incremented on every SetBattleOptions call. RefreshBattle adopts option values from a
    /// snapshot only when its OptionsVersion equals this value.
    /// </summary>
    private long optionsVersion;
    private readonly GameTextService? gameText;
    private UnitViewModel? selectedUnit;
    private bool connected;
    /// <summary>
    /// True while WriteAsync runs. It turns CanEdit off and makes ApplySnapshot drop incoming
    /// snapshots, so fields are not refreshed under a write in progress.
    /// </summary>
    private bool busy;
    private int tab;
    private bool showAllItems;
    private bool inBattle;
    /// <summary>
    /// Local copies of the battle toggles. Their setters store true only when CanSetBattleOptions
    /// holds at that moment.
    /// </summary>
    private bool lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt;
    private bool alwaysMove, alwaysAct, maxMoveJump, instantCast;
    private int experienceMultiplier = 1;
    private int jpMultiplier = 1;
    private bool keepBattleOptions;
    private readonly string? preferencesPath;
    private BattlePreferences? savedPreferences;
    public int ExperienceMultiplier
    {
        get => experienceMultiplier;
        // Only 1, 2, 5 or 10 are kept, and only while options can be set; any other value falls
        // back to 1. For example, setting 3 stores 1, and setting 5 outside battle without the
        // keep flag also stores 1.
        set { experienceMultiplier = CanSetBattleOptions && value is 1 or 2 or 5 or 10 ? value : 1; SetBattleOptions(); }
    }
    public int JpMultiplier
    {
        get => jpMultiplier;
        set { jpMultiplier = CanSetBattleOptions && value is 1 or 2 or 5 or 10 ? value : 1; SetBattleOptions(); }
    }
    public bool KeepBattleOptions
    {
        get => keepBattleOptions;
        set
        {
            keepBattleOptions = value;
            // Turning the keep flag off outside a battle leaves nothing that permits the options,
            // so all toggles are cleared and both multipliers reset to 1 before they are pushed.
            if (!value && !InBattle)
            {
                lockHp = infiniteMp = guestLockHp = freezeCountdown = lockCt = alwaysMove = alwaysAct = maxMoveJump = instantCast = false;
                experienceMultiplier = jpMultiplier = 1;
            }
            SetBattleOptions();
        }
    }
    /// <summary>
    /// Options are settable only with edit access and either an active battle or the keep flag on.
    /// </summary>
    public bool CanSetBattleOptions => CanEdit && (inBattle || keepBattleOptions);
    public string BackupText => backups?.LastBackup is { } time
        ? Localizer.F("core.backup.at", time)
        : Localizer.T("core.backup.none");
    public string? BackupDirectory => backups?.BackupDirectory;
    public void ReportBackupError(string error)
    {
        Status = Localizer.F("core.backup.openFailed", error);
        Notify(nameof(Status));
    }
    public ObservableCollection<BattleUnitViewModel> Allies { get; } = new();
    public ObservableCollection<BattleUnitViewModel> Guests { get; } = new();
    public ObservableCollection<BattleUnitViewModel> Enemies { get; } = new();
    /// <summary>
    /// Reads false while disconnected or during a write; internal logic uses the raw inBattle field
    /// instead.
    /// </summary>
    public bool InBattle => inBattle && CanEdit;
    public string BattleStatus => inBattle
        ? Localizer.F("core.battle.status", Allies.Count, Guests.Count, Enemies.Count)
        : Localizer.T("core.battle.notInBattle");
    public bool LockHp
    {
        get => lockHp;
        // The value is ANDed with CanSetBattleOptions. The notify in SetBattleOptions then lets a
        // refused checkbox fall back to false in the UI.
        set { lockHp = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool GuestLockHp
    {
        get => guestLockHp;
        set { guestLockHp = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool InfiniteMp
    {
        get => infiniteMp;
        set { infiniteMp = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool FreezeCountdown
    {
        get => freezeCountdown;
        set { freezeCountdown = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool LockCt
    {
        get => lockCt;
        set { lockCt = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool AlwaysMove
    {
        get => alwaysMove;
        set { alwaysMove = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool AlwaysAct
    {
        get => alwaysAct;
        set { alwaysAct = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool MaxMoveJump
    {
        get => maxMoveJump;
        set { maxMoveJump = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public bool InstantCast
    {
        get => instantCast;
        set { instantCast = value && CanSetBattleOptions; SetBattleOptions(); }
    }
    public RelayCommand WeakenEnemies { get; }
    public RelayCommand FillPlayerCt { get; }
    public RelayCommand DisableBattleOptions { get; }
    /// <summary>
    /// Bumps the version, sends the full option set to the session when it supports battles,
    /// persists preferences, and notifies every option property, so a refused or coerced value is
    /// shown as stored.
    /// </summary>
    void SetBattleOptions()
    {
        optionsVersion++;
        (session as IBattleSession)?.SetBattleOptions(lockHp, infiniteMp, guestLockHp,
            freezeCountdown, lockCt, experienceMultiplier, jpMultiplier, alwaysMove, alwaysAct,
            maxMoveJump, instantCast, optionsVersion, keepBattleOptions);
        SavePreferences();
        Notify(nameof(KeepBattleOptions));
        Notify(nameof(CanSetBattleOptions));
        Notify(nameof(LockHp)); Notify(nameof(GuestLockHp)); Notify(nameof(InfiniteMp));
        Notify(nameof(FreezeCountdown)); Notify(nameof(LockCt)); Notify(nameof(AlwaysMove));
        Notify(nameof(AlwaysAct)); Notify(nameof(MaxMoveJump)); Notify(nameof(InstantCast));
        Notify(nameof(ExperienceMultiplier));
        Notify(nameof(JpMultiplier));
    }
    void SavePreferences()
    {
        // Without a preferences path nothing is persisted.
        if (preferencesPath is null) return;
        // With the keep flag off, an all-off record with multipliers of 1 is stored. A later
        // constructor load needs Keep true, so it restores nothing.
        BattlePreferences next = keepBattleOptions
            ? new BattlePreferences(true, lockHp, infiniteMp, guestLockHp, freezeCountdown,
                lockCt, alwaysMove, alwaysAct, maxMoveJump, instantCast,
                experienceMultiplier, jpMultiplier)
            : new BattlePreferences(false, false, false, false, false, false, false, false,
                false, false, 1, 1);
        // Skips the disk write when the record equals the one last saved or loaded.
        if (next == savedPreferences) return;
        next.Save(preferencesPath);
        savedPreferences = next;
    }
    /// <summary>
    /// Reconciles the Allies, Guests and Enemies collections with the snapshot's battle units and
    /// adopts the session's option state. A null snapshot acts as an empty battle.
    /// </summary>
    private void RefreshBattle(GameSnapshot? snapshot)
    {
        IReadOnlyList<BattleUnit> units = snapshot?.Battle ?? Array.Empty<BattleUnit>();
        // Captured before the fields are overwritten, so the code can tell that options which were
        // on have just been switched off by leaving battle.
        bool wasActive = lockHp || infiniteMp || guestLockHp || freezeCountdown || lockCt
            || alwaysMove || alwaysAct || maxMoveJump || instantCast
            || experienceMultiplier != 1 || jpMultiplier != 1;
        inBattle = BattleRules.IsInBattle(units);
        // A null snapshot resets the options unless the keep flag is on. Otherwise values are
        // adopted only if the session has seen the latest change. Example: the user toggles
        // LockHp, raising optionsVersion from 4 to 5; snapshots still reporting 4 are ignored here
        // until one reports 5.
        if (snapshot is null ? !keepBattleOptions : snapshot.OptionsVersion == optionsVersion)
        {
            lockHp = snapshot?.LockHp ?? false;
            infiniteMp = snapshot?.InfiniteMp ?? false;
            guestLockHp = snapshot?.GuestLockHp ?? false;
            freezeCountdown = snapshot?.FreezeCountdown ?? false;
            lockCt = snapshot?.LockCt ?? false;
            // The movement, action, cast and multiplier options survive only inside a battle or
            // with the keep flag.
            alwaysMove = (inBattle || keepBattleOptions) && snapshot?.AlwaysMove == true;
            alwaysAct = (inBattle || keepBattleOptions) && snapshot?.AlwaysAct == true;
            maxMoveJump = (inBattle || keepBattleOptions) && snapshot?.MaxMoveJump == true;
            instantCast = (inBattle || keepBattleOptions) && snapshot?.InstantCast == true;
            experienceMultiplier = inBattle || keepBattleOptions
                ? snapshot?.ExperienceMultiplier ?? 1 : 1;
            jpMultiplier = inBattle || keepBattleOptions
                ? snapshot?.JpMultiplier ?? 1 : 1;
            if (keepBattleOptions) SavePreferences();
        }
        // A notice from the snapshot takes priority. Otherwise the auto-off message appears only
        // when options were active, the battle has ended, and the keep flag is off.
        string? notice = snapshot?.BattleNotice ?? (wasActive && !inBattle && !keepBattleOptions
            ? Localizer.T("core.battle.autoOffOutside")
            : null);
        if (notice is not null) { Status = notice; Notify(nameof(Status)); }
        foreach (var group in new[] { Allies, Guests, Enemies })
        {
            // The side is chosen by comparing the collection references.
            BattleSide side = group == Allies ? BattleSide.Ally
                : group == Guests ? BattleSide.Guest : BattleSide.Enemy;
            BattleUnit[] current = inBattle
                ? units.Where(unit => unit.Side == side).ToArray() : Array.Empty<BattleUnit>();
            // On a generation mismatch, including a null snapshot, every unit is dropped.
            // ApplySnapshot updates generation afterward, so a new generation always rebuilds the
            // battle groups. Otherwise a unit is dropped when no current unit has both its slot
            // and identity, so a different unit in the same slot gets a fresh view model.
            foreach (BattleUnitViewModel old in group.Where(old =>
                generation != snapshot?.Generation || !current.Any(unit =>
                    unit.Slot == old.Unit.Slot && unit.Identity == old.Unit.Identity)).ToArray())
                group.Remove(old);
            foreach (BattleUnit unit in current)
            {
                // Matching by slot alone is enough here, because mismatched identities were
                // already removed above.
                BattleUnitViewModel? item = group.FirstOrDefault(item =>
                    item.Unit.Slot == unit.Slot);
                if (item is null)
                {
                    // current is non-empty only when the snapshot is non-null, so the
                    // null-forgiving access cannot run on a null snapshot.
                    item = new BattleUnitViewModel(unit, snapshot!.Units, text);
                    foreach (EditableField field in item.Fields) Watch(field);
                    group.Add(item);
                }
                else item.Refresh(unit);
            }
        }
        Notify(nameof(InBattle)); Notify(nameof(CanSetBattleOptions)); Notify(nameof(BattleStatus));
        Notify(nameof(LockHp)); Notify(nameof(GuestLockHp)); Notify(nameof(InfiniteMp));
        Notify(nameof(FreezeCountdown)); Notify(nameof(LockCt)); Notify(nameof(AlwaysMove));
        Notify(nameof(AlwaysAct)); Notify(nameof(MaxMoveJump)); Notify(nameof(InstantCast));
        Notify(nameof(ExperienceMultiplier));
        Notify(nameof(JpMultiplier));
        // Re-evaluates the commands that depend on InBattle or edit state.
        WeakenEnemies.Refresh(); FillPlayerCt.Refresh(); RefreshPending();
    }
    public ObservableCollection<InventoryItemViewModel> Items { get; } = new();
    public ObservableCollection<InventoryItemViewModel> VisibleItems { get; } = new();
    public bool ShowAllItems
    {
        get => showAllItems;
        set { showAllItems = value; Notify(nameof(ShowAllItems)); RefreshItems(); }
    }
    private string itemSearch = "";
    public string ItemSearch
    {
        get => itemSearch;
        set { itemSearch = value; Notify(nameof(ItemSearch)); RefreshItems(); }
    }
    private string itemCategory = "all";
    public string ItemCategory
    {
        get => itemCategory;
        set { itemCategory = value; Notify(nameof(ItemCategory)); RefreshItems(); }
    }
    public RelayCommand ShowAllCategories { get; }
    public RelayCommand ShowConsumables { get; }
    public RelayCommand ShowEquipment { get; }
    public RelayCommand ShowBonusItems { get; }
    public RelayCommand ShowPoaching { get; }
    public RelayCommand MaxVisibleItems { get; }
    /// <summary>
    /// Filters Items, then edits VisibleItems in place instead of replacing it. Order always
    /// follows Items, since both lists keep Items' order. Example: visible is [A,B,C] and
    /// VisibleItems is [A,C]; at i=1, C differs from B, so B is inserted, giving [A,B,C]. An empty
    /// search matches everything, because Contains with an empty string is true.
    /// </summary>
    private void RefreshItems()
    {
        var visible = Items.Where(item =>
            (ShowAllItems || item.Quantity.Value > 0) &&
            (ItemCategory == "all" || item.GroupKey == ItemCategory) &&
            (item.Name.Contains(ItemSearch, StringComparison.OrdinalIgnoreCase) ||
             item.HexId.Contains(ItemSearch, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        foreach (var remove in VisibleItems.Except(visible).ToArray()) VisibleItems.Remove(remove);
        for (int i = 0; i < visible.Length; i++)
            if (i >= VisibleItems.Count || VisibleItems[i] != visible[i])
                VisibleItems.Insert(i, visible[i]);
    }
    public ObservableCollection<UnitViewModel> Units { get; } = new();
    public string RosterCountText => $"{Units.Count} / 50";
    public ObservableCollection<EditableField> Pending { get; } = new();
    public EditableField Gil { get; } = new("", "Gil", FftLayout.Gil, 4, 0, 99_999_999, 0, true)
    {
        LabelSource = () => Localizer.T("core.gil")
    };
    /// <summary>
    /// Built fresh on every access in a fixed order: gil, roster unit fields, item quantities, then
    /// battle unit fields. Undo, RefreshPending and WriteAsync all enumerate it.
    /// </summary>
    public IEnumerable<EditableField> Fields =>
        new[] { Gil }.Concat(Units.SelectMany(static unit => unit.Fields))
        .Concat(Items.Select(static item => item.Quantity))
        .Concat(Allies.Concat(Guests).Concat(Enemies).SelectMany(static unit => unit.Fields));
    public bool IsConnected => connected;
    public bool CanEdit => connected && !busy;
    public string ConnectionText =>
        Localizer.T(connected ? "core.connection.connected" : "core.connection.waiting");
    public bool HasChanges => Pending.Count > 0;
    public bool HasJpChanges => Units.SelectMany(static unit => unit.Jobs).Any(static job => job.IsDirty);
    /// <summary>
    /// Any staged field marked as dangerous requires WriteAsync to be called with confirmation.
    /// </summary>
    public bool NeedsConfirmation => Pending.Any(static item => item.IsDanger);
    public string Status { get; private set; } = Localizer.T("core.status.staged");
    public RelayCommand Undo { get; }
    public UnitViewModel? SelectedUnit
    {
        get => selectedUnit;
        set { selectedUnit = value; Notify(nameof(SelectedUnit)); }
    }
    public int Tab
    {
        get => tab;
        set { tab = value; Notify(nameof(Tab)); }
    }

    public TrainerViewModel(IGameSession session, FftLayout? layout = null,
        GameTextCatalog? text = null, SaveBackups? backups = null,
        string? preferencesPath = null, GameTextService? gameText = null)
    {
        this.preferencesPath = preferencesPath;
        this.gameText = gameText;
        this.text = text ?? new GameTextCatalog();
        this.backups = backups;
        this.session = session;
        this.layout = layout ?? new FftLayout();
        WeakenEnemies = new RelayCommand(() =>
        {
            // The weakening rules see every battle unit. Each resulting edit is applied to the one
            // enemy whose HP offset matches, and Single throws if none or several match. The new
            // values are only staged until WriteAsync.
            var edits = BattleRules.Weaken(Allies.Concat(Guests).Concat(Enemies).Select(unit => unit.Unit).ToArray());
            foreach (var edit in edits)
                Enemies.Single(enemy => enemy.Hp.Offset == edit.Offset).Hp.Value = edit.After;
        }, () => InBattle);
        FillPlayerCt = new RelayCommand(() =>
        {
            // Stages a CT of 100 only for allies that are not down, have HP above 0, and have CT
            // below 100.
            foreach (var ally in Allies)
                if (!ally.Unit.IsDown && ally.Unit.Hp > 0 && ally.Unit.Ct < 100)
                    ally.Ct.Value = 100;
        }, () => InBattle);
        DisableBattleOptions = new RelayCommand(() =>
        {
            lockHp = infiniteMp = guestLockHp = freezeCountdown = lockCt = alwaysMove = alwaysAct = maxMoveJump = instantCast = false;
            experienceMultiplier = jpMultiplier = 1;
            SetBattleOptions();
        });
        ShowAllCategories = new RelayCommand(() => ItemCategory = "all");
        ShowConsumables = new RelayCommand(() => ItemCategory = "consumable");
        ShowEquipment = new RelayCommand(() => ItemCategory = "equipment");
        ShowBonusItems = new RelayCommand(() => ItemCategory = "bonus");
        ShowPoaching = new RelayCommand(() => ItemCategory = "poaching");
        MaxVisibleItems = new RelayCommand(() =>
        {
            // Iterates a copy, because each quantity change re-runs RefreshItems, which can modify
            // VisibleItems during the loop.
            foreach (var item in VisibleItems.ToArray()) item.Quantity.Value = 99;
        }, () => CanEdit);
        Watch(Gil);
        Undo = new RelayCommand(() =>
        {
            // Reverts every field, battle and learning fields included.
            foreach (var field in Fields) field.Revert();
            Status = Localizer.T("core.status.reverted");
            Notify(nameof(Status));
        }, () => !busy && HasChanges);
        // Saved options are restored only when the stored record has Keep set. The fields are
        // assigned directly, bypassing the setters' CanSetBattleOptions check, which is false
        // before the first snapshot. SetBattleOptions then pushes them to the session.
        if (preferencesPath is not null)
            if (BattlePreferences.Load(preferencesPath) is { Keep: true } saved)
            {
                savedPreferences = saved; keepBattleOptions = true;
                (lockHp, infiniteMp, guestLockHp, freezeCountdown, lockCt) = (saved.LockHp,
                    saved.InfiniteMp, saved.GuestLockHp, saved.FreezeCountdown, saved.LockCt);
                (alwaysMove, alwaysAct, maxMoveJump, instantCast) = (saved.AlwaysMove,
                    saved.AlwaysAct, saved.MaxMoveJump, saved.InstantCast);
                (experienceMultiplier, jpMultiplier) = (saved.ExperienceMultiplier,
                    saved.JpMultiplier);
                SetBattleOptions();
            }
    }

    /// <summary>
    /// Reacts only to IsDirty changes: it recomputes Pending, resets the status text when a field
    /// becomes dirty outside a write, and updates Undo.
    /// </summary>
    private void Watch(EditableField field) =>
        field.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(EditableField.IsDirty)) return;
            RefreshPending();
            if (field.IsDirty && !busy) { Status = Localizer.T("core.status.staged"); Notify(nameof(Status)); }
            Undo.Refresh();
        };

    /// <summary>
    /// Stages the selected unit's previewed skill unlock against the current connection, and
    /// watches the staged fields like every other field.
    /// </summary>
    public bool StageLearning()
    {
        // Fails when no unit is selected, editing is blocked, or staging against the current
        // generation is refused. The new learning fields are watched only after a successful
        // stage.
        if (SelectedUnit is not { } unit || !CanEdit || !unit.Learning.Stage(generation)) return false;
        foreach (var field in unit.Learning.Fields) Watch(field);
        RefreshPending(); Undo.Refresh();
        return true;
    }

    public void RefreshLanguage()
    {
        // Reloads game text for the current UI language before relabeling.
        gameText?.Load(Localizer.Instance.Language);
        RefreshText();
    }

    private void RefreshText()
    {
        Gil.RefreshText();
        foreach (var unit in Units) unit.RefreshLanguage();
        foreach (var item in Items) item.RefreshLanguage();
        foreach (var unit in Allies.Concat(Guests).Concat(Enemies)) unit.RefreshLanguage();
        foreach (var field in Pending) field.RefreshText();
        // An empty property name tells bindings that every property may have changed.
        Notify(string.Empty);
    }
    private void RefreshPending()
    {
        // JP, total JP and job level fields are left out of the generic scan. Instead, each dirty
        // job contributes its Jp field once, so a job appears as a single pending entry.
        var nextPending = Fields.Where(field => field.IsDirty &&
            field.Key is not ("Jp" or "TotalJp" or "JobLevels"))
            .Concat(Units.SelectMany(unit => unit.Jobs).Where(job => job.IsDirty)
                .Select(job => job.Jp)).ToArray();
        // Reconciles Pending in place, keeping existing entries and their order.
        foreach (var old in Pending.Except(nextPending).ToArray()) Pending.Remove(old);
        foreach (var field in nextPending) if (!Pending.Contains(field)) Pending.Add(field);
        Notify(nameof(HasChanges)); Notify(nameof(HasJpChanges)); Notify(nameof(NeedsConfirmation));
    }
    public void ApplySnapshot(GameSnapshot? snapshot)
    {
        // Snapshots arriving during a write are dropped; the next one after the write is applied.
        if (busy) return;
        connected = snapshot is not null;
        // When the game executable's location changes the game text root, text is reloaded now,
        // and all labels are refreshed at the end of this method.
        bool rootChanged = gameText?.SetGameRootFromExecutable(snapshot?.ModulePath) == true;
        if (rootChanged)
            gameText!.Load(Localizer.Instance.Language);
        Notify(nameof(IsConnected)); Notify(nameof(CanEdit)); Notify(nameof(ConnectionText));
        MaxVisibleItems.Refresh();
        RefreshBattle(snapshot);
        if (snapshot is null) return;
        // A new generation discards all loaded units, items, pending edits and the selection, and
        // resets gil, before rebuilding from this snapshot.
        if (generation != snapshot.Generation) {
            Units.Clear(); Items.Clear(); VisibleItems.Clear(); Pending.Clear();
            Gil.IsEditing = false; Gil.Revert(); generation = snapshot.Generation; SelectedUnit = null;
            Status = Localizer.T("core.status.staged"); Notify(nameof(Status));
        }
        Gil.Refresh(snapshot.Gil);
        void AddItems(byte[] quantities, bool poaching)
        {
            // Never reads past either the snapshot array or the layout's item count.
            var count = Math.Min(quantities.Length, poaching ? FftLayout.PoachingCount : FftLayout.InventoryCount);
            for (int id = 0; id < count; id++)
            {
                var item = Items.FirstOrDefault(item => item.Id == id && item.IsPoaching == poaching);
                // New items get two handlers: Watch for dirtiness, and a re-filter on value
                // changes, so a quantity dropping to 0 hides the item when ShowAllItems is off.
                if (item is null) { item = new(id, quantities[id], text, poaching); Watch(item.Quantity); item.Quantity.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(EditableField.Value)) RefreshItems(); }; Items.Add(item); }
                else item.Quantity.Refresh(quantities[id]);
            }
        }
        AddItems(snapshot.Inventory, false); AddItems(snapshot.Poaching ?? Array.Empty<byte>(), true);
        RefreshItems();

        // Units whose slot disappeared are removed from Pending before being removed from the
        // roster.
        foreach (var removed in Units.Where(unit =>
            snapshot.Units.All(item => item.Slot != unit.Slot)).ToArray())
        { foreach (var field in removed.Fields) Pending.Remove(field); Units.Remove(removed); }
        foreach (var item in snapshot.Units) {
            var existing = Units.FirstOrDefault(unit => unit.Slot == item.Slot);
            if (existing is null) {
                existing = new UnitViewModel(item, layout, text);
                foreach (var field in existing.Fields) Watch(field);
                Units.Add(existing);
            } else existing.Refresh(item, layout);
        }
        // Keeps the selection if that unit still exists; otherwise selects the first unit, or null
        // when the roster is empty.
        if (SelectedUnit is null || !Units.Contains(SelectedUnit)) SelectedUnit = Units.FirstOrDefault();
        Notify(nameof(HasChanges)); RefreshPending(); Notify(nameof(RosterCountText)); Undo.Refresh();
        if (rootChanged) RefreshText();
    }

    public async Task WriteAsync(bool dangerConfirmed = false)
    {
        // Does nothing unless editing is allowed, something is staged, and any dangerous edit has
        // been confirmed.
        if (!CanEdit || !HasChanges || NeedsConfirmation && !dangerConfirmed) return;
        // Stat edits need the unit's stat rules; if those could not be loaded, the write is
        // refused as a whole.
        if (Units.Any(unit => unit.StatRules is null &&
            unit.Stats.Any(static stat => stat.Raw.IsDirty)))
        {
            Status = Localizer.T("core.status.statTableFailed"); Notify(nameof(Status)); return;
        }
        if (Units.SelectMany(static unit => unit.SkillSlots).Any(static slot => !slot.ValidPending))
        {
            Status = Localizer.T("core.status.skillChanged"); Notify(nameof(Status)); return;
        }
        // Set before any await, so snapshots and further edits are blocked for the whole write.
        busy = true;
        Notify(nameof(CanEdit)); Notify(nameof(InBattle)); Notify(nameof(CanSetBattleOptions));
        Undo.Refresh();
        // Collects dirty fields, plus every raw stat of units whose level changed and has stat
        // rules, plus all three fields of each dirty job with a grant. Distinct removes overlaps,
        // such as a dirty stat that is also pulled in by a level change.
        var fields = Fields.Where(field => field.IsDirty)
            .Concat(Units.Where(unit => unit.Level.IsDirty && unit.StatRules is not null)
                .SelectMany(unit => unit.Stats.Select(stat => stat.Raw)))
            .Concat(Units.SelectMany(unit => unit.Jobs)
                .Where(job => job.IsDirty && job.HasGrant)
                .SelectMany(job => new[] { job.Jp, job.Total, job.LevelByte }))
            .Distinct().ToArray();
        var edits = fields.Select(static field => field.ToEdit()).ToArray();
        string? backupWarning = null;
        // Captured so the write targets the generation the edits were built against, even if the
        // field changes later.
        long writeGeneration = generation;
        try
        {
            // The backup runs off the UI thread before writing. Its warning is appended to the
            // status in finally, whatever the outcome.
            backupWarning = await Task.Run(() => backups?.EnsureBackup());
            Notify(nameof(BackupText));
            var results = await Task.Run(() => session.Write(writeGeneration, edits));
            foreach (var result in results)
            {
                // Results are matched back to fields by offset, which assumes each collected field
                // has a distinct offset.
                var field = fields.Single(field => field.Offset == result.Edit.Offset);
                if (result.Error is null) {
                    field.Accept();
                    field.Error = result.Warning;
                }
                else field.Error = result.Error;
            }
            // Combines a job's three field errors into its Jp field, which is the one Pending
            // shows for the job.
            foreach (var job in Units.SelectMany(unit => unit.Jobs).Where(job => job.IsDirty))
            {
                var errors = new[] { job.Jp.Error, job.Total.Error, job.LevelByte.Error }.Where(error => error is not null);
                job.Jp.Error = errors.Any() ? string.Join("；", errors) : null;
            }
            Status = Localizer.T(results.All(result => result.Error is null)
                ? "core.status.written" : "core.status.partialFailed");
            var warnings = results.Where(result => result.Warning is not null)
                .Select(result => Localizer.F("core.status.warningLine",
                    fields.Single(field => field.Offset == result.Edit.Offset).Label,
                    result.Warning));
            if (warnings.Any()) Status += $" {string.Join("；", warnings)}";
        }
        catch (Exception error)
        {
            // An exception from the backup or the write marks every collected field with the same
            // message; none are accepted.
            foreach (var field in fields) field.Error = error.Message;
            Status = Localizer.T("core.status.writeFailed");
        }
        finally { if (backupWarning is not null) Status += $" {backupWarning}";
            // Always releases busy and re-notifies the editing state, so the UI unlocks after
            // failures too.
            busy = false; Notify(nameof(CanEdit)); Notify(nameof(InBattle));
            Notify(nameof(CanSetBattleOptions)); Notify(nameof(Status)); Undo.Refresh();
        }
    }
}
