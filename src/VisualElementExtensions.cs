using Microsoft.Maui.Graphics;

namespace BlockBlockGoose;

/// <summary>
/// Extension methods for VisualElement.
/// </summary>
internal static class VisualElementExtensions
{
    /// <summary>
    /// Gets the absolute position of a VisualElement relative to another element.
    /// </summary>
    /// <param name="element">The element to get the position for.</param>
    /// <param name="relativeTo">The element to calculate relative position to.</param>
    /// <returns>The absolute position.</returns>
    public static Point GetAbsolutePosition(this VisualElement element, VisualElement relativeTo)
    {
        var x = 0.0;
        var y = 0.0;

        // The walk sums each element's X and Y offset from its parent. It stops at relativeTo,
        // which adds no offset of its own, or at the first non-VisualElement parent.
        Element? current = element;
        while (current is VisualElement visualElement && current != relativeTo)
        {
            x += visualElement.X;
            y += visualElement.Y;
            current = visualElement.Parent;
        }

        // If relativeTo is not an ancestor, the sum runs to the root.
        return new Point(x, y);
    }
}
