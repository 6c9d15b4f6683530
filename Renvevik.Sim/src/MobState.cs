/*
 * Lists a mob's behaviour states; None is zero, the default of an unset field.
 */
namespace Renvevik.Sim;

public enum MobState : byte
{
    None = 0,
    Idle,
    Chasing,
    Attacking,
    Evading,
    Dead,
}
