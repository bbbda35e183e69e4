/*
 * An immutable text style that bundles a colour, a face from a one-value enum, one of two sizes
 * and a bold flag, all set by the constructor.
 */
using Microsoft.Xna.Framework;

namespace ObraDex.Admin;

/// <summary>
/// A text style: colour, face and size.
/// </summary>
public class Font
{
    public enum Type { arial }

    public enum Size { SIZE_S, SIZE_M }

    public Color Color { get; }
    public Type Face { get; }
    public Size FontSize { get; }
    public bool Bold { get; }

    public Font(Color color, Type face, Size size, bool bold)
    {
        Color = color;
        Face = face;
        FontSize = size;
        Bold = bold;
    }
}
