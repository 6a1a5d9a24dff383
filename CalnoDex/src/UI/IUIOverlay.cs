/*
 * Overlay that presents panel documents, hides, and raises ActionPressed with a string.
 */
namespace CalnoDex.UI;
public interface IUIOverlay
{
    bool Visible { get; set; } event Action<string>? ActionPressed;
    void Present(UIPanelDocument document);
    void Hide();
}
