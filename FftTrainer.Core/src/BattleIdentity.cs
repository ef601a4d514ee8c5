/*
 * Record equality over these six fields is how BattleRules confirms that a slot still holds the
 * same unit.
 */
namespace FftTrainer.Core;

public sealed record BattleIdentity(byte Marker, byte Faction, byte Character, byte Job, byte RosterIndex, int NameId);
