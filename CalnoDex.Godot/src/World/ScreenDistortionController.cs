/*
 * Callback run when a screen distortion finishes, given only its receipt.
 */
namespace CalnoDex.World;

public delegate void ScreenDistortionCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt);
