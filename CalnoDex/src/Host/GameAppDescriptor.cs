/*
 * Immutable per-game configuration: window title, install and file-dialog text, control action and
 * label arrays, required native class names, virtual resolution defaulting to 512 by 448, disc
 * count defaulting to one, and optional disallowed extension and digest sets.
 */
namespace CalnoDex.Host;

/// <summary>
/// Record equality compares the array and set members by reference, so two descriptors with equal
/// contents can still differ.
/// </summary>
public sealed record GameAppDescriptor(
    string Title,
    string LegacyAppDataName,
    string DefaultInstallSubdir,
    string InstallPrompt,
    string FileFilter,
    string FileDialogTitle,
    int SettingsOriginalFrameRate,
    string SettingsFooterNote,
    string[] ControlActions,
    string[] ControlLabels,
    string RequiredNativeClass,
    int VirtualWidth = 512,
    int VirtualHeight = 448,
    int DiscCount = 1,
    string[]? DiscLabels = null,
    string[]? ExtraNativeClasses = null,
    IReadOnlySet<string>? DisallowedExtensions = null,
    IReadOnlySet<string>? DisallowedDigests = null,
    bool StageSquarePixels = false);
