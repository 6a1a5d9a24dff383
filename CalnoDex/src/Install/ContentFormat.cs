/*
 * Enumerates the content kinds known to install code, stored as bytes.
 */
namespace CalnoDex.Install;
public enum ContentFormat : byte {
    Picture,Video,Audio,Replacements,File
}
