/*
 * Picks one input per entity each tick and applies it. SelectWinners groups the inputs by entity
 * and uses arrival order to settle ties. ApplyInput runs motion, then updates facing, target and
 * autoattack.
 */
namespace Renvevik.Sim;
public sealed partial class Simulation
{
    private void SelectWinningInputs(IReadOnlyList<SimInput> inputs) =>
        SelectWinners(inputs, _winningInputs, ref _inputOrder);

    /// <summary>Keeps one input per entity, in entity id order: the one that beats the others.</summary>
    internal static void SelectWinners(IReadOnlyList<SimInput> inputs, List<SimInput> winners, ref long[] order)
    {
        winners.Clear();
        var count = inputs.Count;
        // The buffer grows to twice the count, with at least 16 slots, and is reused afterward.
        if (order.Length < count) order = new long[Math.Max(count * 2, 16)];
        // Entity id in the high half, arrival index in the low: sorting groups by entity, keeps arrival order.
        for (var i = 0; i < count; i++) order[i] = (long)inputs[i].EntityId << 32 | (uint)i;
        Array.Sort(order, 0, count);
        for (var i = 0; i < count; i++)
        {
            // The low 32 bits give back the arrival index.
            var input = inputs[(int)(uint)order[i]];
            var last = winners.Count - 1;
            // The first input for an entity takes its slot; a later one replaces it only if Beats
            // says so, so ties keep the earliest.
            if (last < 0 || winners[last].EntityId != input.EntityId) winners.Add(input);
            else if (input.Beats(winners[last])) winners[last] = input;
        }
    }

    private void ApplyInput(Entity e, SimInput input)
    {
        var motion = e.Motion;
        var outcome = _motion.ApplyInput(ref motion, in input);
        e.Motion = motion;
        // Motion applies even to the dead, but facing, target and attack do not.
        if (e.IsDead) return;
        e.Facing = InputQuantizer.DequantizeFacing(input.Facing);
        var targetId = input.TargetId;
        var previousTarget = e.TargetId;
        // A target that is the entity itself, or an unknown id, is cleared to 0.
        e.TargetId = targetId != e.Id && _entities.ContainsKey(targetId) ? targetId : 0;
        // Autoattack needs both the flag and a living target.
        e.AutoAttacking = (input.Flags & InputFlags.AutoAttack) != 0 && TryGetLiving(e.TargetId, out _);
        if (e.TargetId != previousTarget || !e.AutoAttacking) e.ToldBehind = false;
        if ((outcome & MotionOutcome.Jumped) != 0) Emit(SimEventKind.Jumped, 0, e.Id);
    }
}
