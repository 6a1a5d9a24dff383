/*
 * Two menus driven by input codes. FileScreenState is a wrapping list of two or three options.
 * FileSaveChoice walks a save through picking a position on one of two card ports, a yes/no
 * question, a timed writing phase and a finished message. Frame advances its timers, and Press
 * applies codes only once the current message has opened.
 */
namespace Bramezo;

public sealed class FileScreenState
{
    public bool IsOpen { get; private set; }
    public int Count { get; private set; }
    public int Cursor { get; private set; }
    public FileOption Option => (FileOption)Cursor;
    /// <summary>
    /// A nonzero low byte of RequestMode gives three options with the cursor on the last one;
    /// otherwise there are two options with the cursor on the second.
    /// </summary>
    public bool Open(MainMenuState menu) { if (IsOpen || !menu.IsOpen) return false; bool hasCards = (menu.RequestMode & 255) != 0; Count = hasCards ? 3 : 2; Cursor = hasCards ? 2 : 1; IsOpen = true; return true; }
    /// <summary>
    /// Codes 1 and 3 wrap; codes 4 and 5 both close the menu.
    /// </summary>
    public FileScreenResult Press(int code) { if (!IsOpen) return FileScreenResult.None; switch (code) { case 1: Cursor = Cursor == 0 ? Count - 1 : Cursor - 1; return FileScreenResult.Moved; case 3: Cursor = Cursor + 1 >= Count ? 0 : Cursor + 1; return FileScreenResult.Moved; case 4: IsOpen = false; return FileScreenResult.Chosen; case 5: IsOpen = false; return FileScreenResult.Closed; } return FileScreenResult.None; }
}

public sealed class FileSaveChoice
{
    public const int Positions = 30, CardPositions = 15, BlocksPerCard = 16, Free = 255, FreeQuestion = 95,
        OverwriteQuestion = 56, SavingMessage = 50, FinishedMessage = 92, FinishedFrames = 180;
    private readonly bool[] _cards;
    private readonly int[] _files;
    private int _idle;

    public FileSaveStage Stage { get; private set; }
    public int Position { get; private set; }
    public bool Yes { get; private set; }
    public int MessageShown { get; private set; }
    /// <summary>
    /// With no message there is nothing to wait for; otherwise input is held for 8 frames after the
    /// message changes.
    /// </summary>
    public bool MessageOpen => Message < 0 || MessageShown >= MessageOpening;
    public void Frame()
    {
        // Tracking on both sides of the increment restarts the count when reaching the writing
        // limit changes the message.
        Track();
        MessageShown++;
        if (Stage == FileSaveStage.Writing && ++WritingShown >= WritingFrames) { Stage = FileSaveStage.Finished; _idle = 0; }
        Track();
    }
    public int WritingShown { get; private set; }
    /// <summary>
    /// Gives 256 outside Writing and -1 for the first 10 frames, then 8 per frame: WritingShown 20
    /// gives 80, and the last frame, 41, gives 248.
    /// </summary>
    public int WritingFill
        => Stage != FileSaveStage.Writing ? 256
            : WritingShown < WritingProgressFrom ? -1
            : (WritingShown - WritingProgressFrom) * WritingFillStep;
    public const int MessageOpening = 8;
    public const int WritingFrames = 42;
    public const int WritingProgressFrom = 10;
    public const int WritingFillStep = 8;

    private void Track() { if (Message != _message) { _message = Message; MessageShown = 0; } }
    private int _message = -1;

    public FileSaveChoice(ReadOnlySpan<bool> cards, ReadOnlySpan<int> files)
    {
        if (cards.Length != 2 || files.Length != 2)
            throw new ArgumentException("File / Save chooses over the two card ports.");
        _cards = cards.ToArray();
        _files = files.ToArray();
        for (int card = 0; card < 2; card++)
            if ((uint)_files[card] > BlocksPerCard - 1 || !_cards[card] && _files[card] != 0)
                throw new ArgumentException($"Card {card + 1} cannot hold {_files[card]} files.");
    }

