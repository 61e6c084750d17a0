using System;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Config;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Computer;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Level;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.Igi1.World;

public sealed class Igi1MissionTick : IMissionTick {
  /// <summary>
  /// Bounds applied to the profile's mouse sensitivity before it scales map computer pointer
  /// motion.
  /// </summary>
  private const float MinimumSensitivity = 0.05f;
  private const float MaximumSensitivity = 1f;
  MissionWorld mission;Igi1PlayerHarm harm;Igi1Blasts blasts;Igi1MissionAudio audio;IMissionTickHost host;
  /// <summary>
  /// Keep the weapon log short: only the first shot is logged, and a hit line is written only when
  /// the hit count changes. ResetReports clears both.
  /// </summary>
  bool _reportedShot;int _reportedHumanHits;
  /// <summary>
  /// Ladder and world-interaction state that persists across ticks. It tells
  /// TickClimbsAndInteractions when an animation must be started and when leftover body and view
  /// state must be torn down.
  /// </summary>
  bool _climbActive,_climbSlideArmed,_ladderTopOffEnded,_worldInteractionActive;
  public void ResetClimbs() {
    _climbActive = false;
    _climbSlideArmed = false;
    _ladderTopOffEnded = false;
    _worldInteractionActive = false;
  }
  /// <summary>
  /// Opens the map computer only once the held weapon has switched to the map computer state and
  /// the player isn't already marked open. Pending computer input is taken right after opening so
  /// stale clicks don't reach it. Before that, a computer the host no longer reports as open is
  /// closed.
  /// </summary>
  void OpenMapComputer(PlayerCamera player) {
    if (!this.host.MissionComputer || this.mission.Computer is not { } computer) return;
    if (computer.IsOpen && !this.host.ComputerOpen) computer.Close();
    if (player.Weapons?.State != HumanWeaponState.MapComputer || player.IsMapComputerOpen) return;
    computer.MapEnabled = this.host.MapComputerEnabled;
    player.SetMapComputerOpen(true);
    var (width,height)=this.host.ComputerDisplay;
    computer.Open(this.mission.PlayerTask,width,height);this.host.TakeComputerInput();this.host.ComputerChanged(true);
  }
  void TickMapComputer(PlayerCamera player) {
    // Without a mission computer, or when it is closed, the player still gets its map computer
    // tick with no view input.
    if (!this.host.MissionComputer || this.mission.Computer is not { IsOpen:true } computer) {
      player.TickMapComputer(null);return;
    }
    computer.MapEnabled=this.host.MapComputerEnabled;var mouse=this.host.TakeComputerInput();
    // Either the player's own close request or the map key from the pointer input closes the
    // computer and tells the host.
    if (player.TickMapComputer(this.host.ViewInput)||mouse.MapKey) {
      computer.Close();player.SetMapComputerOpen(false);this.host.ComputerChanged(false);return;}
    computer.Run(ComputerInput(mouse,this.host.InputProfile),false);
  }
  /// <summary>
  /// Converts raw pointer counts to deltas with a 1/255 scale. For example, no profile gives
  /// sensitivity 0.4, so 255 counts become 0.4 and 51 counts become 0.08. Inverting negates only Y
  /// and is also passed through as a flag.
  /// </summary>
  static Igi1ComputerInput ComputerInput(in GarnoVik.Game.Computer.ComputerPointerInput mouse,PlayerProfile? profile) {
    // With no profile, 0.4 is used; any value is then clamped to 0.05..1.
    var sensitivity=Math.Clamp(profile?.MouseSensitivity??0.4f,MinimumSensitivity,MaximumSensitivity);
    var invert=profile?.InvertMouse??false;
    float deltaX=(float)(sensitivity*(mouse.CountsX*(1.0/255.0)));
    float deltaY=(float)(sensitivity*(mouse.CountsY*(1.0/255.0)));
    return new Igi1ComputerInput(deltaX,invert?-deltaY:deltaY,invert,mouse.Buttons);
  }
  public Igi1MissionTick(MissionWorld mission,Igi1PlayerHarm harm,Igi1Blasts blasts,Igi1MissionAudio audio,IMissionTickHost host){
    this.mission=mission;this.harm=harm;this.blasts=blasts;this.audio=audio;this.host=host;}
  /// <summary>
  /// With tick false, only the player's jump permission is refreshed. BeginTick, the player update
  /// and EndTick run only on a real tick.
  /// </summary>
  public void Run(bool tick){
    if(tick)BeginTick();
    // Jumping is refused while the player stands inside an elevator. With no elevator registry the
    // delegate is null.
    if(mission.Player is {} psb)psb.CanJump=mission.Elevators is {} jumpElevators?
      (()=>!jumpElevators.IsPlayerInsideElevator(psb.Body.Position,out _)):null;
    if(!tick)return;
    // When the level walk owns the player, its binding calls UpdatePlayer instead.
    if(!mission.PlayerInWalk)UpdatePlayer();
    if(mission.Cutscenes?.IsPlaying!=true&&host.PlayerMode&&mission.Player!=null){ResolvePlayerTick();ReportPlayerShots();}
    else if(mission.Cutscenes?.IsPlaying!=true&&host.PlayerMode&&mission.PlayerStandIn is {} standIn)ResolveStandInTick(standIn);
    else{host.StepWorldEffects();mission.SmokePlumes?.Tick();}
    // Player.Tick sets this flag when it already ran interactions, so they are not ticked twice.
    if(!mission.InteractionsTickedByPlayer)mission.Interactions?.Tick();
    EndTick();mission.EventWatch?.Observe();
  }
  // The enemy at this tick (and the player's eye level): when the player isn't
  // walking, the free-camera position stands in, so a fly-through camera is a
  // real enemy to the AI.
  public SoldierEnemy SoldierEnemyNow() {
    bool walking=Walking();
    var eye=walking?PlayerEye:host.FreeCameraPosition??PlayerEyeIfAny??default;
    var feet=walking?PlayerFeet:eye;
    // The enemy counts as alive only when the player isn't dead and no cutscene plays. Crouching
    // matters only while walking.
    return new(eye,!mission.IsPlayerDead&&mission.Cutscenes?.IsPlaying!=true,feet,walking&&PlayerCrouched);
  }
  /// <summary>
  /// Uses the same inputs BeginTick feeds to the objectives, for callers that need them outside the
  /// tick.
  /// </summary>
  public AreaPlayer AreaPlayerNow() {
    var origin=AreaOccupancy.AreaActivationOccupant(PlayerOrigin,
      mission.Cutscenes?.Frame?.Camera.Position,host.PlayerMode?null:host.FreeCameraPosition);
    return new(origin,mission.Soldiers?.PlayerTeam??0,AreaOccupancy.AreaActivationExtraOccupant(
      PlayerOrigin,mission.Cutscenes?.Frame?.Camera.Position),!mission.IsPlayerDead);
  }
  bool Walking()=>host.PlayerMode&&(mission.Player!=null||mission.PlayerStandIn!=null);
  Vector3d PlayerEye=>PlayerEyeIfAny??default;
  Vector3d? PlayerEyeIfAny=>mission.Player is {} player?player.Body.Eye:mission.PlayerStandIn?.Eyes;
  Vector3d PlayerFeet=>mission.Player is {} player?player.Body.Position:mission.PlayerStandIn?.Feet??default;
  bool PlayerCrouched=>mission.Player is {} player?player.IsCrouched:mission.PlayerStandIn?.IsKeepingLow??false;
  Vector3d? PlayerOrigin=>mission.Player is {} player?player.Body.Origin
    :mission.PlayerStandIn is {} standIn?new(standIn.Feet.X,standIn.Feet.Y,(standIn.Feet.Z+standIn.Eyes.Z)*0.5):null;
  // Per-tick host housekeeping + mover (elevator) advancing + body transforms.
  void BeginTick(){
    host.StepWeather();
    if(mission.Elevators is {}elevators){
      // Elevators only get a player position source while some body exists.
      elevators.SetPlayerPositionProvider(mission.Player!=null||mission.PlayerStandIn!=null?()=>PlayerFeet:null);
      // Elevators are stepped here only when the level walk isn't already stepping them through
      // its bindings.
      if(!mission.ElevatorsInWalk)foreach(var elevator in elevators.Elevators)StepElevator(elevators,elevator);
    }
    mission.Objectives?.SetSoldierOccupants(mission.Soldiers?.Occupants()??Array.Empty<HumanOccupant>());
    Vector3d? cutsceneOrigin=mission.Cutscenes?.Frame?.Camera.Position;
    Vector3d? freeCameraOrigin=host.PlayerMode?null:host.FreeCameraPosition;
    mission.Objectives?.SetLevelStateInputs(AreaOccupancy.AreaActivationOccupant(
      PlayerOrigin,cutsceneOrigin,freeCameraOrigin),mission.Soldiers?.PlayerTeam??0,
      AreaOccupancy.AreaActivationExtraOccupant(PlayerOrigin,cutsceneOrigin),!mission.IsPlayerDead);
    // Cleared every tick so UpdatePlayer and the interaction tick can each run once whether called
    // by Run or by the walker.
    mission.PlayerTicked=false;
    mission.InteractionsTickedByPlayer=false;
    // CurrentEnemy is filled once with SoldierEnemyNow and reused on later ticks.
    if(mission.SoldiersInWalk)mission.Soldiers?.BeginTick(mission.CurrentEnemy??=SoldierEnemyNow);
    mission.Cutscenes?.Tick();
    if(mission.Cutscenes is {} stepped)host.SoundVehicles(stepped);
    // The cutscene overrides each scene placement's collision transform whenever it supplies a
    // draw transform. The origin and orientation buffers are passed by ref and reused across
    // placements.
    if(mission.Cutscenes is {}directed&&host.Scene is {}scene&&mission.Solids is {}transforms){
      Vector3d origin=default;Matrix3f orientation=default;
      foreach(var placement in scene.Placements)
        if(directed.TryGetPlacementDrawTransform(placement.Owner,placement.Position,placement.Orientation,ref origin,ref orientation))
          transforms.UpdateTransform(placement,origin,orientation);
    }
  }
  void EndTick(){
    mission.DamageFlash.Tick();mission.FlashbangFlash.Tick();
    host.StepScreen();
    // Same fallback as SoldierEnemyNow: a free camera, when there is one, stands in for the
    // soldiers' target if the player isn't walking.
    Vector3d soldierEye=Walking()?PlayerEye:host.FreeCameraPosition??PlayerEyeIfAny??default;
    Vector3d soldierFeet=Walking()?PlayerFeet:soldierEye;
    host.ApplyTestWrites();
    mission.Cutscenes?.FinishExpressionTick();
    // The cutscene camera position times 4096 (the factor CarryCameraHead divides by) wins, then
    // the player's eye. Otherwise the previous listener position is kept.
    mission.AmbienceListener=(mission.Cutscenes?.Frame?.Camera.Position*4096d)
      ??mission.Player?.EyeUnits??mission.AmbienceListener;
    if(mission.IntroSkipPending){ // Skipping the intro silences the cutscene and clears its messages.
      host.StopCutsceneSounds();
      // The pending skip stays set while the cutscene still plays, so sounds and messages keep
      // being cleared each tick until it stops.
      mission.Objectives?.ClearCutsceneMessages();mission.IntroSkipPending=mission.Cutscenes?.IsPlaying??false;}
    mission.Spins?.Advance();
    if(!mission.CamerasInWalk&&mission.SecurityCameras is {}cameras){
      var scan=CameraScanNow();
      cameras.Tick(scan.TargetFeet,scan.TargetCrouching,scan.TargetAlive,scan.PlayerOnCamerasSide,scan.Soldiers);
      foreach(var camera in cameras.Cameras)CarryCameraHead(camera);
    }
    if(mission.RotatingObjects is {} rotators){
      rotators.Tick();
      if(mission.Solids is {} transforms)rotators.ApplyCollision(transforms);
    }
    // When soldiers run inside the walk, the presenter only finishes its tick here; otherwise it
    // gets a full tick with the target computed above.
    if(mission.SoldiersInWalk){mission.SoldierPresenter?.EndTick();}
    else mission.SoldierPresenter?.Tick(soldierEye,!mission.IsPlayerDead&&mission.Cutscenes?.IsPlaying!=true,soldierFeet,Walking()&&PlayerCrouched);
    mission.SoldierPresenter?.TickPlayerBody();
    // A dead player's camera follows his ragdoll's centre so the corpse stays
    // in view, else a point above where he fell.
    if(mission.IsPlayerDead&&mission.Player is {} dead){
      // Without a ragdoll centre the camera uses a point at a fixed height above the body
      // position.
      var centre=dead.Body.Position;host.FollowCorpse(mission.SoldierPresenter?.PlayerRagdollCentre??
        new Vector3d(centre.X,centre.Y,centre.Z+3351.72));}
    TickClimbsAndInteractions();
    FollowPlayerBody();
    host.CloseTick();
  }
  void TickClimbsAndInteractions(){
    var soldiers=mission.SoldierPresenter;
    // The input profile is refreshed before reading the run and side-step keys used as ladder
    // controls.
    if(mission.Player is{IsOnLadder:true}player){
      player.InputProfile=host.InputProfile;
      bool held=player.IsActionDown(host.Input,PlayerAction.RunForward),reverse=player.IsActionDown(host.Input,PlayerAction.RunBackward),
        slideMoveKey=player.IsActionDown(host.Input,PlayerAction.SideStepRight);
      // First ladder tick: entering from the top plays the top clip in entering mode, while any
      // other phase starts the climb clip.
      if(!_climbActive){
        _climbActive=true;_climbSlideArmed=false;
        if(player.LadderPhase==LadderTraversalPhase.GettingOnTop)soldiers?.StartPlayerLadderAnimation(PlayerCamera.LadderTopAnimation,false,entering:true);
        else StartLadderClimbAnimation(soldiers);
      }
      // A slide needs the side-step key released at least once while on the ladder, so a key still
      // held when mounting does not start one.
      if(!slideMoveKey)_climbSlideArmed=true;
      bool slideIntent=slideMoveKey&&_climbSlideArmed;
      var ladderStep=player.DecideLadderStep(held,reverse,slideIntent);
      // Up and down steps set playback direction; reaching the top or starting a slide swaps the
      // clip.
      switch(ladderStep){
        case LadderStepResult.SteppingUp:
        case LadderStepResult.SteppingDown:
          mission.Soldiers?.SetPlayerLadderPlaybackDirection(player.LadderDirection);break;
        case LadderStepResult.ReachedTop:
          soldiers?.StartPlayerLadderAnimation(PlayerCamera.LadderTopAnimation,false);break;
        case LadderStepResult.Sliding:
          soldiers?.StartPlayerLadderAnimation(PlayerCamera.LadderSlideAnimation,true);break;}
      if(player.IsOnLadder&&soldiers is {}activeSoldiers){
        switch(player.LadderPhase){
          case LadderTraversalPhase.Climbing:{
            // With no direction the climb animation is held still.
            if(player.LadderDirection==0)break;
            activeSoldiers.AdvancePlayerLadderAnimation(player.LadderFacing,out var climbRootMotion,
              out var climbEventTime,out _);
            player.MoveLadder(climbRootMotion);
            // The rung event ends the step and halts playback until the next step decides a
            // direction.
            if(TakeLadderRungEvent(climbEventTime)){
              player.CompleteLadderStep();
              activeSoldiers.Simulation.SetPlayerLadderPlaybackDirection(0);}
            break;}
          // Getting off the top finishes one tick after its clip completed, as flagged below.
          case LadderTraversalPhase.GettingOffTop when _ladderTopOffEnded:
            _ladderTopOffEnded=false;player.CompleteLadderTopTransition();break;
          case LadderTraversalPhase.GettingOnTop:
          case LadderTraversalPhase.GettingOffTop:{
            activeSoldiers.AdvancePlayerLadderAnimation(player.LadderFacing,out var topRootMotion,
              out var topEventTime,out var completed);
            player.MoveLadder(topRootMotion);TakeLadderRungEvent(topEventTime);
            // Completion of the dismount is deferred to the next tick through _ladderTopOffEnded.
            if(completed&&player.LadderPhase==LadderTraversalPhase.GettingOffTop){_ladderTopOffEnded=true;break;}
            if(!completed)break;
            player.CompleteLadderTopTransition();
            // After mounting from the top, a transition into climbing starts the climb clip at
            // once.
            if(player.LadderPhase==LadderTraversalPhase.Climbing)StartLadderClimbAnimation(activeSoldiers);
            break;}
          case LadderTraversalPhase.SlidingDown:
            activeSoldiers.AdvancePlayerLadderAnimation(player.LadderFacing,out var slideRootMotion,
              out _,out _);
            // A slide that only started this tick doesn't move the player yet.
            if(ladderStep!=LadderStepResult.Sliding)
              player.TickLadderSlide(slideRootMotion,host.Ground);break;}}
      // Places the climbing body and starts the interaction view on the first such tick, or has it
      // follow the ladder feet afterwards.
      if(player.IsOnLadder){
        soldiers?.PlacePlayerBodyClimbing(player.LadderFeet,player.LadderFacing);
        if(!host.IsInteractionViewActive)
          host.BeginInteractionView(player.LadderFeet,player.LadderFacing,mission.Solids?.Caster());
        else host.FollowInteractionView(player.LadderFeet);host.TickInteractionView();}}
    // Runs on every call, including when the player isn't on a ladder.
    audio.TickLadderSlideSound(mission.Player);
    // A world interaction (a mounted gun, a wire, a control) plays its own body
    // animation and drives the interaction view.
    if(mission.Player is {IsInWorldInteraction:true}worldInteractor){
      // The interaction animation starts once per interaction, and only when a non-negative clip
      // index is set.
      if(!_worldInteractionActive){
        _worldInteractionActive=true;
        if(worldInteractor.InteractionAnimation>=0&&soldiers!=null)soldiers.StartPlayerInteractionAnimation(
          worldInteractor.InteractionAnimation,worldInteractor.InteractionAnimationLoops);}
      // On a mounted gun the body is hidden and, below, the interaction view is reset instead of
      // followed.
      if(worldInteractor.IsMountedStationaryGun){
        mission.Soldiers?.HidePlayerBodyClimbing();
      }else if(soldiers!=null){
        if(worldInteractor.IsOnLevelWire){
          // On a wire the drag direction drives playback, and each pending drag sound plays at the
          // interaction feet.
          mission.Soldiers?.SetPlayerLadderPlaybackDirection(worldInteractor.WireDragDirection);
          if(worldInteractor.TakeWireDragSound() is {} dragSound)
            audio.PlayLadderStepSound(dragSound,worldInteractor.InteractionFeet);}
        soldiers.AdvancePlayerLadderAnimation(worldInteractor.InteractionFacing,out var controlMotion,
          out var controlEventTime,out var controlCompleted);
        worldInteractor.ApplyInteractionRootMotion(controlMotion,controlCompleted,controlEventTime);
        soldiers.PlacePlayerBodyClimbing(worldInteractor.InteractionFeet,worldInteractor.InteractionFacing);}
      // The camera uses the soldiers' interaction camera feet when available, else the interaction
      // feet.
      Vector3d cameraFeet=mission.Soldiers?.PlayerInteractionCameraFeet(
        worldInteractor.InteractionFeet)??worldInteractor.InteractionFeet;
      if(worldInteractor.IsMountedStationaryGun){
        host.ResetInteractionView();
      }else if(!host.IsInteractionViewActive)host.BeginInteractionView(cameraFeet,
          worldInteractor.InteractionFacing,mission.Solids?.Caster());
      else host.FollowInteractionView(cameraFeet);
      if(host.IsInteractionViewActive)host.TickInteractionView();
    }
    // Once neither a ladder nor an interaction holds the player, leftover body, view and climb
    // state is cleared in one pass.
    if(mission.Player is not{IsOnLadder:true}&&mission.Player is not{IsInWorldInteraction:true}
      &&(_climbActive||_worldInteractionActive||host.IsInteractionViewActive)){
      mission.Soldiers?.HidePlayerBodyClimbing();host.ResetInteractionView();
      _climbActive=false;_ladderTopOffEnded=false;_worldInteractionActive=false;}
  }
  /// <summary>Ticks the live player once per frame, unless a cutscene, a free
  /// camera, his death or the failure menu holds him.</summary>
  public void UpdatePlayer(){
    // When the host's title player consumes the tick, nothing else runs.
    if(host.TickTitlePlayer())return;
    if(mission.PlayerTicked||mission.Cutscenes?.IsPlaying==true||!host.PlayerMode
      ||mission.Player is not {}player||mission.IsPlayerDead||host.FailedMenu)return;
    // Set before any work, so a second call in the same tick, from Run or the walker, returns
    // early.
    mission.PlayerTicked=true;
    mission.Soldiers?.PublishCollisionBodies();
    player.InputProfile=host.InputProfile;
    GrantCheatWeapons(player);
    // An open map computer takes the input in place of the player.
    if(host.ComputerOpen)TickMapComputer(player);
    else{player.Tick(host.ViewInput,host.Ground);
      mission.InteractionsTickedByPlayer=true;OpenMapComputer(player);}
    // Vehicle missiles, run-over checks and AI grenade notices follow the player's own tick so
    // they see this tick's positions and events.
    mission.TickVehicleMissiles();
    CheckRunOver();
    NotifyGrenadeAiEvents();
  }
  /// <summary>A car running into the living player hits him hard; if that
  /// kills him, he falls away from the car.</summary>
  void CheckRunOver(){
    var body=mission.Player?.Body;
    if(body==null||mission.IsPlayerDead||mission.Cutscenes is not {}directedCutscenes)return;
    // The run-over test point is a fixed height above the body's position.
    var target=body.Position+new Vector3d(0,0,3973.12);
    if(directedCutscenes.TryRunOver(target,out var car)&&car!=null){
      // Applies the same damage code 13 that is later passed to BeginPlayerDeath.
      mission.PlayerHealth.Apply(13,10000,false);
      host.Logger.Information("Ai",$$"""The player was run over by {{car.Type.Name}} {{car.Id}}.""");
      // The death starts from the car's drawn position, else from the hit point.
      Vector3d carPosition=default;Matrix3f carOrientation=default;
      // The death direction comes from the car's draw position scaled by 4096 when available, else
      // the raised hit point.
      if(mission.PlayerHealth.IsDead)
        harm.BeginPlayerDeath(directedCutscenes.TryGetDrawTransform(car,ref carPosition,ref carOrientation)?
          carPosition*4096d:target,13,-1,WeaponCategory.Impact);}
  }
  void NotifyGrenadeAiEvents(){
    if(mission.Player is not{}player||mission.Soldiers is not{}soldiers)return;
    // Throw and mine-trigger events are cleared here after notifying; bounces and detonations are
    // read without clearing.
    foreach(var throwPosition in player.Grenades.Thrown)soldiers.NotifyGrenadeThrown(throwPosition);
    player.Grenades.ClearThrownEvents();
    // Radii in world units: bounces 20×1024=20480, flashbangs and grenades 40960, and proximity
    // mines, missiles and vehicle missiles 102400. M203 blasts carry their own radius.
    foreach(var bounce in player.Grenades.Bounces)soldiers.NotifyGrenadeLand(bounce,20*1024);
    foreach(var trigger in player.Grenades.MineTriggers)host.PlayMineTrigger(trigger);
    player.Grenades.ClearMineTriggerEvents();
    foreach(var blast in player.Grenades.Detonations)
      if(blast.Type==GrenadeExplosionType.Flashbang)
        soldiers.NotifyFlashbang(blast.Position,40*1024);
      else soldiers.NotifyExplosion(blast.Position,blast.IsProximityMine?100*1024:40*1024);
    foreach(var blast in player.Missiles.Detonations)soldiers.NotifyExplosion(blast.Position,100*1024);
    foreach(var blast in mission.VehicleMissiles.Detonations)soldiers.NotifyExplosion(blast.Position,100*1024);
    foreach(var blast in player.M203.Detonations)soldiers.NotifyExplosion(blast.Position,blast.RadiusUnits);
  }
  public void AttachToLevelWalk(GameTask levelRoot){
    // All walk flags are cleared first, so without a cutscene timeline Run keeps stepping
    // everything itself.
    mission.SoldiersInWalk=false;mission.PlayerInWalk=false;mission.ElevatorsInWalk=false;
    mission.CamerasInWalk=false;
    if(mission.Cutscenes is not {}timeline)return;
    var walker=timeline.Walker;
    if(mission.Elevators is {}elevators){
      foreach(var elevator in elevators.Elevators)
        walker.Bind(elevator.Task,task=>{walker.RunChildren(task);StepElevator(elevators,elevator);});
      mission.ElevatorsInWalk=true;
    }
    mission.Interactions?.AttachTo(walker);
    if(mission.SecurityCameras is {}cameras){
      cameras.AttachTo(walker,CameraScanNow,CarryCameraHead);
      mission.CamerasInWalk=true;
    }
    if(mission.RotatingObjects is {} rotators){
      rotators.AttachTo(walker, rotator=>{
        if(mission.Solids is {} transforms)RotatingObjectRegistry.ApplyCollision(transforms,rotator);});
    }
    if(mission.Soldiers is {}soldiers){soldiers.AttachTo(walker);mission.SoldiersInWalk=true;}
    if(PlayerSpawn.FindGameplayTask(levelRoot) is {} player){
      // The player binding updates the player before running the task's children.
      walker.Bind(player,task=>{UpdatePlayer();walker.RunChildren(task);});
      mission.PlayerInWalk=true;
    }
  }
  SecurityCameraScan CameraScanNow() {
    bool walking=Walking();
    var origin=walking?PlayerFeet:host.FreeCameraPosition??PlayerEyeIfAny??default;
    // The side flag is true only when the player's team is 1.
    return new(origin,walking&&PlayerCrouched,!mission.IsPlayerDead,
      (mission.Soldiers?.PlayerTeam??0)==1,
      mission.Soldiers?.CameraSubjects()??Array.Empty<SecurityCameraSubject>());
  }
  /// <summary>
  /// Starts the looping climb clip and advances it once to place the player on its first frame.
  /// Playback direction is then zeroed until a step is chosen.
  /// </summary>
  void StartLadderClimbAnimation(ISoldierPresenter? soldiers){
    if(soldiers==null||mission.Player is not{}player)return;
    soldiers.StartPlayerLadderAnimation(PlayerCamera.LadderClimbAnimation,true);
    soldiers.AdvancePlayerLadderAnimation(player.LadderFacing,out var climbMotion,
      out var climbEventTime,out _);
    // The climb clip's first frame puts the player on the ladder.
    player.MoveLadderEntryFrame(climbMotion);
    TakeLadderRungEvent(climbEventTime);
    soldiers.Simulation.SetPlayerLadderPlaybackDirection(0);}
  /// <summary>Plays the rung step sound when the ladder animation's rung
  /// event is accepted.</summary>
  bool TakeLadderRungEvent(float? eventTime){
    // Returns false with no player, no event time, or when the player rejects the event; only an
    // accepted event plays a step sound.
    if(mission.Player is not{}player||eventTime is not{}seconds||!player.AcceptLadderRungEvent(seconds))return false;
    audio.PlayLadderStepSound(player.TakeLadderStep(),player.LadderFeet);
    return true;
  }
  void CarryCameraHead(SecurityCamera camera){
    if(mission.Solids is not{}transforms)return;
    // Head positions are stored in units and divided by 4096 to get the transform origin.
    var origin=new Vector3d(camera.HeadPositionUnits.X/4096d,
      camera.HeadPositionUnits.Y/4096d,
      camera.HeadPositionUnits.Z/4096d);
    transforms.UpdateTransform(camera.Task,camera.HeadModelName,origin,camera.Orientation);}
  void StepElevator(ElevatorRegistry elevators,PlacedElevator elevator){
    elevators.TickElevator(elevator);
    audio.UpdateElevatorSoundPositions();
    audio.UpdateScriptSoundPositions();
    mission.Cutscenes?.SetPlatformPose(elevator.Task,elevator.State.Position,elevator.Orientation);
    if(mission.Solids is {} transforms)elevators.ApplyCollision(transforms,elevator);
    // Soldiers on the platform move by this tick's position delta. The player moves only in player
    // mode, and only by the registry's passenger displacement.
    mission.Soldiers?.CarryOnPlatform(elevator.Task,elevator.State.Position-elevator.State.PreviousPosition);
    Vector3d displacement=default;
    if(host.PlayerMode&&mission.Player is {} player&&
      ElevatorRegistry.TryGetPassengerDisplacement(elevator,player.Body.Position,mission.Solids,ref displacement))
      player.Body.Position+=displacement;}
  void ResolvePlayerTick() {
    var player=mission.Player;
    // Effects are resolved only when UpdatePlayer ran this tick; a dead player still gets world
    // effects.
    if(mission.PlayerTicked) {
      audio.SoundPlayerUpdate();
      // The alert direction is the camera orientation's third row scaled by effective range ×
      // 4096.
      if(player.FiredThisTick&&player.HeldWeaponType is {} firedType){ // Alert + facing.
        var orientation=player.Camera.Orientation;float reach=firedType.EffectiveRange*4096f;
        mission.Soldiers?.NotifyGunshot(player.Body.Eye,firedType.AiDetectionRange,null,
          new Vector3f(orientation.M31*reach,orientation.M32*reach,orientation.M33*reach));}
      audio.SoundPlayerWeaponAndBody();
      if(player.TakeFootstep() is {} step){audio.PlayFootstep(in step);
        // Footsteps always play, but soldiers hear them only when the player isn't crouched.
        if(!player.IsCrouched)mission.Soldiers?.NotifyWalk(step.PositionInUnits,player.Body.Position,step.HearingRadiusInUnits);}
      host.PresentPlayerImpacts();
      blasts.ResolveGrenadeDetonations();
      blasts.ResolveMissileDetonations();
      blasts.ResolveM203Detonations();
      audio.PlayGrenadeBounces();
      audio.SoundMissiles();
      blasts.TickDestructibles();
      blasts.TickMineFields();
      mission.SmokePlumes?.Tick();
      audio.SoundAlarms();
      mission.AlarmSpeakers?.RunLights();
      blasts.ApplyPlayerRounds();
      audio.TickAmbience(player.EyeUnits);
    } else if(mission.IsPlayerDead) host.StepWorldEffects();
  }
  // The all-weapons cheat hands the player any weapon he lacks.
  void GrantCheatWeapons(PlayerCamera player) {
    var options=PlayerCheatOptions.Current;
    if(!options.AllWeapons||mission.WeaponTypes is not {} weapons||mission.AmmoTypes is not {} ammo)return;
    int granted=player.EnsureAllWeapons(weapons.Weapons,ammo);
    // Logs and notifies the host only when at least one weapon was actually added.
    if(granted==0)return;
    host.Logger.Information("Player",$"All-weapons cheat added {granted} weapon(s).");
    host.CheatWeaponsGranted();
  }
  void ReportPlayerShots(){
    var player=mission.Player!;
    if(!_reportedShot&&player.FiredThisTick&&player.HeldWeaponType is {} type){
      _reportedShot=true;
      // The log names the first impact's position, or says nothing was hit within range, or says
      // there were no impacts at all.
      var hit=player.Impacts.Count>0?(player.Impacts[0].HitSomething?$"{player.Impacts[0].Position}":$"nothing inside {type.EffectiveRange} m"):"nowhere";
      host.Logger.Information("Weapon",
        $"Fired {type.ScriptId} — {GunTiming.TicksPerRound(type.RoundsPerMinute)} tick(s) "+
        $"a round at {type.RoundsPerMinute} rpm, {player.Weapons?.InHand?.Gun.RoundsInClip} left in the magazine, into {hit}.");}
    if(player.HumanHits!=_reportedHumanHits){
      _reportedHumanHits=player.HumanHits;
      host.Logger.Information("Weapon",
        $"Hit a guard in zone {player.LastHumanZone} "+
        $"({_reportedHumanHits} hit(s), {(mission.Soldiers?.Killed??0)} killed).");}
  }
  void FollowPlayerBody() {
    // The player's visible body follows him while he walks freely; otherwise
    // it is hidden.
    if(mission.SoldierPresenter is not {} soldiers)return;
    var body=mission.Player?.Body;
    // The body follows only when the host allows it and the player is alive, outside cutscenes,
    // and neither on a ladder nor in an interaction. Yaw is negated for the presenter.
    bool match=host.BodyFollowAllowed&&!mission.IsPlayerDead&&mission.Cutscenes?.IsPlaying!=true&&body!=null
      &&mission.Player is not {IsOnLadder:true}and not {IsInWorldInteraction:true};
    if(match&&body!=null)
      soldiers.FollowPlayerBody(body.Position,-body.Yaw,mission.Player!.LocomotionAnimation,
        mission.Player!.LocomotionAnimationLoops,new(mission.Player!.UpperBodyAnimation,
          mission.Player!.UpperBodyAnimationLoops,mission.Player!.UpperBodyBlendSeconds,
          mission.Player!.UpperBodySequence,mission.Player!.AimPitch));
    else soldiers.Simulation.HidePlayerBodyFollowing();
  }
  public void ResetReports(){_reportedShot=false;_reportedHumanHits=0;}
  void ResolveStandInTick(IHumanBodyState standIn){
    // Without a ticked player, only a dead player's world effects advance.
    if(!mission.PlayerTicked){
      if(mission.IsPlayerDead)host.StepWorldEffects();
      return;
    }
    host.StepWorldEffects();blasts.TickDestructibles();
    audio.SoundAlarms();audio.TickAmbience(standIn.Eyes);
  }
}
