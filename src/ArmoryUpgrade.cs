/*
 * Once the armoury upgrade is due, replaces the fortress armoury's iron items with networked steel
 * items and adds local display-only models and a dressed armour stand. Tick is polled. It makes
 * its decision at most once per scene visit, guarded by _checked, which OnSceneChanged resets.
 * Stock creates and destroys shared items, so it runs only when this client is not a non-master in
 * a room. ShowDisplay runs on every client and records what it spawns in Shown. The first Stock
 * records ArmoryUpgradedEvent, which keeps the upgrade due on every later visit.
 */
using BepInEx;
using SideLoader;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VendavelRising
{
    // The fortress armoury once the upgrade is due: the game's iron pieces
    // are replaced by takeable steel, and display-only pieces plus a dressed
    // armour stand are shown.
    internal static class ArmoryUpgrade
    {
        /// <summary>
        /// Tick compares the active scene with this name, Stock keeps only items whose scene has
        /// this name, and generated items are moved into this scene.
        /// </summary>
        private const string FortScene = "Chersonese_Dungeon1";
        private const string ItemsParent = "Armory-Mercy-Items";
        /// <summary>
        /// Each clone is named with this prefix and its item ID, for example
        /// Prirabex_ArmoryDisplay_2000110, so repeated pieces share a name.
        /// </summary>
        private const string DisplayPrefix = "Prirabex_ArmoryDisplay_";
        private const string MannequinUid = "prirabex.vendavel.armory.mannequin";
        /// <summary>
        /// Persistent flag: Stock sets it after the first stocking, and on its own it makes Due
        /// true.
        /// </summary>
        private const string ArmoryUpgradedEvent = "prirabex.vendavel.q2.armoryupgraded";
        /// <summary>
        /// Iron item IDs. An item counts as one of the game's iron pieces only if it also sits
        /// directly under ItemsParent.
        /// </summary>
        private static readonly int[] Irons = { 2000010, 2020010, 2100080, 2300000, 3000010 };
        /// <summary>
        /// Each entry holds a position, Euler angles in degrees (pitch, yaw, roll) and a
        /// description used only in log lines. The bullets entry has an amount of 15.
        /// </summary>
        private static readonly Piece[] Takeable =
        {
            new Piece(5110110, 49.120f, -8.83f, 14.34f, 0f, 0f, 0f, "Cannon Pistol (the Iron Mace's spot)"),
            new Piece(4400080, 49.150f, -8.91f, 14.8f, 0f, 60, 0f, "15 Bullets, beside it", 15),
            new Piece(2000110, 49.260f, -8.88f, 16.65f, 0f, 73, 0f, "Desert Khopesh (the Iron Sword's spot)"),
            new Piece(2100150, 49.220f, -8.316f, 13.70f, 0f, 0f, 75, "Royal Great-Kopesh, leaning on the pistol's stand"),
            new Piece(2300140, 48.950f, -9.55f, 16.20f, 0f, 0f, 75, "Steel Shield, leaning on the Khopesh's stand"),
            new Piece(3000201, 42.200f, -9.97f, 15.43f, 0f, 77, 0f, "Chitin Desert Tunic (the Padded Armor's spot)"),
            new Piece(3000203, 42.600f, -9.97f, 15.95f, 0f, 40, 0f, "Desert Veil, by the tunic"),
            new Piece(3000205, 41.800f, -9.97f, 14.95f, 0f, 110, 0f, "Desert Boots, by the tunic")
        };
        // display-only copies of the item models: no colliders, no physics
        private static readonly Piece[] Display =
        {
            new Piece(3000321, 48.800f, -9.97f, 11.6f, 0f, 289, 0f, "Master Desert Veil at the armour stand's foot"),
            new Piece(3000322, 48.800f, -9.97f, 12.06f, 0f, 289, 0f, "Master Desert Boots at the armour stand's foot"),
            new Piece(2000110, 49.100f, -9.055f, 18.100f, 0f, 0f, 75, "Desert Khopesh, by the leaning sabre"),
            new Piece(2000110, 49.100f, -9.055f, 16.65f, 0f, 0f, 75, "Desert Khopesh, at the Khopesh's stand"),
            new Piece(2000110, 49.100f, -9.055f, 16.85f, 0f, 0f, 75, "Desert Khopesh, beside it"),
            new Piece(2100150, 49.220f, -8.316f, 13.20f, 0f, 0f, 75, "Royal Great-Kopesh, beside the takeable one"),
            new Piece(5110110, 49.12f, -8.85f, 14.05f, 0f, 120, 10f, "Cannon Pistol, by the takeable one"),
            new Piece(5110110, 49.200f, -9.50f, 14.15f, 0f, 150, 10f, "Cannon Pistol, on the stand's lower rail"),
            new Piece(5110120, 49.100f, -9.485f, 14.6f, 0f, 350, 10f, "Ornate Pistol, on the lower rail"),
            new Piece(4400080, 49.200f, -9.54f, 14.4f, 0f, 330, 0f, "Bullets box, on the lower rail"),
            new Piece(2000020, 49.035f, -8.99f, 17.9f, 350, 270, 90f, "Steel Sabre, leaning on the Khopesh's stand"),
            new Piece(2000020, 48.850f, -9.905f, 17.45f, 0f, 60, 6f, "Steel Sabre, lying on the floor")
        };
        // the armour stand wearing the Master Desert Tunic
        private static readonly StandingNpcLook Mannequin = new StandingNpcLook
        {
            Scene = "Chersonese_Dungeon1", Position = new Vector3(49.27f, -9.63f, 11.9f), Facing = 289f,
            Name = "Armory armour stand", Female = false, Pose = "idl_humanIdleNeutral_a",
            Skin = 1, Face = 1, HairStyle = 1, HairColour = 1, Helmet = 0, Chest = 3000320, Boots = 0,
        };
        /// <summary>
        /// True once Tick has decided for the current scene visit. This stops the work from
        /// repeating every frame.
        /// </summary>
        private static bool _checked;
        private static readonly List<GameObject> Shown = new List<GameObject>();

        /// <summary>
        /// Must run on every scene change, or Tick stays idle on the next fortress visit. It only
        /// empties the Shown list and does not remove the objects in it.
        /// </summary>
        public static void OnSceneChanged()
        {
            _checked = false;
            Shown.Clear();
        }

        internal static bool Due()
        {
            return VendavelEvents.Has(ArmoryUpgradedEvent)
                || (GatheringWinds.QuestOver() && GatheringWinds.LevantDone());
        }

        /// <summary>
        /// _checked is set before Due is tested. If the quest finishes while the player is already
        /// inside the fort, nothing happens until the fort is entered again after a scene change.
        /// </summary>
        public static void Tick()
        {
            if (_checked || SceneManagerHelper.ActiveSceneName != FortScene || CharacterManager.Instance == null)
            {
                return;
            }
            _checked = true;
            if (!Due())
            {
                return;
            }
            // Non-master clients skip stocking because the networked items come from the master.
            // The display objects are local, so each client builds its own.
            if (!PhotonNetwork.isNonMasterClientInRoom)
            {
                Stock();
            }
            ShowDisplay();
        }

        // the game's own iron pieces go and the takeable steel is laid out
        private static void Stock()
        {
            List<Item> ironPieces = new List<Item>();
            int alreadyThere = 0;
            // Scans every loaded Item and keeps only those whose GameObject belongs to the
            // fortress scene.
            foreach (Item item in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (item == null || item.gameObject.scene.name != FortScene)
                {
                    continue;
                }
                // Iron pieces lying anywhere other than directly under ItemsParent are not
                // touched.
                if (System.Array.IndexOf(Irons, item.ItemID) >= 0
                    && item.transform.parent != null && item.transform.parent.name == ItemsParent)
                {
                    ironPieces.Add(item);
                }
                else if (item.IsInWorld && Lies(item))
                {
                    alreadyThere++;
                }
            }
            // Read before anything changes. On a later visit with no iron back, nothing is laid
            // again, so steel the player has taken stays gone. If iron has reappeared because the
            // area was reset, the iron is removed and the full steel set is laid again.
            bool firstTime = !VendavelEvents.Has(ArmoryUpgradedEvent);
            if (!firstTime && ironPieces.Count == 0)
            {
                SceneLog.Info("Fortress: the armory keeps its steel (" + alreadyThere + " of "
                    + Takeable.Length + " takeable pieces still in place).");
                return;
            }
            foreach (Item iron in ironPieces)
            {
                ItemManager.Instance.DestroyItem(iron.UID);
            }
            int laid = 0;
            foreach (Piece p in Takeable)
            {
                Item item = ItemManager.Instance.GenerateItemNetwork(p.Id);
                if (item == null)
                {
                    SceneLog.Warn("Fortress: armory item " + p.Id + " (" + p.What + ") could not be made.");
                    continue;
                }
                // Places the item at its world position with no parent. The scene move that
                // follows makes sure it belongs to the fortress scene, so later scans find it.
                item.ChangeParent(null, p.Position, Quaternion.Euler(p.Rotation));
                if (item.gameObject.scene.name != FortScene)
                {
                    SceneManager.MoveGameObjectToScene(item.gameObject, SceneManager.GetSceneByName(FortScene));
                }
                item.SetStuck(true);
                // Only amounts above 1 are written, so single items keep the amount they were
                // generated with.
                if (p.Amount > 1)
                {
                    item.RemainingAmount = p.Amount;
                }
                laid++;
            }
            // The event is set once the loop ends, even if some pieces could not be made.
            if (firstTime)
            {
                VendavelEvents.Set(ArmoryUpgradedEvent);
            }
            SceneLog.Info("Fortress: Levant's steel in the armory"
                + (firstTime ? " (first time)" : " (the area was reset)") + ": " + ironPieces.Count
                + " iron piece(s) removed, " + laid + " of " + Takeable.Length + " takeable pieces laid.");
        }

        /// <summary>
        /// True if the item matches any takeable entry with the same ID within 0.5 units, since
        /// 0.25 is the squared distance. For example, 0.4 units away gives 0.16 and matches, while
        /// 0.6 units away gives 0.36 and does not.
        /// </summary>
        private static bool Lies(Item item)
        {
            foreach (Piece p in Takeable)
            {
                if (item.ItemID == p.Id && (item.transform.position - p.Position).sqrMagnitude < 0.25f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clones each display item's visual from its prefab and skips any entry without one.
        /// Repeated IDs produce clones with the same name.
        /// </summary>
        private static void ShowDisplay()
        {
            int dressed = 0;
            foreach (Piece p in Display)
            {
                Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(p.Id);
                Transform visual = prefab != null ? prefab.GetItemVisual(false) : null;
                if (visual == null)
                {
                    SceneLog.Warn("Fortress: armory display " + p.Id + " (" + p.What + ") has no model.");
                    continue;
                }
                Transform clone = Object.Instantiate(visual);
                clone.name = DisplayPrefix + p.Id;
                clone.position = p.Position;
                clone.rotation = Quaternion.Euler(p.Rotation);
                // The clone is activated whatever the active state of the prefab's visual.
                clone.gameObject.SetActive(true);
                // Colliders are disabled and rigidbodies made kinematic so the models neither
                // block nor move.
                foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = false;
                }
                foreach (Rigidbody rb in clone.GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.isKinematic = true;
                }
                Shown.Add(clone.gameObject);
                dressed++;
            }
            // This text is logged if StandingNpc.Build returns null.
            string mannequin = "no tunic on the armour stand (see the log)";
            GameObject stand = StandingNpc.Build(MannequinUid, Mannequin);
            if (stand != null)
            {
                // only the tunic's parts stay visible; colliders are off
                int on = 0;
                int off = 0;
                // Each renderer is traced up to its ancestor that sits directly under the stand's
                // root. It stays visible only if that ancestor's name starts with "3000320_", the
                // Chest ID set in Mannequin. Every other renderer, such as the body, is forced off
                // rather than disabled.
                foreach (Renderer r in stand.GetComponentsInChildren<Renderer>(true))
                {
                    Transform under = r.transform;
                    while (under.parent != null && under.parent != stand.transform)
                    {
                        under = under.parent;
                    }
                    if (under.name.StartsWith("3000320_"))
                    {
                        on++;
                    }
                    else
                    {
                        r.forceRenderingOff = true;
                        off++;
                    }
                }
                foreach (Collider c in stand.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = false;
                }
                // the pose is frozen at its first frame
                foreach (Animation anim in stand.GetComponentsInChildren<Animation>(true))
                {
                    foreach (AnimationState state in anim)
                    {
                        state.time = 0f;
                        state.speed = 0f;
                    }
                    anim.Sample();
                }
                Shown.Add(stand);
                mannequin = "the Master Desert Tunic on the armour stand (" + on + " part(s) shown, " + off
                    + " hidden)";
            }
            SceneLog.Info("Fortress: the armory's display: " + dressed + " of " + Display.Length
                + " pieces, " + mannequin + ".");
        }

        /// <summary>
        /// One placed item: ID, stack amount (default 1), world position, Euler rotation in
        /// degrees, and a description used in log lines.
        /// </summary>
        private sealed class Piece
        {
            public int Id;
            public int Amount;
            public Vector3 Position;
            public Vector3 Rotation;
            public string What;

            public Piece(int id, float x, float y, float z, float pitch, float yaw, float roll, string what,
                int amount = 1)
            {
                Id = id;
                Position = new Vector3(x, y, z);
                Rotation = new Vector3(pitch, yaw, roll);
                What = what;
                Amount = amount;
            }
        }
    }
}
