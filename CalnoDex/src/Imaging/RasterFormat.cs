namespace CalnoDex.Imaging;

/// <summary>Supported immutable imaging layouts.</summary>
public enum RasterFormat { Rgba8 = 0, Luminance8 = 1 }
