/*
 * Models a searchable cabinet placed in the world. Script parameters set its position, orientation
 * angle and model. Prepare turns the angle into a row-major rotation frame and may find a drawer
 * model among the model's attachments. The frame drives the search vertex and the activation
 * offer. Activation marks the cabinet in use for a few level ticks, and Run clears that flag once
 * the ticks move on. Run also steps the drawer offset that TryMovePart applies to the drawer
 * instance, while saved state and exported script variables carry the in-use and searched flags.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>IGI-2 search cabinet or drawer island task.</summary>
public sealed class Igi2CabinetTask : Igi2Task, IIgi2PlacedTask, IIgi2Cabinet, IIgi2Activatable, IIgi2PartMover, ISavedState
{
   public const string TypeName = "Cabinet";
   /// <summary>
   /// Prepare compares this, ordinally, with the task type of each attachment's magic object type.
   /// </summary>
   public const string DrawerType = "Drawer";
   /// <summary>
   /// Drawer offsets are in world units and TryMovePart divides them by 4096, so full travel of
   /// 819.2 becomes 0.2 metres.
   /// </summary>
   public const float DrawerTravel = 819.2f;
   /// <summary>
   /// RunDrawer adds or subtracts this once per Run. Opening from 0 overshoots at once and is
   /// clamped to 819.2. Closing from 819.2 drops below zero and is clamped to 0.
   /// </summary>
   public const float DrawerSpeed = 671088.6f;

   [ScriptParam(ScriptParamType.Real64x3, "Position")] public Vector3d Position { get; set; }
   [ScriptParam(ScriptParamType.Angle, "Orientation")] public float Gamma { get; set; }
   [ScriptParam(ScriptParamType.String256, "Model")] public string Model { get; set; } = string.Empty;
   [ScriptParam(ScriptParamType.Real32, "Search Time (s)")] public float SearchTime { get; set; } = 3f;
   [ScriptParam(ScriptParamType.VarString, "Activate Sound")] public string ActivateSound { get; set; } = "tba_searchcab";

   public bool IsInUse => _isInUse != 0;
   public bool IsSearched => _isSearched != 0;
   public float DrawerOffset { get; private set; }
   public string? DrawerModel { get; private set; }
   public IReadOnlyList<float> Frame => _frame;
   [LevelService] public System.Func<string, MefModel?>? Models { get; set; }

   public Vector3d Centre => Position;
   /// <summary>
   /// Falls back to 0 when no model lookup is bound or the lookup returns no model.
   /// </summary>
   public float Radius => Models?.Invoke(Model)?.NativeMarkerBound ?? 0f;
   public Igi2ActivateKind Kind => Igi2ActivateKind.Cabinet;
   public Vector3d SearchVertex => Igi2MagicVertex.Position(Models?.Invoke(Model), 0, _frame, Position);
   int IIgi2PartMover.Id => Id;

   /// <summary>
   /// Row-major 3x3 frame, rebuilt by Prepare and read by Frame, SearchVertex, EvaluateActivate and
   /// WriteState.
   /// </summary>
   private float[] _frame = EngineEuler.Rotation(0f, 0f, 0f);
   private bool _isSnapOpen;
   private bool _isSnapClosed;
   private bool _isDrawerMoving;
   private bool _isOpening;
   private bool _isClosing;
   /// <summary>
   /// These three bytes are bound as script ints in OnExportVars, and the setters keep only the low
   /// byte. So 256 written from script reads back as 0, and IsInUse becomes false.
   /// </summary>
   private byte _isInUse;
   private byte _isLastInUse;
   private byte _isSearched;
   /// <summary>
   /// Tick of the latest Activate; Run clears _isInUse once the flow tick is more than two past it.
   /// </summary>
   private int _lastInUseTick;
   private Igi2LevelFlowTask? _flow;
   private static readonly TaskParameter[] GeneratedScriptParameters =
   {
      new("Position", ScriptParamType.Real64x3),
      new("Orientation", ScriptParamType.Angle),
      new("Model", ScriptParamType.String256),
      new("Search Time (s)", ScriptParamType.Real32),
      new("Activate Sound", ScriptParamType.VarString),
   };

   /// <summary>Builds the frame from the orientation angle and, when magic object types are given,
   /// picks the drawer model from the first model attachment whose type is a drawer.</summary>
   public void Prepare(Igi2MagicObjTypes? magic = null)
   {
      // Rows are (cos, -sin, 0), (sin, cos, 0) and (0, 0, 1), a rotation about Z; Gamma 0 gives
      // sin 0 and cos 1, which is the identity frame.
      float sin = X87Single.Sin((X87Single)Gamma).F;
      float cos = X87Single.Cos((X87Single)Gamma).F;
      _frame = new[] { cos, -sin, 0f, sin, cos, 0f, 0f, 0f, 1f };
      // Cleared first, so a call without magic types, as from OnParsed, leaves no drawer and Run
      // skips RunDrawer.
      DrawerModel = null;
      if (magic is null) return;
      MefModel? model = Models?.Invoke(Model);
      if (model is null) return;
      // Attachments are scanned in order and the first whose magic type is a drawer wins;
      // attachments with no magic type are skipped.
      foreach (MefAttachment attachment in model.Attachments)
      {
         Igi2MagicObjType? type = magic.Find(attachment.Name);
         if (type is not null && type.TaskType == DrawerType) { DrawerModel = type.Model; return; }
      }
   }

   public override void Run(Igi2LevelRun level)
   {
      ArgumentNullException.ThrowIfNull(level);
      // Cached so Activate can stamp the current tick; before the first Run it is null, and ticks
      // read as 0.
      _flow = level.LevelFlow;
      level.RunChildren(this);
      // The drawer moves only when a drawer model was found and an open, close or snap request is
      // pending.
      if (DrawerModel is not null && _isDrawerMoving) RunDrawer();
      // An Activate at tick 10 keeps the cabinet in use through tick 12, and the first Run at tick
      // 13 or later clears it. To stay in use, Activate has to come again within two ticks.
      if ((_flow?.Tick ?? 0) > _lastInUseTick + 2) _isInUse = 0;
      // _isLastInUse holds the in-use flag as it stands at the end of this Run.
      _isLastInUse = _isInUse;
   }

   public void EvaluateActivate(Igi2EvaluateActivate context)
   {
      ArgumentNullException.ThrowIfNull(context);
      // Offers this cabinet from the front of the search vertex in the current frame, passing the
      // constant 3072.
      context.OfferFromFront(SearchVertex, _frame, 3072d, this);
   }
   public void Activate(int activateTime) { _isInUse = 1; _lastInUseTick = _flow?.Tick ?? 0; }
   /// <summary>
   /// Opening and closing exclude each other; each request restarts movement, and RunDrawer stops
   /// it at either end.
   /// </summary>
   public void OpenDrawer() { _isOpening = true; _isClosing = false; _isDrawerMoving = true; }
   public void CloseDrawer() { _isClosing = true; _isOpening = false; _isDrawerMoving = true; }
   /// <summary>
   /// The snap is applied on the next drawer step, after any opening or closing step in the same
   /// call.
   /// </summary>
   public void SnapDrawerClosed() { _isSnapClosed = true; _isDrawerMoving = true; }
   public void Searched() { _isSearched = 1; }
   /// <summary>Moves the drawer model by offset in the cabinet local +Y axis;
   /// drawer orientation remains the placement orientation, scaled to metres.</summary>
   public bool TryMovePart(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation)
   {
      ArgumentNullException.ThrowIfNull(placement);
      orientation = placement.Orientation;
      // Only the instance whose name matches DrawerModel exactly is moved. Any other placement
      // returns false with a default position, though orientation is still set.
      if (DrawerModel is null || !string.Equals(placement.Instance.Name, DrawerModel, StringComparison.Ordinal))
      {
         positionMetres = default; return false;
      }
      Matrix3f frame = placement.Orientation;
      // The offset runs along the orientation's second column, the local +Y axis; an offset of
      // 819.2 moves 0.2 m along it.
      double offsetMetres = DrawerOffset / 4096d;
      positionMetres = new Vector3d(
         placement.Position.X + frame.M12 * offsetMetres,
         placement.Position.Y + frame.M22 * offsetMetres,
         placement.Position.Z + frame.M32 * offsetMetres);
      return true;
   }

   /// <summary>
   /// Covers three parameters only; any other name yields null and false.
   /// </summary>
   public bool TryGetValue(string name, out object? value) => (value = name switch
   {
      "Position" => (object?)Position,
      "Orientation" => Gamma,
      "Model" => Model,
      _ => null,
   }) is not null;

   protected override void OnExportVars(ScriptVarRegistry variables)
   {
      ArgumentNullException.ThrowIfNull(variables);
      variables.BindInt(this, "isInUse", () => _isInUse, v => _isInUse = (byte)v, 1);
      variables.BindInt(this, "isLastInUse", () => _isLastInUse, v => _isLastInUse = (byte)v, 1);
      variables.BindInt(this, "isSearched", () => _isSearched, v => _isSearched = (byte)v, 1);
   }
   /// <summary>
   /// Builds the frame once parameters are parsed, with no drawer lookup.
   /// </summary>
   protected override void OnParsed() => Prepare(null);
   private void RunDrawer()
   {
      if (_isOpening)
      {
         DrawerOffset = ((X87Single)DrawerOffset + (X87Single)DrawerSpeed).F;
         if (DrawerOffset > DrawerTravel) { DrawerOffset = DrawerTravel; _isDrawerMoving = false; }
      }
      if (_isClosing)
      {
         DrawerOffset = ((X87Single)DrawerOffset - (X87Single)DrawerSpeed).F;
         if (DrawerOffset < 0f) { DrawerOffset = 0f; _isDrawerMoving = false; }
      }
      // Snaps run after the stepping branches, so they override whatever offset those produced.
      if (_isSnapClosed) { DrawerOffset = 0f; _isSnapClosed = false; _isDrawerMoving = false; }
      if (_isSnapOpen) { DrawerOffset = DrawerTravel; _isSnapOpen = false; _isDrawerMoving = false; }
   }
   public void WriteState(StateWriter writer)
   {
      // Field order must match ReadState exactly: model object state, opening, closing, in use,
      // last in use, tick, then searched.
      ArgumentNullException.ThrowIfNull(writer); Igi2ModelObjState.Write(writer, Position, _frame, isInWorld: true);
      writer.Bool(_isOpening); writer.Bool(_isClosing); writer.Bool(_isInUse != 0);
      writer.Bool(_isLastInUse != 0); writer.Int(_lastInUseTick); writer.Bool(_isSearched != 0);
   }
   public void ReadState(StateReader reader)
   {
      // Reads fields in the order WriteState wrote them, so a change to one side needs the same
      // change on the other.
      ArgumentNullException.ThrowIfNull(reader); Igi2ModelObjState.Read(reader); _isOpening = reader.Bool();
      _isClosing = reader.Bool(); _isInUse = reader.Bool() ? (byte)1 : (byte)0; _isLastInUse = reader.Bool() ? (byte)1 : (byte)0;
      _lastInUseTick = reader.Int(); _isSearched = reader.Bool() ? (byte)1 : (byte)0;
   }
   protected override void BindLevelServices(FentaTec.Engine.Titles.IServiceCatalog services)
   {
      ArgumentNullException.ThrowIfNull(services);
      base.BindLevelServices(services);
      // Models stays unchanged when the catalog has no model lookup, which leaves Radius at 0 and
      // disables the drawer lookup in Prepare.
      if (services.TryGet<System.Func<string, MefModel?>>(out var models)) Models = models;
   }
   protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
   /// <summary>
   /// Reads in the order of GeneratedScriptParameters; the Orientation angle arrives as a 32-bit
   /// real and goes into Gamma.
   /// </summary>
   protected override void BindScriptParameters(ScriptArgumentReader reader)
   {
      ArgumentNullException.ThrowIfNull(reader);
      Position = reader.ReadReal64x3();
      Gamma = reader.ReadReal32();
      Model = reader.ReadString();
      SearchTime = reader.ReadReal32();
      ActivateSound = reader.ReadString();
   }
   public override bool TryGetScriptValue(string name, out object? value)
   {
      switch (name)
      {
         case "Position": value = Position; return true;
         case "Orientation": value = Gamma; return true;
         case "Model": value = Model; return true;
         case "Search Time (s)": value = SearchTime; return true;
         case "Activate Sound": value = ActivateSound; return true;
         default: return base.TryGetScriptValue(name, out value);
      }
   }
   /// <summary>
   /// Values must already have the exact boxed type: a double for Search Time (s) returns false and
   /// leaves the time unchanged.
   /// </summary>
   public override bool TrySetScriptValue(string name, object? value)
   {
      switch (name)
      {
         case "Position": if (value is Vector3d v) { Position = v; return true; } return false;
         case "Orientation": if (value is float orientation) { Gamma = orientation; return true; } return false;
         case "Model": if (value is string model) { Model = model; return true; } return false;
         case "Search Time (s)": if (value is float time) { SearchTime = time; return true; } return false;
         case "Activate Sound": if (value is string sound) { ActivateSound = sound; return true; } return false;
         default: return base.TrySetScriptValue(name, value);
      }
   }
}
