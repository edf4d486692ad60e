using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Light = UnityEngine.Light;

namespace VendavelRising
{
    // The officers' quarters in the fortress scene. Scene props are drawn from their own meshes
    // on a camera callback, item models are copied and placed, the props' lights are copied.
    // Some of the scene's objects are hidden. The room also gets an armour stand, a door block,
    // two warps, a stash, and two beds that grant a rest bonus on waking.
    internal static class QuartersRoom
    {
        internal static bool Due()
        {
            return VendavelEvents.IsMember() && GatheringWinds.QuestOver();
        }
        private const string FortScene = "Chersonese_Dungeon1";
        private const string NamePrefix = "Prirabex_Quarters_";
        private const string MannequinUid = "prirabex.vendavel.quarters.mannequin";
        private sealed class Drawn
        {
            public Transform Anchor;
            public readonly List<Part> Parts = new List<Part>();
        }
        private sealed class Part
        {
            public Mesh Mesh;
            public int First;
            public int Count;
            public Material[] Materials;
            public MaterialPropertyBlock[] Blocks;
            public Matrix4x4 Rel;
            public int Layer;
        }
        private sealed class Placed
        {
            public string What;            // a scene renderer, "N_LOD0" or "N" (LOD choice at runtime)
            public int Item;               // nonzero: an item's model
            public Vector3 Position;
            public Vector3 Rotation;       // pitch, yaw, roll
            public bool Solid;
            public int FallbackItem;       // a scene piece may move; if not found, this item's plain model stands in
            public Placed(string what, float x, float y, float z, float pitch, float yaw, float roll, bool solid = false, int fallbackItem = 0)
            {
                What = what;
                // A non-numeric ID after "item:" makes int.Parse throw. For scene names Item stays
                // 0, which selects the prop path.
                if (what.StartsWith("item:")) Item = int.Parse(what.Substring(5));
                Position = new Vector3(x, y, z);
                Rotation = new Vector3(pitch, yaw, roll);
                Solid = solid;
                FallbackItem = fallbackItem;
            }
        }

