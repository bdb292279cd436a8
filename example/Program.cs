// The host's part, as BepInEx and the game would do it: loads the plug-in, sets the game's cursor once, then runs
// frames about 60 times a second until Enter is pressed or input ends.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BetterMouseCursor;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static void Main(string[] args)
    {
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Mouse.current = new Mouse();

        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        SceneManager.LoadScene("Menu");
        Rumble.SetCursor();

        Thread input = new Thread(() => Console.In.ReadLine()) { IsBackground = true };
        input.Start();
        while (input.IsAlive)
        {
            Engine.RunFrame();
            Thread.Sleep(16);
        }
    }
}
