/*
 * Keeps the run-time state of one field scene: it sizes dialogue boxes, packs script-driven entity
 * settings into flag words, latches button input between frames, steps the save prompt and gates
 * requests for battles and field transitions. BramezoFieldState owns the entity array, the input
 * state, the menus and the handoff objects that the other types feed. Input is fed through Poll,
 * SetButtons or Track and read once per frame through BeginFrame, which empties the latched queue.
 * A battle request is refused while a transition is not idle. A transition the Transition object
 * accepts turns off encounters and records the origin field, facing, camera direction, a counter
 * and the entry in world variables.
 */
using System;
using System.Numerics;
using System.Text.Json;
using CalnoDex.World;
using CalnoDex.Flow;
namespace Bramezo
{
    /// <summary>
    /// A dialogue box style read from JSON; a zero Width or Height outside battle means the
    /// message's own column or line count is used.
    /// </summary>
    public record struct FieldDialogueStyle : IEquatable<FieldDialogueStyle>
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public uint Flags;

        /// <summary>
        /// In battle, lines come from Height clamped to 1..4, with width Width*12 plus 88
        /// (portrait) or 24, clamped to 24..296. For example, Width 20, Height 3 and a portrait
        /// give 328, clamped to 296, by 3*13+20 = 59. In the field, 30 message columns and 2 lines
        /// with no style size give 30*4+16 = 136 by 2*14+16 = 44.
        /// </summary>
        public FieldDialogueMeasure Measure(int messageColumns, int messageLines, bool battle, bool portrait)
        {
            if (battle)
            {
                // A battle box ignores the message size, so a zero Height still yields one line.
                int lines = Math.Clamp((int)Height, 1, 4);
                return new FieldDialogueMeasure(Math.Clamp((int)Width * 12 + (portrait ? 88 : 24), 24, 296), lines * 13 + 20, lines);
            }

            // The cast truncates any fraction in a nonzero size.
            int columns = Width == 0.0 ? messageColumns : (int)Width;
            int rows = Height == 0.0 ? messageLines : (int)Height;
            if (portrait)
            {
                // A portrait widens the text area, so 10 columns become 24+17 = 41 (width 41*4+16
                // = 180), and the height is fixed at 4 rows (72).
                columns = Math.Max(24, columns) + 17;
                rows = 4;
            }

            rows = Math.Clamp(rows, 1, 13);
            return new FieldDialogueMeasure(Math.Clamp(columns * 4 + 16, 24, 296), rows * 14 + 16, rows);
        }

