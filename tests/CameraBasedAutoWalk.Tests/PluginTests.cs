/*
 * Runs the example host's entry point in-process, feeding it a Script of input lines and Action
 * steps through Console.In and capturing everything it prints in a StringWriter. Each test starts
 * with the config file deleted. Later Run calls in the same test reuse that file, the same log and
 * static game state such as Player.m_localPlayer. Run returns the whole log so far, so EndsWith
 * checks the last status line the host printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Runs the example host, which loads the real Plugin, on input lines and test steps.
public sealed class PluginTests
{
    /// <summary>
    /// Ahead is the start direction: look (0,0,1) flattened and normalised stays (0,0,1).
    /// </summary>
    private const string ConfigPath = "BepInEx/config/local.camerabasedautowalk.cfg", Ahead = "move direction (0.00, 0.00, 1.00)";
    private readonly StringWriter log = new StringWriter();

    public PluginTests()
    {
        Console.SetOut(log);
        Directory.CreateDirectory("BepInEx/config");
        // With no file, the first Bind of each setting keeps its default and writes it out.
        File.Delete(ConfigPath);
    }

    private string Run(params object[] steps)
    {
        Console.SetIn(new Script(steps));
        Assembly.Load("ExampleHost").EntryPoint.Invoke(null, new object[] { new string[0] });
        return log.ToString().TrimEnd();
    }

    [Fact]
    public void LoadWritesTheThreeSettingsAtTheirDefaults()
    {
        Assert.Contains("Camera Based Auto Walk loaded.", Run());
        Assert.Matches("CameraSteering = True[^=]*AttacksStopAutoWalk = True[^=]*ToggleKey = F8", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AutoWalkFollowsTheFlattenedCamera()
    {
        // The expected direction is look (3,5,4) with y dropped to (3,0,4), then divided by its
        // length 5. With a menu open it stays at the direction set when auto-walk began.
        Assert.EndsWith("auto-walk on, move direction (0.60, 0.00, 0.80)", Run("autorun", "look 3 5 4"));
        Assert.EndsWith(Ahead, Run("autorun", "menu on", "look 3 5 4"));
    }

    [Fact]
    public void AttacksStopAutoWalkAsTheSettingSays()
    {
        Assert.EndsWith("off, " + Ahead, Run("autorun", "attack"));
        File.WriteAllText(ConfigPath, "[General]\nAttacksStopAutoWalk = false");
        // With the setting off, attacks and held attacks keep auto-walk on, but jump on the next
        // line still stops it.
        Assert.EndsWith("on, " + Ahead, Run("autorun", "attack", "attackhold", "secondaryhold"));
        Assert.EndsWith("off, " + Ahead, Run("autorun", "jump"));
        Action another = () => Player.m_localPlayer = new Player();
        // The host keeps its own player while m_localPlayer now points elsewhere. The test expects
        // an attack to stop auto-walk on the host's player despite the setting.
        Assert.EndsWith("off, " + Ahead, Run("autorun", another, "attack"));
    }

    [Fact]
    public void ToggleKeyTurnsSteeringOffSavesItAndSaysSo()
    {
        // While a menu is open, F8 brings no steering message.
        Assert.DoesNotContain("steering", Run("menu on", "key F8"));
        Assert.EndsWith(Ahead, Run("autorun", "key F8", "look 3 5 4"));
        Assert.Contains("[TopLeft] Auto-walk camera steering: Off", log.ToString());
        Assert.Contains("CameraSteering = False", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AnEditOnDiskTakesEffectAndAMissingFileIsWarnedAboutAfterFiveRetries()
    {
        Action edit = () => File.WriteAllText(ConfigPath, "[General]\nCameraSteering = false");
        // The edit comes 0.4 s in, and the following second lets the reload reach the host's frame
        // loop through ThreadingHelper's queue.
        Assert.EndsWith(Ahead, Run("wait 0.4", edit, "wait 1", "autorun", "look 3 5 4"));
        Action delete = () => File.Delete(ConfigPath), noWarningYet = () => Assert.DoesNotContain("reload failed", log.ToString());
        // The warning must not be logged 2.4 s after the delete, but must be one second later.
        Assert.Contains("Config reload failed; save again to retry", Run(delete, "wait 2.4", noWarningYet, "wait 1"));
    }

    [Fact]
    public void UnloadRemovesThePatches()
    {
        File.WriteAllText(ConfigPath, "[General]\nAttacksStopAutoWalk = false");
        Run("autorun");
        // Run ends with OnDestroy, so an attack here stops auto-walk even though the file says
        // attacks should not.
        Player.m_localPlayer.SetControls(new Vector3(), true, false, false, false, false, false, false, false, false, false, false);
        Assert.False(Player.m_localPlayer.m_autoRun);
    }

    // Runs the steps before each line that it hands the host.
    private sealed class Script : TextReader
    {
        private readonly Queue<object> steps;

        public Script(object[] steps) => this.steps = new Queue<object>(steps);

        public override string ReadLine()
        {
            if (!steps.TryDequeue(out var step)) return null;
            if (step is Action action) action();
            // An Action is not handed over as a line: the next string is read instead, or null at
            // the end, which ends the host's loop.
            return step as string ?? ReadLine();
        }
    }
}
