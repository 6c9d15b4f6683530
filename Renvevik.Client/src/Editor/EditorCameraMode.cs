/*
 * Lists the editor's two camera modes; Fly, being zero, is the default value.
 */
namespace Renvevik.Client.Editor;

enum EditorCameraMode
{
    Fly,
    Play,
}