        // The room's pieces: scene props by renderer name, and item models as "item:ID".
        private static readonly Placed[] Pieces = new[]
        {
            new Placed("mdl_env_propFurnitureBedSingleOrnateA", -8.4f, 0f, -42.7f, 0f, 90f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureBedSingleOrnateA", -8.4f, 0f, -47.3f, 0f, 90f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureTableFancyA", 0f, 0.002f, -45f, 0f, 330f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureChairA", -0.129f, 0f, -46.576f, 0f, 350f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureChairA", 1.393f, 0f, -45.812f, 0f, 320f, 0f, solid: true),
            new Placed("mdl_env_propBookCaseBookOpenB", 1.153f, 0.905f, -44.796f, 0f, 340f, 0f),
            new Placed("mdl_env_propBookCaseBooksC", 0.766f, 0.905f, -44.327f, 0f, 320f, 0f),
            new Placed("mdl_env_propCandleGroupB", 0.196f, 0.905f, -44.54f, 0f, 240f, 0f),
            new Placed("mdl_env_propFurnitureCupboardA", -3f, 0.002f, -35.55f, 0f, 180f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureStandWeaponA", -9f, 0.002f, -38.4f, 0f, 80f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureStandArmorA", -9f, 0.002f, -36.1f, 0f, 140f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureLibraryBookcaseA", 9.3f, 0.017f, -37.4f, 0f, 270f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureLibraryBookcaseA", -9.3f, 0.017f, -52.6f, 0f, 90f, 0f, solid: true),
            new Placed("mdl_env_propCandleStandA", -8.6f, 0.004f, -50.7f, 0f, 0f, 0f, solid: true),
            new Placed("mdl_env_propCandleStandA", 8.6f, 0.004f, -39.3f, 0f, 0f, 0f, solid: true),
            new Placed("mdl_env_propFabricBedMattressB", -8.4f, 0f, -47.3f, 0f, 90f, 0f),
            new Placed("mdl_env_propFabricBedMattressA", -8.4f, 0f, -42.7f, 0f, 90f, 0f),
            new Placed("mdl_env_propBarrelGroupB", 8.8f, 0f, -53.7f, 0f, 0f, 0f, solid: true),
            new Placed("mdl_env_propCrateD", 9f, 1.025f, -51f, 0f, 280f, 0f, solid: true),
            new Placed("mdl_env_propCrateC", 9.1f, 0f, -51f, 0f, 0f, 0f, solid: true),
            new Placed("mdl_env_propBottlesAlchemistA", 9.15f, 2f, -51.15f, 0f, 315f, 0f),
            new Placed("mdl_env_propCupA", -0.579f, 0.905f, -45.796f, 0f, 240f, 0f),
            new Placed("mdl_env_propJugA", -0.939f, 0.905f, -45.773f, 0f, 270f, 0f),
            new Placed("item:2000020", -0.196f, 0.93f, -45.46f, 0f, 200f, 180f),
            new Placed("mdl_itm_potionHP", 8.4f, 0.078f, -51.3f, 0f, 40f, 90f, fallbackItem: 4300170),
            new Placed("item:3000021", -8.58f, 0.03f, -36.19f, 0f, 110f, 0f),
            new Placed("item:3000022", -8.32f, 0.03f, -35.95f, 0f, 110f, 0f),
            new Placed("item:2100040", -9.09f, 1.5f, -38f, 0f, 350f, 105f),
            new Placed("item:2010030", -8.87f, 0.75f, -38.3f, 355f, 10f, 100f),
            new Placed("item:2300040", -8.72f, 0.71f, -39f, 350f, 160f, 80f),
            new Placed("mdl_env_propFurCarpetA", 0f, 0f, -45f, 0f, 60f, 0f),
            new Placed("item:1000050", 9f, 0f, -45f, 0f, 270f, 0f, solid: true),
            new Placed("mdl_env_propFurnitureCupboardD", -9.45f, 0f, -45f, 0f, 90f, 0f, solid: true),
            new Placed("mdl_env_propBookCaseBookOpenB", -9.45f, 1.025f, -45.2f, 0f, 70f, 0f),
            new Placed("item:2300130", 2.14f, 2.8f, -57.95f, 355f, 330f, 100f),
            new Placed("item:2100000", 2.22f, 3.3f, -58.55f, 45f, 180f, 90f),
            new Placed("item:2100000", 2.18f, 3.3f, -57.35f, 315f, 180f, 90f),
            new Placed("mdl_env_dungeonCastleDoorA", 0f, 0.063f, -35f, 0f, 0f, 0f),
        };
        // Scene objects hidden in the fortress, by their path from the scene root.
        private static readonly string[] HiddenPaths = new[]
        {
            "Interaction/GateLoot/GateLever_YhHv-",
            "Interaction/TrapSideB/ElevatorLeverDown (1)_8nJTn",
            "Interaction/TrapSideB/ElevatorLeverDown (2)_6AWv4",
            "Interaction/TrapSideB/ElevatorLeverDown (3)_E6faP",
            "Interaction/TrapSideB/ElevatorLeverDown (4)_Bkv74",
            "Interaction/TrapSideB/ElevatorLeverDown_004Vo",
            "Interaction/GateLoot/Gate",
            "Interaction/Loot/1001000_JunkPile_LyYQguVZM0",
            "Interaction/Loot/1000040_OrnateChest_RjVGYYLYqk",
            "Environment/Assets/Tiles/mdl_env_propSkeletonPileA (1)",
        };
        // The mannequin on the armour stand.
        private static readonly StandingNpcLook Mannequin = new StandingNpcLook
        {
            Name = "Quarters armour stand", Female = false, Scene = "Chersonese_Dungeon1",
            Position = new Vector3(-8.97f, 0.37f, -36.10f), Facing = 110f,
            Pose = "idl_humanIdleNeutral_a", Skin = 1, Face = 1, HairStyle = 1, HairColour = 1,
            Helmet = 0, Chest = 3000020, Boots = 0,
        };

        private static readonly List<Drawn> _drawn = new List<Drawn>();
        private static readonly List<GameObject> _made = new List<GameObject>();
        private static Camera.CameraCallback _draw;
        private static bool _built;
        private static bool _bedsMade;
        private static int _bedChecks;
        private static GameObject _safeMarker;
        // The beds: item 5000001, two of them, with a fixed UID each.
        private static readonly Vector3[] BedSpots = { new Vector3(-8.4f, 0.5f, -42.7f), new Vector3(-8.4f, 0.5f, -47.3f) };
        private static readonly string[] BedUids = { "prirabex.vendavel.quarters.bed1", "prirabex.vendavel.quarters.bed2" };
        private const int BedItem = 5000001;
        // The status effect granted on waking from a quarters' bed.
        private const string RestBonus = "VendavelQuarters";
        // Characters asleep on a quarters' bed, by UID.
        private static readonly HashSet<string> Sleepers = new HashSet<string>();
        // The gate's notification triggers, hidden along with the listed paths.
        private const string GateNoticePrefix = "Interaction/GateLoot/NotificationActivatorTemplate";
        /// <summary>
        /// The key is the bed item's instance ID, so a wired bed never gets a second box. It is
        /// cleared on a scene change because a reload brings new instances.
        /// </summary>
        private static readonly HashSet<int> _bedBoxes = new HashSet<int>();

