/*
 * While the active scene is ChersoneseNewTerrain and the player holds the joined event, Tick moves
 * AI characters parented under StaticEnemies/BanditFortress to the player faction and registers
 * them with FriendlyFire.Ally. The list of those characters is shared static state. Scan refills
 * it at most once every ten seconds, and OnSceneChanged empties it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VendavelRising {
    static class VendavelAllies {
        const string Scene = "ChersoneseNewTerrain";
        const string Group = "BanditFortress";
        const string GroupParent = "StaticEnemies";

        // the AI characters of the Bandit Fortress group, turned to the
        // player's side once the player has joined; rescanned every ten
        // seconds
        static readonly List<Character> Gate = new List<Character>();
        static string _scanScene;
        static float _nextScan;

        public static void Tick() {
            if (SceneManagerHelper.ActiveSceneName != Scene
                    || !VendavelEvents.IsMember()) {
                return;
            }
            // A null _scanScene after a scene change forces an immediate scan; otherwise a scan at
            // time 12.5 means the next one waits until 22.5.
            if (_scanScene != Scene || Time.time >= _nextScan) {
                Scan();
            }
            foreach (var man in Gate) {
                // Characters already on the player faction are skipped, so the switch and its log
                // happen once per character.
                if (man == null || man.Faction == Character.Factions.Player) {
                    continue;
                }
                man.ChangeFaction(Character.Factions.Player, false);
                FriendlyFire.Ally(man);
                VendavelRisingPlugin.Log.LogMessage(
                    $"Vendavel ally: {man.Name} ({man.UID}) now fights on the "
                    + "players' side.");
            }
        }

        static void Scan() {
            _scanScene = Scene;
            _nextScan = Time.time + 10f;
            Gate.Clear();
            // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene-name
            // test keeps only characters loaded in this scene.
            foreach (var ch in Resources.FindObjectsOfTypeAll<Character>()) {
                if (ch != null
                        && ch.IsAI
                        && ch.gameObject.scene.name == Scene
                        && ch.transform.parent is Transform parent
                        && parent.name == Group
                        && parent.parent != null
                        && parent.parent.name == GroupParent) {
                    Gate.Add(ch);
                }
            }
        }

        public static void OnSceneChanged() {
            // forget immediately: Tick must not run against the old
            // scene's characters while the new scene is loading
            _scanScene = null;
            Gate.Clear();
        }
    }
}
