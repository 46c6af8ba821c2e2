// Example host: plays BepInEx, Unity and Valheim for the plug-in, a line of input a frame.
using System;
using System.Linq;
using System.Threading;
using BepInEx;
using CameraBasedAutoWalk;
using UnityEngine;

Hud.instance = new Hud();
var player = Player.m_localPlayer = new Player { m_lookDir = new Vector3(0f, 0f, 1f) };
var plugin = new Plugin();
plugin.SendMessage("Awake");
for (string line; (line = Console.ReadLine()) != null;)
{
    // The appended empty word lets a blank line or a missing argument read as "" without throwing.
    // A blank line then matches the known-word list and runs one idle frame.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append("").ToArray();
    var word = words[0];
    var frames = 1;
    if (word == "look") player.m_lookDir = new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
    else if (word == "menu") player.m_menuOpen = words[1] == "on";
    else if (word == "wait") frames = (int)(float.Parse(words[1]) * 50);
    else if (word == "key")
    {
        Input.KeysDown.Add(Enum.Parse<KeyCode>(words[1]));
        // Words after the key are held modifiers, and ^1 drops the appended empty word: "key F8
        // LeftShift" presses F8 with LeftShift held.
        Input.KeysHeld.UnionWith(words[2..^1].Select(Enum.Parse<KeyCode>));
    }
    else if (!"|autorun|attack|attackhold|secondaryhold|jump||".Contains($"|{word}|")) Console.WriteLine($"Unknown word: {word}");
    for (; frames > 0; frames--)
    {
        Thread.Sleep(word == "wait" ? 20 : 0);
        // Queued callbacks run before the plug-in's own Update in the same frame.
        ThreadingHelper.Instance.SendMessage("Update");
        player.SetControls(new Vector3(), word == "attack", word == "attackhold", false, word == "secondaryhold", false, false, word == "jump", false, false, word == "autorun", false);
        if (plugin.enabled) plugin.SendMessage("Update");
        Input.KeysDown.Clear();
        Input.KeysHeld.Clear();
    }
    Console.WriteLine($"auto-walk {(player.m_autoRun ? "on" : "off")}, move direction {player.m_moveDir}");
}
plugin.SendMessage("OnDestroy");
