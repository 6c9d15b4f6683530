/*
 * Declares the realm rule set, PvE or PvP, stored in one byte.
 */
namespace Renvevik.Sim;

public enum RealmType : byte
{
    PvE = 1,
    PvP = 2,
}
