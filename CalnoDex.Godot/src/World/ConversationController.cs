/*
 * Callback run when a dialogue finishes, given its receipt and the dialogue answer.
 */
namespace CalnoDex.World;

public delegate void DialogueCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    in DialogueAnswer answer);
