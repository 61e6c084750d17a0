/*
 * Holds a conveyor's placement and its two speeds, which come from script parameters and can
 * change at run time through a registered script native. OnParsed turns the Orientation angles
 * into a rotation frame. Push uses that frame to turn the speeds into a world velocity for
 * contacts with the conveyor material and returns zero for other materials. Only the speeds are
 * saved and restored, and Run just runs the child tasks.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>IGI-2 world physics conveyor island task. The script native
/// &quot;ConveyorBelt_SetSpeed(id,x,y)&quot; sets its speed; its model frame orients the
/// velocity pushed onto objects touching the conveyor material.</summary>
public sealed class Igi2ConveyorBeltTask : Igi2Task, IIgi2PlacedTask, ISavedState
{
   public const string TypeName = "ConveyorBelt";
   public const string SetSpeedNative = "ConveyorBelt_SetSpeed";
   public const string MaterialName = "ConveyorBelt";
   /// <summary>
   /// Scale from script speed to velocity units; an X Speed of 2 becomes about 273.07 before the
   /// frame is applied.
   /// </summary>
   private const float UnitsPerTick = 136.53334f;
   /// <summary>
   /// Limit clamps both script-set speeds to plus or minus this value.
   /// </summary>
   public const double MaxSpeed = 20d;

   [ScriptParam(ScriptParamType.Real64x3, "Position")] public Vector3d Position { get; set; }
   [ScriptParam(ScriptParamType.Real32x3, "Orientation")] public Vector3f Orientation { get; set; }
   [ScriptParam(ScriptParamType.String256, "Model")] public string Model { get; set; } = string.Empty;
   [ScriptParam(ScriptParamType.Int32, "RenderGroup")] public int RenderGroup { get; set; }
   [ScriptParam(ScriptParamType.Bool8, "Protect from shadows")] public bool ProtectFromShadows { get; set; }
   [ScriptParam(ScriptParamType.Bool8, "Excluded from clipping against portals")] public bool ExcludedFromPortalClipping { get; set; }
   [ScriptParam(ScriptParamType.Real32, "X Speed")] public float XSpeed { get; set; }
   [ScriptParam(ScriptParamType.Real32, "Y Speed")] public float YSpeed { get; set; }

   public static void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
   {
      ArgumentNullException.ThrowIfNull(natives); ArgumentNullException.ThrowIfNull(functions);
      // Calls with fewer than three arguments, an id outside 0 to 4095, or an id that is not a
      // conveyor change nothing. The native returns zero in every case.
      functions.Register(natives, SetSpeedNative, call =>
      {
         if (call.Count >= 3)
         {
            int id = call.GetInt32(0);
            if (id >= 0 && id < 4096 && functions.Level?.FromId(id) is Igi2ConveyorBeltTask belt)
            {
               // Each speed is clamped on its own, so arguments (5, 30) store X 5 and Y 20.
               belt.XSpeed = Limit(call, 1);
               belt.YSpeed = Limit(call, 2);
            }
         }
         return QvmValue.Zero;
      }, argumentCount: 3);
   }

   /// <summary>The world velocity is the sum of the three frame-row dot products with
   /// model-frame speed components. Zero for any other material.</summary>
   public Vector3f Push(string materialName)
   {
      // Ordinal, case-sensitive comparison, so a material named "conveyorbelt" gets no push.
      if (!string.Equals(materialName, MaterialName, StringComparison.Ordinal))
         return default;
      float x = ((X87Single)XSpeed * (X87Single)UnitsPerTick).F;
      float y = ((X87Single)YSpeed * (X87Single)UnitsPerTick).F;
      // Each world component is one frame row dotted with (x, y, 0), so the third entry of each
      // row adds nothing. With frame[0] and frame[4] at 1 and the rest 0, speeds (1, 0) give about
      // (136.53, 0, 0).
      float[] frame = _frame;
      return new Vector3f(
         ((X87Single)frame[1] * (X87Single)y + (X87Single)frame[0] * (X87Single)x + (X87Single)frame[2] * (X87Single)0d).F,
         ((X87Single)frame[4] * (X87Single)y + (X87Single)frame[3] * (X87Single)x + (X87Single)frame[5] * (X87Single)0d).F,
         ((X87Single)frame[7] * (X87Single)y + (X87Single)frame[6] * (X87Single)x + (X87Single)frame[8] * (X87Single)0d).F);
   }

   /// <summary>
   /// Default frame until OnParsed rebuilds it from Orientation.
   /// </summary>
   private float[] _frame = EngineEuler.Rotation(0f, 0f, 0f);

   public override void Run(Igi2LevelRun level)
   {
      ArgumentNullException.ThrowIfNull(level);
      level.RunChildren(this);
   }
   /// <summary>
   /// Every listed name maps to a non-null boxed value, so known names return true and others
   /// return false.
   /// </summary>
   public bool TryGetValue(string name, out object? value) => (value = name switch
   {
      "Position" => (object?)Position, "Orientation" => Orientation, "Model" => Model,
      "RenderGroup" => RenderGroup, "Protect from shadows" => ProtectFromShadows,
      "Excluded from clipping against portals" => ExcludedFromPortalClipping,
      "X Speed" => XSpeed, "Y Speed" => YSpeed, _ => null,
   }) is not null;

   /// <summary>
   /// Orientation components feed EngineEuler.Rotation in X, Y, Z order; later script changes to
   /// Orientation do not rebuild the frame.
   /// </summary>
   protected override void OnParsed() => _frame = EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
   /// <summary>Clamps a script speed to [-20, +20].</summary>
   private static float Limit(Igi2ScriptCall call, int index) => call.GetReal(index) < -MaxSpeed ? -20f : call.GetReal(index) > MaxSpeed ? 20f : new X87Single(call.GetReal(index)).F;

   /// <summary>
   /// Only the two speeds are saved, X first and then Y, and ReadState reads them back in that
   /// order.
   /// </summary>
   public void WriteState(StateWriter writer) { ArgumentNullException.ThrowIfNull(writer); writer.Real(XSpeed); writer.Real(YSpeed); }
   public void ReadState(StateReader reader) { ArgumentNullException.ThrowIfNull(reader); XSpeed = reader.Real(); YSpeed = reader.Real(); }
   protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
   /// <summary>
   /// Reads in the order of GeneratedScriptParameters, with both speeds last.
   /// </summary>
   protected override void BindScriptParameters(ScriptArgumentReader reader)
   {
      ArgumentNullException.ThrowIfNull(reader);
      Position = reader.ReadReal64x3();
      Orientation = reader.ReadReal32x9();
      Model = reader.ReadString();
      RenderGroup = reader.ReadInt32();
      ProtectFromShadows = reader.ReadBool8();
      ExcludedFromPortalClipping = reader.ReadBool8();
      XSpeed = reader.ReadReal32();
      YSpeed = reader.ReadReal32();
   }

   private static readonly TaskParameter[] GeneratedScriptParameters =
   {
      new("Position", ScriptParamType.Real64x3),
      new("Orientation", ScriptParamType.Real32x3),
      new("Model", ScriptParamType.String256),
      new("RenderGroup", ScriptParamType.Int32),
      new("Protect from shadows", ScriptParamType.Bool8),
      new("Excluded from clipping against portals", ScriptParamType.Bool8),
      new("X Speed", ScriptParamType.Real32),
      new("Y Speed", ScriptParamType.Real32),
   };
   public override bool TryGetScriptValue(string name, out object? value)
   {
      switch (name)
      {
         case "Position": value = Position; return true;
         case "Orientation": value = Orientation; return true;
         case "Model": value = Model; return true;
         case "RenderGroup": value = RenderGroup; return true;
         case "Protect from shadows": value = ProtectFromShadows; return true;
         case "Excluded from clipping against portals": value = ExcludedFromPortalClipping; return true;
         case "X Speed": value = XSpeed; return true;
         case "Y Speed": value = YSpeed; return true;
         default: return base.TryGetScriptValue(name, out value);
      }
   }
   /// <summary>
   /// Speeds set here bypass Limit, so a value above 20 is kept; a boxed double in place of a float
   /// is rejected.
   /// </summary>
   public override bool TrySetScriptValue(string name, object? value)
   {
      switch (name)
      {
         case "Position": if (value is Vector3d a) { Position = a; return true; } return false;
         case "Orientation": if (value is Vector3f o) { Orientation = o; return true; } return false;
         case "Model": if (value is string model) { Model = model; return true; } return false;
         case "RenderGroup": if (value is int group) { RenderGroup = group; return true; } return false;
         case "Protect from shadows": if (value is bool protect) { ProtectFromShadows = protect; return true; } return false;
         case "Excluded from clipping against portals": if (value is bool exclude) { ExcludedFromPortalClipping = exclude; return true; } return false;
         case "X Speed": if (value is float x) { XSpeed = x; return true; } return false;
         case "Y Speed": if (value is float y) { YSpeed = y; return true; } return false;
         default: return base.TrySetScriptValue(name, value);
      }
   }
}
