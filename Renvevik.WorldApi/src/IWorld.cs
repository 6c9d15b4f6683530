namespace Renvevik.WorldApi;

/// <summary>
/// The world a viewer plays, whichever it is: <c>LocalWorld</c> runs the simulation on this
/// machine, <c>NetWorld</c> plays on a realm. The HUD, the editor and the slash commands reach
/// every in-world job through it.
/// </summary>
public interface IWorld :
    IWorldClock, IEntityView, IPlayerControl, ITargeting, IWorldEvents, ICharacterSheet, IAbilities, ITargetInfo,
    IInventory, ILoot, IInteract, IVendor, ITrainer, IQuests, IDeath, ITalents, IDuels, IFactions, IChat, ICompanion
{
}
