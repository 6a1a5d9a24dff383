/*
 * Runs the field-script opcodes that place, turn, draw and bind actors, drive the controlled
 * actor's facing and jump, start battles, and set the camera and screen effects. Each handler
 * reads operands at byte offsets from the current instruction, changes the host's actor, entity,
 * camera or screen state, and tells the host through its change callbacks. It then calls Advance
 * with the instruction's length. A handler that returns without advancing stays on the same
 * instruction, which is how the file-read, battle-launch, warp and camera-release waits repeat.
 * Setting Yielded ends the current slot's turn. RegisterBattle and RegisterCamera bind opcode
 * numbers to static lambdas that call these helpers.
 */
using System.Numerics;

namespace Bramezo.Field;

/// <summary>
/// Executes the retail field script engine.
/// </summary>
public sealed partial class FieldInterpreter
{
  /// <summary>
  /// Moves the script's own actor to x,z through the host, then zeroes its motion, velocity, step,
  /// forward, lift, fall and elevation state, so the actor starts from rest at the new spot.
  /// </summary>
  void Place(int x, int z)
  {
    Host.PlaceActor(Actor, x, z);
    FieldActor prior = Host.Actor(Actor); prior.Material = Material(Actor);

    // Drawn is updated only when the host reports a position. X and Z come from the arguments and
    // Y from the integer half of the 16.16 value, so Y = 0x0012_8000 gives 18.
    if (Host.TryActorPosition(Actor, out Fixed3 position)) prior.Drawn = (x, (short)(position.Y >> 16), z);
    prior.Motion40 = new(); prior.Velocity = new(); prior.Step = new();
    prior.ForwardX = 0; prior.ForwardZ = 0; prior.ObjectC = 0; prior.Lift = 0;
    prior.Object14 = 0; prior.Fall = 0; prior.Elevation = 0;
    // Clears bit 0x4_0000 and sets bit 0x40_0000 of Flags0 in one expression, leaving every other
    // bit as it was.
    Entity.Flags0 = (Entity.Flags0 & ~0x0004_0000u) | 0x0040_0000u;
  }
  void SetHeight(int y)
  {
    // Elevation keeps only the low 16 bits of y, while the host receives the full value.
    Host.Actor(Actor).Elevation = (short)y; Host.SetActorHeight(Actor, y);
  }

  /// <summary>
  /// The unsigned cast makes a negative index fail the same bounds test as a too-large one, since
  /// -1 becomes 0xFFFFFFFF. The opcode text only labels the error.
  /// </summary>
  FieldScriptEntity Target(int target, string opcode) =>
    (uint)target < Entities.Length ? Entities[target] : throw Error(
      $"{opcode} names actor {target} of {Entities.Length}");

  void StopActor()
  {
    int target = ActorOperand(1);
    // An operand of 0xFF names no actor, and the instruction only advances.
    if (target != 0xFF)
    {
      if ((uint)target >= Entities.Length) throw Error($"27 stops actor {target} of {Entities.Length}");
      var stopped = Host.Actor(target);
      stopped.Velocity = new(); stopped.Motion40 = new();
      Host.StopMotion(target); Entities[target].Flags0 |= 1u;

      // Sets bit 15 and keeps the heading bits, so 0x0400 becomes 0x8400. The same value goes into
      // both Direction and Direction106.
      ushort retreat = (ushort)(stopped.Direction | 0x8000);
      stopped.Direction = retreat; stopped.Direction106 = retreat; Host.ActorChanged(target, ActorChange.Direction);
      // The bubble belongs to the script actor, not the slot's object.
      int window = Host.DialogueWindows.Find(Actor); if (window >= 0) CloseWindow(window);
    }
    // The instruction is two bytes long whether or not an actor was named.
    Advance(2);
  }

  /// <summary>
  /// Adds half of a 512-unit sector so the result rounds to the nearest sector, shifts by 9,
  /// offsets by 2 and masks to 0..7. Direction 0x0400 gives 1280 &gt;&gt; 9 = 2, plus 2 = 4.
  /// Because 0x8000 is a multiple of 8 × 512, bit 15 leaves the octant unchanged: 0x8400 also gives
  /// 4.
  /// </summary>
  int Octant() => ((short)(Host.Actor(Actor).Direction106) + 256 >> 9) + 2 & 7;

  void FaceOther(int direction)
  {
    int target = ActorOperand(1);
    if (target != 0xFF)
    {
      // Called only for its bounds check. The label is the instruction's first byte in hex.
      Target(target, $"{U8(0):x2}");
      var partner = Host.Actor(target);
      ushort absolute = (ushort)(direction | 0x8000);
      // Direction108 is latched only before the script has started, as in Stand. A later run
      // rewrites only Direction and Direction106.
      if (!Started) partner.Direction108 = absolute;
      partner.Direction = absolute; partner.Direction106 = absolute; Host.ActorChanged(target, ActorChange.Direction);
    }
    Advance(4);
  }

