/*
 * Reads each item's equipment stats from the executable on disk and formats them for display. Load
 * keys a cache on the file's path, size and timestamps, and parses only a file with the expected
 * length and SHA-256. Parse walks the item ids and reads each item's 12-byte common record and its
 * 26-byte bonus record. For weapons and armour it also reads the type-specific record that
 * ItemTables locates. Summary renders one item.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;

namespace FftTrainer.Core;

public sealed record EquipmentStats(int? WeaponPower, int? WeaponEvade, int? Hp, int? Mp, int Pa, int Ma, int Speed, int Move, int Jump)
{
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Only strictly positive bonuses are listed. A null value compares false, so it is
            // skipped too.
            void Bonus(string key, int? value)
            {
                if (value > 0) parts.Add($"{Localizer.T(key)} +{value}");
            }
            // Weapon power and evade are shown whenever present, even at zero, unlike the bonuses.
            if (WeaponPower is { } wp) parts.Add($"{Localizer.T("core.item.stats.wp")} {wp}");
            if (WeaponEvade is { } evade) parts.Add($"{Localizer.T("core.item.stats.weaponEvade")} {evade}%");
            Bonus("core.battle.field.hp", Hp);
            Bonus("core.battle.field.mp", Mp);
            Bonus("core.stat.pa", Pa);
            Bonus("core.stat.ma", Ma);
            Bonus("core.stat.speed", Speed);
            Bonus("core.skill.movement", Move);
            Bonus("core.stat.jump", Jump);
            return string.Join(" · ", parts);
        }
    }
}

public sealed class EquipmentStatsReader
{
    /// <summary>
    /// This identity is kept even when the file fails validation, so an unchanged unsupported file
    /// is not read and hashed again.
    /// </summary>
    public string? FileIdentity { get; private set; }
    private const int SupportedLength = 12_158_720;
    private const string SupportedHash = "937233F7FE76182A665C487C8802F5CEC6662DDD09967E87CD09FB146FC6B5D5";
    private IReadOnlyDictionary<int, EquipmentStats>? cached;

    public IReadOnlyDictionary<int, EquipmentStats>? Load(string? gameRoot)
    {
        if (gameRoot is null)
        {
            FileIdentity = null;
            cached = null;
            return null;
        }
        string? identity = null;
        try
        {
            var path = Path.GetFullPath(Path.Combine(gameRoot, "FFT_enhanced.exe"));
            var info = new FileInfo(path);
            identity = $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{info.CreationTimeUtc.Ticks}";
            // On a match this returns the last result, which is null for an unsupported file.
            if (identity == FileIdentity) return cached;
            FileIdentity = identity;
            cached = null;
            // Checking the length before reading avoids loading and hashing a file that cannot
            // match. The bytes actually read are checked again.
            if (info.Length != SupportedLength) return null;
            var executable = File.ReadAllBytes(path);
            if (executable.Length != SupportedLength ||
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(executable)) != SupportedHash)
                return null;
            return cached = Parse(executable);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                     or NotSupportedException or System.Security.SecurityException)
        {
            // identity is still null when the failure came before it was built, so the next call
            // retries.
            cached = null;
            FileIdentity = identity;
            return null;
        }
    }

    internal static IReadOnlyDictionary<int, EquipmentStats>? Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < ItemTables.Weapon) return null;
        var dictionary = new Dictionary<int, EquipmentStats>();
        // Ids 1 to 239 come from the main tables and 256 to 260 from the extended ones. Id 0 and
        // ids 240 to 255 are never parsed.
        foreach (var id in Enumerable.Range(1, 239).Concat(Enumerable.Range(256, 5)))
        {
            var common = ItemTables.CommonOffset(id);
            if (common + 12u > bytes.Length) return null;
            var record = bytes.Slice((int)common, 12);
            // Bit 0x02 is ignored. Bit 0x80 marks a weapon and 0x30 marks armour. Items with both
            // are skipped, and items with neither are kept only when the remaining flags are
            // exactly 0x08 or 0x40.
            var flags = record[3] & ~0x02;
            var weapon = (flags & 0x80) != 0;
            var armor = (flags & 0x30) != 0;
            if (weapon && armor || !weapon && !armor &&
                !(flags == 0x08 || flags == 0x40))
                continue;
            // A bad index or an out-of-range record fails the whole parse with null rather than
            // skipping the item.
            if (record[7] >= ItemTables.BonusCount) return null;
            // Index 3, for example, starts at Bonus + 78.
            var bonus = ItemTables.Bonus + record[7] * 26L;
            if (bonus + 26 > bytes.Length) return null;
            var changes = bytes.Slice((int)bonus, 26);
            int? power = null, evade = null, armorHp = null, armorMp = null;
            if (weapon)
            {
                var offset = ItemTables.WeaponOffset(id, record);
                // Main-table weapon records must also end before the armour table begins.
                if (offset is not { } value || value + 8 > bytes.Length ||
                    id < ItemTables.FirstExtended && value + 8 > ItemTables.Armor)
                    return null;
                power = bytes[(int)value + 4];
                evade = bytes[(int)value + 5];
            }
            if (armor)
            {
                var value = ItemTables.ArmorOffset(id, record);
                if (value + 2 > bytes.Length) return null;
                armorHp = bytes[(int)value];
                armorMp = bytes[(int)value + 1];
            }
            // The first five bonus bytes become PA, MA, speed, move and jump.
            dictionary[id] = new EquipmentStats(power, evade, armorHp, armorMp, changes[0], changes[1], changes[2], changes[3], changes[4]);
        }
        return new ReadOnlyDictionary<int, EquipmentStats>(dictionary);
    }
}
