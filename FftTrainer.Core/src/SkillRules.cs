/*
 * Presents one unit skill slot for editing. Refresh reads the unit's identity and the slot's raw
 * value from the data buffer, stores the rule basis and rebuilds the offered candidates. Select
 * accepts only an offered id and writes it into the shared EditableField, attaching an
 * authorization when the secondary override is on. CanChange and ValidPending then check edits and
 * pending values against the current identity, rule support and candidate set. Until Refresh runs,
 * supported is false, so nothing is offered or changeable.
 */
namespace FftTrainer.Core;

public sealed record SkillCandidate(int Id, string Name)
{
    /// <summary>
    /// For Id 37, this yields "#37 · 0x025", since X3 pads the hex to three digits.
    /// </summary>
    public string IdText => $"#{Id} · 0x{Id:X3}";
}

public sealed class SkillSlotViewModel : ObservableObject
{
    private readonly GameTextCatalog text;
    private SkillIdentity? identity;
    private uint current;
    private bool supported;
    private readonly string nameKey;
    private UnitSkillRules? rules;
    private bool secondaryHackEnabled;

    /// <summary>
    /// Set from outside; Select copies it into each authorization it creates.
    /// </summary>
    internal long Generation { get; set; }

    public bool IsSecondary => Slot == SkillSlot.Secondary;

    // The explicit, session-only override of the secondary resolution rule. It changes only
    // what this slot offers; the same-unit authorization still gates every write.
    public bool SecondaryHackEnabled
    {
        get => secondaryHackEnabled;
        set
        {
            // A request to enable is dropped unless this is the secondary slot and it can change.
            // Setting true on the primary slot leaves the flag false and returns without
            // notifying.
            value &= IsSecondary && CanChange;
            if (secondaryHackEnabled == value) return;
            secondaryHackEnabled = value;
            // A candidate is only re-admissible if it was pending under the same override;
            // the authorization this drops would have refused it anyway.
            Field.SetSecondaryHack(null);
            BuildCandidates();
            Notify(nameof(SecondaryHackEnabled));
        }
    }

    // Clearing the hack must drop the offered requirement-less targets together with the
    // flag: unit selections keep this view-model alive, so retaining it would invite an
    // offered-unauthorized combination that could never apply.
    public void ResetSecondaryHack()
    {
        SecondaryHackEnabled = false;
        Field.SetSecondaryHack(null);
    }

    public SkillSlot Slot { get; }
    public string Name => Localizer.T(nameKey);
    public EditableField Field { get; }
    /// <summary>
    /// A dirty field keeps the identity it was edited under, because Refresh only copies the
    /// identity while the field is clean. Once the unit differs, this turns false.
    /// </summary>
    public bool CanChange => supported && identity == Field.SkillIdentity && UnitSkillRules.Matches(Slot, (int)current);

    private string Describe(uint id)
        => Slot == SkillSlot.Secondary ? text.SkillGroupName((int)id) : text.AbilityName((int)id);

    public string DisplayName => Describe(Field.Value);
    public string IdText => $"#{Field.Value} · 0x{Field.Value:X3}";
    public IReadOnlyList<SkillCandidate> Candidates { get; private set; } = [];

    public SkillSlotViewModel(SkillSlot slot, string nameKey, EditableField field, GameTextCatalog text)
    {
        Slot = slot;
        this.nameKey = nameKey;
        Field = field;
        this.text = text;
        // Original and Value are read each time the description is produced, so it follows later
        // edits and the current language.
        Field.ChangeDescription = () => $"{Field.Label} {Describe(Field.Original)} → {Describe(Field.Value)}"
            + (Field.SecondaryHack is null ? "" : " · " + Localizer.T("core.skill.hackWarning"));
        Field.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EditableField.Value))
            {
                Notify(nameof(DisplayName));
                Notify(nameof(IdText));
            }
        };
    }

    public void Refresh(UnitSkillRules rules, byte[] data)
    {
        var newIdentity = SkillIdentity.Read(data);
        // A changed unit — or the rule basis itself changing mid-session — must not keep
        // a hack alive.
        if (identity != newIdentity || rules is null || !rules.Supported) ResetSecondaryHack();
        identity = newIdentity;
        // Binding only clean fields keeps a pending edit tied to the unit it was made for.
        if (!Field.IsDirty) Field.SkillIdentity = identity;
        // The secondary slot is read as one byte; the other slots are read as 16-bit values at the
        // slot's offset.
        current = (uint)Values.Bits(data.AsSpan(UnitSkillRules.Offset(Slot)),
            Slot == SkillSlot.Secondary ? ValueTypeCode.U8 : ValueTypeCode.U16);
        supported = rules is not null && rules.Supported;
        this.rules = rules;
        BuildCandidates();
        Notify(nameof(CanChange));
        Notify(nameof(DisplayName));
        Notify(nameof(IdText));
    }

    private void BuildCandidates()
    {
        // Id 0 is always kept. Secondary (group) ids are kept without a lookup, while other ids are kept
        // only if the catalog has an ability for them. Unsupported rules give an empty list.
        Candidates = supported
            ? ((SecondaryHackEnabled ? rules!.HackSecondary : rules!.Candidates(Slot)))
                .Where(id => id == 0 || Slot == SkillSlot.Secondary || text.HasAbility(id))
                .Select(id => new SkillCandidate(id, Describe((uint)id))).ToArray()
            : [];
        Notify(nameof(Candidates));
    }

    public void RefreshLanguage()
    {
        // Names follow the current language; ids and the validity basis do not.
        BuildCandidates();
        Notify(nameof(Name));
        Notify(nameof(DisplayName));
        Field.RefreshText();
    }

    public bool Select(int id)
    {
        // Ids outside the offered list are refused, so a selection cannot go beyond what the
        // current mode offers.
        if (!CanChange || Candidates.All(candidate => candidate.Id != id)) return false;

        // The authorization is minted only when an identity is present.
        Field.SetSecondaryHack(
            SecondaryHackEnabled && identity is not null
                ? new SecondarySkillAuthorization(Field.Offset, identity, (uint)id, Generation)
                : null);
        Field.Value = (uint)id;
        return true;
    }

    // A dirty value is only valid if it belongs to the current offered set. Under the
    // override it stays applicable only through the authorization's own predicate and the
    // override's target set; otherwise it must be one of the slot's regular candidates.
    public bool ValidPending
    {
        get
        {
            if (!Field.IsDirty) return true;
            if (!CanChange) return false;
            var authorization = Field.SecondaryHack;
            var admissible = authorization is not null
                ? SecondaryHackEnabled && authorization.Allows(Field.ToEdit()) && rules is not null
                    && rules.HackSecondary!.Contains((int)Field.Value)
                : rules?.Candidates(Slot).Contains((int)Field.Value) == true;
            // The id must also still be offered, which fails if a rebuild after a language or rule
            // change dropped it.
            return admissible && Candidates.Any(candidate => candidate.Id == Field.Value);
        }
    }
}