  /// <summary>
  /// Callers pass the instruction length because the facing opcodes differ in size.
  /// </summary>
  void Stand(int direction, int length)
  {
    var facing = Host.Actor(Actor);
    ushort target = (ushort)(direction | 0x8000);
    // retail writes the first-update latch only on the first execution (8008d090);
    // a later execution (the party-7 cascade) does not re-latch.
    if (!Started) facing.Direction108 = target;
    facing.Direction = target; facing.Direction106 = target; Host.ActorChanged(Actor, ActorChange.Direction); Advance(length);
  }

  void Rotate(int axis, int sign)
  {
    // The sign selects the turn direction. A negative product reaches Turn as a negative int and
    // is cast to ushort there, so -16 is added as 0xFFF0.
    Turn(Actor, axis, sign * ImmediateOrVariable(1)); Advance(3);
  }

  void Turn(int target, int axis, int turn)
  {
    var actor = Host.Actor(target);
    switch (axis)
    {
      case 0: actor.RotationX += (ushort)turn; break;
      case 1: actor.RotationY += (ushort)turn; break;
      // Any axis other than 0 or 1 turns Z.
      default: actor.RotationZ += (ushort)turn; break;
    }
    Host.ActorChanged(target, ActorChange.Rotation);
  }

  void SpriteFromBank(int member, in FieldSpriteSetup setup)
  {
    FieldScriptEntity entity = Entity;
    // Clears ObjectFlags bits 0x0f80 and sets 0x0200 before drawing. BindPartyMember and
    // DrawPartyMember use the same mask.
    entity.ObjectFlags = (ushort)((entity.ObjectFlags & ~0x0f80) | 0x0200);
    DrawSprite(Actor, in setup);

    var actor = Host.Actor(Actor);
    // Records the setup as the actor's drawing, marks it as not drawn as a member, sets Flags0 bit
    // 0x100, clears 0x80 and clears Flags4 bit 0x800.
    actor.Drawing = setup; actor.DrawnAsMember = false; entity.Flags0 = (entity.Flags0 | 0x100) & ~0x80u; entity.Flags4 &= ~0x800u;
    entity.ObjectFlags = (ushort)(entity.ObjectFlags & ~0x0020);
  }

  /// <summary>
  /// 0xFF, 0xFE and 0xFD pick whoever holds party slots 2, 1 and 0. 0xFC becomes 0xFF, which
  /// PartySlotOf treats as no character. Any other value is taken as a character id.
  /// </summary>
  int CharacterOperand(int value) => value switch { 0xFF => Host.PartyCharacter(2), 0xFE => Host.PartyCharacter(1), 0xFD => Host.PartyCharacter(0), 0xFC => 0xFF, _ => value };

  /// <summary>
  /// Returns the slot 0..2 that holds the character, or -1 when the character is 0xFF or is not in
  /// the party.
  /// </summary>
  int PartySlotOf(int character)
  {
    if (character == 0xFF) return -1;
    for (int slot = 0; slot < 3; slot++)
    {
      int resident = Host.PartyCharacter(slot);
      // A trio shorter than three ends at its empty slot.
      if (resident == 0xFF) return -1;
      if (resident == character) return slot;
    }
    return -1;
  }

