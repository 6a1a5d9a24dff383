using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;


namespace Bramezo.Disc;

/**
<summary>
A upload of a sprite on the memory.
</summary>
<param name="X" example="0">the X position to store sprite date on VRAM</param>
<param name="Y" example="0">the Y position to store sprite date on VRAM</param>
<param name="Width" example="128">the width of the sprite in pixel</param>
<param name="Height" example="224">the height of the sprite in pixel</param>
<param name="Words" example="Array.Empty&lt;ushort>()">pixel data of the sprite</param>
*/
public readonly record struct SpriteUpload (
    int X, int Y, int Width, int Height, ushort[] Words
)
;

/**
<summary>
Location where to place a sprite.
</summary>
<param name="Origin">XY for a mesh's position</param>
<param name="Clut">XY of the CLUT</param>
*/
public readonly record struct SpritePlace (
    (int X, int Y) Origin, (int X, int Y) Clut
)
;

/**
<summary>
Layer to which a sprite should be drawn.
</summary>
<param name="SubgroupMask">main/subgroup bit flags</param>
<param name="Secondary">whether to draw this layer above or below the main vertex buffer</param>
<param name="DepthAnchor">bias added to the mesh's position for sorting</param>
<param name="DepthBias">bias added onto the mesh's depth, normalized from 0 to 1</param>
*/
public sealed record SpriteDrawingLayer (
    int SubgroupMask, bool Secondary, double[] DepthAnchor, double DepthBias
)
;

/**
<summary>
A sprite's layering configuration.
</summary>
<param name="Animations">indices of animations for which this configuration should be applied</param>
<param name="Layers">layers with draw order including for secondary ones</param>
<param name="Latent">whether this configuration may be enabled without any main counterpart</param>
*/
public sealed record SpriteLayering (
    IReadOnlyList<int> Animations,
    IReadOnlyList<SpriteDrawingLayer> Layers, bool Latent = false
)
{
//
// CONSTANTS
//

//
// SPECIAL
//

    // nudge player model away to avoid co-planar flickering
    public static readonly SpriteLayering FieldSpecial = new ([32, 33], [
        new (16, false, [ 0, 0, 0 ], 4),
        new ( 8, true , [ 0, -3.515625, 0 ], -0.5)
    ]);

}

/**
<summary>
A sprite's presentation configuration.
</summary>
<param name="ViewAxis">axis along which the sprite is viewed</param>
<param name="MirrorPositive">whether "right" is right or left</param>
<param name="Layering">respective overrides to positional parameters</param>
*/
public sealed record SpritePresentation (
    string ViewAxis = "camera", bool MirrorPositive = false, SpriteLayering Layering = null
)
;
