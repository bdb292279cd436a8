// Stand-in for the game's own classes that the plug-in names or patches: its mod attribute, Rumble.SetCursor and
// PlayerInput.WarpCursorPosition. NoInlining keeps the JIT from inlining them past a Harmony patch.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum ModFlags
{
    ClientOnly = 1
}

[AttributeUsage(AttributeTargets.Class)]
public class MycoModAttribute : Attribute
{
    public MycoModAttribute(string incompatibleMods, ModFlags flags)
    {
    }
}

public static class Rumble
{
    private static Texture2D gameCursor;

    /// <summary>Sets the game's own hardware cursor, an opaque white square.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCursor()
    {
        if (gameCursor == null)
        {
            gameCursor = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            gameCursor.SetPixels32(Array.ConvertAll(new int[256], i => new Color32(255, 255, 255, 255)));
        }
        Cursor.SetCursor(gameCursor, Vector2.zero, CursorMode.Auto);
    }
}

public static class PlayerInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WarpCursorPosition(Vector2 screenPosition)
    {
        if (Mouse.current != null) Mouse.current.WarpCursorPosition(screenPosition);
    }
}
