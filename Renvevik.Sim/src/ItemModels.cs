/*
 * Declares byte-sized enums for item kinds and quality grades, both numbered from 1.
 */
using System.Numerics;

namespace Renvevik.Sim;

public enum ItemKind : byte
{
    Weapon = 1,
    Armor,
    Bag,
    Consumable,
    Quest,
    Junk,
}

public enum ItemQuality : byte
{
    Poor = 1,
    Common,
    Uncommon,
    Rare,
}