        // Track who lies down on a quarters' bed.
        [HarmonyPatch(typeof(Character), nameof(Character.EnterBed))]
        internal static class OnEnterBed
        {
            [HarmonyPostfix]
            private static void Postfix(Character __instance, Sleepable _sleepable)
            {
                // Lying down on any other spot drops the entry, so a later wake-up there grants no
                // bonus.
                if (IsOurBed(_sleepable)) Sleepers.Add(__instance.UID);
                else Sleepers.Remove(__instance.UID);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ExitBed))]
        internal static class OnExitBed
        {
            // Waking from a quarters' bed (not skipped, not a rest in a container): the rest
            // bonus is granted and, for the local player, the sleep spell is cast instead of
            // the game's own exit.
            [HarmonyPrefix]
            private static bool Prefix(Character __instance, bool _skipAnim)
            {
                // Returning true lets the game's ExitBed run unchanged.
                if (_skipAnim || !Sleepers.Contains(__instance.UID)) return true;
                // The entry is removed before the container check, so each lie-down grants at most
                // one bonus, and a rest in a container uses it up with none.
                Sleepers.Remove(__instance.UID);
                if (__instance.CharacterResting != null && __instance.CharacterResting.RestContainer != null) return true;
                var effect = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(RestBonus);
                if (effect != null && __instance.StatusEffectMngr != null)
                    __instance.StatusEffectMngr.AddStatusEffect(effect, null);
                else SceneLog.Warn("Fortress: the quarters' rest bonus (" + RestBonus + ") was not found.");
                if (__instance.IsPhotonPlayerLocal)
                    __instance.ForceCastSpell(Character.SpellCastType.SLEEP, __instance.gameObject, Character.SpellCastModifier.NONE, 1);
                // Returning false skips the game's own ExitBed for every character that gets here.
                // Characters that are not local receive the bonus but no sleep spell.
                return false;
            }
        }

        // A new place (including a fresh start): the parts of the old one are gone with it.
        public static void OnSceneChanged()
        {
            // The callback is removed with the same delegate instance that was added. Once _draw
            // is null, that instance is gone and can no longer be removed.
            if (_draw != null) Camera.onPreCull -= _draw;
            _draw = null;
            // Objects that Unity already destroyed with the old scene compare equal to null and
            // are skipped.
            foreach (var g in _made) { if (g != null) Object.Destroy(g); }
            _made.Clear();
            _drawn.Clear();
            // The marker is not in _made, so it is only forgotten here, not destroyed.
            _safeMarker = null;
            _bedBoxes.Clear();
            // These resets let the next visit build the room again and retry the beds from zero.
            _built = false;
            _bedsMade = false;
            _bedChecks = 0;
        }

        // In the fortress: keep the safe-rest marker in step with membership, build the room
        // once, and wire the beds (up to 60 tries).
        public static void Tick()
        {
            if (SceneManagerHelper.ActiveSceneName != FortScene) return;
            if (CharacterManager.Instance == null) return;
            // This runs before the Due check, so the marker follows membership whether or not the
            // room is built.
            SafeCamp();
            if (!Due()) return;
            // The flag is set before Build runs, so a Build that throws is not retried every tick.
            if (!_built) { _built = true; Build(); }
            // Beds is retried on each tick until both beds have a box, or for at most 60 calls per
            // visit. A bed that is never found stops the retries after 60 ticks.
            if (_bedBoxes.Count < BedSpots.Length && _bedChecks < 60) { _bedChecks++; Beds(); }
        }

