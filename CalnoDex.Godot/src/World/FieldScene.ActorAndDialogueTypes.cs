/*
 * Nested data types for FieldScene: per-actor walk, route and shape state, depth-cue material
 * bindings, dialogue wait records and model corner data. The record structs compare by value, so
 * two instances with the same fields are equal.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using CalnoDex.Flow;
using static Godot.BaseMaterial3D;
using static Godot.Mesh;

namespace CalnoDex.World
{
    /// <summary>
    /// Deterministic field renderer. It consumes immutable runtime objects and
    /// never writes through an object boundary, walk surface, or actor record.
    /// </summary>
    
    public partial class FieldScene : Node3D, IFieldPresentation
    {
        private sealed class ActorWalk
        {
            public Vector3 Destination;
            public float? Heading;
            public float FramesPerUnit;
            public float FramesPerTurn;
            public float TicksPerFrame;
            public int Phase;
        }

        private sealed class ActorRoute
        {
            public readonly List<Vector3> Points = [];
            public float Pace;
        }

        /// <summary>
        /// FIELD.BIN actor footer state, fully sampled from valid object-field bits.
        /// Sprite facing is evaluated after these angles and remains camera-dependent.
        /// </summary>
        public sealed class ActorShape
        {
            public Vector3 Angles;
            public Vector3 Scale = Vector3.One;

            /// <summary>
            /// In this declaration only ScaleTo gets the initializer; AnglesFrom, AnglesTo and
            /// ScaleFrom start as Vector3.Zero.
            /// </summary>
            internal Vector3 AnglesFrom, AnglesTo, ScaleFrom, ScaleTo = Vector3.One;
            internal int AnglesTick, AnglesTicks, ScaleTick, ScaleTicks;
            /// <summary>
            /// SwayTicksPerStep starts at 1 and SwayTicks at 0; the other counters start at zero.
            /// </summary>
            internal float SwayTicksPerStep = 1, SwayTicks;
            public int SwayPeriod, SwayCount;
            internal bool SwayFalling;

            /// <summary>
            /// Applies scale first, then the Euler rotation in XYZ order, then a yaw about Up. The
            /// yaw uses 4096 units per full turn, and SwayCount / 2 is integer division: SwayCount
            /// 5 gives 2, so the yaw is -2 × 2π/4096 ≈ -0.00307 rad.
            /// </summary>
            public Basis Body => new Basis(Vector3.Up, -SwayCount / 2 * 6.2831855f / 4096f) *
                Basis.FromEuler(Angles, EulerOrder.Xyz) *
                Basis.FromScale(Scale);
        }

        /// <summary>
        /// Links a source StandardMaterial3D to its depth-cue ShaderMaterial. Variant and Applied
        /// stay null until they are assigned.
        /// </summary>
        private sealed class DepthCueBinding
        {
            public required StandardMaterial3D Source;
            public required ShaderMaterial Cue;
            public required Material Override;
            public required Mesh Mesh;
            public DepthCueVariant? Variant;
            public DepthCueValues? Applied;
        }

        /// <summary>
        /// The blend, cull, depth-draw, linear and transparency settings, grouped as one value so
        /// that two variants can be compared by equality.
        /// </summary>
        private readonly record struct DepthCueVariant(
            BlendModeEnum Blend,
            CullModeEnum Cull,
            DepthDrawModeEnum Depth,
            bool Linear,
            TransparencyEnum Cut
        );

        private readonly record struct DepthCueValues(
            Texture2D Texture,
            Color Albedo,
            Vector3 Uv1Offset,
            Vector3 Uv1Scale,
            float Scissor,
            Vector3 Near,
            Vector3 Far,
            float Bias,
            float Scale);

        /// <summary>
        /// Order is a long value kept with the receipt and its completion callback.
        /// </summary>
        private readonly record struct DialogueWait(
            PresentationReceipt Receipt,
            DialogueCompletion Completed,
            long Order);

        private readonly record struct CompletedDialogue(DialogueWait Wait, DialogueAnswer Answer);

        private readonly record struct ModelCorner(
            int Vertex,
            Vector2 Uv,
            Color Color,
            Vector3 Normal = default,
            Vector3 Light = default,
            ModelOrderCorners Order = default);
    }
}
