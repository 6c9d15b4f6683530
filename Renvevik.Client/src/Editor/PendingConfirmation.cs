/*
 * Lists what a pending confirmation can hold; None, being zero, is the default.
 */
namespace Renvevik.Client.Editor;

enum PendingConfirmation
{
    None,
    Quit,
    ReloadFromDisk,
}