        private static void Build()
        {
            int treasure = HideTreasury();
            // Only the host or a single player activates the trapdoor's commutator; other clients
            // leave it alone.
            string floor = PhotonNetwork.isNonMasterClientInRoom ? "left to the host" : CloseFloor();
            var sources = Sources();
            int drawn = 0, dressed = 0, solid = 0, lights = 0;
            foreach (var p in Pieces)
            {
                bool good = p.Item > 0 ? ItemModel(p, ref solid) : Prop(p, sources, ref solid, ref lights);
                if (!good) continue;
                if (p.Item > 0) dressed++; else drawn++;
            }
            // One callback draws every prop, and it is added only when at least one prop was kept.
            if (_drawn.Count > 0) { _draw = Draw; Camera.onPreCull += _draw; }
            Door();
            // The warp on the z -34.3 side of the door at -35 leads inside, arriving at z -37.2
            // facing 180; the one at -35.7 leads out to -32.8 facing 0.
            Warp("Enter", new Vector3(0f, 1f, -34.30f), "Officers' Quarters", new Vector3(0f, 0.05f, -37.2f), 180f);
            Warp("Leave", new Vector3(0f, 1f, -35.70f), "Vendavel Fortress", new Vector3(0f, 0.05f, -32.8f), 0f);
            Stash(new Vector3(9f, 0.5f, -45f));
            string figure = DressStand();
            // The +1 counts the gate's notification triggers alongside the listed paths.
            SceneLog.Info("Fortress: the officers' quarters: " + treasure + " of " +
                (HiddenPaths.Length + 1) + " treasury pieces hidden, trapdoor " + floor + "; " +
                drawn + " props and " + dressed + " item models of " + Pieces.Length + " pieces (" + solid + " solid, " + lights +
                " lights); door, two warps, stash; " + figure + ".");
        }

        // A member may rest safely in the fortress: a marker object exists while a member,
        // and is removed when no longer one.
        private static void SafeCamp()
        {
            bool member = VendavelEvents.IsMember();
            if (member && _safeMarker == null)
            {
                _safeMarker = new GameObject("CampingSafeInDungeon");
                SceneLog.Info("Fortress: a safe place to rest for a member (no ambush anywhere in the fortress).");
            }
            else if (!member && _safeMarker != null)
            {
                Object.Destroy(_safeMarker);
                _safeMarker = null;
                SceneLog.Info("Fortress: no longer a member; resting here is dangerous again.");
            }
        }