    public bool Open()
    {
        for (int position = 0; position < Positions; position++)
            if (_cards[position / CardPositions]) { Position = position; Stage = FileSaveStage.Blocks; Yes = false; return true; }
        return false;
    }

    /// <summary>
    /// Positions on card 2 skip block 15, so positions 15 to 29 map to blocks 16 to 30; position 17
    /// is block 18, card 2 entry 2.
    /// </summary>
    public static int Block(int position) => position >= CardPositions ? position + 1 : position;

    public int FileAt(int block)
    {
        int card = block / BlocksPerCard, entry = block % BlocksPerCard;
        // An occupied block returns its own index; entries past the card's file count read as
        // Free.
        return card >= 2 || !_cards[card] || entry >= _files[card] ? Free : card * BlocksPerCard + entry;
    }

    public bool CardPresent(int card) => _cards[card];

    public int ChosenFile => FileAt(Block(Position));
    /// <summary>
    /// The saving message shows only on writing frames 1 to 40, so it appears after the stage
    /// starts and clears before it ends.
    /// </summary>
    public int Message => Stage switch
    {
        FileSaveStage.Question => ChosenFile == Free ? FreeQuestion : OverwriteQuestion,
        FileSaveStage.Writing when WritingShown is >= 1 and < WritingFrames - 1 => SavingMessage,
        FileSaveStage.Finished => FinishedMessage,
        _ => -1,
    };

    public FileSaveResult Press(int code)
    {
        Track();
        if (!MessageOpen) return FileSaveResult.None;
        var result = Step(code);
        Track();
        return result;
    }

    private FileSaveResult Step(int code)
    {
        switch (Stage)
        {
            case FileSaveStage.Blocks:
            {
                // Codes 0 and 2 step by 3 and codes 1 and 3 step by 1; a move out of range or onto
                // an absent card is dropped but still reports Moved.
                int next = code switch { 0 => Position + 3, 1 => Position + 1, 2 => Position - 3, 3 => Position - 1, _ => -1 };
                if (code is >= 0 and <= 3)
                {
                    if (next is < Positions and >= 0 && _cards[next / CardPositions]) Position = next;
                    return FileSaveResult.Moved;
                }
                if (code == 5) { Stage = FileSaveStage.Done; return FileSaveResult.Cancelled; }
                if (code != 4) return FileSaveResult.None;
                Stage = FileSaveStage.Question; Yes = false;
                return FileSaveResult.Moved;
            }
            case FileSaveStage.Question:
                if (code == 2) { Yes = true; return FileSaveResult.Moved; }
                if (code == 0) { Yes = false; return FileSaveResult.Moved; }
                // Cancel forces No, so both 5 and a confirm on No return to the blocks; a confirm
                // on Yes enters Writing and returns Write for the caller to perform.
                if (code == 5) Yes = false;
                if (code is not (4 or 5)) return FileSaveResult.None;
                if (!Yes) { Stage = FileSaveStage.Blocks; return FileSaveResult.Moved; }
                Stage = FileSaveStage.Writing; WritingShown = 0;
                return FileSaveResult.Write;
            case FileSaveStage.Finished:
                // Code 8 counts idle presses; 180 of them, or any other code, closes the menu.
                if (code == 8 && ++_idle < FinishedFrames) return FileSaveResult.None;
                Stage = FileSaveStage.Done;
                return FileSaveResult.Closed;
            default: return FileSaveResult.None;
        }
    }

    public void Written()
    {
        // Lets the caller end Writing as soon as the write completes; it throws in any other
        // stage.
        if (Stage != FileSaveStage.Writing) throw new InvalidOperationException("Nothing is being written.");
        Stage = FileSaveStage.Finished; _idle = 0; Track();
    }
}
