namespace BetterMouseCursor
{
    internal static class CursorData_Normal
    {
        // Blank placeholder for the built-in "Default" arrow art: 64×64 RGBA32, every pixel transparent.
        internal static readonly byte[] RawPixels = new byte[64 * 64 * 4];
    }
}
