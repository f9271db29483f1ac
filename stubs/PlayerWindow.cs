// Stand-in for the player's OS window and its message loop: not a window. Resize delivers a resize
// message, with the new client size, to every handler hooked to Resized.
using System;

public static class PlayerWindow
{
    public static event Action<int, int> Resized;

    public static void Resize(int width, int height)
    {
        Resized?.Invoke(width, height);
    }
}
