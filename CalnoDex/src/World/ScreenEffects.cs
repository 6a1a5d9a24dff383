namespace CalnoDex.World;
/// <summary>The three channel operations defined for authored screen fades.</summary>
public enum ScreenFadeMode : byte { Mix, Subtract, Add }
/// <summary>The blend functions available to persistent screen pictures.</summary>
public enum ScreenPictureBlend : byte { Over, AddUntilFull, QuarterAdd, Wipe }
/// <summary>The blend operations used by authored layer animations.</summary>
public enum ScreenEchoBlend : byte { Half, Add, Subtract, QuarterAdd }