  /// <summary>
  /// Operand 1 chooses the character and Get(2) chooses the entry. A character outside the party
  /// ends this slot's script. A party member becomes the actor for that slot, is drawn and is
  /// placed at the entry.
  /// </summary>
  void BindPartyMember()
  {
    int character = CharacterOperand(ImmediateOrVariable(1)), slot = PartySlotOf(character);
    int member = character;
    FieldScriptEntity entity = Entity; var actor = Host.Actor(Actor); actor.Character = (ushort)member;
    entity.ObjectFlags = (ushort)((entity.ObjectFlags & ~0x0f80) | 0x0200);
    if (slot < 0)
    {
      // Absent member: draws the absent form, records a default drawing, sets Flags0 bit 1 and
      // Flags4 bit 20, and sets SlotEnded and Yielded so this slot's script stops here.
      DrawAbsent(Actor); 
      actor.Drawing = new(0, 0, 1, 0, 0, 1); actor.DrawnAsMember = false; entity.Flags0 |= 0x1; SlotEnded = true; Yielded = true; entity.Flags4 |= 1u << 20;
    }
    else
    {
      // Only the slot-0 member takes player control and the camera. Its Flags0 bit 0x4000 is the
      // one PlayerControl checks.
      if (slot == 0) { Host.ControlledActor = Actor; Host.Camera.Actor = Actor; entity.Flags0 = (entity.Flags0 | 0x4400) & ~0x80u; }
      Host.SetPartyActor(slot, Actor);
      bool gear = Host.PartyGearGraphics;
      if (gear)
      {
        // OverlayHalf reads 16-bit halves, so the byte address is aligned down with ~1 and the
        // shift picks the high byte when the address is odd. For member 1 the half at the even
        // address is read and shifted right by 8. PartyGearMode is then added to that byte.
        int pixel = unchecked((int)0x800A_E294u) + member;
        int packed = (Host.OverlayHalf(pixel & ~1) >> (8 * (pixel & 1)) & 255) + Host.PartyGearMode;
        var imageSetup = new FieldSpriteSetup(packed, packed, 0, 0, packed | 128, 1);
        Host.ActorSprite(Actor, imageSetup);
        DrawingsMade++;
        actor.Drawing = imageSetup;
      }
      else
      {
        DrawPartySprite(Actor, member, slot, 1);
        actor.Drawing = new(slot, slot, 1, 0, slot, 1);
      }
      actor.DrawnAsMember = gear;
      entity.Flags0 = (entity.Flags0 | 0x400) & ~0x300u;
      // A slot that rides its Gear swaps drawn objects with the Gear actor recorded in GearActors.
      // The unsigned test rejects a negative or too-large index before Entities is indexed.
      if (gear && Host.PartySlotInGear(slot))
      {
        // 80042160: byte 0x8006f990+4*slot is the Gear object the vehicle
        // binding (5c) wrote; retail dereferences it blind.
        int gearActor = GearActors[slot];
        if ((uint)gearActor >= Entities.Length)
          throw Error($"16: party slot {slot} rides its Gear and has no Gear actor " +
            $"(8006f990 + 4*{slot} = {gearActor:x}; 5c sets it)");
        Host.SwapDrawnObjects(Actor, gearActor); entity.Flags0 = (entity.Flags0 | 0x200) & ~0x500u;
      }

      entity.ObjectFlags &= 0xffdf;

      EnterAtEntry(Get(2));
      entity.Flags4 &= ~0x800u;
    }
    // Both paths set Flags0 bit 0x20000 and Flags4 bit 0x400, and both advance by 3, even after
    // SlotEnded.
    entity.Flags0 |= 0x20000u; entity.Flags4 |= 0x400u;
    Advance(3);
  }

  void EnterAtEntry(int entry)
  {
    // When the host has no placement for the entry, the camera and facing are left unchanged.
    if (Host.PlaceAtEntry(Actor, entry) is not var (position, facing)) return;
    int yaw = FieldEntranceView.Heading((byte)position, Get);
    // The same heading goes into Heading, HeadingGoal and the 16.16 HeadingFixed, so the camera
    // starts already at its goal.
    var camera = Host.Camera; camera.Heading = (short)yaw; camera.HeadingGoal = (short)yaw; camera.HeadingFixed = yaw << 16;
    ushort direction = FieldEntranceView.Facing((byte)facing, Get);
    // Unlike Stand and FaceOther, entry placement always writes Direction108 too.
    var actor = Host.Actor(Actor); actor.Direction = direction; actor.Direction106 = direction; actor.Direction108 = direction;
    Host.ActorChanged(Actor, ActorChange.Direction);
  }

  void TakeControl()
  {
    int release = ActorOperand(2);
    // FollowersStand is 1 unless the new actor is the party leader. Every entity loses bits
    // 0x0100_4000 before the chosen one gets 0x4000, so only that entity passes PlayerControl's
    // check afterwards.
    if (release != 0xFF) { Target(release, "fe b6"); Trail.FollowersStand = (short)(release != Host.PartyActor(0) ? 1 : 0); Host.ControlledActor = release; foreach (var actor in Entities) actor.Flags0 &= ~0x0100_4000u; Entities[release].Flags0 |= 0x4000u; }
    Advance(3);
  }

  void LoadActorFile()
  {
    // While a read is pending or music is streaming, the handler returns without yielding or
    // advancing, so the instruction runs again.
    if (FileReadPending != 0 || Host.MusicStreaming) return;
    if (Host.DiscBusy) { Yielded = true; return; }

    // The file number is the operand plus 0x77a. FileReadPending stays 1 until BindActorFile
    // clears it.
    int file = ImmediateOrVariable(2) + 0x77a; Host.Actor(Actor).File = (short)file; Host.ReadActorFile(Actor, file);
    FileReadPending = 1; Advance(4); Yielded = true;
  }

  void BindActorFile()
  {
    // Yields on every call and stays on this instruction until the disc is idle. Only then does it
    // clear FileReadPending and bind the file that LoadActorFile started reading.
    Yielded = true;
    if (Host.DiscBusy) return;

    FileReadPending = 0; Host.BindActorFile(Actor); Advance(2);
  }

