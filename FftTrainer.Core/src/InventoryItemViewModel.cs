/*
 * Presents one inventory or poaching slot: its count as an editable byte, plus its name, category,
 * group and details from the text catalog. Poaching entries use their own names and have no
 * description or stats.
 */
using System;
using System.Collections.Generic;

namespace FftTrainer.Core;

/// Editable picture of one inventory slot.
public sealed class InventoryItemViewModel : ObservableObject
{
    private readonly GameTextCatalog text;

    public int Id { get; }
    public string HexId => $"0x{Id:X2}";
    /// Poaching entries use their own names instead of the item table.
    public bool IsPoaching { get; }
    public string Name => IsPoaching ? text.PoachingName(Id) : text.ItemName(Id);
    public string Category => IsPoaching ? Localizer.T("core.item.group.poaching") : text.ItemCategory(Id);
    public string Description => IsPoaching ? "" : text.ItemDescription(Id);
    /// <summary>
    /// Only non-poaching items in the equipment or bonus group get a stat summary and the extra
    /// detail notes.
    /// </summary>
    private bool IsEquipment => !IsPoaching && GroupKey is "equipment" or "bonus";
    private EquipmentStats? Stats => IsEquipment ? text.ItemStats(Id) : null;
    public string StatSummary => IsEquipment ? (Stats?.Summary ?? Localizer.T("core.item.stats.unknown")) : "";
    public bool HasDetails => Description.Length > 0 || IsEquipment;
    /// <summary>
    /// Joins the name, description, stat summary and notes with blank lines. Poaching entries
    /// return the name alone, and the source note appears only when stats were found.
    /// </summary>
    public string DetailsText
    {
        get
        {
            if (IsPoaching)
                return Name;
            var parts = new List<string> { Name };
            if (Description.Length > 0)
                parts.Add(Description);
            if (IsEquipment)
            {
                string summary = StatSummary;
                if (summary.Length > 0)
                    parts.Add(summary);
                if (Stats != null)
                    parts.Add(Localizer.T("core.item.stats.source"));
                parts.Add(Localizer.T("core.item.stats.limitations"));
            }
            return string.Join("\n\n", parts);
        }
    }
    /// Key of the display group.
    public string GroupKey => IsPoaching ? "poaching" : text.ItemGroupKey(Id);
    public string Group => Localizer.T("core.item.group." + GroupKey);
    /// Quantity byte, limited to 99.
    public EditableField Quantity { get; }

    public InventoryItemViewModel(int id, byte quantity, GameTextCatalog? text = null, bool isPoaching = false)
    {
        this.text = text ?? new();
        // Valid ids are 0–95 for poaching and 0–260 for items. Any other id throws before any
        // state is set.
        if (id < 0 || id >= (isPoaching ? FftLayout.PoachingCount : FftLayout.InventoryCount))
            throw new ArgumentOutOfRangeException(nameof(id));
        IsPoaching = isPoaching;
        Id = id;
        // Byte n of the table holds the count of entry n.
        Quantity = new("", isPoaching ? "Poaching" : "Inventory",
            (isPoaching ? FftLayout.Poaching : FftLayout.Inventory) + (ulong)id,
            1, 0, 99, quantity, isMoney: false)
            { LabelSource = () => Localizer.F("core.item.quantityLabel", Name) };
    }

    public void RefreshLanguage()
    {
        // An empty property name signals that all properties changed, so every localized text
        // refreshes at once.
        Notify(string.Empty);
        Quantity.RefreshText();
    }
}
