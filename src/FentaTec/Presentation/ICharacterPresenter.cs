using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

/// <summary>The character-model draw path, fixed-function or shader-model by the active render path.</summary>
public interface ICharacterPresenter
{
    /// <summary>
    /// Draws every posed character in one pass; DrawPlayerBody is meant to run after this, on top.
    /// </summary>
    void Draw(in Camera3D camera, in Matrix4f projection);

    /// Draw only the actor's own own-player body model on top of the already-presented character. The shader-model
    /// path keeps its first-person weapon key because the player's body silo carries the arms+weapon pairing;
    /// the fixed-function path suppresses only that bundled weapon group.
    void DrawPlayerBody(in Camera3D camera, in Matrix4f projection) { }
}
