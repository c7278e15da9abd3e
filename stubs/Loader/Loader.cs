/*
 * Stand-in for the BepInEx loader's part in starting the plug-in: it adds the plug-in's component
 * to a game object, which runs its Awake, lets the game reach its title, then turns the stand-in
 * engine's frame loop. Each typed line is a key to press (F5, J, Escape, ...), "host" to start a
 * hosted world, or "quit".
 */
using System;
using KingFishersIslandTools.Core;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Loader
{
    private const string Viewer = "King Fisher's Island Tools Options Viewer";

    private static void Main()
    {
        new GameObject("BepInEx_Manager").AddComponent<IslandPlugin>();
        Game.Title();
        Loop.Run(2);
        Console.WriteLine("Type a key name to press it, \"host\" to start a hosted world, or \"quit\".");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            line = line.Trim();
            if (line == "host")
            {
                Game.Host(76561190000000001UL, "Host");
            }
            else if (Enum.TryParse(line, true, out Key key) && key != Key.None)
            {
                Keyboard.current.Press(key);
                Loop.Tick();
                Keyboard.current.Release(key);
            }
            else
            {
                Console.WriteLine("Unknown line: " + line);
                continue;
            }
            Loop.Run(30);
            Console.WriteLine("Options Viewer " + (GameObject.Find(Viewer) != null ? "open" : "shut"));
        }
    }
}