  void Wander(bool stands)
  {
    var actor = Host.Actor(Actor);
    actor.Frames++;
    int direction = (short)actor.Direction106;
    // Re-rolls on one frame in 16, when the low four bits of Frames are zero. On other frames
    // Direction is copied from Direction106.
    if ((actor.Frames & 15) == 0)
    {
      int roll = Host.KernelRandom();
      // The standing variant stops (sets bit 15) when bit 0x10 or 0x20 of the roll is set.
      // Otherwise it turns 512 units one way or the other by bit 0 and masks to 12 bits, so 0x0100
      // - 512 gives 0x0F00.
      if (stands && (roll & 0x30) != 0) { actor.Direction106 |= 0x8000; direction = (short)actor.Direction106; }
      else direction = ((short)actor.Direction106 + ((roll & 1) != 0 ? -512 : 512)) & 0xfff;
    }
    actor.Direction = (ushort)direction; Host.ActorChanged(Actor, ActorChange.Direction); Yielded = true; Advance(stands ? 1 : 2);
  }

  void DrawPartyMember()
  {
    int character = CharacterOperand(ImmediateOrVariable(2)), slot = PartySlotOf(character);
    FieldScriptEntity entity = Entity;
    entity.ObjectFlags = (ushort)((entity.ObjectFlags & ~0x0f80) | 0x0200);

    if (slot < 0)
    {
      DrawAbsent(Actor); Host.Actor(Actor).Drawing = new(0, 0, 1, 0, 0, 1); Host.Actor(Actor).DrawnAsMember = false; entity.Flags0 |= 0x1; SlotEnded = true; Yielded = true; entity.Flags4 |= 1u << 20;
    }
    else
    {
      DrawPartySprite(Actor, character, slot, 2); Host.Actor(Actor).Drawing = new(slot, slot, 2, 0, slot, 1); Host.Actor(Actor).DrawnAsMember = false; entity.ObjectFlags &= 0xffdf; entity.Flags0 = (entity.Flags0 | 0x100) & ~0x80u;
    }
    Advance(4);
  }

  void PlayerControl()
  {
    FieldScriptEntity entity = Entity;
    // Only the entity holding Flags0 bit 0x4000 reads input. None of the paths advance, so the
    // instruction stays current frame after frame.
    if ((entity.Flags0 & 0x4000) == 0)
    {
      if (!Host.IdleMarksSuppressed) entity.Flags0 |= 0x100_0000u; return;
    }
    FieldActor actor = Host.Actor(Actor);
    if (Host.DialogueWindows.AnyOpen() || Host.PlayerControlHeld)
    {
      // 0x8000 releases the controlled body.
      actor.Direction = unchecked((ushort)0x8000);
      Host.ActorChanged(Actor, ActorChange.Direction);
      return;
    }

    int buttons = Host.Buttons & Unlimited;
    // Any input bit at 12 or above triggers an encounter check before the jump and facing are
    // handled.
    if (buttons >> 12 != 0) RandomEncounter();

    Host.PlayerControlTicked = true;
    JumpControl(entity, actor);

    // Selects a half-word entry from the direction table by the inverted directional bits. With no
    // direction held, (0 ^ 15) × 2 gives byte offset 30.
    int input = Host.OverlayHalf((Host.AlternatePadDirections ? AlternatePadDirections : PadDirections) + ((buttons >> 12 ^ 15) * 2));
    // Entries with bit 15 set pass through unchanged. The others become camera-relative: 0x400
    // with ViewHeading 0x600 gives -0x200 & 0xfff = 0xE00.
    if ((input & 0x8000) == 0) input = (input - Host.Camera.ViewHeading) & 0xfff;
    actor.Direction = (ushort)input; Host.ActorChanged(Actor, ActorChange.Direction);
  }

  void JumpControl(FieldScriptEntity entity, FieldActor actor)
  {
    // Blocked ANDs Flags0 bits 9..10 with the material shifted right by 3. Jump sets Flags0 bit
    // 0x800, which the later 0x1800 tests check, and records the trail head.
    bool Blocked() => ((int)(entity.Flags0 >> 9 & 3) & (actor.Material >>> 3)) != 0;

    void Jump() { entity.Flags0 |= 2048u; JumpTrailIndex = Trail.Index[0]; }

    var position = Host.ActorPosition(Actor);
    // StillFrames resets when material bit 0x400000 is clear. When the bit is set, it grows only
    // when the integer position equals Previous. A move with the bit set keeps the count.
    if ((actor.Material & 0x400000) == 0) StillFrames = 0;
    else if ((short)actor.Previous.X == (short)(position.X >> 16) &&
      (short)actor.Previous.Y == (short)(position.Y >> 16) &&
      (short)actor.Previous.Z == (short)(position.Z >> 16)) StillFrames++;

    // 8004a2c8: the 32-frame stillness window opens the run's
    // continuous-contact path, checked Circle-first every frame.
    if (StillFrames > 32)
    {
      // Clamped to 32, so each further still frame brings the count back above 32 and re-enters
      // this check. This check reads held buttons; the ones below read new presses.
      StillFrames = 32;
      if ((Host.Buttons & 0x80) != 0 && (entity.Flags0 & 0x1800) == 0 && Host.Menus.Request == 0xff)
      { if (!Blocked()) Jump(); return; }
    }

    // The first timing-launch press returns before any lockout
    // counting; only a set launch enable makes fe bb consulted.
    int pressed = Host.PressedButtons;
    // With launch disabled, a new press jumps only off material bit 0x400000, with no jump in
    // progress and no menu requested.
    if ((short)Host.LaunchEnabled == 0)
    {
      if ((pressed & 0x80) != 0 && (entity.Flags0 & 0x1800) == 0 && (actor.Material & 0x400000) == 0 && Host.Menus.Request == 0xff && !Blocked()) Jump();
      return;
    }

    if ((pressed & 0x80) != 0)
    {
      // While the lockout counter is nonzero, a press spends one count and returns, so only one
      // count goes per frame.
      if ((short)Host.LaunchCounter != 0) { Host.LaunchCounter = (short)(Host.LaunchCounter - 1); return; }
      if (Host.Menus.Request == 0xff && !Blocked())
      { Jump(); actor.Animation = 255; Host.LaunchCounter = (ushort)Host.LaunchTicks; }
    }
    if ((short)Host.LaunchCounter != 0) Host.LaunchCounter = (short)(Host.LaunchCounter - 1);
  }