        /// <summary>
        /// Unknown property names are rejected before any value is read. GetProperty throws
        /// KeyNotFoundException if any of the five is missing, and GetUInt32 throws if flags is
        /// negative, fractional or too large.
        /// </summary>
        public static FieldDialogueStyle Load(JsonElement source)
        {
            foreach (JsonProperty property in source.EnumerateObject())
                if (property.Name is not "x" and not "y" and not "width" and not "height" and not "flags")
                    throw new ArgumentException("Unknown dialogue-style component: " + property.Name);
            var style = new FieldDialogueStyle
            {
                X = source.GetProperty("x").GetDouble(), Y = source.GetProperty("y").GetDouble(),
                Width = source.GetProperty("width").GetDouble(), Height = source.GetProperty("height").GetDouble(),
                Flags = source.GetProperty("flags").GetUInt32()
            };
            // The check keeps non-finite values out of the integer casts in Measure.
            if (!double.IsFinite(style.X) || !double.IsFinite(style.Y) || !double.IsFinite(style.Width) || !double.IsFinite(style.Height))
                throw new ArgumentException("Dialogue style contains a nonfinite component.");
            return style;
        }
    }
    /// <summary>
    /// The width, height and line count that Measure settled on.
    /// </summary>
    public readonly record struct FieldDialogueMeasure(int Width, int Height, int Lines);

    /// <summary>
    /// Per-entity script registers. Flags0 bit 0 set disables the entity, which also turns off
    /// Collision, SurfaceEnabled, FollowPlayer and SurfacePushed.
    /// </summary>
    public sealed class ScriptEntityState : ActorPhysicsState
    {
        float _fixedFacing;
        public bool Initialized;
        public bool SurfaceContact, QueryVisible;
        public long UpdateTick;
        public int ScriptGeneration;
        public int InventorySlot, InventoryFree, ItemQuery, ItemCount, GoldOperand;
        public int PartyIdentity = 255, PartySlotIndex;
        public Vector3 QueryColor;
        public int QueryMaterial, QueryCoordinate, QueryTargetCoordinate, QueryValue, TurnAngle, TurnDirection, TurnClamp;
        uint _flags0;
        public uint Flags4;
        public double ForcedElevation;
        public double BaseHeight;
        public CharacterState Character;
        public Vector3 Destination;
        public int DestinationTicks;
        public FieldDialogueStyle Dialogue;
        /// <summary>
        /// The getter is true only when bits 0x01 and 0x80 are both clear, so setting true on a
        /// disabled entity still reads false. Setting null does nothing.
        /// </summary>
        public override bool? Collision { get => (Flags0 & 0x81) == 0; set { if (value != null) Flags0 = value.Value ? Flags0 & ~0x80u : Flags0 | 0x80u; } }
        /// <summary>
        /// Following needs a party identity other than 255, bit 0x1000000 set and bit 0 clear.
        /// </summary>
        public override bool FollowPlayer { get => PartyIdentity != 0xff && (Flags0 & 0x1000001) == 0x1000000; set => Flags0 = value ? Flags0 | 0x1000000 : Flags0 & ~0x1000000u; }
        /// <summary>
        /// The Flags4 test rejects only the pattern where bit 0x200 is set and 0x400 is clear:
        /// 0x600 or 0 pass, 0x200 does not.
        /// </summary>
        public override bool SurfacePushed => (Flags0 & 0x00010001) == 0 && (Flags4 & 0x00000600) != 0x00000200;
        public override bool SurfaceEnabled => (Flags0 & 1) == 0;
        public override float? FixedFacing
        {
            // The stored angle survives clearing; it is hidden until bit 0x8000 is set again.
            get => ((Flags0 & 0x8000) != 0) ? _fixedFacing : (float?)null;
            set { if (value.HasValue) { _fixedFacing = value.Value; Flags0 |= 0x8000; } else Flags0 &= ~0x8000u; }
        }
        public bool Enabled { get => (Flags0 & 1) == 0; set => Flags0 = value ? Flags0 & ~1u : Flags0 | 1; }
        /// <summary>
        /// Bit 0x800 is never kept in _flags0; it mirrors Jump.Active. Writing Flags0 with that bit
        /// starts or stops the jump, and reading it reports the live jump state.
        /// </summary>
        public uint Flags0 { get => (_flags0 & ~0x00000800u) | (Jump.Active ? 0x00000800u : 0u); set { _flags0 = value & ~0x00000800u; Jump.Active = (value & 0x00000800) != 0; } }
        /// <summary>
        /// Clears the script scratch registers. Flags0, Flags4, Dialogue, Initialized, UpdateTick
        /// and ScriptGeneration are left as they are. Bit 0x8000 is not cleared, so a set
        /// FixedFacing reads 0 afterwards.
        /// </summary>
        public void ResetScriptRegisters()
        {
            Jump = default;
            FollowSpacing = 10;
            _fixedFacing = 0;
            SurfaceContact = false;
            QueryVisible = false;
            Character = null;
            PartyIdentity = 255;
            Destination = default;
            DestinationTicks = 0;
            ForcedElevation = 0;
            BaseHeight = 0;
            InventorySlot = InventoryFree = ItemQuery = ItemCount = GoldOperand = PartySlotIndex = 0;
            QueryColor = default;
            QueryMaterial = QueryCoordinate = QueryTargetCoordinate = QueryValue = 0;
            TurnAngle = TurnDirection = TurnClamp = 0;
        }
    }
    /// <summary>
    /// By default an orbit step is a quarter-pi turn spread over 8 ticks.
    /// </summary>
    public sealed class FieldCameraOrbitControl { public bool Enabled; public float Step = MathF.PI / 4f; public int Ticks = 8; }
    public sealed class FieldInputState
    {
        public int Buttons, Accumulated, Pressed, Raw;
        public long Serial;
        public int FramePressed, FrameRepeat;
        public int PollCount;
        int _previousPoll, _repeatDelay, _framePressed, _frameRepeat;
        public int EnabledMask = 0xffff;
        public int MoveMask = 0xffff;
        public int FrameMask = 0xffff;

        /// <summary>
        /// Pressed gains bits that were 0 in the previous Raw, within EnabledMask, and is never
        /// cleared here. Serial rises whenever the enabled button set changes, so readers can spot
        /// a change by comparing serials.
        /// </summary>
        public void SetButtons(int raw) { int enabled = raw & EnabledMask; Pressed |= raw & ~Raw & EnabledMask; Raw = raw; if (Buttons != enabled) { Buttons = enabled; Serial++; } }

        /// <summary>
        /// Any new press restarts the repeat delay for all buttons. During the 32 polls from that
        /// press (press poll included), only fresh presses count as repeats. After that, held
        /// buttons repeat on polls where PollCount is a multiple of 4.
        /// </summary>
        public void Poll(int raw)
        {
            PollCount++;
            int pressed = raw & ~_previousPoll;
            _previousPoll = raw;
            if (pressed != 0) _repeatDelay = 0;
            int repeat = raw;
            if (_repeatDelay < 32) { _repeatDelay++; repeat = pressed; }
            else if ((PollCount & 3) != 0) repeat = pressed;
            // Results are ORed until BeginFrame, so several polls in one frame lose no presses.
            _framePressed |= pressed & EnabledMask;
            _frameRepeat |= repeat & EnabledMask;
            SetButtons(raw);
        }
        /// <summary>
        /// Resyncs to the held buttons without producing press or repeat edges, so the next Poll
        /// does not treat held buttons as new presses. Pressed is left as it is.
        /// </summary>
        public void Track(int raw) { _previousPoll = Raw = raw; int enabled = raw & EnabledMask; if (Buttons != enabled) { Buttons = enabled; Serial++; } }
        public void ResetQueue() => _framePressed = _frameRepeat = 0;

        /// <summary>
        /// The mask is taken from MoveMask at frame start. Latched edges outside it are dropped,
        /// not carried to a later frame.
        /// </summary>
        public void BeginFrame()
        {
            FrameMask = MoveMask;
            FramePressed = _framePressed & FrameMask;
            FrameRepeat = _frameRepeat & FrameMask;
            _framePressed = _frameRepeat = 0;
        }
    }
    public sealed record SavePromptQuestion(string[] Lines, string Left, string Right);
    public sealed record SavePromptPlan(SavePromptQuestion Question, SavePromptQuestion Confirmation)
    {
        /// <summary>
        /// At the question, left or cancel gives Cancelled and right asks to proceed. At the
        /// confirmation, only an uncancelled left gives Overwrite; anything else asks to proceed.
        /// Any other step throws.
        /// </summary>
        public static SavePromptStep Answer(SavePromptStep step, bool left, bool cancelled) => step switch
        {
            SavePromptStep.Question => left | cancelled ? SavePromptStep.Cancelled : SavePromptStep.ProceedRequested,
            SavePromptStep.Confirmation => left && !cancelled ? SavePromptStep.Overwrite : SavePromptStep.ProceedRequested,
            _ => throw new InvalidOperationException("The save prompt has already been answered.")
        };
    }

    public sealed class BramezoFieldState
    {
        public bool GearGraphics;
        public int GearGraphicsMode;
        public int PartyMoveInstant;
        public bool PartyActorsSuspended;
        public bool IdleMarksSuppressed;
        public int SurfacePushHeading;
        public int ControlsReversed;
        public int ClipX, ClipY;
        public int SurfacePushScale = 4096;
        public int GearShadowScale;
        /// <summary>
        /// The clip rectangle starts at the origin and covers 320 by 224 by default.
        /// </summary>
        public int ClipWidth = 320;
        public int ClipHeight = 224;
        public readonly ScriptEntityState[] Entities;
        public readonly ShopState Shop;
        public readonly GearShopState GearShop;
        public readonly PartyOrganizationState PartyOrganization;
        public readonly NameEntryState NameEntry;
        public bool MenuDisabled;
        public bool PlayerControlTick;
        public bool CompassHidden;
        public int PartyRevision;
        public int[] PartyDrawings => PartySpriteBanks.Drawings;
        public Field.FieldPartySpriteBanks PartySpriteBanks { get; set; } = new();
        public int MenuOverride { get => Menus.Override; set => Menus.Override = value; }
        /// <summary>
        /// Only the value 128 reads as a request; clearing writes 255.
        /// </summary>
        public bool MainMenuRequested { get => Menus.Request == 128; set => Menus.Request = value ? 128 : 255; }
        public WorldMapArrival? WorldMapArrival { get; internal set; }
        public WorldMapEncounters WorldMap { get; internal set; }
        public int MenuMode { get => Menus.Mode; set => Menus.Mode = value; }
        public readonly BattleEntryRegisters BattleEntry = new();
        public readonly ScriptVariables Variables = new(1024, 1024);
        /// <summary>
        /// Three slots, each starting at 255, the same value FollowPlayer treats as having no party
        /// identity.
        /// </summary>
        public readonly int[] PartyActors = [255, 255, 255];
        public readonly FieldInputState Input = new();
        public readonly FieldLaunchState Launch = new();
        public readonly Field.FieldCamera Camera = new();
        public readonly Field.FieldScreen Screen = new();
        public readonly Field.FieldControl Control = new();
        public readonly Field.FieldLighting Lighting = new();
        public readonly FieldCameraOrbitControl CameraOrbitControl = new();
        public Field.FieldEncounters RandomEncounters { get; set; } = new();
        /// <summary>
        /// Starts at -1, outside the range of Entities indices.
        /// </summary>
        public int ControlledEntity = -1;

        public bool EncountersEnabled = true;
        public readonly FieldTransitionState Transition = new();
        public readonly Field.FieldMovie ScriptMovie = new();
        public readonly Field.FieldPictures Pictures = new();
        public readonly Field.FieldParticles Particles = new();
        public readonly BattleHandoffState BattleHandoff = new();
        public readonly BattlingHandoffState Battling = new();
        public readonly Field.FieldMenus Menus = new();
        public readonly int FieldId;
        public bool MenuOpen;

        /// <summary>
        /// Returns null when an argument is outside its range (formation up to 0x7fff, the others
        /// up to 0xffff); the checks keep the int casts value-preserving. Returns false while a
        /// transition is not idle or a battle already exists; otherwise returns the handoff's
        /// answer. A resumed battle passes no return destination.
        /// </summary>
        public bool? RequestBattle(BramezoWorld world, long owner, long formation, bool resume, long returnField, long entry, in PresentationReceipt receipt, Action? returned = null, byte[]? encounters = null, bool starterMusic = false)
        {
            if (formation is < 0 or > 0x7fff || returnField is < 0 or > 0xffff || entry is < 0 or > 0xffff || owner is < 0 or > 0xffff) return null;
            if (Transition.Phase != FieldTransitionPhase.Idle || world.Battle != null) return false;
            return BattleHandoff.Request(new BattleHandoff((int)owner, (int)formation, resume, resume ? null : new FieldDestination((int)returnField, (int)entry), BattleEntry.Selected, encounters, starterMusic), receipt, returned);
        }

        /// <summary>
        /// The entity count must be 0..256. Without menu catalogs only PartyOrganization is built,
        /// so Shop, GearShop and NameEntry stay null.
        /// </summary>
        public BramezoFieldState(int field, int entities = 0, DiscMenuCatalogs? menus = null)
        {
            if (entities is < 0 or > 256) throw new ArgumentOutOfRangeException(nameof(entities));
            FieldId = field; Entities = new ScriptEntityState[entities];
            for (int i = 0; i < entities; i++) Entities[i] = new();
            if (menus == null) { PartyOrganization = new(null); return; }
            Shop = new(menus.Merchants);
            GearShop = new(menus.GearEquipment, menus.GearMerchants);
            NameEntry = new(menus.NameEntry);
            PartyOrganization = new(menus.CharacterNames);
        }

        public bool RequestTransition(BramezoWorld world, in FieldDestination destination, in PresentationReceipt receipt, int? playerDirection, int cameraDirection, bool approach, ScriptEntityState? body = null)
        {
            // Encounters and world variables are touched only after the transition object accepts
            // the request.
            if (!Transition.Request(in destination, in receipt, approach, body)) return false;
            EncountersEnabled = false;
            // Variable 4 gets the low 14 bits of this field id and variable 6 the low 3 bits of
            // any facing. Variable 18 is incremented on each accepted transition, and variable 2
            // gets the destination entry.
            world.Variables.Write(4, FieldId & 0x3fff);
            if (playerDirection is int facing) world.Variables.Write(6, facing & 7);
            world.Variables.Write(8, cameraDirection);
            world.Variables.Write(18, world.Variables.Read(18, false) + 1);
            world.Variables.Write(2, destination.Entry);
            return true;
        }
    }
}
