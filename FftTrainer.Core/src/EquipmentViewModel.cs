/*
 * Holds display rows for a unit's equipped items.
 */
namespace FftTrainer.Core;

public sealed record EquipmentViewModel(string Name, string ItemName, string Id, string Category = "");