  // FUN_8004c544 / 8004c6ec: seat targets the FUN_8004c470 drive slot of
  // the same party position, never a roster slot. fe 41/42.
  void GearSeat(bool boarded)
  {
    // Party slots above 2 are clamped to 2. A negative slot is an error.
    int target = ImmediateOrVariable(2); if (target >= 3) target = 2; if (target < 0) throw Error($"fe {(boarded ? 0x41 : 0x42):x2} seats party slot {target}: retail writes the campaign byte before +0x22b1");
    if (boarded) Host.BoardGear(target); else Host.LeaveGear(target);

    // The entity copies are retail destination writes.
    Set(42 + target * 6, Host.CurrentField & 0x0fff); Set(44 + target * 6, 0); Set(46 + target * 6, 0);
    Advance(4);
  }

  void Tilt(int axis, bool or)
  {
    // With or set, both low bits are set. Otherwise the low two bits are replaced by axis. Those
    // two bits then pick the tilt axis, and the turn is truncated to 16 bits.
    Entity.Flags12C = or ? Entity.Flags12C | 3 : (Entity.Flags12C & ~3u) | (uint)axis;
    int turn = (ushort)ImmediateOrVariable(1); Host.ActorTilt(Actor, (int)Entity.Flags12C & 3, turn); Advance(3);
  }

  ushort DirectionToward(int fromActor, int toActor)
  {
    var from = Host.ActorPosition(fromActor); var target = Host.ActorPosition(toActor);
    // Uses the full fixed-point Z and X differences. The angle is negated, then bit 15 is set in
    // the same way as the facing opcodes.
    return (ushort)(-Host.Ratan2(target.Z - from.Z, target.X - from.X) | 0x8000);
  }

  void FaceTarget(int target, string opcode)
  {
    // Writes Direction and Direction106 but not the Direction108 latch.
    Target(target, opcode); ushort direction = DirectionToward(Actor, target); var actor = Host.Actor(Actor); actor.Direction = direction; actor.Direction106 = direction; Host.ActorChanged(Actor, ActorChange.Direction);
  }

  void RegisterBattle()
  {
      Register(0x17f,
        static vm =>
        {
          // Waits while a battle request is outstanding.
          vm.WaitBattleRequest();
        });
      Register(0x1b8, static vm =>
      {
        vm.Host.SetBattleEntryMode(vm.U8(2) != 0, vm.ImmediateOrVariable(3)); vm.Advance(5);
      });
      Register(0x71, static vm =>
      {
        if (!vm.BattleLaunchReady()) { vm.Yielded = true; return; }
        // Yields and repeats until BattleLaunchReady holds. The formation is launched with no
        // return field.
        vm.LaunchBattle(vm.ImmediateOrVariable(1), null); vm.Yielded = true; vm.Advance(3);
      });
      Register(0x184, // field 32767 = pure fight
        static vm =>
        {
          if (!vm.BattleLaunchReady()) { vm.Yielded = true; return; }
          int formation = vm.ImmediateOrVariable(2), field = vm.ImmediateOrVariable(6);
          FieldBattleReturn? leave = null;
          // Field 32767 launches without leaving the field. Any other value records the
          // destination and return entry before launching.
          if (field != 32767)
          {
            // fe 184 mirrors the call's destination and return entry
            // first.
            int entry = vm.ImmediateOrVariable(8);
            vm.FieldChangeBookkeeping(); vm.Set(2, entry); vm.Host.Control.Field = field; leave = new(field, entry);
          }
          vm.LaunchBattle(formation, leave); vm.Yielded = true; vm.Advance(10);
        });
  }
  void WaitBattleRequest()
  {
    Yielded = true;
    // Yields on every call and advances only once the host clears BattleRequested, which
    // LaunchBattle sets.
    if (!Host.Control.BattleRequested) Advance(2);
  }

