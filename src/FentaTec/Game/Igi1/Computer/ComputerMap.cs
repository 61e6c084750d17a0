/*
 * Runs the overhead map screen of the in-game computer. It builds its buttons and tabs, and turns
 * button presses and clicks into pans, zooms, picks and a followed target. Each frame it lists
 * what the view should draw. Camera position and zoom are read from and written back to the shared
 * Igi1Computer, so they outlast this object. Each Run handles the panel and start-up, then input
 * and following in Trace, then snaps the camera to the ground and clamps it, copies the drawn
 * camera state and rebuilds Marks. Zooming restarts the start-up sequence, and its step callbacks
 * decide which layers BuildMarks draws.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Computer;

namespace FentaTec.Game.Igi1.Computer
{
    /// <summary>
    /// The in-game overhead map.
    /// </summary>
    public sealed class ComputerMap
        : IComputerScreen
    {
        /// <summary>
        /// The camera's distance to the ground.
        /// </summary>
        public const float Back = 921600f;

        /// <summary>
        /// The snap-to-ground cast's reach.
        /// </summary>
        public const double Drop = 1843200.0;

        /// <summary>
        /// The pan a click or a held arrow moves by.
        /// </summary>
        public const float Pan = 27306.666f;

        /// <summary>
        /// The mouse-look pan.
        /// </summary>
        public const float Drag = 409600f;

        /// <summary>
        /// How sharply the pan falls off as the field of view closes.
        /// </summary>
        public const float PanPower = 0.7f;

        /// <summary>
        /// The click ray's reach.
        /// </summary>
        public const double Far = 4096000.0;

        /// <summary>
        /// The click's slack, relative to the zoom field of view.
        /// </summary>
        public const double Near = 167772160.0;


        /// <summary>
        /// Length of the double-click window, counted in Trace calls: a second press counts as a
        /// double click only within the next 12 calls after the first, because Trace sets the count
        /// to 13 and lowers it once in that same call.
        /// </summary>
        public const int DoubleClick = 13;

        /// <summary>
        /// The four zoom levels' half angles, in radians.
        /// </summary>
        public static readonly float[] ZoomAngles =
        [
            0.7853982f,
            0.32724923f,
            0.13962634f,
            0.009599311f,
        ];

        /// <summary>
        /// Float rounding leaves the cosine of -π/2 very close to zero but not exactly zero, while
        /// the sine is -1. So LookAt raises Z by Back and barely moves Y, and ViewAxes comes out as
        /// a near half-turn about X.
        /// </summary>
        private static readonly (float Width, float Height, float Length) TiltColumn
            = (0f, (float)Math.Cos((float)(-Math.PI / 2.0)), (float)Math.Sin((float)(-Math.PI / 2.0)));


        /// <summary>
        /// The map's viewing direction to world axes.
        /// </summary>
        public static Matrix3f View { get; } = ViewAxes();

        /// <summary>
        /// Map position, zoom, input and limits live on the computer, not here, so a new
        /// ComputerMap starts where the previous one left off.
        /// </summary>
        private readonly Igi1Computer _computer;

        /// <summary>
        /// Countdowns in Trace calls; zero means no first click is waiting for its double.
        /// </summary>
        private int _clickTime;
        private int _rightClickTime;

        /// <summary>
        /// Pointer position saved at a first click and handed to Pick later in the same Trace call.
        /// </summary>
        private float _clickX;
        private float _clickY;

        /// <summary>
        /// Input.Buttons from the previous Trace, so the zoom bits act only on the call they turn
        /// on.
        /// </summary>
        private int _lastButtons;

        /// <summary>
        /// Reset at construction, advanced each Run and flared by SetFieldOfView; Noise exposes its
        /// level.
        /// </summary>
        private readonly ComputerMapNoise<X87> _noise = new();
        /// <summary>
        /// Cleared and refilled by every BuildMarks; Marks returns this same list, so readers see
        /// it change on the next Run.
        /// </summary>
        private readonly List<ComputerMark> _marks = [];
        /// <summary>
        /// Scratch list for FindObjects, cleared before each highlight id so results do not pile
        /// up.
        /// </summary>
        private readonly List<ComputerObject> _found = [];

        /// <summary>
        /// Consumes a pending start task before taking the camera snapshot, so the first frame is
        /// drawn from the task's location.
        /// </summary>
        public ComputerMap(Igi1Computer computer)
        {
            _computer = computer ?? throw new ArgumentNullException(nameof(computer));

            // Cleared after use, so only the first map built after the task is set centres on it.
            if (computer.MapStartTask is { } task)
            {
                LookAtTask(task);
                computer.MapStartTask = null;
            }

            // Zoom indexes the four ZoomAngles, so it must stay in 0 to 3. At zoom 0 the tangent
            // is about 1.
            FieldOfView = Tan(ZoomAngles[computer.Zoom]);
            CameraPosition = computer.MapPosition;
            CameraFieldOfView = FieldOfView;

            // Starts the display noise fresh for each new map.
            _noise.Reset();

            // The zoom and pan buttons, along the map's bottom-right edge.
            float width = computer.Width;
            float height = computer.Height;
            // Anchor for the button cluster. At 640x480 it is (534, 342), which puts the up arrow
            // at (511, 295).
            float x = width * 0.834375f;
            float y = height * 0.7125f;

            // Ids 3 to 9 are the ones OnButton switches on: arrows 3 to 6 pan, 7 and 8 zoom in and
            // out, and 9 drags.
            Button(3, x - 23.0f, y - 47.0f, "arrow1");
            Button(4, x - 23.0f, y + 18.0f, "arrow3");
            Button(5, x - 47.0f, y - 23.0f, "arrow4");
            Button(6, x + 18.0f, y - 23.0f, "arrow2");
            Button(7, x - 48.0f, y + 48.0f, "plus");
            Button(8, x + 24.0f, y + 48.0f, "minus");
            Button(9, x - 17.0f, y - 17.0f, "sphere");

            // The tabs, at the left edge.
            float left = width * 0.1f;
            // Ids 1 and 2 are the ones OnTab maps to the objectives and log screens. OnTab maps id
            // 20 to the save screen.
            computer.AddTab(1, left, height * 0.80833334f, "OBJECTIVES", OnTab);
            computer.AddTab(2, left, height * 0.775f, "LOG", OnTab);
            computer.AddSaveTab(OnTab);

            // Three status steps with their durations and two colours, given in the same order as
            // the labels.
            Startup = new ComputerStartup(
                ["INITIALIZING", "CONNECTING", "DOWNLOADING"],
                [9.0f, 4.5f, 9.0f],
                (0.1f, 1.0f, 0.1f),
                (0.0f, 0.5f, 0.1f));

            // The same handler serves all three steps, and it switches on the step number to
            // restore the drawn layers as the start-up advances.
            Startup.SetCallback(0, OnStatus);
            Startup.SetCallback(1, OnStatus);
            Startup.SetCallback(2, OnStatus);

            // Starts the sequence at once, so the first map opens with no layers until a step
            // fires.
            Startup.Start();
        }


        /// <summary>
        /// The tangent of the camera's horizontal extent.
        /// </summary>
        public float FieldOfView { get; private set; }


        /// <summary>
        /// Where the view is drawn from.
        /// </summary>
        public Vector3d CameraPosition { get; private set; }


        /// <summary>
        /// The tangent of the drawn field of view.
        /// </summary>
        public float CameraFieldOfView { get; private set; }


        /// <summary>
        /// The noise over the display.
        /// </summary>
        public float Noise => _noise.Level;


        /// <summary>
        /// The start-up display.
        /// </summary>
        public ComputerStartup Startup { get; }


        /// <summary>
        /// Which layers the scene currently holds.
        /// </summary>
        public Layers Shown { get; private set; }


        /// <summary>
        /// The followed object.
        /// </summary>
        public GameTask? Target { get; private set; }


        /// <summary>
        /// The camera being examined.
        /// </summary>
        public GameTask? SelectedLens { get; private set; }


        public ComputerScreenKind Kind => ComputerScreenKind.Map;


        /// <summary>
        /// Order matters. Trace may move or pick before the ground snap, and the clamp runs after
        /// it, so the stored position always ends up inside the limit. Only then is the drawn
        /// camera state copied and the marks rebuilt from it.
        /// </summary>
        public void Run()
        {
            _computer.Panel.Run();
            Startup.Run();

            Trace();
            DropCamera();
            ClampCamera();

            // The snapshot is taken after all moves, so Pick, which runs inside Trace, works from
            // the previous Run's camera.
            CameraPosition = _computer.MapPosition;
            CameraFieldOfView = FieldOfView;

            _noise.Run(_computer.World.Random);

            BuildMarks();
        }


        /// <summary>
        /// Points the camera at a point.
        /// </summary>
        public void LookAt(Vector3d at)
        {
            (float Width, float Height, float Length) column = TiltColumn;
            // Example: at (1000, 2000, 50) this gives about (1000, 2000, 921650). X is unchanged,
            // Y moves by a few hundredths of a unit and Z rises by Back.
            _computer.MapPosition = new Vector3d(
                column.Width * -Back + at.X,
                column.Height * -Back + at.Y,
                column.Length * -Back + at.Z);
        }


        /// <summary>
        /// The map's viewing direction to world axes.
        /// </summary>
        private static Matrix3f ViewAxes()
        {
            // The formulas are the double-angle forms cos²−sin², −2·cos·sin and 2·cos·sin. They
            // make a rotation about X by twice the tilt angle.
            float funnel = TiltColumn.Height;
            float tilt = TiltColumn.Length;

            float height = (funnel * funnel) + (-tilt * tilt);
            float length = (funnel * -tilt) + (-tilt * funnel);
            float width = (tilt * funnel) + (funnel * tilt);

            // With the tilt of −π/2 the rows come out near (1,0,0), (0,−1,0) and (0,0,−1). The
            // view therefore looks down −Z with screen-down along −Y.
            return Matrix3f.FromRows(
                new Vector3f(1.0f, 0.0f, 0.0f),
                new Vector3f(0.0f, height, length),
                new Vector3f(0.0f, width, height));
        }

        private static float Tan(float angle)
        {
            return (float)Math.Tan(angle);
        }


        /// <summary>
        /// Adds a zoom or pan button, drawn in its three states.
        /// </summary>
        private void Button(int id, float x, float y, string sprite)
        {
            // Frame files follow the sprite name, so "plus" uses plus_1.spr, plus_2.spr and
            // plus_3.spr. The hit size is taken from the Normal frame.
            ComputerSprites frames = new(
                sprite + "_1.spr",
                sprite + "_2.spr",
                sprite + "_3.spr");

            (int Width, int Height) size = _computer.World.SpriteSize(frames.Normal);

            _computer.Panel.Add(new ComputerButtonItem(
                id, x, y,
                frames,
                (size.Width, size.Height),
                OnButton));
        }


        private void OnStatus(int step)
        {
            switch (step)
            {
                // Steps 0 and 1 both show humans, highlights and objects.
                case 0:
                    Shown = Layers.Hilights;
                    Shown = Layers.Humans | Layers.Hilights | Layers.Objects;
                    break;

                case 1:
                    Shown = Layers.Humans | Layers.Hilights | Layers.Objects;
                    break;

                case 2:
                    // The last step adds vehicles and cameras. Cameras still need zoom 1 or more
                    // in BuildMarks.
                    Shown = Layers.Humans | Layers.Vehicles | Layers.Hilights
                        | Layers.Cameras | Layers.Objects;
                    break;
            }
        }

        /// <summary>
        /// Acts only while the 0x10 press bit is set, and ignores the item itself. Ids other than
        /// 1, 2 and 20 do nothing.
        /// </summary>
        private void OnTab(ComputerItem item, int id)
        {
            if ((_computer.Pressed & 0x10) != 0)
            {
                if (id == 1)
                {
                    _computer.SetScreen(ComputerScreenKind.Objectives);
                }
                else if (id == 2)
                {
                    _computer.SetScreen(ComputerScreenKind.Log);
                }
                else if (id == 20)
                {
                    _computer.SetScreen(ComputerScreenKind.Save);
                }
            }
        }

        private void OnButton(ComputerItem item, int id)
        {
            // Ignores calls whose id does not match the item or whose item is not a button.
            if (item.Id != id || item is not ComputerButtonItem button)
            {
                return;
            }

            // Uses the held state, not the press bit. WasDown keeps the previous call's state, so
            // a press edge is when IsDown is true and WasDown is false.
            bool down = (_computer.Buttons & 0x10) != 0;
            button.WasDown = button.IsDown;
            button.IsDown = down;

            float panX = 0.0f;
            float panY = 0.0f;

            if (down)
            {
                switch (id)
                {
                    // Arrows pan on every call while held, and they drop the followed target so
                    // Trace does not pull the camera back.
                    case 3:
                        ClearTarget();
                        panY = Pan;
                        break;

                    case 4:
                        ClearTarget();
                        panY = -Pan;
                        break;

                    case 5:
                        ClearTarget();
                        panX = -Pan;
                        break;

                    case 6:
                        ClearTarget();
                        panX = Pan;
                        break;

                    case 7:
                        // Acts only on the press edge, so holding plus zooms one step. The sound
                        // plays even at the zoom limit.
                        if (!button.WasDown)
                        {
                            if (_computer.Zoom < 3)
                            {
                                _computer.Zoom++;
                                // Clears the layers and restarts the start-up, so the markers come
                                // back step by step at the new zoom.
                                Rezoomed();
                            }

                            _computer.World.PlaySound("mapcomp_01");
                        }

                        break;

                    case 8:
                        if (!button.WasDown)
                        {
                            if (_computer.Zoom != 0)
                            {
                                _computer.Zoom--;
                                Rezoomed();
                            }

                            _computer.World.PlaySound("mapcomp_01");
                        }

                        break;
                }
            }

            // Runs for every button event. It is a no-op unless the zoom changed.
            SetFieldOfView(Tan(ZoomAngles[_computer.Zoom]));

            // The centre sphere turns mouse-look input into a pan while held, and clears
            // IsDragging on release.
            if (id == 9)
            {
                if (down)
                {
                    float dragX = _computer.Input.LookX;
                    float dragY = _computer.Input.LookY;

                    // Look Y is negated unless inverted mouse is set.
                    if (!_computer.Input.InvertMouse)
                    {
                        dragY = -dragY;
                    }

                    _computer.IsDragging = true;

                    panX = dragX * Drag;
                    panY = dragY * Drag;

                    ClearTarget();
                }
                else
                {
                    _computer.IsDragging = false;
                }
            }

            // The pan is scaled by the field-of-view tangent to the power 0.7. At zoom 0 the
            // tangent is about 1, so an arrow moves 27306.666 per call. At zoom 3 the tangent is
            // about 0.0096, the pace about 0.0387, and the move about 1056.
            X87 pace = (X87)Math.Pow(FieldOfView, PanPower);
            Vector3d pan = _computer.MapPosition;

            // Z is kept here; DropCamera re-seats the height on the next Run.
            _computer.MapPosition = new Vector3d(
                (pace * (X87)panX).F + pan.X,
                (pace * (X87)panY).Value + pan.Y,
                pan.Z);
        }


        /// <summary>
        /// Empties the drawn layers until the restarted start-up's callbacks restore them.
        /// </summary>
        private void Rezoomed()
        {
            Shown = Layers.None;
            Startup.Start();
        }

        /// <summary>
        /// The equality check stops the noise flare and the two sounds from repeating on every
        /// button event.
        /// </summary>
        private void SetFieldOfView(float fov)
        {
            if (fov == FieldOfView)
            {
                return;
            }

            FieldOfView = fov;

            _noise.Flare(_computer.World.Random);

            _computer.World.PlaySound("mapcomp_05");
            _computer.World.PlaySound("mapcomp_03");
        }


        private void ClearTarget()
        {
            Target = null;
        }

        /// <summary>
        /// Leaves the camera where it is when the task cannot be located.
        /// </summary>
        private void LookAtTask(GameTask task)
        {
            if (_computer.World.TryLocate(task, out Vector3d at))
            {
                LookAt(at);
            }
        }


        /// <summary>
        /// Snaps the camera to the ground below it.
        /// </summary>
        private void DropCamera()
        {
            // The reach, 1843200, is exactly twice Back. On an impact the camera is placed Back
            // above it again, which keeps a fixed height over the ground.
            Vector3d position = _computer.MapPosition;

            if (_computer.World.TryDrop(position, Drop, out Vector3d impact))
            {
                LookAt(impact);
            }
        }

        /// <summary>
        /// Without a limit the position is left as it is.
        /// </summary>
        private void ClampCamera()
        {
            if (_computer.Limit is { } limit)
            {
                _computer.MapPosition = limit.Clamp<X87>(_computer.MapPosition);
            }
        }

        /// <summary>
        /// Clears first, so a task that cannot be followed leaves no target rather than the old
        /// one.
        /// </summary>
        private void SetTarget(GameTask task)
        {
            ClearTarget();

            if (_computer.World.CanFollow(task))
            {
                Target = task;
            }
        }


        public IReadOnlyList<ComputerMark> Marks => _marks;

        /// <summary>
        /// Null unless the cameras layer is shown, zoom is at least 1 and a camera has been
        /// selected by Pick.
        /// </summary>
        public ComputerViewCone? ViewCone { get; private set; }


        /// <summary>
        /// Everything the current view draws.
        /// </summary>
        private void BuildMarks()
        {
            // Rebuilt from scratch each Run, so nothing drawn last frame carries over.
            _marks.Clear();
            ViewCone = null;

            // One Query is shared by every Draw in this pass. Fields a highlight sets stay in it
            // for later objects unless a Draw case overwrites them.
            Query q = new();

            IIgi1ComputerWorld world = _computer.World;

            // Characters.
            if ((Shown & Layers.Humans) != 0)
            {
                foreach (ComputerObject human in world.Humans())
                {
                    Draw(human, q);
                }
            }

            // Vehicles.
            if ((Shown & Layers.Vehicles) != 0)
            {
                foreach (ComputerObject vehicle in world.Vehicles())
                {
                    Draw(vehicle, q);
                }
            }

            // Highlights.
            if ((Shown & Layers.Hilights) != 0)
            {
                // Switched-off highlights add nothing and leave the Query untouched.
                foreach (ComputerHilight hilight in world.Hilights())
                {
                    if (!hilight.IsOn)
                    {
                        continue;
                    }

                    // Terminals drawn under this highlight take their sprite, marker, colour and
                    // labels from these fields.
                    q.Sprite = hilight.Sprite;
                    q.Marker = hilight.Marker;
                    q.Color = hilight.Color;
                    q.Text = hilight.Text;
                    q.Text2 = hilight.Text2;

                    foreach (int id in hilight.Ids)
                    {
                        // Cleared per id, so each id draws only its own matches.
                        _found.Clear();
                        world.FindObjects(id, _found);

                        foreach (ComputerObject o in _found)
                        {
                            Draw(o, q);
                        }
                    }
                }
            }

            // Cameras.
            if ((Shown & Layers.Cameras) != 0 && _computer.Zoom >= 1)
            {
                // Camera sprites are skipped entirely at zoom 0.
                foreach (ComputerObject lens in world.Lenses())
                {
                    Draw(lens, q);
                }

                if (SelectedLens is { } selected)
                {
                    ViewCone = world.ViewCone(selected);
                }
            }

            // Mines and sentry guns.
            if ((Shown & Layers.Objects) != 0)
            {
                // Mines and sentry guns are added last.
                foreach (ComputerObject mine in world.Mines())
                {
                    Draw(mine, q);
                }

                foreach (ComputerObject gun in world.GunHolders())
                {
                    Draw(gun, q);
                }
            }
        }


        /// <summary>
        /// Each case chooses whether to draw at the current zoom and sets the Query fields it
        /// needs. Terminal relies on fields set earlier by a highlight.
        /// </summary>
        private void Draw(ComputerObject o, Query q)
        {
            int zoom = _computer.Zoom;

            switch (o.Kind)
            {
                case ComputerObjectKind.Terminal:
                    Place(q, o);
                    Sprite(q, nudged: true);
                    Marker(q, false);
                    Label(q);
                    break;

                // The player is drawn at every zoom, with marker 2 and colour 3, plus a name label
                // when the name is not empty.
                case ComputerObjectKind.Player:
                    Place(q, o);
                    q.Marker = 2;
                    q.Color = 3;
                    Marker(q, false);

                    if (o.Name.Length > 0)
                    {
                        _marks.Add(new ComputerMark(ComputerMarkKind.Label, q.Position)
                        {
                            Text = o.Name,
                        });
                    }

                    break;

                case ComputerObjectKind.Human:
                    // Other characters are hidden at the widest and closest zooms (0 and 3). Teams
                    // 0 and 2 get colour 3 and all others colour 0.
                    if (zoom == 0 || zoom == 3)
                    {
                        break;
                    }

                    Place(q, o);
                    q.Marker = 1;
                    q.Color = o.Team is 0 or 2 ? 3 : 0;

                    // A character is drawn only while live and visible from the drawn camera, and
                    // its mark is flagged as culled.
                    if (o.IsLive && _computer.World.CanSee(CameraPosition, o.Position, o.Task))
                    {
                        Marker(q, true);
                    }
                    break;

                case ComputerObjectKind.Vehicle:
                    // Vehicles follow the same zoom rule and are also dropped once not live.
                    if (zoom == 0 || zoom == 3 || !o.IsLive)
                    {
                        break;
                    }

                    Place(q, o);
                    q.Marker = 0;
                    q.Color = 1;
                    Marker(q, false);
                    break;

                // Only an unexploded remote mine gets a sprite. Sprite is emptied afterwards so
                // later objects do not inherit it.
                case ComputerObjectKind.Mine:
                    Place(q, o);
                    q.Sprite = string.Empty;

                    if (!o.IsExploded && o.IsRemote)
                    {
                        q.Sprite = "h_mine.spr";
                        Sprite(q, nudged: true);
                        q.Sprite = string.Empty;
                    }

                    break;

                // Sentry guns are always drawn, then the sprite is cleared for the next object.
                case ComputerObjectKind.GunHolder:
                    Place(q, o);
                    q.Sprite = "h_sentrygun.spr";
                    Sprite(q, nudged: true);
                    q.Sprite = string.Empty;
                    break;

                case ComputerObjectKind.Lens:
                    // An exploded camera is not drawn.
                    if (!o.IsExploded)
                    {
                        // A live camera uses its own animation frame; a dead one uses the other
                        // sprite at frame 0.
                        _marks.Add(new ComputerMark(ComputerMarkKind.Sprite, o.Position)
                        {
                            Text = o.IsLive ? "h_scamera2.spr" : "h_scamera1.spr",
                            Frame = o.IsLive ? o.Frame : 0,
                        });
                    }

                    break;
            }
        }

        /// <summary>
        /// Sets only position, yaw and radius; sprite, marker, colour and texts keep what earlier
        /// steps left.
        /// </summary>
        private static void Place(Query q, in ComputerObject o)
        {
            q.Position = o.Position;
            q.Yaw = o.Yaw;
            q.Radius = o.Radius;
        }

        /// <summary>
        /// An empty sprite name adds nothing.
        /// </summary>
        private void Sprite(Query q, bool nudged)
        {
            if (q.Sprite.Length > 0)
            {
                _marks.Add(new ComputerMark(ComputerMarkKind.Sprite, q.Position)
                {
                    Text = q.Sprite,
                    Nudged = nudged,
                });
            }
        }

        private void Marker(Query q, bool culled)
        {
            // −1, the Query default, means no marker.
            if (q.Marker == -1)
            {
                return;
            }

            // The size has a floor of 3072. A radius of 1000 draws at 3072, while 5000 draws at
            // 5000.
            float size = q.Radius >= 3072f ? q.Radius : 3072f;

            _marks.Add(new ComputerMark(ComputerMarkKind.Marker, q.Position)
            {
                Shape = q.Marker,
                Color = q.Color,
                Yaw = q.Yaw,
                Size = size,
                Culled = culled,
                Text = string.Empty,
            });
        }

        private void Label(Query q)
        {
            int zoom = _computer.Zoom;
            // Zoom 1 uses Text, zooms 2 and 3 use Text2, and zoom 0 shows no label.
            string text = zoom == 1 ? q.Text
                : zoom > 1 ? q.Text2
                : string.Empty;

            if (text.Length == 0)
            {
                return;
            }

            // The looked-up text, or the raw key when the lookup fails.
            string label = _computer.World.FindText(text) ?? "RM: " + text;

            _marks.Add(new ComputerMark(ComputerMarkKind.Label, q.Position)
            {
                Text = label,
            });
        }


        /// <summary>
        /// Scratch state passed between Draw and its helpers; see BuildMarks for why it is shared.
        /// </summary>
        private sealed class Query
        {
            public Vector3d Position { get; set; }
            public float Yaw { get; set; }
            public float Radius { get; set; }
            public string Sprite { get; set; } = string.Empty;
            /// <summary>
            /// −1 stands for no marker or colour until a Draw case or highlight sets one.
            /// </summary>
            public int Marker { get; set; } = -1;
            public int Color { get; set; } = -1;
            public string Text { get; set; } = string.Empty;
            public string Text2 { get; set; } = string.Empty;
        }


        /// <summary>
        /// Handles map clicks while no panel item is selected. A first left click picks, while a
        /// double click with either button zooms. The 0x100 and 0x200 input bits zoom on their
        /// rising edge. When nothing is picked, the camera follows Target.
        /// </summary>
        private void Trace()
        {
            bool pick = false;

            int buttons = _computer.Input.Buttons;

            // While a panel item is selected, clicks neither pick nor zoom, though the countdowns
            // and following still run.
            if (_computer.Panel.Selected is null)
            {
                // A double click zooms the same way.
                bool left = false;
                bool right = false;

                if ((_computer.Pressed & 0x10) != 0)
                {
                    // A first click starts the window and marks a pick. The second click of a
                    // double does not pick again.
                    if (_clickTime == 0)
                    {
                        // A first click picks what lies under the pointer.
                        pick = true;

                        _clickX = _computer.PointerX;
                        _clickY = _computer.PointerY;

                        _clickTime = DoubleClick;
                    }
                    else
                    {
                        left = true;
                        _clickTime = 0;
                    }
                }

                if ((_computer.Pressed & 0x20) != 0)
                {
                    if (_rightClickTime == 0)
                    {
                        _rightClickTime = DoubleClick;
                    }
                    else
                    {
                        right = true;
                        _rightClickTime = 0;
                    }
                }

                // Rising edge only: the bit must be set now and clear in _lastButtons.
                if (((buttons & 0x100) != 0 && (_lastButtons & 0x100) == 0) || left)
                {
                    // Zoom changes here keep ZoomAngles' 0 to 3 range and restart the start-up, as
                    // the plus and minus buttons do.
                    if (_computer.Zoom < 3)
                    {
                        _computer.Zoom++;
                        SetFieldOfView(Tan(ZoomAngles[_computer.Zoom]));
                        Startup.Start();
                    }
                }

                if (((buttons & 0x200) != 0 && (_lastButtons & 0x200) == 0) || right)
                {
                    if (_computer.Zoom != 0)
                    {
                        _computer.Zoom--;
                        SetFieldOfView(Tan(ZoomAngles[_computer.Zoom]));
                        Startup.Start();
                    }
                }
            }

            // Counts down once per call, so a window set to 13 reaches 0 after 13 calls.
            if (_clickTime > 0)
            {
                _clickTime--;
            }

            if (_rightClickTime > 0)
            {
                _rightClickTime--;
            }

            // A pick takes precedence over following during this call. A target that can no longer
            // be located is dropped.
            if (pick)
            {
                Pick(_clickX, _clickY);
            }
            else if (Target is { } target)
            {
                if (_computer.World.TryLocate(target, out Vector3d position))
                {
                    LookAt(position);
                }
                else
                {
                    ClearTarget();
                }
            }

            // Saved even while a panel item is selected, so a bit held through that time does not
            // fire later.
            _lastButtons = buttons;
        }

        /// <summary>
        /// Picks the object under a screen pixel.
        /// </summary>
        private void Pick(float mx, float my)
        {
            // Casts a ray from the drawn camera through the pixel and uses the XY point it hits. A
            // character near the hit becomes the target, a mine there is set off, and a camera
            // there is selected. Otherwise the view moves to the hit.
            float width = _computer.Width;
            float height = _computer.Height;

            // The negated comparisons also reject NaN coordinates.
            if (!(mx >= 0) || !(my >= 0) || !(mx < width) || !(my < height))
            {
                return;
            }

            IIgi1ComputerWorld world = _computer.World;

            // The pixel's view direction, through the drawn field of view.
            float tangent = WidescreenLens.HorizontalTangent(CameraFieldOfView, width, height);

            // The left edge gives −tangent, the centre 0, and the right edge just under +tangent.
            double outer = (mx * 2.0f - (double)width) * tangent / width;
            // This divides by width, not height, so at 640x480 the top row gives −0.75 ×
            // PixelAspect × tangent.
            double inner = (my * 2.0f - (double)height) * (_computer.PixelAspect * tangent) / width;

            Matrix3f view = View;

            // Multiplies View by (outer, inner, 1). With the near half-turn this is about (outer,
            // −inner, −1), so the centre pixel points straight down −Z.
            double viewX = (view.M12 * inner) + (view.M11 * outer) + view.M13;
            double viewY = (view.M22 * inner) + (view.M21 * outer) + view.M23;
            double viewZ = (view.M32 * inner) + (view.M31 * outer) + view.M33;

            double length = Math.Sqrt((viewX * viewX) + (viewY * viewY) + (viewZ * viewZ));

            Vector3d start = CameraPosition;
            // Normalises the direction, so the ray always reaches Far from the camera.
            Vector3d end = start + new Vector3d(viewX, viewY, viewZ) * (Far / length);

            bool impact = world.TryLine(start, end, out Vector3d hit, out GameTask? hilight);

            // Slack is compared with squared distances. At zoom 0 the tangent is about 1, so slack
            // is about 167772160, a radius of about 12953 units.
            double slack = CameraFieldOfView * Near;

            // A character takes the click first.
            GameTask? human = null;

            // The first character near the hit is only recorded here; it is acted on after the
            // mine and camera checks.
            foreach (ComputerObject o in world.Humans())
            {
                if (Flat(o.Position, hit) < slack)
                {
                    human = o.Task;
                    break;
                }
            }

            // A click on a remote mine sets it off.
            bool mine = false;

            // The first mine near the hit is set off at once, and no further mines are checked.
            foreach (ComputerObject o in world.Mines())
            {
                if (Flat(o.Position, hit) < slack)
                {
                    world.SetOffMine(o.Task);
                    mine = true;
                    break;
                }
            }

            // Then the camera.
            bool lens = false;

            // The first camera near the hit becomes the selected one; a pick that finds none keeps
            // the earlier selection.
            foreach (ComputerObject o in world.Lenses())
            {
                if (Flat(o.Position, hit) < slack)
                {
                    SelectedLens = o.Task;
                    lens = true;
                    break;
                }
            }

            if (impact)
            {
                // The view moves to the hit unless a mine went off or a camera
                // was picked, and only inside the limit.
                if (!mine && !lens
                    && (_computer.Limit is not { } edge || edge.Contains<X87>(hit)))
                {
                    LookAt(hit);
                }

                if (human is not null)
                {
                    // A character wins over a highlight and also re-centres the view on its own
                    // location.
                    SetTarget(human);
                    LookAtTask(human);
                    return;
                }

                if (hilight is not null)
                {
                    SetTarget(hilight);
                    return;
                }
            }

            // Reached when nothing followable was picked, so the view stops following.
            ClearTarget();
        }

        /// <summary>
        /// Squared distance on X and Y only, so height differences never affect a pick.
        /// </summary>
        private static double Flat(Vector3d at, Vector3d hit)
        {
            double dx = at.X - hit.X;
            double dy = at.Y - hit.Y;
            return (dx * dx) + (dy * dy);
        }


        /// <summary>
        /// Bit flags. Shown combines them, and None draws nothing.
        /// </summary>
        [Flags]
        public enum Layers
        {
            None = 0,
            Humans = 1,
            Vehicles = 2,
            Hilights = 4,
            Cameras = 8,
            Objects = 16,
        }
    }
}
