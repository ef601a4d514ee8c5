/*
 * Immutable value record holding an equipment entry's names, id and optional category.
 */
namespace FftTrainer.Core;

public sealed record EquipmentViewModel(
   string Name, string ItemName, string Id, string Category = "");