  bool BattleLaunchReady()
  {
    FieldControl control = Host.Control;
    // A null Control counts as not ready. Running, Ready and Exit must all be nonzero, and the
    // host must not be busy.
    return control != null && control.Running != 0 && control.Ready != 0 && control.Exit != 0 && !Host.FieldBusy;
  }
  void LaunchBattle(int formation, FieldBattleReturn? leave)
  {
    // Clearing Running makes BattleLaunchReady false until the host sets it again, so no second
    // launch can start. Only the formation's low byte is sent: 0x123 becomes 0x23.
    Host.Control.Running = 0; Host.Control.Prepared = 0; Host.Control.BattleRequested = true; Host.RequestBattle(formation & 0xff, leave);
  }

  void RegisterCamera()
  {
      Register(0xa0, static vm =>
      {
        vm.CameraGeometry();
      });
      Register(0x99,
        static vm =>
        {
          vm.CameraScript();
        });
      Register(0x16d, static vm =>
      {
        vm.CameraSnapshot(); vm.Advance(2);
      });
      Register(0x9a, static vm =>
      {
        vm.CameraRelease();
      });
      Register(0x9b, static vm =>
      {
        vm.CameraResponse();
      });
      Register(0x60, static vm =>
      {
        vm.CameraCapture(start: true, end: false, target: true, eye: false);
      });
      Register(0x64,
        static vm =>
        {
          vm.CameraCapture(start: true, end: false, target: false, eye: true);
        });
      Register(0xab,
        static vm =>
        {
          vm.CameraCapture(start: true, end: true, target: true, eye: true);
        });
      Register(0x61, static vm =>
      {
        vm.CameraPoint(CameraFocus.Target, end: false);
      });
      Register(0x63, static vm =>
      {
        vm.CameraPoint(CameraFocus.Target, end: true);
      });
      Register(0x65,
        static vm =>
        {
          vm.CameraPoint(CameraFocus.Eye, end: false);
        });
      Register(0xa3, static vm =>
      {
        vm.CameraPoint(CameraFocus.Eye, end: true);
      });
      // The camera targets an actor point.
      Register(0x62, static vm =>
      {
        vm.CameraActorPoint(CameraFocus.Target);
      });
      Register(0x66,
        static vm =>
        {
          vm.CameraActorPoint(CameraFocus.Eye);
        });
      Register(0xac, static vm =>
      {
        vm.CameraMove();
      });
      // fe ef: FUN_80089b7c, readiness wait.
      Register(0xef, static vm =>
      {
        vm.CameraWait();
      });
      Register(0xad, static vm =>
      {
        vm.CameraRead(vm.Host.Camera.TargetGoal, 1, 7);
      });
      Register(0xae, static vm =>
      {
        vm.CameraRead(vm.Host.Camera.EyeGoal, 1, 7);
      });
      Register(0x1a8, static vm =>
      {
        vm.CameraRead(vm.Host.Camera.TargetDrawn, 2, 8);
      });
      Register(0x1a9,
        static vm =>
        {
          vm.CameraRead(vm.Host.Camera.EyeDrawn, 2, 8);
        });
      Register(0xaf, static vm =>
      {
        vm.SnapshotRegister(ref vm.Host.Camera.SnapshotHeading, word: false);
      });
      Register(0xb0, static vm =>
      {
        vm.SnapshotRegister(ref vm.Host.Camera.SnapshotPitch, word: false);
      });
      Register(0xb1,
        static vm =>
        {
          vm.SnapshotRegister(ref vm.Host.Camera.SnapshotDistance, word: true);
        });
      Register(0xf0, static vm =>
      {
        // The operands are variable indexes that receive the heading, pitch and distance
        // snapshots.
        FieldCamera camera = vm.Host.Camera; vm.Set(vm.U16(1), (short)camera.SnapshotHeading);
        vm.Set(vm.U16(3), (short)camera.SnapshotPitch); vm.Set(vm.U16(5), camera.SnapshotDistance);
        vm.Budget++; vm.Advance(7);
      });
      Register(0x16e, static vm =>
      {
        // Sets heading and goal together, reading the value at offset 2 by bit 0x80 of the flag
        // byte at offset 4.
        FieldCamera camera = vm.Host.Camera; int current = vm.Operand(2, vm.U8(4), 0x80); camera.Heading = (short)current; camera.HeadingGoal = (short)current; vm.Advance(5);
      });
      Register(0x76,
        static vm =>
        {
          vm.CameraRotationLock(locked: true);
        });
      Register(0x77, static vm =>
      {
        vm.CameraRotationLock(locked: false);
      });
      Register(0xf1, static vm =>
      {
        // Operands are read as fade at 1, top at 3, right at 5, bottom at 7 and left at 9.
        int left = vm.ImmediateOrVariable(9), top = vm.ImmediateOrVariable(3), right = vm.ImmediateOrVariable(5), bottom = vm.ImmediateOrVariable(7);
        int fade = vm.ImmediateOrVariable(1);
        vm.Host.Screen.Start(1, left, top, right, bottom, fade);
        vm.Host.ScreenChanged(FieldScreenState.Set);
        vm.Advance(11);
      });
      Register(0xb4, static vm =>
      {
        // Only a fade-out the screen reports as started signals a reset.
        if (vm.Host.Screen.FadeOut(vm.ImmediateOrVariable(1))) vm.Host.ScreenChanged(FieldScreenState.Reset);
        vm.Advance(3);
      });
      Register(0xb3, static vm =>
      {
        vm.Host.Screen.Reset(0); vm.Host.Screen.FadeIn(vm.ImmediateOrVariable(1)); vm.Host.ScreenChanged(FieldScreenState.Reset); vm.Advance(3);
      });
      Register(0x126, static vm =>
      {
        FieldScreenWarp warp = vm.Host.Screen.Warp; warp.Active = 1;
        Span<int> endpoints = stackalloc int[6];
        // Six endpoints are read at offsets 2, 4 … 12 and the last value at 14, giving a 16-byte
        // instruction.
        for (int index = 0; index < 6; index++) endpoints[index] = vm.ImmediateOrVariable(2 + index * 2);
        warp.Retarget(endpoints, vm.ImmediateOrVariable(14));
        warp.Release = 0;
        vm.Host.ScreenWarpChanged(ScreenWarpChange.Started);
        vm.Advance(16);
      });
      Register(0x127, static vm =>
      {
        FieldScreenWarp warp = vm.Host.Screen.Warp; vm.Yielded = true;
        switch (vm.U8(2))
        {
          case 0: warp.Retarget(stackalloc int[6], vm.ImmediateOrVariable(3)); warp.Release = 1;
              vm.Host.ScreenWarpChanged(ScreenWarpChange.Releasing);
              vm.Advance(5); break;
          // Mode 1 yields and stays on this instruction while the warp is active.
          case 1: if (warp.Active != 0) return; vm.Advance(3); break;
          case 2: warp.Active = 0; vm.Host.ScreenWarpChanged(ScreenWarpChange.Stopped); vm.Advance(3); break;
          case 3: warp.Active = 0; vm.Host.ScreenWarpChanged(ScreenWarpChange.Freed); vm.Advance(3); break;
          default: throw vm.Error($"fe 27: mode {vm.U8(2)} has no case (8008b444 leaves the PC inside the instruction)");
        }
      });
      Register(0xe7, static vm =>
      {
        FieldScreen screen = vm.Host.Screen; screen.BackgroundRed = (byte)vm.ImmediateOrVariable(1);
        screen.BackgroundGreen = (byte)vm.ImmediateOrVariable(3); screen.BackgroundBlue = (byte)vm.ImmediateOrVariable(5);
        vm.Host.BackgroundChanged();
        vm.Advance(7);
      });
      Register(0xf3, // FUN_8008a848 no-lock path: flags bit i selects axis i
        static vm =>
        {
          vm.CameraAim();
        });
      Register(0x9d, static vm =>
      {
        vm.CameraZoom();
      });
      Register(0xf2, static vm =>
      {
        vm.CameraShake();
      });
      Register(0x1aa, static vm =>
      {
        vm.Host.Camera.Actor = vm.ActorOperand(2); vm.Advance(3);
      });
      // fe e6: the area rectangle's X, Z, width and depth.
      Register(0xe6, static vm =>
      {
        FieldCamera camera = vm.Host.Camera; camera.AreaX = (short)vm.S16(1); camera.AreaZ = (short)vm.S16(3);
        // The depth is stored negated.
        camera.AreaWidth = (short)vm.S16(5); camera.AreaDepth = (short)-vm.S16(7);
        vm.Advance(9);
      });
      // fe 102: 8004a204/8004a65c's screen point contract.
      Register(0x102, static vm =>
      {
        // While StartFrames is nonzero, the visibility test is skipped and the instruction
        // advances.
        if (vm.Host.Control.StartFrames != 0) { vm.Advance(5); return; }

        (int x, int y) = vm.Host.ActorScreenPoint(vm.ActorOperandOrLeader(2), 0); vm.Yielded = true;
        // The unsigned subtraction folds both bounds into one test: 33 ≤ y < 192 and 33 ≤ x < 288.
        // x = 20 wraps to a huge value and takes the jump.
        if ((uint)(y - 33) < 159 && (uint)(x - 33) < 255) vm.Advance(5);
        else vm.JumpTo(vm.U16(3));
      });
      Register(0x8a, static vm =>
      {
        if (vm.Host.Control.StartFrames != 0) { vm.Advance(4); return; }

        // 800244f8's W>>12 actor wrap, the 0xfe leader, then short projection.
        (int x, int y) = vm.Host.ActorScreenPoint(vm.ActorOperandOrLeader(1), 0); vm.Yielded = true;
        // Same test against 1 ≤ y < 224 and 1 ≤ x < 320.
        if ((uint)(y - 1) < 223 && (uint)(x - 1) < 319) vm.Advance(4);
        else vm.JumpTo(vm.U16(2));
      });
      Register(0x97, static vm =>
      {
        vm.Host.Camera.RotationAvoid = (byte)vm.ImmediateOrVariable(1); vm.Advance(3);
      });
      Register(0xa1, static vm =>
      {
        vm.Host.Camera.RotationStops = (byte)vm.ImmediateOrVariable(1); vm.Advance(3);
      });
  }

