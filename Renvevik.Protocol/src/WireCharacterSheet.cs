using MessagePack;
using Renvevik.Sim;

namespace Renvevik.Protocol;

/// <summary>
/// The stats sheet: attribute totals, derived combat figures, ability and talent ranks, unspent
/// points and the respec price. Wire keys: CLASSID 0, CLASSNAME 1, LEVEL
/// 2, MAXLEVEL 3, XPTONEXT 4, BRAWN 5, GRACE 6, HEART 7, WITS 8, MAXHEALTH 9, DAMAGEMIN 10,
/// DAMAGEMAX 11, SWINGTICKS 12, CRITTENTHS 13, GUARD 14, GUARDTENTHS 15, ABILITYRANKS 16, TALENTRANKS 17,
/// TALENTPOINTS 18, RESPECPRICE 19, RESPECKIND 20.
/// </summary>
[MessagePackObject]
public sealed class WireCharacterSheet
{
    /// <summary>The character's class id (wire key 0).</summary>
    [Key(0)] public string ClassId { get; set; } = string.Empty;
    /// <summary>The class's display name (wire key 1).</summary>
    [Key(1)] public string ClassName { get; set; } = string.Empty;
    /// <summary>The character's level (wire key 2).</summary>
    [Key(2)] public int Level { get; set; }
    /// <summary>The class's level cap (wire key 3).</summary>
    [Key(3)] public int MaxLevel { get; set; }
    /// <summary>Experience needed for the next level (wire key 4).</summary>
    [Key(4)] public int XpToNext { get; set; }
    /// <summary>Brawn total (wire key 5).</summary>
    [Key(5)] public int Brawn { get; set; }
    /// <summary>Grace total (wire key 6).</summary>
    [Key(6)] public int Grace { get; set; }
    /// <summary>Heart total (wire key 7).</summary>
    [Key(7)] public int Heart { get; set; }
    /// <summary>Wits total (wire key 8).</summary>
    [Key(8)] public int Wits { get; set; }
    /// <summary>Maximum health (wire key 9).</summary>
    [Key(9)] public int MaxHealth { get; set; }
    /// <summary>The damage minimum (wire key 10).</summary>
    [Key(10)] public int DamageMin { get; set; }
    /// <summary>The damage maximum (wire key 11).</summary>
    [Key(11)] public int DamageMax { get; set; }
    /// <summary>The primary swing length, in ticks (wire key 12).</summary>
    [Key(12)] public int SwingTicks { get; set; }
    /// <summary>Critical chance in tenths of a percent (wire key 13).</summary>
    [Key(13)] public int CritTenths { get; set; }
    /// <summary>Armor (wire key 14).</summary>
    [Key(14)] public int Guard { get; set; }
    /// <summary>Mitigation in tenths of a percent (wire key 15).</summary>
    [Key(15)] public int GuardTenths { get; set; }
    /// <summary>The character's allocated ability ranks, one byte per ability (wire key 16).</summary>
    [Key(16)] public byte[] AbilityRanks { get; set; } = [];
    /// <summary>The character's allocated talent ranks, one byte per talent (wire key 17).</summary>
    [Key(17)] public byte[] TalentRanks { get; set; } = [];

    /// <summary>Unspent talent points (wire key 18).</summary>
    [Key(18)] public int TalentPoints { get; set; }

    /// <summary>Price of the next respec (wire key 19), 0 when it is free.</summary>
    [Key(19)] public long RespecPrice { get; set; }

    /// <summary>Which reset the price is for (wire key 20).</summary>
    [Key(20)] public TalentResetKind RespecKind { get; set; }
}
