using Renvevik.WorldApi;

namespace Renvevik.Client.Rendering;

/// <summary>
/// The yaw each body is drawn at: it turns toward the body's facing at a fixed rate, so a model
/// swings round rather than snapping when the facing jumps.
/// </summary>
public sealed class ModelYaw
{
    /// <summary>Radians a model turns per second.</summary>
    private const float TurnRate = 12f;

    private readonly Dictionary<int, float> _yaw = new();
    private readonly HashSet<int> _seen = new();

    public void Update(IReadOnlyList<EntityView> entities, float deltaTime)
    {
        _seen.Clear();
        foreach (EntityView entity in entities)
        {
            _seen.Add(entity.Id);
            if (!_yaw.TryGetValue(entity.Id, out float yaw))
            {
                _yaw[entity.Id] = entity.Facing;
                continue;
            }
            float turn = Wrap(entity.Facing - yaw);
            float step = TurnRate * deltaTime;
            _yaw[entity.Id] = MathF.Abs(turn) <= step ? entity.Facing : yaw + MathF.Sign(turn) * step;
        }
        // Bodies that left the view are forgotten. Every body seen has a yaw by now, so the counts
        // differ only when some yaw belongs to a body no longer there.
        if (_yaw.Count != _seen.Count)
            foreach (int id in _yaw.Keys.Where(id => !_seen.Contains(id)).ToList())
                _yaw.Remove(id);
    }

    /// <summary>The yaw to draw <paramref name="id"/> at; its facing when it has not been seen yet.</summary>
    public float Of(int id, float facing) => _yaw.TryGetValue(id, out float yaw) ? yaw : facing;

    public void Clear() => _yaw.Clear();

    private static float Wrap(float angle) => MathF.IEEERemainder(angle, MathF.Tau);
}