  void CameraGeometry()
  {
    FieldCamera camera = Host.Camera;
    camera.Pitch = (short)ImmediateOrVariable(3);
    // Adds 4 octants before masking: operand 0 gives 2048 and operand 5 gives (9 & 7) << 9 = 512.
    int azimuth = (ImmediateOrVariable(1) + 4 & 7) << 9;
    camera.HeadingGoal = azimuth; camera.Heading = azimuth; camera.HeadingFixed = azimuth << 16;
    camera.Distance = ImmediateOrVariable(5); camera.Projection = camera.Distance; Host.CameraChanged(CameraChange.Geometry); Advance(7);
  }
  void CameraSnapshot()
  {
    FieldCamera camera = Host.Camera;
    // Distance is scaled by Zoom as a 4.12 factor: 0x1000 keeps it and 0x800 halves it.
    camera.SnapshotScale = 0x1000; camera.SnapshotPitch = (short)camera.Pitch; camera.SnapshotHeading = (short)camera.Heading; camera.SnapshotDistance = camera.Distance * (short)camera.Zoom >> 12;
  }
  void CameraScript()
  {
    FieldCamera camera = Host.Camera;
    // Enters scripted mode 1 with both rates at 12 and FollowFlags bit 15 set.
    camera.Mode = 1; Budget += 4; CameraSnapshot(); camera.TargetRate = 12; camera.EyeRate = 12; camera.FollowFlags |= 0x8000; Advance(1);
  }
  void CameraRelease()
  {
    FieldCamera camera = Host.Camera;
    // For modes other than 0 and 1, nothing is done and the instruction stays current.
    switch ((short)camera.Mode)
    {
      // Speed 0 returns to mode 0 at once with Release 2. Any other speed enters mode 2, using the
      // speed as both rates.
      case 1: int speed = ImmediateOrVariable(1); if (speed == 0) { camera.Mode = 0; camera.FollowFlags &= 0x7fff; camera.Release = 2; }
          else { camera.Mode = 2; camera.TargetRate = speed; camera.EyeRate = speed; }
          Advance(3); break;
      case 0: camera.FollowFlags &= 0x7fff; Advance(3); break;
    }
  }
  void CameraResponse()
  {
    FieldCamera camera = Host.Camera;
    camera.TargetRate = ImmediateOrVariable(1); camera.EyeRate = ImmediateOrVariable(3);
    // Zero rates are raised to 1.
    if (camera.TargetRate == 0) camera.TargetRate = 1; if (camera.EyeRate == 0) camera.EyeRate = 1;
    Budget++; Advance(5);
  }
  // fe 60/64/ab: copy the live goals into the start and end points.
  void CameraCapture(bool start, bool end, bool target, bool eye)
  {
    FieldCamera camera = Host.Camera;
    if (target) { Fixed3 value = camera.TargetGoal; if (start) camera.TargetStart = value; if (end) camera.TargetEnd = value; }

    if (eye) { Fixed3 value = camera.EyeGoal; if (start) camera.EyeStart = value; if (end) camera.EyeEnd = value; }
    Budget++; Advance(1);
  }
  void CameraPoint(CameraFocus focus, bool end)
  {
    int mode = U8(7);
    // Operand offsets are 1 for X, 5 for Y and 3 for Z, each chosen by its own flag bit and
    // shifted into 16.16.
    Fixed3 point = new(Operand(1, mode, 0x80) << 16, Operand(5, mode, 0x20) << 16, Operand(3, mode, 0x40) << 16);
    if (end) Host.Camera.SetEnd(focus, point); else Host.Camera.SetStart(focus, point); Budget++; Advance(8);
  }

  void CameraActorPoint(CameraFocus focus)
  {
    // Only the end point is set, to the actor's fixed-point position.
    Host.Camera.SetEnd(focus, Host.ActorPosition(ActorOperandOrLeader(1))); Budget++; Advance(2);
  }
}
