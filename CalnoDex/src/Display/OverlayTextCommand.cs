/*
 * Immutable overlay text record: font, content, position, size, colour and alignment flags.
 */
namespace CalnoDex.Display;

using System.Numerics;

using CalnoDex.Imaging;

public sealed record OverlayTextCommand(
	string FontId,
	string Text,
	float X,
	float Y,
	float Size,
	Rgba32 Colour,
	bool RightAlign = false,
	bool CenterAlign = false
) : OverlayCommand;
