/*
 * Shows one unit stat as a number derived from its stored raw value, and turns a typed number back
 * into a raw value through the unit's stat rules. Raw holds the stored value and any error. Its
 * change events trigger Refresh, which re-raises every derived property. Without rules, the stat
 * is unavailable, shows a dash and ignores input.
 */
using System.Globalization;

namespace FftTrainer.Core;

public sealed class StatViewModel : ObservableObject {
   private readonly UnitViewModel unit;
   private readonly string nameKey;
   public int Index { get; }
   public string Name => Localizer.T(nameKey);
   public EditableField Raw { get; }
   public bool Available => unit.StatRules is not null;
   /// <summary>
   /// The stat counts as a preview when either its raw value or the unit's level has unsaved edits.
   /// </summary>
   public bool IsPreview => Raw.IsDirty || unit.Level.IsDirty;
   public string? Error => Raw.Error;
   public bool HasError => Raw.HasError;
   public string Text {
      get => Display(Raw.Value)?.ToString(CultureInfo.InvariantCulture) ?? "—";
      set {
         if(!Available)
            return;
         // The first two indexes accept 1 to 999, the rest 1 to 99; for example, 150 at index 3 is
         // rejected.
         if(!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int entered) ||
            entered < 1 || entered > (Index < 2 ? 999 : 99)) {
            Raw.Error = Localizer.F("core.stat.rangeError", Name, Index < 2 ? 999 : 99);
            return;
         }
         UnitStatRules rules = unit.StatRules!;
         // Asks for a raw value, given the current one, whose display equals the entered number
         // within the stat's cap; on failure Raw keeps its value and gets an error.
         if(!UnitStats.TryInverse(
            entered, Raw.Value, rules.Multipliers[Index], rules.Bonuses[Index],
            UnitStats.Cap(Index), out uint raw
         )) {
            Raw.Error = Localizer.F("core.stat.unreachable", Name, entered);
            return;
         }
         Raw.Error = null;
         Raw.Value = raw;
         Notify(nameof(Text));
      }
   }

   public StatViewModel(
      UnitViewModel unit, int index, string nameKey, EditableField raw
   ) {
      this.unit = unit;
      Index = index;
      this.nameKey = nameKey;
      Raw = raw;
      Raw.ChangeDescription = () => $"{unit.Name} {Name} {(Display(Raw.Original)?.ToString() ?? "—")} → {Text}";
      Raw.PropertyChanged += (_, e) => {
         if(e.PropertyName is nameof(EditableField.Value) or nameof(EditableField.Error))
            Refresh();
      };
   }

   private int? Display(uint raw) {
      UnitStatRules? rules = unit.StatRules;
      return rules is null
         ? null
         : UnitStats.Display(raw, rules.Multipliers[Index], rules.Bonuses[Index], UnitStats.Cap(Index));
   }

   public void Refresh() {
      // While the field is being edited with rules present, Text is not re-raised.
      if(!(Raw.IsEditing && Available))
         Notify(nameof(Text));
      Notify(nameof(Available));
      Notify(nameof(IsPreview));
      Notify(nameof(Error));
      Notify(nameof(HasError));
      Raw.RefreshDescription();
   }

   public void RefreshLanguage() {
      Notify(nameof(Name));
      Raw.RefreshText();
   }
}
