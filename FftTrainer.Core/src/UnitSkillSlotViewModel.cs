namespace FftTrainer.Core;

public sealed record SkillCandidate(int Id, string Name) {
   /// <summary>
   /// Id 26 gives "#26 · 0x01A", with the hex padded to three digits.
   /// </summary>
   public string IdText => $"#{Id} · 0x{Id:X3}";
}

public sealed class SkillSlotViewModel : ObservableObject {
   private readonly GameTextCatalog text;
   private SkillIdentity identity;
   private uint current;
   private bool supported;
   private readonly string nameKey;
   private UnitSkillRules? rules;

   public SkillSlot Slot { get; }
   public string Name => Localizer.T(nameKey);
   public EditableField Field { get; }
   /// <summary>
   /// Editing needs supported rules, a stored value that fits the slot, and a data identity that
   /// still equals the field's.
   /// </summary>
   public bool CanChange => supported && identity == Field.SkillIdentity &&
      UnitSkillRules.Matches(Slot, (int)current);
   /// <summary>Current value against the preview catalog.</summary>
   public string DisplayName => Describe(Field.Value);
   /// <summary>
   /// The raw id next to it: real at a glance like the other screens' raw
   /// values, and unambiguous between an event seat and the stock entry it shadows.
   /// </summary>
   public string IdText => $"#{Field.Value} · 0x{Field.Value:X3}";

   private string Describe(uint id) =>
      Slot == SkillSlot.Secondary ? text.SkillGroupName((int)id) : text.AbilityName((int)id);

   public IReadOnlyList<SkillCandidate> Candidates { get; private set; } = [];

   public SkillSlotViewModel(
      SkillSlot slot, string nameKey, EditableField field, GameTextCatalog text
   ) {
      Slot = slot;
      this.nameKey = nameKey;
      Field = field;
      this.text = text;
      Field.ChangeDescription = () => $"{Field.Label} {Describe(Field.Original)} → {Describe(Field.Value)}";
      Field.PropertyChanged += (_, e) => {
         if(e.PropertyName == nameof(EditableField.Value)) {
            Notify(nameof(DisplayName));
            Notify(nameof(IdText));
         }
      };
   }

   public void Refresh(UnitSkillRules? rules, byte[] data) {
      identity = SkillIdentity.Read(data);
      // A pending edit keeps the identity it was made against, so a changed identity in the data
      // blocks CanChange instead of carrying the edit over.
      if(!Field.IsDirty)
         Field.SkillIdentity = identity;
      // The secondary slot is read as one byte and the others as 16 bits.
      current = (uint)Values.Bits(data.AsSpan(UnitSkillRules.Offset(Slot)), Slot == SkillSlot.Secondary ? ValueTypeCode.U8 : ValueTypeCode.U16);
      supported = rules is { Supported: true };
      this.rules = rules;
      BuildCandidates();
      Notify(nameof(CanChange));
      Notify(nameof(DisplayName));
      Notify(nameof(IdText));
   }

   /// <summary>
   /// Candidates are rebuilt from the catalog, so a language change can take with it the
   /// entry equal to the pending value; functionality is driven by numeric ids, so every
   /// preset still applies, and <see cref="ValidPending"/> flags a value that left the list.
   /// </summary>
   private void BuildCandidates() {
      Candidates = supported
         ? [.. rules!.Candidates(Slot)
            .Where(id => id == 0 || Slot == SkillSlot.Secondary || text.HasAbility(id))
            .Select(id => new SkillCandidate(id, Describe((uint)id)))]
         : [];
      Notify(nameof(Candidates));
   }

   public void RefreshLanguage() {
      BuildCandidates();
      Notify(nameof(Name));
      Notify(nameof(DisplayName));
      Field.RefreshText();
   }

   public bool Select(int id) {
      if(!CanChange || Candidates.All(candidate => candidate.Id != id))
         return false;
      Field.Value = (uint)id;
      return true;
   }

   /// <summary>
   /// With nothing pending, the value counts as valid.
   /// </summary>
   public bool ValidPending => !Field.IsDirty ||
      (CanChange && Candidates.Any(candidate => candidate.Id == Field.Value));
}
