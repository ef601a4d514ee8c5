/*
 * Describes one memory write by offset, width and before and after values, optionally carrying
 * identities and authorizations; the secondary-skill authorization approves a matching edit until
 * it is revoked.
 */
namespace FftTrainer.Core;

public sealed record MemoryEdit(
    ulong Offset,
    int Width,
    uint Before,
    uint After,
    SkillIdentity? SkillIdentity = null,
    BattleIdentity? BattleIdentity = null,
    SecondarySkillAuthorization? SecondaryHack = null,
    SkillLearningAuthorization? LearningHack = null);

public sealed class SecondarySkillAuthorization
{
    private bool active = true;

    internal long Generation { get; }

    private readonly ulong offset;
    private readonly SkillIdentity identity;
    private readonly uint target;

    internal SecondarySkillAuthorization(ulong offset, SkillIdentity identity, uint target,
        long generation)
    {
        this.offset = offset;
        this.identity = identity;
        this.target = target;
        Generation = generation;
    }

    internal void Revoke()
    {
        lock (this) active = false;
    }

    /// <summary>
    /// Passes only a one-byte write at the stored offset whose SkillIdentity compares equal to the
    /// stored one and whose After equals the target; Before is not checked.
    /// </summary>
    internal bool Allows(MemoryEdit edit)
    {
        return active && edit.Offset == offset && edit.Width == 1 &&
            edit.SkillIdentity == identity && edit.After == target;
    }
}
