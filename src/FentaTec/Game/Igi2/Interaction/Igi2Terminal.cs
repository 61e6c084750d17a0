using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>The terminal part of a switch: it tracks whether the terminal is active, in use and hacked, offers the select disc at its front vertex while active and keeps the client that hacked it.</summary>
public sealed class Igi2Terminal
{
    private IIgi2TerminalOwner _owner;

    /// <summary>The model marker the select disc is offered at.</summary>
    public const int ActivateVertex = 1;

    /// <summary>The select disc half width.</summary>
    public const double ActivateHalfWidth = 3072.0;

    /// <summary>Use clears once the level tick has run more than this many ticks past the last activation.</summary>
    public const int InUseTicks = 2;

    /// <summary>The default hack time, four seconds.</summary>
    public const float DefaultHackTime = 4f;

    /// <summary>The default sound played on activation.</summary>
    public const string DefaultActivateSound = "tba_hackcomp";

    private byte _isInUse;
    private byte _isLastInUse;
    private int _lastInUseTick;
    private int _isSetHacked;
    private byte _isActive = 1;
    private byte _isHacked;
    private byte _isHackedThisTick;
    private int _hackedThisTickTick;
    private int _clientId;
    private LevelExpression? _activeExpression;
    private Igi2LevelFlowTask? _flow;

    /// <param name="owner">The switch the terminal belongs to.</param>
    public Igi2Terminal(IIgi2TerminalOwner owner)
    {
        _owner = owner;
    }

    /// <summary>Whether the terminal is active, set by the switch's active script.</summary>
    public bool IsActive => _isActive != 0;

    /// <summary>Whether the terminal is in use.</summary>
    public bool IsInUse => _isInUse != 0;

    /// <summary>The previous tick's in-use value.</summary>
    public bool IsLastInUse => _isLastInUse != 0;

    /// <summary>Set once the hack has completed.</summary>
    public bool IsHacked => _isHacked != 0;

    /// <summary>Set on the tick the terminal is hacked and cleared again a tick later.</summary>
    public bool IsHackedThisTick => _isHackedThisTick != 0;

    /// <summary>The level tick <c>IsHackedThisTick</c> was set on.</summary>
    public int HackedTick => _hackedThisTickTick;

    /// <summary>The id of the client that hacked it.</summary>
    public int ClientId => _clientId;

    /// <summary>The world position of the terminal's front vertex on its explosive's model and frame.</summary>
    public Vector3d MagicVertex
    {
        get
        {
            MefModel? model = _owner.Explosive.Models?.Invoke(_owner.Explosive.Model);
            return Igi2MagicVertex.Position(model, ActivateVertex, _owner.Explosive.Frame, _owner.Position);
        }
    }

    /// <summary>The terminal's bounding radius, the native marker bound of its model.</summary>
    public float Radius => _owner.Explosive.Models?.Invoke(_owner.Explosive.Model)?.NativeMarkerBound ?? 0f;