        // The listed objects and the gate's notification triggers: renderers, colliders and
        // triggers off. Returns how many were hidden.
        private static int HideTreasury()
        {
            int count = 0;
            // FindObjectsOfTypeAll also returns inactive objects and assets. The scene check keeps
            // only objects in the fortress.
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null || t.gameObject.scene.name != FortScene) continue;
                string path = PathOf(t);
                // Listed paths must match exactly; anything whose path begins with the gate prefix
                // is hidden too.
                if (System.Array.IndexOf(HiddenPaths, path) < 0 && !path.StartsWith(GateNoticePrefix)) continue;
                // Inactive children are included, so they stay hidden when activated later.
                foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (var c in t.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (var trigger in t.GetComponentsInChildren<InteractionTriggerBase>(true)) trigger.CanBeTriggered = false;
                count++;
            }
            return count;
        }

        // The trapdoor's commutator (the parent activator of "Interaction/TrapSideA"): closed
        // if it is open.
        private static string CloseFloor()
        {
            foreach (var a in Resources.FindObjectsOfTypeAll<EventActivator>())
            {
                if (a == null || a.gameObject.scene.name != FortScene) continue;
                // Only the first activator at this exact path is used, since the method returns
                // there.
                if (PathOf(a.transform) != "Interaction/TrapSideA") continue;
                var commutator = a.ParentActivator;
                if (commutator == null) return "commutator not found";
                if (commutator.BasicState == 0) return "closed";
                commutator.ActivateBasicInteraction(CharacterManager.Instance.GetWorldHostCharacter(), 0);
                return "was open, closed now";
            }
            return "not found";
        }

        // The scene's mesh renderers with a mesh, leaving out our own copies.
        private static List<MeshRenderer> Sources()
        {
            var all = new List<MeshRenderer>();
            foreach (var mr in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            {
                if (mr == null || mr.gameObject.scene.name != FortScene) continue;
                if (mr.name.StartsWith("Prirabex")) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // The path check catches the children of copies and anchors whose own names do not
                // start with "Prirabex".
                if (PathOf(mr.transform).StartsWith("Prirabex")) continue;  // one of our copies
                all.Add(mr);
            }
            return all;
        }

        // The renderer for a source: its LOD0 part, else the one of exactly that name, else
        // the first whose name starts with it.
        private static MeshRenderer Pick(List<MeshRenderer> sources, string what)
        {
            MeshRenderer plain = null, first = null;
            foreach (var mr in sources)
            {
                // This is a prefix match. An exact "_LOD0" match returns at once, then an exact
                // name wins, then the first prefix match in the order FindObjectsOfTypeAll returns
                // them.
                if (!mr.name.StartsWith(what)) continue;
                if (mr.name == what + "_LOD0") return mr;
                if (plain == null && mr.name == what) plain = mr;
                if (first == null) first = mr;
            }
            return plain ?? first;
        }

        // One scene piece: its renderers (relative to its root) drawn at the piece's place on
        // the shared callback, its lights copied, and a box collider around it when solid.
        // When the scene has no such renderer, the fallback item's model is searched for it.
        private static bool Prop(Placed p, List<MeshRenderer> sources, ref int solid, ref int lights)
        {
            var primary = Pick(sources, p.What);
            Transform root;
            // For an LOD renderer, its parent is the root, so every sibling under that parent is
            // collected. Otherwise the renderer itself is the root.
            if (primary != null) root = primary.name.Contains("_LOD") && primary.transform.parent != null
                ? primary.transform.parent : primary.transform;
            else
            {
                // Not in the scene: the fallback item's model, if it holds a renderer of that name.
                root = null;
                if (p.FallbackItem > 0)
                {
                    var item = ResourcesPrefabManager.Instance.GetItemPrefab(p.FallbackItem);
                    var visual = item != null ? item.GetItemVisual(false) : null;
                    if (visual != null)
                        foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>(true))
                            if (mr.name == p.What) { root = mr.transform; break; }
                }
                if (root == null) { SceneLog.Warn("Fortress: quarters prop " + p.What + " was not found; it is left out."); return false; }
            }
            // This inverse leaves out the root's scale, so each part's own scale stays in Rel, and
            // the anchor, which has none, draws the prop at its original size.
            var inv = Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            var drawn = new Drawn();
            bool any = false;
            var min = Vector3.one * float.MaxValue;
            var max = Vector3.one * float.MinValue;
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Lower LODs and renderers without a mesh are left out.
                if (mr.name.Contains("_LOD1") || mr.name.Contains("_LOD2") || mr.name.Contains("_LOD3")) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mats = mr.sharedMaterials;
                // Each material slot gets a copy of the renderer's property block.
                // GetPropertyBlock fills in the renderer-wide values, so all slots hold the same
                // ones.
                var blocks = new MaterialPropertyBlock[mats.Length];
                for (var i = 0; i < mats.Length; i++)
                {
                    blocks[i] = new MaterialPropertyBlock();
                    mr.GetPropertyBlock(blocks[i]);
                }
                // A statically batched renderer draws from the batch's combined mesh, already
                // in world space, starting at its own submesh.
                drawn.Parts.Add(new Part
                {
                    Mesh = mf.sharedMesh,
                    First = mr.isPartOfStaticBatch ? mr.subMeshStartIndex : 0, Count = mats.Length,
                    Materials = mats, Blocks = blocks,
                    Rel = inv * (mr.isPartOfStaticBatch ? Matrix4x4.identity : mr.localToWorldMatrix),
                    Layer = mr.gameObject.layer,
                });
                // mr.bounds is a world-space box, so its corners are taken into the root's frame.
                // When the root is rotated, the resulting box can be larger than the mesh.
                Encapsulate(mr.bounds, inv, ref min, ref max);
                any = true;
            }
            if (!any) { SceneLog.Warn("Fortress: quarters prop " + p.What + " has nothing to draw; it is left out."); return false; }
            var anchor = new GameObject(NamePrefix + p.What);
            anchor.transform.position = p.Position;
            anchor.transform.rotation = Quaternion.Euler(p.Rotation);
            _made.Add(anchor);
            drawn.Anchor = anchor.transform;
            _drawn.Add(drawn);
            foreach (var l in root.GetComponentsInChildren<Light>(true))
            {
                var child = new GameObject("light");
                child.transform.SetParent(anchor.transform, false);
                // The light is placed in the same root frame as Rel, so it keeps its place
                // relative to the prop.
                child.transform.localPosition = inv.MultiplyPoint3x4(l.transform.position);
                child.transform.localRotation = Quaternion.Inverse(root.rotation) * l.transform.rotation;
                var light = child.AddComponent<Light>();
                light.type = l.type; light.color = l.color; light.intensity = l.intensity;
                light.range = l.range; light.spotAngle = l.spotAngle; light.shadows = l.shadows;
                light.shadowStrength = l.shadowStrength; light.renderMode = l.renderMode;
                light.cullingMask = l.cullingMask; light.bounceIntensity = l.bounceIntensity;
                lights++;
            }
            if (p.Solid)
            {
                Box(anchor.transform, min, max);
                solid++;
            }
            return true;
        }

        // An item's model, copied and placed, its colliders off and its bodies kinematic; a
        // box collider around it when solid.
        private static bool ItemModel(Placed p, ref int solid)
        {
            var item = ResourcesPrefabManager.Instance.GetItemPrefab(p.Item);
            var visual = item != null ? item.GetItemVisual(false) : null;
            if (visual == null) { SceneLog.Warn("Fortress: quarters item model " + p.Item + " was not found; it is left out."); return false; }
            var copy = Object.Instantiate(visual);
            copy.name = NamePrefix + p.Item;
            copy.position = p.Position;
            copy.rotation = Quaternion.Euler(p.Rotation);
            // The copy is activated in case the source model was inactive.
            copy.gameObject.SetActive(true);
            // With colliders off and bodies kinematic, the copy neither blocks nor falls. A solid
            // piece gets a separate box on its own anchor with the same pose.
            foreach (var c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
            _made.Add(copy.gameObject);
            if (p.Solid)
            {
                var inv = Matrix4x4.TRS(copy.position, copy.rotation, Vector3.one).inverse;
                var min = Vector3.one * float.MaxValue;
                var max = Vector3.one * float.MinValue;
                bool any = false;
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) { Encapsulate(r.bounds, inv, ref min, ref max); any = true; }
                if (any)
                {
                    var anchor = new GameObject(NamePrefix + p.Item + "_box");
                    anchor.transform.position = copy.position;
                    anchor.transform.rotation = copy.rotation;
                    _made.Add(anchor);
                    Box(anchor.transform, min, max);
                    solid++;
                }
            }
            return true;
        }

        // A part's bounds, through the pivot's inverse, into a running box.
        private static void Encapsulate(Bounds b, Matrix4x4 inv, ref Vector3 min, ref Vector3 max)
        {
            // Each bit of i picks min or max on one axis: bit 0 for x, bit 1 for y, bit 2 for z.
            // For example, i = 5 (binary 101) is the corner (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                var local = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                var rel = inv.MultiplyPoint3x4(local);
                // min starts at float.MaxValue and max at float.MinValue, the most negative float,
                // so the first corner sets both.
                min = Vector3.Min(min, rel); max = Vector3.Max(max, rel);
            }
        }

        // A box collider under the parent, on its local axes.
        private static void Box(Transform parent, Vector3 min, Vector3 max)
        {
            var bg = new GameObject("box");
            bg.transform.SetParent(parent, false);
            var bc = bg.AddComponent<BoxCollider>();
            // For example, min (-1,0,-0.5) and max (1,2,0.5) give a centre of (0,1,0) and a size
            // of (2,2,1).
            bc.center = (min + max) * 0.5f;
            bc.size = max - min;
        }

        // Before each camera culls: every part's submeshes, each with its own material, at
        // the anchor's place.
        private static void Draw(Camera cam)
        {
            // This runs for every camera. Each mesh is queued for the given camera only, so it is
            // drawn once per camera per frame.
            for (var d = 0; d < _drawn.Count; d++)
            {
                var drawn = _drawn[d];
                if (drawn.Anchor == null) continue;
                var anchorToWorld = drawn.Anchor.localToWorldMatrix;
                for (var k = 0; k < drawn.Parts.Count; k++)
                {
                    var p = drawn.Parts[k];
                    if (p.Mesh == null) continue;
                    for (int i = 0; i < p.Count && i < p.Materials.Length; i++)
                    {
                        // Materials that are null and submesh indices past the mesh's count are
                        // skipped.
                        if (p.Materials[i] == null || p.First + i >= p.Mesh.subMeshCount) continue;
                        // The anchor is the probe anchor, so light probes are sampled at the room
                        // and not where the source stands.
                        Graphics.DrawMesh(p.Mesh, anchorToWorld * p.Rel, p.Materials[i], p.Layer, cam,
                            p.First + i, p.Blocks[i], ShadowCastingMode.On, true, drawn.Anchor, LightProbeUsage.BlendProbes, null);
                    }
                }
            }
        }

        // The mannequin on the stand: only the chest piece's renderers shown, colliders off,
        // its animations held at their first frame.
        private static string DressStand()
        {
            var stand = StandingNpc.Build(MannequinUid, Mannequin);
            if (stand == null) return "no armour on the stand (see the log)";
            int worn = 0, hidden = 0;
            foreach (var r in stand.GetComponentsInChildren<Renderer>(true))
            {
                var piece = r.transform;
                while (piece.parent != null && piece.parent != stand.transform) piece = piece.parent;
                if (piece.name.StartsWith(Mannequin.Chest + "_")) worn++;
                else { r.forceRenderingOff = true; hidden++; }
            }
            foreach (var c in stand.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var anim in stand.GetComponentsInChildren<Animation>(true))
            {
                // With speed 0 at time 0, Sample sets the first frame and the pose stays there.
                foreach (AnimationState state in anim) { state.time = 0f; state.speed = 0f; }
                anim.Sample();
            }
            _made.Add(stand);
            return "the Adventurer Armor on the stand (" + worn + " part(s) shown, " + hidden + " hidden)";
        }

        // A collider blocking the door, on a wall layer if one exists.
        private static void Door()
        {
            var go = new GameObject("Prirabex_Quarters_DoorBlock");
            int layer = LayerMask.NameToLayer("LargeInteriorEnvironment");
            // If neither layer exists, the block stays on the default layer.
            if (layer < 0) layer = LayerMask.NameToLayer("LargeEnvironment");
            if (layer >= 0) go.layer = layer;
            else SceneLog.Warn("Fortress: no wall layer for the quarters' door; the far warp may show through it.");
            go.transform.position = new Vector3(0f, 3f, -35f);
            // The block spans x from -2.5 to 2.5 and y from 0 to 6 at z -35, the door prop's
            // place.
            go.AddComponent<BoxCollider>().size = new Vector3(5f, 6f, 0.5f);
            _made.Add(go);
        }

        // A warp within the scene: an arrival spot facing the given way, and a warp
        // interaction at the given place, with no spawn offset and not detectable as a marker.
        private static void Warp(string side, Vector3 at, string place, Vector3 arrive, float facing)
        {
            var spawn = new GameObject("Prirabex_Quarters_Arrive" + side);
            spawn.transform.position = arrive;
            spawn.transform.rotation = Quaternion.Euler(0f, facing, 0f);
            _made.Add(spawn);
            var host = Interactable("Prirabex_Quarters_Warp" + side, at, "prirabex.vendavel.quarters.warp." + side.ToLowerInvariant());
            var warp = host.AddComponent<InteractionWarp>();
            warp.WarpName = DialogueText.Name(place);
            warp.SpawnPoint = spawn.transform;
            warp.SpawnOffset = 0f;
            warp.MarkerDetectable = false;
            Wire(host, warp);
        }

        // The stash interaction.
        private static void Stash(Vector3 at)
        {
            var host = Interactable("Prirabex_Quarters_Stash", at, "prirabex.vendavel.quarters.stash");
            var stash = host.AddComponent<QuartersStashInteraction>();
            Wire(host, stash);
        }

        // An activator and a trigger on their own object, inactive until wired; not saved and
        // not network-synced, the trigger generating its own collider.
        private static GameObject Interactable(string name, Vector3 at, string uid)
        {
            var go = new GameObject(name);
            // The object is kept inactive so the added components do not wake before their private
            // fields are set. Awake does not run on an inactive object.
            go.SetActive(false);
            go.transform.position = at;
            var activator = go.AddComponent<InteractionActivator>();
            var trigger = go.AddComponent<InteractionTriggerBase>();
            // These are private fields set by name. If a name does not match, AccessTools.Field
            // returns null and SetValue throws.
            AccessTools.Field(typeof(EventActivator), "m_uid").SetValue(activator, new UID(uid));
            AccessTools.Field(typeof(EventActivator), "m_savable").SetValue(activator, false);
            AccessTools.Field(typeof(EventActivator), "m_isNetworkSynced").SetValue(activator, false);
            AccessTools.Field(typeof(InteractionTriggerBase), "m_UID").SetValue(trigger, new UID(uid + ".trigger"));
            AccessTools.Field(typeof(InteractionTriggerBase), "m_defaultTriggerManager").SetValue(trigger, activator);
            AccessTools.Field(typeof(InteractionTriggerBase), "m_generateColliderIfNone").SetValue(trigger, true);
            AccessTools.Field(typeof(InteractionTriggerBase), "m_detectionColliderRadius").SetValue(trigger, 0.6f);
            trigger.SendActivationOverNetwork = false;
            _made.Add(go);
            return go;
        }
        private static void Wire(GameObject go, InteractionBase interaction)
        {
            AccessTools.Field(typeof(InteractionActivator), "m_sceneBasicInteraction").SetValue(go.GetComponent<InteractionActivator>(), interaction);
            // The object is activated only once the interaction is linked, so the components start
            // with every field set.
            go.SetActive(true);
        }

        // Materialize and (again, after a reload) wire the beds on this screen.
        private static void Beds()
        {
            var found = new Item[BedSpots.Length];
            for (int i = 0; i < BedSpots.Length; i++)
            {
                // The fixed UIDs let the same beds be found again after a reload instead of being
                // made twice.
                var item = ItemManager.Instance.GetItem(BedUids[i]);
                if (item != null && item.ItemID == BedItem && item.IsInWorld) found[i] = item;
            }
            // Beds are made only on the first call of a visit; later calls only wire.
            if (!_bedsMade)
            {
                _bedsMade = true;
                int made = 0;
                for (int i = 0; i < BedSpots.Length; i++)
                {
                    if (found[i] != null) continue;
                    var bed = ItemManager.Instance.GenerateItem(BedItem);
                    if (bed == null) { SceneLog.Warn("Fortress: a quarters bed (item " + BedItem + ") could not be made."); continue; }
                    bed.UID = BedUids[i];
                    bed.ChangeParent(null, BedSpots[i], Quaternion.Euler(0, 90f, 0));
                    if (bed.gameObject.scene.name != FortScene)                      // pinned to this screen
                        SceneManager.MoveGameObjectToScene(bed.gameObject, SceneManager.GetSceneByName(FortScene));
                    bed.SetStuck(true);
                    found[i] = bed;
                    made++;
                }
                SceneLog.Info("Fortress: the quarters' beds on this screen: " + (BedSpots.Length - made) +
                              " found, " + made + " made (fixed UIDs).");
            }
            // Wire: a box collider on each bed, added to its trigger.
            for (int i = 0; i < BedSpots.Length; i++)
            {
                var item = found[i];
                // A bed without a trigger yet is not added to the set, so it is tried again on the
                // next tick.
                if (item == null || _bedBoxes.Contains(item.GetInstanceID())) continue;
                var trigger = item.GetComponentInChildren<InteractionTriggerBase>(true);
                if (trigger == null) continue;
                var box = new GameObject("Prirabex_Quarters_BedBox");
                box.transform.SetParent(item.transform, false);
                // The box is centred 0.7 up at the bed's spot. With size 1.4×1.4×2.6 turned 90
                // degrees, its 2.6 length lies along world x, the same way the beds face.
                box.transform.position = new Vector3(BedSpots[i].x, 0.7f, BedSpots[i].z);
                box.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                var col = box.AddComponent<BoxCollider>();
                col.size = new Vector3(1.4f, 1.4f, 2.6f);
                // The box becomes part of the bed's interaction trigger, so the bed can be used
                // from anywhere on it.
                trigger.AddCollider(col);
                _bedBoxes.Add(item.GetInstanceID());
                SceneLog.Info("Fortress: quarters bed " + (i + 1) + " can be used (" + item.UID + ").");
            }
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            // The path starts at the scene root and leaves out the scene name, for example
            // "Interaction/TrapSideA".
            while (t.parent != null) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }

        // Is this resting spot one of the quarters' beds? Item 5000001 in the fortress, within
        // a metre of one of the two spots.
        private static bool IsOurBed(Sleepable sleepable)
        {
            // The item must be a bed item in the fortress, and its squared distance to a spot must
            // be below 1, meaning within a metre. A bed at (-8.4,0.5,-43.5) is 0.8 from the first
            // spot: 0.64 < 1, so it counts.
            if (sleepable == null || sleepable.Item == null || sleepable.Item.ItemID != BedItem) return false;
            if (SceneManagerHelper.ActiveSceneName != FortScene) return false;
            foreach (var p in BedSpots)
                if ((sleepable.Item.transform.position - p).sqrMagnitude < 1f) return true;
            return false;
        }
    }
}
