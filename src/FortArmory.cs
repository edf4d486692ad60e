/*
 * Opens the fort's armory for members by switching off two scene objects found by their full
 * hierarchy path. The search runs once per scene, on the first tick in the fort scene while the
 * player is a member, and caches what it finds. Later ticks only switch off any cached part that
 * is active. OnSceneChanged must run on each scene change to drop that cache and re-arm the
 * one-time log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VendavelRising
{
    /// The armory door in the fort, for the fortress's members: the door and the talk beside it are
    /// switched off so a member can walk in.
    ///
    /// The door is 'Interaction/Gates/ArmoryDoor/mdl_env_dungeonCastleDoorD_c (2)' and its talk
    /// 'Interaction/Gates/ArmoryDoor/UNPC_DefEd_VendavelArmoryDoor'.
    internal static class FortArmory
    {
        private const string FortScene = "Chersonese_Dungeon1";
        private static readonly string[] Paths = {
            "Interaction/Gates/ArmoryDoor/mdl_env_dungeonCastleDoorD_c (2)",
            "Interaction/Gates/ArmoryDoor/UNPC_DefEd_VendavelArmoryDoor",
        };

        private static readonly List<GameObject> Found = new List<GameObject>();
        private static bool _searched;
        private static bool _logged;

        public static void OnSceneChanged()
        {
            Found.Clear();
            _searched = false;
            _logged = false;
        }

        public static void Tick()
        {
            if (SceneManagerHelper.ActiveSceneName != FortScene || !VendavelEvents.IsMember()) return;

            if (!_searched)
            {
                // Set before searching, so a partial find is not retried each tick; only
                // OnSceneChanged starts a new search.
                _searched = true;
                foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
                {
                    // FindObjectsOfTypeAll also returns inactive objects, so a part already
                    // switched off is still found; the scene check drops everything outside the
                    // fort scene.
                    if (t == null || t.gameObject.scene.name != FortScene) continue;
                    if (t.name != "mdl_env_dungeonCastleDoorD_c (2)" && t.name != "UNPC_DefEd_VendavelArmoryDoor") continue;
                    if (Array.IndexOf(Paths, PathOf(t)) >= 0) Found.Add(t.gameObject);
                }
                if (Found.Count < Paths.Length)
                    SceneLog.Warn("Fortress: the armory door was not fully found (" + Found.Count + " of " + Paths.Length + " parts); what was found is opened.");
            }

            // Checked every tick, so a part switched back on is turned off again.
            int off = 0;
            foreach (GameObject o in Found)
                if (o != null && o.activeSelf) { o.SetActive(false); off++; }
            if (off > 0 && !_logged)
            {
                _logged = true;
                SceneLog.Info("Fortress: the armory is open to members (its door and the door's talk switched off, " + off + " part(s)).");
            }
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            // Walks up to the root, prepending each parent: the talk object under ArmoryDoor,
            // Gates and Interaction gives
            // Interaction/Gates/ArmoryDoor/UNPC_DefEd_VendavelArmoryDoor.
            while (t.parent != null) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }
    }
}
