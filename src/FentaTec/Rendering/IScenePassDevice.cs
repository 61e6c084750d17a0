namespace FentaTec.Rendering;

/// <summary>
/// The G-buffer's one desk, the way the engine held one door per concern: a renderer
/// asks who else may be drawing rather than consulting a global, and a stage it did
/// not ask about never learns of racing it. Shared-state ownership discipline.
/// </summary>
public interface IScenePassDevice
{
    /// <summary>The scene pass whose attachments are bound, or None.</summary>
    ScenePass CurrentPass { get; }

    /// <summary>
    /// Returns false when the described targets cannot be made; passes then must not begin.
    /// </summary>
    bool BeginSceneCapture(in SceneTargetDescription description);

    /// <summary>
    /// These textures belong to the current scene capture and are replaced by the next one.
    /// </summary>
    TextureHandle SceneDepth { get; }
    TextureHandle SceneNormal { get; }
    TextureHandle SceneColour { get; }
    float SceneExposure { get; }

    /// <summary>
    /// Passes are bracketed one at a time; CurrentPass reads None between EndPass and the next
    /// BeginPass.
    /// </summary>
    void BeginPass(ScenePass pass);
    void EndPass();
    void EndSceneCapture();
}
