namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    /// <summary>
    /// The opcodes of the picture and record groups by name, in the interpreter's numbering: codes
    /// from 0x100 are the page after fe. Each stands where the opcode table gives the length its
    /// handler advances, beside the handlers of its group.
    /// </summary>
    private static class Op
    {
        // Pictures.
        public const int CopyImage = 0xE1;
        public const int StartStrips = 0xDA;
        public const int StripVelocity = 0x140;
        public const int TextureFile = 0x177;
        public const int Panorama = 0x180;
        public const int BackgroundAnchor = 0x181;
        public const int BackgroundGradient = 0x182;
        public const int ScreenPicture1 = 0x19B;
        public const int ScreenPicture2 = 0x19C;
        public const int ScreenPicture3 = 0x19D;
        public const int ObserverScreen = 0x1D1;
        public const int ScreenSprites = 0x1D4;
        public const int ParticlePage = 0x1D8;
        public const int PaletteRows = 0x1DD;
        public const int ShiftModelTexture = 0x1DE;
        public const int WideDisplay = 0x1DF;

        // Records.
        public const int GainEpSet = 0x7D;
        public const int GainEpAdd = 0x7E;
        public const int ClockSet = 0x94;
        public const int ClockMode = 0x95;
        public const int CharacterHp = 0x1B2;
        public const int CharacterEp = 0x1B3;
        public const int SavedYggdrasil = 0x1B9;
        public const int TravelFlags = 0x1BB;
        public const int AdvancedDeathblows = 0x1BE;
        public const int BattleRequest = 0x1BF;
        public const int BattlingResult = 0x1C0;
        public const int OverwriteCharacter = 0x1D0;
        public const int ThamesPosition = 0x1D5;
        public const int DriftState = 0x1D6;
        public const int RestoreCharacter = 0x1DB;
        public const int OverwriteGear = 0x1E1;
    }
}
