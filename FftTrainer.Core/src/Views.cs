/*
 * Adapts battle and inventory memory into view models. BattleUnitViewModel wraps one BattleUnit
 * reading. It derives display text from the unit's bytes and exposes HP, MP, Brave, Faith and CT
 * fields addressed relative to the unit's offset. Refresh swaps in a newer reading, resets the HP
 * and MP bounds, and re-reads those fields. Names are resolved through a known-name lookup first,
 * then a unique roster match, then a fallback built from side and job. InventoryItemViewModel
 * edits one item or poaching quantity byte at a fixed base plus the item id.
 */
using FftTrainer.GameFiles;
namespace FftTrainer.Core;
public sealed class BattleUnitViewModel : ObservableObject
{
    private readonly IReadOnlyList<UnitSnapshot> roster;
    private readonly GameTextCatalog text;
    public BattleUnit Unit { get; private set; }
    public string Level => Localizer.F("core.unit.levelShort",Unit.Data[41]);
    /// <summary>
    /// A countdown of 255 shows the downed text with no number.
    /// </summary>
    public string State => Unit.IsDown ? (Unit.DeathCountdown==255 ? Localizer.T("core.battle.downNoCountdown") : Localizer.F("core.battle.downCountdown",Unit.DeathCountdown)) : "";
    public bool CanChangeHp => !Unit.IsDown && Unit.Hp!=0;
    public string Experience => Localizer.F("core.unit.expShort",Unit.Data[40]);
    /// <summary>
    /// The target check comes before the side, so a target enemy shows TARGET.
    /// </summary>
    public string FactionLabel => BattleRules.IsTarget(Unit) ? "TARGET" : Unit.Side switch { BattleSide.Enemy=>"ENEMY", BattleSide.Guest=>"GUEST", _=>"" };
    public string JobLevel => Unit.JobLevel is >= 1 and <= 8 ? Unit.JobLevel!.Value.ToString() : "—";
    /// <summary>
    /// MAX appears at level 8. Levels 1-7 show the JP remaining only when the total JP is known.
    /// </summary>
    public string JobNext => Unit.JobLevel==8 ? "MAX" : Unit.JobLevel is >= 1 and < 8 && Unit.TotalJp is { } jp ? JobProgress.ToNextLevel((int)jp).ToString() : "—";
    public bool HasKnownJob => Unit.JobIndex >= 0;
    public string JobProgressText => HasKnownJob ? Localizer.F("core.battle.jobProgress",JobLevel,JobNext,JobJp) : Localizer.T("core.battle.uniqueJob");
    public string JobJp => Unit.CurrentJp?.ToString() ?? "—";
    public string Name { get; private set; } = "";
    public string Job { get; private set; } = "";
    public PortraitIdentity Portrait { get; }
    public EditableField Ct { get; }
    public string CtLabel => Unit.Ct>=100 ? Localizer.T("core.battle.ready") : "";
    public string CtTip => Localizer.F("core.battle.ctTip",Unit.Ct);
    public uint MaxHp => Unit.MaxHp;
    public uint MaxMp => Unit.MaxMp;
    public EditableField Hp { get; }
    public EditableField Mp { get; }
    public EditableField Brave { get; }
    public EditableField Faith { get; }
    public IEnumerable<EditableField> Fields => new[]{Hp,Mp,Brave,Faith,Ct};
    public BattleUnitViewModel(BattleUnit unit,IReadOnlyList<UnitSnapshot> roster,GameTextCatalog text)
    {
        Unit=unit;this.roster=roster;this.text=text;RefreshNames();
        // Bit 0x20 of byte 6 selects the monster portrait, ahead of the gender check.
        Portrait=new PortraitIdentity(unit.Data[0],unit.Data[3],(unit.Data[6]&0x20u)!=0?"monster":unit.Data[0]==129?"female":"male");
        // Labels flatten " · " in generated names to a space.
        EditableField F(string labelKey,int offset,int width,uint max,uint min=0)=>new("","Battle",unit.Offset+(ulong)offset,width,min,max,unit.Read(offset,width)){BattleIdentity=unit.Identity,LabelSource=()=>$"{Name.Replace(" · "," ")} {Localizer.T(labelKey)}"};
        // A living unit with nonzero HP may be set from 1 to MaxHp. A downed or zero-HP unit is
        // pinned to its current HP, so HP 0 allows only 0.
        bool exact=!unit.IsDown&&unit.Hp!=0;Hp=F("core.battle.field.hp",0x30,2,exact?unit.MaxHp:unit.Hp,exact?1u:unit.Hp);Mp=F("core.battle.field.mp",0x34,2,unit.MaxMp);Brave=F("core.battle.field.brave",0x2a,1,100);Faith=F("core.battle.field.faith",0x2c,1,100);Ct=F("core.battle.field.ct",0x41,1,100);Ct.DisplayMaximum=100;
    }
    private void RefreshNames()
    {
        var unit=Unit;Job=text.JobName(unit.Data[3]);
        // The roster's level, brave and faith bytes (29, 30, 31) are compared with battle bytes
        // 41, 43 and 45, plus byte 0.
        var matches=roster.Where(item=>item.Data[0]==unit.Data[0]&&item.Data[29]==unit.Data[41]&&item.Data[30]==unit.Data[43]&&item.Data[31]==unit.Data[45]).ToArray();
        // Roster names are used only for player units with exactly one match. Duplicates fall back
        // to the generic name.
        var match=unit.Side==BattleSide.Player&&matches.Length==1 ? matches[0] : null;
        var general=Localizer.T(unit.Side==BattleSide.Player?"core.side.player":unit.Side==BattleSide.Guest?"core.side.guest":"core.side.enemy");
        // Guests fall back to the job name alone. Other sides get "side · job".
        Name=text.KnownUnitName(unit.NameId)??(match is not null ? text.UnitName((int)Values.Bits(match.Data.AsSpan(0x230),ValueTypeCode.U16)) : unit.Side==BattleSide.Guest ? Job : $"{general} · {Job}");}
    public void RefreshLanguage()
    {
        // Notify with an empty name signals that every property has changed.
        RefreshNames();Notify(string.Empty);foreach(var field in Fields)field.RefreshText();
    }
    public void Refresh(BattleUnit unit)
    {
        Unit=unit;Notify(nameof(FactionLabel));Notify(nameof(JobLevel));Notify(nameof(JobNext));Notify(nameof(JobJp));Notify(nameof(JobProgressText));Notify(nameof(Level));Notify(nameof(Experience));Notify(nameof(CtLabel));Notify(nameof(CtTip));
        // The HP and MP bounds are updated for the new reading before the field values are
        // re-read.
        bool exact=!unit.IsDown&&unit.Hp!=0;Hp.SetMaximum(exact?unit.MaxHp:unit.Hp,exact?1u:unit.Hp);Mp.SetMaximum(unit.MaxMp);
        foreach(var field in Fields)field.Refresh(unit.Read((int)(field.Offset-unit.Offset),field.Width));
        Notify(nameof(Ct));Notify(nameof(MaxHp));Notify(nameof(MaxMp));Notify(nameof(State));Notify(nameof(CanChangeHp));
    }
}
public sealed class InventoryItemViewModel : ObservableObject
{
    private readonly GameTextCatalog text;
    public int Id { get; } public string HexId => $"0x{Id:X2}";
    public bool IsPoaching { get; }
    public string Name => IsPoaching ? text.PoachingName(Id) : text.ItemName(Id);
    public string Category => IsPoaching ? Localizer.T("core.item.group.poaching") : text.ItemCategory(Id);
    public string GroupKey => IsPoaching ? "poaching" : text.ItemGroupKey(Id);
    public string Group => Localizer.T("core.item.group."+GroupKey);
    public EditableField Quantity { get; }
    public InventoryItemViewModel(int id,byte quantity,GameTextCatalog? text=null,bool isPoaching=false)
    {
        // Valid ids are 0-95 for poaching and 0-260 for items. Any other id throws.
        this.text=text??new GameTextCatalog();if(id<0||id>=(isPoaching?96:261))throw new ArgumentOutOfRangeException(nameof(id));IsPoaching=isPoaching;Id=id;
        // One byte per id at the list base plus the id, limited to 0-99.
        Quantity=new("",isPoaching?"Poaching":"Inventory",(ulong)(isPoaching?0x11A7A1BUL:0x11A7C00UL)+(ulong)id,1,0,99,quantity){LabelSource=()=>Localizer.F("core.item.quantityLabel",Name)};
    }
    public void RefreshLanguage() { Notify(string.Empty); Quantity.RefreshText(); }
}
