/*
 * Keeps at most one open diagnostic record at a time. Begin opens it, numbers the attempt per
 * scene name and stores watch predicates. Each Tick raises the player count, marks watches that
 * have turned true and polls the ending callback, and End writes one summary line and clears the
 * state. All state is static, and a _start of -1 means no record is open. Most logging depends on
 * the config toggle, which counts as on until Bind has run; warnings are written regardless,
 * tagged host or guest.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
namespace VendavelRising
{
    internal static class SceneLog
    {
        internal static ConfigEntry<bool> Enabled;

        private static Func<string> _ending;

        /// <summary>
        /// Attempt count per scene name, kept across records for the life of the process, so a
        /// second Begin for the same scene logs attempt 2.
        /// </summary>
        private static readonly Dictionary<string, int> Attempts = new Dictionary<string, int>();

        /// <summary>
        /// Marks keeps formatted step lines in order; Marked holds the step names, so each step is
        /// recorded once per record.
        /// </summary>
        private static readonly List<string> Marks = new List<string>();

        private static readonly HashSet<string> Marked = new HashSet<string>();

        private static readonly List<KeyValuePair<string, Func<bool>>> Watches = new List<KeyValuePair<string, Func<bool>>>();

        private static string _scene;

        private static float _start = -1f;

        private static int _attempt;

        private static string _screen = "[HOST]";

        /// <summary>
        /// Highest player count seen during the record, raised by Tick.
        /// </summary>
        private static int _maxPlayers;

        /// <summary>
        /// Cached after the first RaidMode call; null until then.
        /// </summary>
        private static bool? _raidMode;

        private static bool On
        {
            get
            {
                if (Enabled != null)
                {
                    return Enabled.Value;
                }
                return true;
            }
        }

        internal static string Screen
        {
            get
            {
                // Only a non-master client in a room is a guest; offline play counts as host.
                if (!PhotonNetwork.isNonMasterClientInRoom)
                {
                    return "[HOST]";
                }
                return "[GUEST]";
            }
        }

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Diagnostics", "Scene diagnostics", true, "Writes each Vendavel Rising encounter's steps, timings and outcome to BepInEx\\LogOutput.log, so a bug report can be read (alpha). Warnings about faults are written either way.");
        }

        internal static bool IsOpen(string scene)
        {
            if (_start >= 0f)
            {
                return _scene == scene;
            }
            return false;
        }

        internal static void Begin(string scene, Func<string> ending, params KeyValuePair<string, Func<bool>>[] watches)
        {
            // A second Begin for the open scene is ignored and keeps its attempt number and start
            // time.
            if (IsOpen(scene))
            {
                return;
            }
            if (_start >= 0f)
            {
                // Beginning another scene first closes the open record, with the outcome "left
                // for" plus the new scene.
                End("left for " + scene);
            }
            Attempts.TryGetValue(scene, out var previous);
            _attempt = previous + 1;
            Attempts[scene] = _attempt;
            _scene = scene;
            _start = Time.time;
            _screen = Screen;
            _maxPlayers = ((CharacterManager.Instance != null) ? CharacterManager.Instance.PlayerCharacters.Count : 0);
            _ending = ending;
            Marks.Clear();
            Marked.Clear();
            Watches.Clear();
            Watches.AddRange(watches);
            // Watches already true at Begin go into Marked without a timing, so they never appear
            // in the summary.
            foreach (KeyValuePair<string, Func<bool>> watch in Watches)
            {
                if (Holds(watch.Value))
                {
                    Marked.Add(watch.Key);
                }
            }
            // State is set up even when logging is off, so IsOpen, Tick and End behave the same
            // either way.
            if (!On)
            {
                return;
            }
            CharacterManager instance = CharacterManager.Instance;
            VendavelRisingPlugin.Log.LogMessage("==== Vendavel Rising 0.1.2 | " + scene + ", attempt " + _attempt + " | " + Screen.Trim('[', ']') + ", " + ((instance != null) ? instance.PlayerCharacters.Count : 0) + " player(s) | Raid Mode: " + (RaidMode() ? "yes" : "no") + " ====");
        }

        internal static KeyValuePair<string, Func<bool>> Watch(string step, Func<bool> holds)
        {
            return new KeyValuePair<string, Func<bool>>(step, holds);
        }

        internal static void Mark(string step)
        {
            // Ignored when no record is open or the step is already marked.
            if (_start >= 0f && Marked.Add(step))
            {
                // Example: a step marked 12.34 s after Begin is stored as "step 12.3 s".
                Marks.Add(step + " " + (Time.time - _start).ToString("0.0") + " s");
            }
        }

        internal static void Tick()
        {
            if (_start < 0f)
            {
                return;
            }
            CharacterManager instance = CharacterManager.Instance;
            if (instance != null && instance.PlayerCharacters.Count > _maxPlayers)
            {
                _maxPlayers = instance.PlayerCharacters.Count;
            }
            foreach (KeyValuePair<string, Func<bool>> watch in Watches)
            {
                if (!Marked.Contains(watch.Key) && Holds(watch.Value))
                {
                    Mark(watch.Key);
                }
            }
            string outcome = null;
            // An exception from the ending callback counts as no outcome yet, so the record stays
            // open.
            try
            {
                if (_ending != null)
                {
                    outcome = _ending();
                }
            }
            catch
            {
            }
            if (outcome != null)
            {
                End(outcome);
            }
        }

        internal static void End(string outcome)
        {
            if (_start < 0f)
            {
                return;
            }
            // A record with no timed marks writes no summary, though its state is still cleared.
            if (On && Marks.Count > 0)
            {
                VendavelRisingPlugin.Log.LogMessage(_screen + " ==== " + _scene + ", attempt " + _attempt + " summary: " + outcome + " | up to " + _maxPlayers + " player(s) | " + string.Join(", ", Marks.ToArray()) + " ====");
            }
            // Sets the closed state; Attempts is not cleared.
            _start = -1f;
            _ending = null;
            Marks.Clear();
            Marked.Clear();
            Watches.Clear();
        }

        internal static void Info(string message)
        {
            if (On)
            {
                VendavelRisingPlugin.Log.LogMessage(Screen + " " + message);
            }
        }

        /// <summary>Faults are always logged - what a bug report needs most.</summary>
        internal static void Warn(string message)
        {
            VendavelRisingPlugin.Log.LogWarning(Screen + " " + message);
        }

        /// <summary>One line for the startup banner's section.</summary>
        internal static void Startup(string message)
        {
            if (On)
            {
                VendavelRisingPlugin.Log.LogMessage(message);
            }
        }

        /// <summary>Logged at BepInEx's Debug level.</summary>
        internal static void Detail(string message)
        {
            if (On)
            {
                VendavelRisingPlugin.Log.LogDebug(Screen + " " + message);
            }
        }

        /// <summary>
        /// A predicate that throws counts as false.
        /// </summary>
        private static bool Holds(Func<bool> f)
        {
            try
            {
                return f();
            }
            catch
            {
                return false;
            }
        }

        private static bool RaidMode()
        {
            if (!_raidMode.HasValue)
            {
                _raidMode = false;
                // Any loaded plugin whose name or GUID contains "raid", in any letter case, turns
                // this on; the scan happens only once.
                foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
                {
                    BepInPlugin metadata = ((plugin != null) ? plugin.Metadata : null);
                    if (metadata != null && ((metadata.Name ?? "").IndexOf("raid", StringComparison.OrdinalIgnoreCase) >= 0 || (metadata.GUID ?? "").IndexOf("raid", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        _raidMode = true;
                    }
                }
            }
            return _raidMode.Value;
        }
    }
}
