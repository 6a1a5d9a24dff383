namespace CalnoDex.PS1;

/// <summary>Read-only access to a PlayStation data disc.</summary>
public interface IPS1Disc : IDisposable
{
    /// <summary>Path of the image being read.</summary>
    string ImagePath { get; }
    string SystemIdentifier { get; }
    string VolumeIdentifier { get; }
    /// <summary>Absolute sector of every file, keyed by path.</summary>
    IReadOnlyDictionary<string, long> Sectors { get; }
    /// <summary>Names of the files verified in this image.</summary>
    IReadOnlyCollection<string> VerifiedFiles { get; }
    /// <summary>2048-byte user data of one absolute sector.</summary>
    byte[] ReadSector(long lba);
    /// <summary>
    /// Maps an absolute sector back to a file path.
    /// </summary>
    string PathAt(long lba);
    byte[] ReadFile(string path);
    /// <summary>
    /// Writes a file into destination, where ReadFile returns it as an array.
    /// </summary>
    void CopyStream(string path, Stream destination);
}
