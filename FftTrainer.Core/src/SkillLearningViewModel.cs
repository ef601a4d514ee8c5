/*
 * Stages a bulk ability-learning edit for one unit's secondary skill set. Refresh supplies each
 * memory read as a live plan, plus an identity read from the same bytes. BeginPreview copies that
 * plan into the preview. Stage turns the preview into one-byte Learn fields that share one
 * authorization. Every gate requires the secondary slot to be unedited and to match the live
 * plan's group. Reset revokes the authorization and detaches the staged fields whenever the unit,
 * the plan state or the secondary value moves on.
 */
namespace FftTrainer.Core;

public sealed class SkillLearningViewModel : ObservableObject
{
    private readonly UnitViewModel unit;
    private readonly GameTextCatalog text;
    private SkillLearningPlan? live, plan;
    private SkillIdentity? identity, previewIdentity;
    private SkillLearningAuthorization? authorization;
    public SkillLearningPlan? Preview => plan;
    private EditableField Secondary => unit.SkillSlots[0].Field;
    /// <summary>
    /// Previewing needs a live plan for the group shown in the secondary slot, no unsaved secondary
    /// edit, no dirty Learn field and no authorization still active.
    /// </summary>
    public bool CanPreview => live != null && live.Group == Secondary.Value && !Secondary.IsDirty && !Fields.Any(item => item.IsDirty) && authorization?.Active != true;
    /// <summary>
    /// Staging also needs at least one ability to add, a preview whose plan state and identity
    /// still match the live read, and a known name for every action.
    /// </summary>
    public bool CanStage => CanPreview && plan is { AddedCount: > 0 } && plan.SameState(live) && previewIdentity == identity && plan.Actions.All(action => text.HasAbility(action.Id));
    /// <summary>
    /// The first matching case wins. A pending secondary edit or a group mismatch outranks pending
    /// learning edits, which outrank a missing plan, an all-learned plan and missing ability names.
    /// </summary>
    public string Status => Localizer.T(Secondary.IsDirty ? "core.learn.pendingSecondary" : live != null && live.Group != Secondary.Value ? "core.learn.pendingSecondary" : Fields.Any(item => item.IsDirty) ? "core.learn.pendingLearning" : live == null ? "core.learn.unavailable" : plan?.AddedCount == 0 ? "core.learn.allLearned" : plan?.Actions.Any(action => !text.HasAbility(action.Id)) == true ? "core.learn.missingNames" : "core.learn.hint");
    public string Title => plan == null ? "—" : $"{text.SkillGroupName(plan.Group)} · #{plan.Group}";
    public string Counts => plan == null ? "—" : Localizer.F("core.learn.counts", plan.Actions.Count, plan.LearnedCount, plan.AddedCount);
    /// <summary>
    /// Each two-byte value is shown low byte first; for example, Before 0x1234 prints as "34 12",
    /// followed by the unchanged Passive byte.
    /// </summary>
    public string Region => plan == null ? "—" : $"k={plan.Index} · +0x{plan.Offset:X2} / +0x{plan.Offset + 1:X2} · {plan.Before & 0xFF:X2} {plan.Before >> 8:X2} {plan.Passive:X2} → {plan.After & 0xFF:X2} {plan.After >> 8:X2} {plan.Passive:X2}";
    public string Warning => Localizer.T("core.learn.warning") + (plan?.Index == 0 ? "\n\n" + Localizer.T("core.learn.shared") : "");
    public IReadOnlyList<LearningActionPreview> Actions => plan?.Actions.Select(action => new LearningActionPreview(action.Id, action.Position, text.AbilityName(action.Id), action.Learned)).ToArray() ?? [];
    public IReadOnlyList<EditableField> Fields { get; private set; } = [];

