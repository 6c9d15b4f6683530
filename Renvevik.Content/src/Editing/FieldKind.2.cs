/*
 * Enumerates five field kinds, each pinned to an explicit integer value from 0 to 4.
 */
namespace Renvevik.Content.Editing;

public enum FieldKind
{
    Int = 0,
    Float = 1,
    Text = 2,
    Bool = 3,
    Choice = 4,
}
