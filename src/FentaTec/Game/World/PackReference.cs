namespace FentaTec.Game.World;

/// <summary>
/// One pack a target scene descriptor references.
/// </summary>
/// <param name="Directory">
/// The referenced world directory. Most references share the scene's own directory, but a scene
/// file may also reference files from another world directory (the retail train
/// WorldCharTGR/WTInter.mtp, but also e.g. whrwld/gon_parkobj on LevelNews' WR510).
/// </param>
/// <param name="Name">The pack base name, without the directory and the .mtp extension.</param>
public readonly record struct PackReference(string Directory, string Name)
{
    /// <summary>
    /// Recovered ::BgtObject::InitPackFiles key: directory + base-name concatenation, then ".mtp".
    /// </summary>
    public override string ToString()
        => Directory + Name + ".mtp";
}
