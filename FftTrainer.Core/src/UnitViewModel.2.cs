/*
 * Turns one roster unit's raw byte snapshot into observable, editable fields and display strings
 * for a unit editor. The constructor builds every EditableField with an absolute address, which is
 * a fixed base plus the slot times the layout's roster stride plus a byte offset, and with a
 * starting value read from the snapshot. Refresh later re-reads each field by subtracting that
 * same base from the field's address, so the addresses built here and the offsets used there must
 * agree. IsDirty gathers the dirty state of all fields. Grow edits stats and Level together.
 */
using FftTrainer.GameFiles;
namespace FftTrainer.Core;
public sealed class UnitViewModel : ObservableObject
{
    private readonly GameTextCatalog text;
    private UnitSnapshot? last;
    private FftLayout? lastLayout;
    public string Name { get; private set; } = "";
    public string Gender { get; private set; } = "";
    public string Job { get; private set; } = "";
    public string PrimarySkill { get; private set; } = "—";
    public PortraitIdentity Portrait { get; private set; } = new((byte)0,(byte)0,"unknown");
    public IReadOnlyList<SkillSlotViewModel> SkillSlots { get; }
    public IReadOnlyList<EquipmentViewModel> Equipment { get; private set; } = Array.Empty<EquipmentViewModel>();
    public UnitStatRules? StatRules { get; private set; }
    public IReadOnlyList<StatViewModel> Stats { get; }
    /// <summary>
    /// Reorders the stats built from the names list as Max HP, Max MP, PA, MA, then Speed (indices
    /// 0, 1, 3, 4, 2).
    /// </summary>
    public IEnumerable<StatViewModel> DisplayStats => new[] { Stats[0], Stats[1], Stats[3], Stats[4], Stats[2] };
    public string Move { get { var value = StatRules?.Move.ToString(); return value is null ? "—" : value; } }
    public string Jump { get { var value = StatRules?.Jump.ToString(); return value is null ? "—" : value; } }
    public RelayCommand Gain1 { get; }
    public RelayCommand Gain5 { get; }
    public RelayCommand Gain99 { get; }
    public int Slot { get; }
    public bool IsProtagonist { get; private set; }
    public string Initial => Name[..1];
    /// <summary>
    /// Slot is zero-based, so slot 0 shows as "No.01", with a suffix only for the protagonist.
    /// </summary>
    public string Number => $"No.{Slot + 1:00}" + (IsProtagonist ? Localizer.T("core.unit.protagonistSuffix") : "");
    public EditableField Level { get; }
    public EditableField Experience { get; }
    public EditableField Brave { get; }
    public EditableField Faith { get; }
    public IReadOnlyList<JobViewModel> Jobs { get; }
    /// <summary>
    /// The same job-level byte field is shared by two jobs, so Distinct keeps each field only once
    /// in the list of fields to write and check.
    /// </summary>
    public IEnumerable<EditableField> Fields => new[] { Level, Experience, Brave, Faith }
        .Concat(SkillSlots.Select(slot => slot.Field))
        .Concat(Stats.Select(stat => stat.Raw))
        .Concat(Jobs.SelectMany(job => new[] { job.Jp, job.Total, job.LevelByte }).Distinct());
    public bool IsDirty => Fields.Any(item => item.IsDirty);
    public RelayCommand AddAll500 { get; }
    public RelayCommand AllLevel8 { get; }
    public UnitViewModel(UnitSnapshot snapshot,FftLayout layout,GameTextCatalog? text = null)
    {
        this.text=text??new GameTextCatalog(); StatRules=snapshot.Stats; Slot=snapshot.Slot; RefreshIdentity(snapshot.Data);
        // Example: slot 2 with stride S gives 0x11A7D10 + 2*S. Refresh repeats this formula to
        // turn addresses back into snapshot offsets.
        var start=0x11A7D10UL+(ulong)(Slot*layout.RosterStride);
        // The label is a lambda, not a fixed string, so the unit's current Name and language are
        // used each time the text is rebuilt.
        EditableField F(Func<string> label,string key,int offset,int width,uint min,uint max)=>new("",key,start+(ulong)offset,width,min,max,Read(snapshot.Data,offset,width)){ LabelSource=()=>$"{Name} {label()}" };
        // Experience, Level, Brave and Faith are single bytes at offsets 28 to 31. Level is
        // clamped to 1..99 and Brave and Faith to 0..100.
        Level=F(()=>Localizer.T("core.unit.level"),"Level",29,1,1,99); Experience=F(()=>Localizer.T("core.unit.experience"),"Experience",28,1,0,99); Brave=F(()=>Localizer.T("core.unit.brave"),"Brave",30,1,0,100); Faith=F(()=>Localizer.T("core.unit.faith"),"Faith",31,1,0,100);
        string[] slotNames={"core.skill.secondary","core.skill.reaction","core.skill.support","core.skill.movement"};
        // Casting the enum to an index means the SkillSlot values must be 0 to 3. Value 0 is one
        // byte (0-255) and the others are two bytes (0-65535).
        SkillSlots=Enum.GetValues<SkillSlot>().Select(slot=>new SkillSlotViewModel(slot,slotNames[(int)slot],F(Show(slotNames[(int)slot]),"Skill",UnitSkillRules.Offset(slot),(int)slot==0?1:2,0,(uint)((int)slot==0?255:65535)), this.text)).ToArray();
        // Five 3-byte stat values sit at offsets 32, 35, 38, 41 and 44.
        string[] names={"core.stat.maxHp","core.stat.maxMp","core.stat.speed","core.stat.pa","core.stat.ma"}; Stats=names.Select((name,i)=>new StatViewModel(this,i,name,F(Show(name),"RawStat",32+i*3,3,0,0xffffff))).ToArray();
        Gain1=new RelayCommand(()=>Grow(1),()=>StatRules is not null&&Level.Value<99); Gain5=new RelayCommand(()=>Grow(5),()=>StatRules is not null&&Level.Value<99); Gain99=new RelayCommand(()=>Grow(99),()=>StatRules is not null&&Level.Value<99);
        // A Level change recomputes the stats, notifies Move and Jump, and re-evaluates the three
        // Gain commands.
        Level.PropertyChanged+=(_,e)=>{ if(e.PropertyName==nameof(Level.Value))RefreshStats(); };
        // There are eleven one-byte fields at offsets 116 to 126. Job i uses levels[i/2], so jobs
        // 4 and 5 share the byte at 118.
        var levels=Enumerable.Range(0,11).Select(i=>F(() =>Localizer.T("core.unit.jobLevels"),"JobLevels",116+i,1,0,255)).ToArray();
        // Job i keeps its original index after hidden jobs are filtered out. Example: i=3 reads JP
        // at 134, total at 180, and the level byte at 117.
        Jobs=Enumerable.Range(0,22).Where(i=>!GameData.IsJobHidden(i)).Select(i=>new JobViewModel(()=>this.text.JobName(74+i),i,F(()=>this.text.JobName(74+i)+" JP","Jp",128+i*2,2,0,9999),F(()=>this.text.JobName(74+i)+" J-EXP","TotalJp",174+i*2,2,0,9999),levels[i/2])).ToArray();
        // Fields returns the same field objects on every call, so each field is subscribed once
        // here.
        foreach(var field in Fields)field.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(EditableField.IsDirty))Notify(nameof(IsDirty));};
        AddAll500=new RelayCommand(()=>{foreach(var job in Jobs)job.Add500.Execute(null);},null);
        AllLevel8=new RelayCommand(()=>{foreach(var job in Jobs)job.Level8.Execute(null);},null);
        // This first Refresh fills in skills, equipment, job state and the last snapshot that
        // RefreshLanguage relies on.
        Refresh(snapshot,layout);
    }
    public void Grow(int levels)
    {
        if(StatRules is null||Level.Value>=99)return;
        // The result is capped at 99. Example: level 97 plus 5 gives 99.
        int finalLevel=Math.Min(99,(int)Level.Value+levels);
        // Growth is computed from the current raw values, from the current level up to the final
        // level.
        var grown=UnitStats.Grow(Stats.Select(stat=>stat.Raw.Value).ToArray(),(int)Level.Value,finalLevel,StatRules.Growth);
        // Stats are written before Level. Level's change handler then refreshes the derived stats
        // from values that are already grown.
        for(int i=0;i<Stats.Count;i++)Stats[i].Raw.Value=grown[i]; Level.Value=(uint)finalLevel;
    }
    private void RefreshStats() { foreach(var stat in Stats)stat.Refresh(); Notify(nameof(Move)); Notify(nameof(Jump)); Gain1.Refresh(); Gain5.Refresh(); Gain99.Refresh(); }
    /// <summary>
    /// Width 3 reads U24, width 1 reads U8, and any other width reads U16.
    /// </summary>
    private static uint Read(byte[] data,int offset,int width) => (uint)Values.Bits(data.AsSpan(offset),width switch{3=>ValueTypeCode.U24,1=>ValueTypeCode.U8,_=>ValueTypeCode.U16});
    private void RefreshIdentity(byte[] data)
    {
        // The name comes from a 16-bit id at 0x230. The gender and protagonist flags come from
        // byte 0.
        Name=text.UnitName((int)Read(data,0x230,2)); IsProtagonist=data[0]==1; bool female=data[0]==0x81; Gender=Localizer.T(female?"core.gender.female":"core.gender.male");
        // Portrait is replaced and announced only when the identity differs, which avoids needless
        // portrait reloads.
        var identity=new PortraitIdentity(data[0],data[2],data[0]==130?"monster":female?"female":"male"); if(Portrait!=identity){Portrait=identity;Notify(nameof(Portrait));} Job=text.JobName(data[2]);
        Notify(nameof(Name));Notify(nameof(Initial));Notify(nameof(Number));Notify(nameof(IsProtagonist));Notify(nameof(Gender));Notify(nameof(Job));
    }
    static Func<string> Show(string key) => ()=>Localizer.T(key);
    public void RefreshLanguage()
    {
        // Replaying the last snapshot rebuilds localized strings such as PrimarySkill and the
        // equipment labels.
        if(last is not null&&lastLayout is not null)Refresh(last,lastLayout);
        foreach(var job in Jobs)job.RefreshLanguage();
        foreach(var stat in Stats)stat.RefreshLanguage();
        foreach(var slot in SkillSlots)slot.RefreshLanguage();
        foreach(var field in new[]{Level,Experience,Brave,Faith})field.RefreshText();
        Notify(nameof(Number));
    }
    public void Refresh(UnitSnapshot snapshot,FftLayout layout)
    {
        last=snapshot;lastLayout=layout;
        var current=Name;StatRules=snapshot.Stats;RefreshIdentity(snapshot.Data);
        // Every field label starts with Name, so a rename relabels all fields.
        if(current!=Name)foreach(var identity in Fields)identity.RefreshText();
        var start=0x11A7D10UL+(ulong)(Slot*layout.RosterStride);
        // Fields of jobs the user has edited are collected so that re-reading does not overwrite
        // those edits.
        var userEdited=Jobs.Where(job=>job.IsDirty).SelectMany(job=>new[]{job.Jp,job.Total,job.LevelByte}).ToHashSet();
        // A dirty Level also protects the stats, since Grow changes both together.
        if(Level.IsDirty&&StatRules is not null)userEdited.UnionWith(Stats.Select(stat=>stat.Raw));
        // For the read, IsEditing is raised on protected fields, then the earlier flag is
        // restored. The address minus start gives the byte offset in the snapshot.
        foreach(var field in Fields) { bool wasEditing=field.IsEditing;field.IsEditing|=userEdited.Contains(field);field.Refresh(Read(snapshot.Data,(int)(field.Offset-start),field.Width));field.IsEditing=wasEditing; }
        for(int i=0;i<Jobs.Count;i++){var job=Jobs[i];job.RefreshSkills(snapshot.Skills?.Jobs.FirstOrDefault(job=>job.Index==i));Jobs[i].RefreshAvailability(snapshot.Data[0]);Jobs[i].Refresh(i==GameData.JobIndex(snapshot.Data[2]));}
        PrimarySkill=snapshot.Skills is null ? Localizer.T("core.unit.skillTableFailed") : $"{text.SkillGroupName(snapshot.Skills.Primary)}  · #{snapshot.Skills.Primary}"; Notify(nameof(PrimarySkill));
        foreach(var slot in SkillSlots)slot.Refresh(snapshot.Skills,snapshot.Data);
        var names=new[]{"head","body","accessory","rightWeapon","rightShield","leftWeapon","leftShield"};
        // Seven two-byte item ids sit at offsets 14 to 26. The id 0xff shows as empty with a blank
        // category.
        Equipment=names.Select((name,i)=>{uint id=Read(snapshot.Data,14+i*2,2);return new EquipmentViewModel(Localizer.T("core.equip."+name),id==0xff?Localizer.T("core.equip.empty"):text.ItemName((int)id),$"0x{id:X2}",id==0xff?"":text.ItemCategory((int)id));}).ToArray(); Notify(nameof(Equipment));
        RefreshStats();
    }
}