    public SkillLearningViewModel(UnitViewModel unit, GameTextCatalog text)
    {
        this.unit = unit;
        this.text = text;
        // A value change that leaves the slot dirty drops the preview and the staged fields,
        // because they were built for the previous group.
        Secondary.PropertyChanged += (_, e) => { if (e.PropertyName != nameof(EditableField.Value)) return; if (Secondary.IsDirty) Reset(); RefreshText(); };
    }

    public void Reset()
    {
        authorization?.Revoke();
        authorization = null;
        foreach (var field in Fields) field.SetLearningHack(null);
        plan = null; previewIdentity = null; RefreshText();
    }

    internal void Refresh(byte[] data, SkillLearningPlan plan)
    {
        var next = SkillIdentity.Read(data);
        // Resets when the unit identity changes, when the preview or authorization no longer
        // matches the new plan state, or when an authorization has gone inactive while nothing
        // staged is dirty.
        if (identity != next || (this.plan != null && !this.plan.SameState(plan)) || (authorization != null && !authorization.Plan.SameState(plan)) || (authorization is { Active: false } && !Fields.Any(item => item.IsDirty))) Reset();
        identity = next; live = plan; RefreshText();
    }

    public bool BeginPreview()
    {
        // A refused preview still clears dirty staged fields, so a failed attempt leaves no
        // learning edits behind.
        if (!CanPreview) { if (Fields.Any(item => item.IsDirty)) Reset(); return false; }
        Reset();
        // The identity is captured with the plan so CanStage can tell whether another unit has
        // been read since.
        plan = live; previewIdentity = identity; RefreshText();
        return true;
    }

    internal bool Stage(long generation)
    {
        if (!CanStage || identity == null || plan == null) return false;
        // The base is derived from the secondary slot's offset and is used for the relative +0x
        // offsets in each change description.
        var unitOffset = Secondary.Offset - 7;
        authorization = new(unitOffset, identity, generation, plan);
        // The plan is held locally because the description closures outlive later Reset calls that
        // null the plan field.
        var stagedPlan = plan;
        Fields = authorization.Edits().Select(edit => {
            // Each field starts at the byte's Before value, so Original records it. Range 0–255
            // fits one byte.
            var field = new EditableField("", "Learn", edit.Offset, 1, 0, 255, edit.Before) { SkillIdentity = identity, LabelSource = () => unit.Name + " " + Localizer.T("core.learn.label") };
            field.ChangeDescription = () => $"{field.Label} · {text.SkillGroupName(stagedPlan.Group)} #{stagedPlan.Group} · " + $"+0x{edit.Offset - unitOffset:X2} {field.Original:X2} → {field.Value:X2} · " + string.Join(", ", stagedPlan.Actions.Where(action => !action.Learned).Select(action => $"{text.AbilityName(action.Id)} #{action.Id}")) + " · " + Localizer.T("core.learn.warning") + (stagedPlan.Index == 0 ? " " + Localizer.T("core.learn.shared") : "");
            // The authorization is attached before Value is set, so the danger flags are already
            // in place when the change is notified.
            field.SetLearningHack(authorization);
            field.Value = edit.After;
            return field;
        }).ToArray();
        RefreshText();
        return Fields.Count != 0;
    }

    /// <summary>
    /// True when nothing is pending. Otherwise the secondary slot must be untouched and the
    /// authorization active for the same identity and plan state. The dirty fields must also yield
    /// exactly its edits, in the same order.
    /// </summary>
    public bool ValidPending => !Fields.Any(item => item.IsDirty) || !Secondary.IsDirty && authorization is { Active: true } && authorization.Identity == identity && authorization.Plan.SameState(live) && Fields.Where(item => item.IsDirty).Select(item => item.ToEdit()).SequenceEqual(authorization.Edits());
    public void RefreshText() { Notify(nameof(CanPreview)); Notify(nameof(CanStage)); Notify(nameof(Status)); Notify(nameof(Title)); Notify(nameof(Counts)); Notify(nameof(Region)); Notify(nameof(Warning)); Notify(nameof(Actions)); }
}
