/*
 * Patches Player.SetControls with Harmony so auto-walk can follow the camera and, if the setting
 * allows, keep going through attack inputs. Awake binds three settings, applies the patches and
 * starts the config watcher; if any of these steps fails, it unpatches and disables the component.
 * The transpiler filters the inputs that cancel auto-walk, and the postfix replaces the move
 * direction with the flattened look direction. Each frame, Update runs any pending config reload
 * and handles the toggle key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CameraBasedAutoWalk
{
    [BepInPlugin(PluginId, "Camera Based Auto Walk", "1.1.0")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "local.camerabasedautowalk";
        /// <summary>
        /// Awake refuses to load when this lookup is null, because CanSteer invokes it without a
        /// check.
        /// </summary>
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static ConfigEntry<bool> cameraSteering;
        private static ConfigEntry<bool> attacksStopAutoWalk;
        private ConfigEntry<KeyboardShortcut> toggleKey;
        private HarmonyLib.Harmony harmony;

        private void Awake()
        {
            cameraSteering = Config.Bind("General", "CameraSteering", true, "Make auto-walk follow the camera. The toggle key changes and saves this setting.");
            attacksStopAutoWalk = Config.Bind("General", "AttacksStopAutoWalk", true, "Stop auto-walk when attacking. Changes apply immediately; false allows attacking while auto-walking.");
            toggleKey = Config.Bind("Controls", "ToggleKey", new KeyboardShortcut(KeyCode.F8), "Toggle camera steering during gameplay. Supports modifier keys; None disables the shortcut.");
            harmony = new HarmonyLib.Harmony(PluginId);
            try
            {
                if (TakeInput == null) throw new MissingMethodException("Player.TakeInput");
                harmony.PatchAll(typeof(Plugin).Assembly);
                StartConfigWatcher();
                Logger.LogInfo("Camera Based Auto Walk loaded.");
            }
            catch (Exception e)
            {
                // Undoes any patches PatchAll had already applied. Disabling the component stops
                // Update from running.
                harmony.UnpatchSelf();
                enabled = false;
                Logger.LogError("Camera Based Auto Walk disabled: " + e);
            }
        }

        /// <summary>
        /// Shared gate for camera steering and the toggle key. The checks short-circuit left to
        /// right, so the reflective TakeInput call runs only after every cheaper check has passed,
        /// and never on a null player.
        /// </summary>
        private static bool CanSteer(Player player)
        {
            return player != null
                && player == Player.m_localPlayer
                && Application.isFocused
                && Hud.instance
                && !player.IsAttached()
                && player.GetDoodadController() == null
                && (bool)TakeInput.Invoke(player, null);
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class AutoWalkDirection
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = new List<CodeInstruction>(instructions);
                int expressionStart = -1, assignment = -1;
                // Finds the OR chain arg2 | arg8 | arg12 | arg9, which comes before the m_autoRun
                // store located below. A second match throws rather than guessing which chain to
                // patch.
                for (int i = 0; i + 6 < code.Count; i++)
                    if (code[i].IsLdarg(2) && code[i + 1].IsLdarg(8) && code[i + 2].opcode == OpCodes.Or
                        && code[i + 3].IsLdarg(12) && code[i + 4].opcode == OpCodes.Or
                        && code[i + 5].IsLdarg(9) && code[i + 6].opcode == OpCodes.Or)
                        expressionStart = expressionStart < 0 ? i
                            : throw new InvalidOperationException("Ambiguous auto-walk cancellation expression.");
                if (expressionStart < 0) throw new MissingMethodException("Auto-walk cancellation expression not found.");
                // The first this.m_autoRun = false store after the chain marks the end of the
                // region to patch.
                for (int i = expressionStart; i + 2 < code.Count; i++)
                    if (code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].opcode == OpCodes.Ldc_I4_0
                        && code[i + 2].StoresField(AccessTools.Field(typeof(Player), "m_autoRun")))
                    { assignment = i; break; }
                if (assignment < 0) throw new MissingMethodException("Auto-walk cancellation assignment not found.");
                int patches = 0;
                var method = AccessTools.Method(typeof(AutoWalkDirection), nameof(ShouldCancelForAttack));
                // Walks backwards so that inserting after index i never shifts instructions not
                // yet visited. Each load of argument 2, 3 or 5 is followed by this plus a call to
                // ShouldCancelForAttack, which replaces that bool with a filtered one. Exactly
                // three such loads are expected.
                for (int i = assignment - 1; i >= expressionStart; i--)
                    if (code[i].IsLdarg(2) || code[i].IsLdarg(3) || code[i].IsLdarg(5))
                    { code.InsertRange(i + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, method) }); patches++; }
                if (patches != 3) throw new InvalidOperationException("Unexpected auto-walk attack conditions.");
                return code;
            }

            private static bool ShouldCancelForAttack(bool attack, Player player)
            {
                // Loads for any player other than the local one keep their value. For the local
                // player, the setting decides, so with AttacksStopAutoWalk false a pressed attack
                // becomes false here.
                return attack && (player != Player.m_localPlayer || attacksStopAutoWalk.Value);
            }

            [HarmonyPostfix]
            private static void Postfix(Player __instance, bool ___m_autoRun, Vector3 ___m_lookDir, ref Vector3 ___m_moveDir)
            {
                if (!cameraSteering.Value || !___m_autoRun || !CanSteer(__instance)) return;
                var direction = ___m_lookDir;
                direction.y = 0f;
                if (direction.sqrMagnitude > .0001f) ___m_moveDir = direction.normalized;
            }
        }

        private void Update()
        {
            // Reloads are polled here so that they run on the main thread once the watcher's delay
            // has passed.
            ReloadConfig();
            if (!toggleKey.Value.IsDown() || !CanSteer(Player.m_localPlayer)) return;
            cameraSteering.Value = !cameraSteering.Value;
            // Saving writes the file, which the watcher reports, so the saved value is reloaded a
            // quarter second later.
            Config.Save();
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"Auto-walk camera steering: {(cameraSteering.Value ? "On" : "Off")}");
        }

        private void OnDestroy()
        {
            configWatcher?.Dispose();
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Reload state shared with the watcher handlers: whether a reload is due, the realtime
        /// before which it waits, and the count of consecutive failed attempts.
        /// </summary>
        private bool configReloadPending;
        private float configReloadAfter;
        private int configReloadRetries;

        private void ReloadConfig()
        {
            if (!configReloadPending || Time.realtimeSinceStartup < configReloadAfter) return;
            // The flag is cleared before reloading, so a failed attempt is retried only if
            // RetryConfigReload sets the flag again.
            configReloadPending = false;
            try
            {
                // A missing file is handled like an IO error so that it goes through the retry
                // path instead of reaching Reload.
                if (!System.IO.File.Exists(Config.ConfigFilePath))
                    throw new System.IO.IOException("Config temporarily missing.");
                Config.Reload();
                Logger.LogInfo("Auto-walk config reloaded.");
            }
            catch (System.IO.IOException error) { RetryConfigReload(error); }
            catch (UnauthorizedAccessException error) { RetryConfigReload(error); }
        }
    }
}