    /// <summary>Advances the terminal: clears last tick's hack flag, applies a pending hack, runs the switch's children and explosive, then lets the active script decide <c>IsActive</c> unless the explosive has gone off. <c>IsInUse</c> clears once the level tick has run more than <see cref="InUseTicks"/> ticks past the last activation.</summary>
    /// <param name="level">The per-tick context.</param>
    public void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        _flow = level.LevelFlow;
        int tick = _flow?.Tick ?? 0;
        // Last tick's hack pulse is cleared before a pending hack is applied, so IsHackedThisTick
        // holds for exactly one run.
        if (_isHackedThisTick != 0)
        {
            _isHackedThisTick = 0;
        }
        // Hacked only queues the hack; it lands here on the next run, stamped with that run's
        // tick.
        if (_isSetHacked != 0)
        {
            _isSetHacked = 0;
            _isHacked = 1;
            _isHackedThisTick = 1;
            _hackedThisTickTick = tick;
        }
        // Children and the explosive run before the active check so an explosion on this tick
        // turns the terminal off on the same tick.
        level.RunChildren((GameTask)_owner);
        _owner.Explosive.Run(level);
        if (_owner.Explosive.IsExploded)
        {
            _isActive = 0;
        }
        else
        {
            // An empty active expression leaves IsActive as it stands, whether from the start
            // value of one, a script write or a restore.
            _activeExpression ??= Igi2LevelExpressions.Create(_owner.ActiveScript, _owner.Name, level.Natives);
            if (!_activeExpression.IsEmpty)
            {
                _isActive = (byte)LevelExpression.Truncate(level.Evaluate(_activeExpression));
            }
        }
        // With InUseTicks of 2 and an activation on tick 10, use still holds on tick 12 and clears
        // on tick 13.
        if (tick > _lastInUseTick + InUseTicks)
        {
            _isInUse = 0;
        }
        // This is taken after the timeout, so it holds this tick's in-use value for scripts to
        // compare next tick.
        _isLastInUse = _isInUse;
    }

    /// <summary>Offers the select disc at the front vertex while the terminal is active.</summary>
    /// <param name="context">The poll.</param>
    /// <param name="target">The switch's task.</param>
    public void EvaluateActivate(Igi2EvaluateActivate context, IIgi2Activatable target)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (_isActive != 0)
        {
            context.OfferFromFront(MagicVertex, _owner.Explosive.Frame, ActivateHalfWidth, target);
        }
    }

    /// <summary>Marks it in use, starting the <see cref="InUseTicks"/> clock.</summary>
    public void Activate()
    {
        _isInUse = 1;
        // Before the first run _flow is null, so an activation then counts from tick zero.
        _lastInUseTick = _flow?.Tick ?? 0;
    }

    /// <summary>Marks the hack to complete on the next run, with the client that made it.</summary>
    /// <param name="clientId">The client's id, defaulting to zero.</param>
    public void Hacked(int clientId = 0)
    {
        _isSetHacked = 1;
        // The client id is set at once, ahead of the hack landing on the next run.
        _clientId = clientId;
    }

    /// <summary>Registers <c>isInUse</c>, <c>isLastInUse</c>, <c>isActive</c>, <c>isHacked</c>, <c>isHackedThisTick</c> and <c>nClientID</c> on the task, after its explosive's variables.</summary>
    public void ExportVars(ScriptVarRegistry variables, GameTask task)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // The explosive's variables are registered first, ahead of the terminal's own.
        _owner.Explosive.ExportVars(variables);
        // Each flag is stored as one byte, so a script write keeps only the low byte; writing 256
        // reads back as zero.
        variables.BindInt(task, "isInUse", () => _isInUse, value => _isInUse = (byte)value, 1);
        variables.BindInt(task, "isLastInUse", () => _isLastInUse, value => _isLastInUse = (byte)value, 1);
        variables.BindInt(task, "isActive", () => _isActive, value => _isActive = (byte)value, 1);
        variables.BindInt(task, "isHacked", () => _isHacked, value => _isHacked = (byte)value, 1);
        variables.BindInt(task, "isHackedThisTick", () => _isHackedThisTick, value => _isHackedThisTick = (byte)value, 1);
        variables.BindInt(task, "nClientID", () => _clientId, value => _clientId = value, 4);
    }

    /// <summary>Writes the flags and the two ticks.</summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The pending hack and client id are not saved, so a hack queued but not yet applied is
        // lost on restore.
        writer.Bool(_isInUse != 0);
        writer.Bool(_isLastInUse != 0);
        writer.Int(_lastInUseTick);
        writer.Bool(_isActive != 0);
        writer.Bool(_isHacked != 0);
        writer.Bool(_isHackedThisTick != 0);
        writer.Int(_hackedThisTickTick);
    }

    /// <summary>Restores the flags and the two ticks.</summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order must match WriteState field for field.
        _isInUse = reader.Bool() ? (byte)1 : (byte)0;
        _isLastInUse = reader.Bool() ? (byte)1 : (byte)0;
        _lastInUseTick = reader.Int();
        _isActive = reader.Bool() ? (byte)1 : (byte)0;
        _isHacked = reader.Bool() ? (byte)1 : (byte)0;
        _isHackedThisTick = reader.Bool() ? (byte)1 : (byte)0;
        _hackedThisTickTick = reader.Int();
    }
}
