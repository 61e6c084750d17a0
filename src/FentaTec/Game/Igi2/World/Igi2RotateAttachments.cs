/*
 * Igi2RotateAttachmentTask stores the rotation speeds and target attachment of a script task, and
 * its Run only hands control to its children. Igi2RotateAttachments.Build takes the level task
 * tree and a list of resident attached meshes and groups the meshes by owner id and model. It then
 * walks every task whose type name is RotateAttachment. Each one is resolved to a single placement
 * by climbing its parents to the nearest owner holding that model and picking the numbered
 * instance. Only placements with a nonzero speed are kept. Advance counts ticks, and
 * TryGetOrientation rotates a placement's base orientation by speed times elapsed ticks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The original one-shot level task that discovers which attached parts spin.
/// </summary>
public sealed class Igi2RotateAttachmentTask : Igi2Task
{
    /// <summary>
    /// Must equal Igi2RotateAttachments.TaskType, which is how Collect recognises these tasks.
    /// </summary>
    public const string TypeName = "RotateAttachment";

    public override void Run(Flow.Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // The spin state is not built here; Igi2RotateAttachments.Build reads these tasks' values
        // separately.
        level.RunChildren(this);
    }

    [ScriptParam(ScriptParamType.Real32, "AlphaRotationSpeed")] public float AlphaSpeed { get; set; }
    [ScriptParam(ScriptParamType.Real32, "BetaRotationSpeed")] public float BetaSpeed { get; set; }
    [ScriptParam(ScriptParamType.Real32, "GammaRotationSpeed")] public float GammaSpeed { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Attachment model")] public string AttachmentModel { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Int32, "Attachment model instance")] public int AttachmentInstance { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Order must match the reads in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("AlphaRotationSpeed", ScriptParamType.Real32),
        new("BetaRotationSpeed", ScriptParamType.Real32),
        new("GammaRotationSpeed", ScriptParamType.Real32),
        new("Attachment model", ScriptParamType.VarString),
        new("Attachment model instance", ScriptParamType.Int32),
    };

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        AlphaSpeed = reader.ReadReal32();
        BetaSpeed = reader.ReadReal32();
        GammaSpeed = reader.ReadReal32();
        AttachmentModel = reader.ReadString();
        AttachmentInstance = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "AlphaRotationSpeed": value = AlphaSpeed; return true;
            case "BetaRotationSpeed": value = BetaSpeed; return true;
            case "GammaRotationSpeed": value = GammaSpeed; return true;
            case "Attachment model": value = AttachmentModel; return true;
            case "Attachment model instance": value = AttachmentInstance; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "AlphaRotationSpeed": if (value is float alpha) { AlphaSpeed = alpha; return true; } return false;
            case "BetaRotationSpeed": if (value is float beta) { BetaSpeed = beta; return true; } return false;
            case "GammaRotationSpeed": if (value is float gamma) { GammaSpeed = gamma; return true; } return false;
            // For any string the assignment-and-compare succeeds, so only a non-string value
            // returns false.
            case "Attachment model": return value is string model && (AttachmentModel = model) == model;
            case "Attachment model instance": if (value is int instance) { AttachmentInstance = instance; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}

/// <summary>One resident attached mesh, identified by its immediate owner.</summary>
public readonly record struct Igi2AttachedPlacement(int OwnerLevelId, string Model, WorldPlacement Placement);

/// <summary>
/// Runtime state shared by all rotate-attachment tasks.
/// </summary>
public sealed class Igi2RotateAttachments : IPlacementSpin
{
    public const string TaskType = "RotateAttachment";

    /// <summary>
    /// Keyed by reference identity (see Build), so two placements with equal values remain separate
    /// entries.
    /// </summary>
    private readonly Dictionary<WorldPlacement, Spin> _spins;
    private float _ticks;

    private Igi2RotateAttachments(Dictionary<WorldPlacement, Spin> spins) => _spins = spins;

    public int Count => _spins.Count;

    public static Igi2RotateAttachments? Build(GameTask levelRoot, IReadOnlyList<Igi2AttachedPlacement> attached)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(attached);
        // Each list keeps input order, and a task's instance number indexes into it.
        var parts = new Dictionary<(int Owner, string Model), List<WorldPlacement>>();
        foreach (var (owner, model, placement) in attached)
        {
            var key = (owner, model);
            if (!parts.TryGetValue(key, out var placements)) parts[key] = placements = new();
            placements.Add(placement);
        }

        var spins = new Dictionary<WorldPlacement, Spin>(ReferenceEqualityComparer.Instance);
        Collect(levelRoot, parts, spins);
        // Null means no part spins, so callers have nothing to advance.
        return spins.Count == 0 ? null : new Igi2RotateAttachments(spins);
    }

    public void Advance() => _ticks++;

    public bool TryGetOrientation(WorldPlacement placement, float tickFraction, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        if (!_spins.TryGetValue(placement, out var spin))
        {
            orientation = default;
            return false;
        }
        // The fraction is clamped to 0..1 so interpolation never runs past the next tick; e.g. 10
        // ticks and fraction 0.25 give elapsed 10.25.
        var elapsed = _ticks + float.Clamp(tickFraction, 0f, 1f);
        // The spin is composed after the base orientation. With Alpha 0.5 and elapsed 10.25 the
        // angle is 5.125 rad, unchanged by Wrap; with Beta 1 it is 10.25 minus 2π, about 3.967.
        orientation = placement.Orientation * Matrix3f.FromEngineEulerAngles(
            Wrap(spin.Alpha * elapsed), Wrap(spin.Beta * elapsed), Wrap(spin.Gamma * elapsed));
        return true;
    }

    public override string ToString() => $"I.G.I. 2 rotating attachments, {_spins.Count} part(s)";

    /// <summary>
    /// Float remainder keeps the sign, so negative angles stay between -2π and 0; 7 becomes about
    /// 0.717.
    /// </summary>
    private static float Wrap(float radians) => radians % (2f * MathF.PI);

    private static void Collect(
        GameTask task,
        Dictionary<(int Owner, string Model), List<WorldPlacement>> parts,
        Dictionary<WorldPlacement, Spin> into)
    {
        // Recurses into every child, matched ones included, so nested tasks are found. If two
        // tasks bind the same placement, the one visited later overwrites the earlier one.
        foreach (var child in task.Children)
        {
            if (string.Equals(child.Type.Name, TaskType, StringComparison.Ordinal)
                && TryBind(child, parts, out var placement, out var spin) && placement is not null)
            {
                into[placement] = spin;
            }
            Collect(child, parts, into);
        }
    }

    private static bool TryBind(
        GameTask task, Dictionary<(int Owner, string Model), List<WorldPlacement>> parts,
        out WorldPlacement? placement, out Spin spin)
    {
        placement = null;
        spin = default;
        // Reads through TryGetScriptValue by name, so any task answering these names can bind; a
        // missing or blank model stops the bind.
        if (!task.TryGetScriptValue("Attachment model", out var modelValue)
            || modelValue is not string model || string.IsNullOrWhiteSpace(model)) return false;
        // A missing or non-int instance defaults to 0.
        var instance = task.TryGetScriptValue("Attachment model instance", out var instanceValue)
            && instanceValue is int value ? value : 0;
        // Starts at the direct parent; the first ancestor with that model decides, and an
        // out-of-range instance there fails without trying higher ancestors.
        for (var owner = task.Parent; owner is not null; owner = owner.Parent)
        {
            if (!parts.TryGetValue((owner.Id, model), out var placements)) continue;
            if (instance < 0 || instance >= placements.Count) return false;
            placement = placements[instance];
            spin = new(
                Speed(task, "AlphaRotationSpeed"),
                Speed(task, "BetaRotationSpeed"),
                Speed(task, "GammaRotationSpeed"));
            // All three speeds zero returns false even though placement is set, so still parts are
            // not stored.
            return spin.Alpha != 0 || spin.Beta != 0 || spin.Gamma != 0;
        }
        return false;
    }

    /// <summary>
    /// A missing or non-float speed counts as 0.
    /// </summary>
    private static float Speed(GameTask task, string name)
        => task.TryGetScriptValue(name, out var value) && value is float speed ? speed : 0f;

    private readonly record struct Spin(float Alpha, float Beta, float Gamma);
}
