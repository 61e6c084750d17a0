/*
 * Resolves a model by name, with the bool result telling whether the out model was found.
 */
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

public delegate bool ModelResolver(string name, out MefModel model);
