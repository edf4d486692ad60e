/*
 * Once per fortress scene, after the infirmary-healed event is set, Tick places the prop copies,
 * builds the five figures through StandingNpc.Build and gives healed4 a cup copied from Crock,
 * then logs what succeeded. The props are not moved: each source's mesh renderers are captured as
 * meshes, materials and property blocks relative to the source, and Draw reissues them every
 * camera pre-cull around a new anchor object. OnSceneChanged must run on each scene change to
 * unhook Draw and reset the once-per-scene flag and the lists that Tick and Draw share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace VendavelRising
{
    // The healed raiders in the fortress: once the infirmary is healed, five figures stand in the
    // fortress or sit at Crock's table, two chairs and a bowl are drawn as copies beside them, and
    // healed4 holds a copy of the cup in Crock's left hand.
    internal static class HealedRaiders
    {
        /// <summary>
        /// Tick does nothing in any other scene.
        /// </summary>
        private const string FortScene = "Chersonese_Dungeon1";
        /// <summary>
        /// Found with GameObject.Find; GiveCup searches this object's children for the cup in its
        /// left hand.
        /// </summary>
        private const string CrockPath = "AISquadManagerStructure/UNPC/UNPC_CrockABourrin_Vendavel";
        private const string CupName = "mdl_env_propCupA";

        /// <summary>
        /// Positions are world coordinates in the fortress. Each Name becomes the id
        /// "prirabex.vendavel.q2." + Name for StandingNpc.Build, and Tick matches "healed4" to pick
        /// the figure that receives the cup.
        /// </summary>
        private static readonly StandingNpcLook[] Figures = new StandingNpcLook[]
        {
            new StandingNpcLook
            {
                Name = "healed1",
                Scene = "Chersonese_Dungeon1",
                Position = new Vector3(13.58f, -9.97f, 1.432f),
                Facing = 44.5f,
                Pose = "idl_humanIdleThinkingHigh_a",
                Skin = 2, Face = 3, HairStyle = 4, HairColour = 2,
                Helmet = 3100007,
                Chest = 3100006,
                Boots = 3100008,
            },
            new StandingNpcLook
            {
                Name = "healed3",
                Scene = "Chersonese_Dungeon1",
                Position = new Vector3(16.214f, -9.97f, -3.856f),
                Facing = 223.3f,
                Pose = "idl_humanIdleArmsCross_a",
                Skin = 3, Face = 5, HairStyle = 6, HairColour = 1,
                Helmet = 3100113,
                Chest = 3000280,
                Boots = 3000282,
            },
            new StandingNpcLook
            {
                Name = "healed5",
                Female = true,
                Scene = "Chersonese_Dungeon1",
                Position = new Vector3(14.763f, -9.97f, 2.309f),
                Facing = 211.8f,
                Pose = "idl_humanIdleHandsOnHips_a",
                Skin = 2, Face = 4, HairStyle = 3, HairColour = 2,
                Helmet = 3100112,
                Chest = 3000280,
                Boots = 3100008,
            },
            new StandingNpcLook
            {
                Name = "healed2",
                Scene = "Chersonese_Dungeon1",
                Position = new Vector3(3.839f, 0f, 7.989f),
                Facing = 181f,
                Pose = "HumanLegacySitChairEating_a",
                Skin = 2, Face = 3, HairStyle = 4, HairColour = 2,
                Helmet = 0,
                Chest = 3000038,
                Boots = 3000034,
            },
            new StandingNpcLook
            {
                Name = "healed4",
                Female = true,
                Scene = "Chersonese_Dungeon1",
                Position = new Vector3(2.421f, 0f, 6.231f),
                Facing = 1f,
                Pose = "HumanLegacySitChairEatingPause_a",
                Skin = 1, Face = 2, HairStyle = 5, HairColour = 3,
                Helmet = 0,
                Chest = 3100006,
                Boots = 3000282,
            },
        };

        // Where the chairs beside Crock are looked for.
        private static readonly Vector3 CrockSeat = new Vector3(2.421f, 0f, 7.989f);

        /// <summary>
        /// One prop shown at Crock's table: the source is the nearest object with exactly this
        /// name, and its renderers are redrawn at At, turned by Yaw about the vertical axis.
        /// </summary>
        private sealed class PropCopy
        {
            public string Name;
            public Vector3 Near;   // the source is the object of this name nearest this point
            public Vector3 At;
            public float Yaw;
            /// <summary>
            /// When true, every MeshRenderer under the source is disabled, LOD renderers included,
            /// so the prop looks moved rather than doubled; the bowl leaves it false and keeps its
            /// original.
            /// </summary>
            public bool Move;
            public string OnlyChild;   // besides the root, only parts whose name starts with this
        }

        private static readonly PropCopy[] Copies =
        {
            new PropCopy
            {
                Name = "mdl_env_propFurnitureChairA (3)",
                Near = CrockSeat,
                At = new Vector3(3.86f, 0f, 8.318f),
                Yaw = 174.8f,
                Move = true,
            },
            new PropCopy
            {
                Name = "mdl_env_propFurnitureChairA (1)",
                Near = CrockSeat,
                At = new Vector3(2.4f, 0f, 5.902f),
                Yaw = 354.8f,
                Move = true,
            },
            new PropCopy
            {
                Name = "mdl_env_propBowlA",
                Near = new Vector3(33.111f, -9.097f, -5.194f),
                At = new Vector3(3.753f, 0.92f, 7.812f),
                Yaw = 0f,
                OnlyChild = "mdl_env_propFoodCook_F",
            },
        };

        /// <summary>
        /// Figures built in this scene; only their count is used, in the log.
        /// </summary>
        private static readonly List<GameObject> Built = new List<GameObject>();

        // The copies are drawn with Graphics.DrawMesh before each camera culls, per submesh.
        private sealed class Part
        {
            public Mesh Mesh;
            /// <summary>
            /// Index of the first submesh to draw: a statically batched renderer shares a combined
            /// mesh and starts at its subMeshStartIndex, any other renderer starts at 0.
            /// </summary>
            public int First;
            public int Count;
            public Material[] Materials;
            public MaterialPropertyBlock[] Blocks;
            /// <summary>
            /// Renderer pose relative to the source's position and rotation, with the source's
            /// scale left out. For a static-batched renderer only the inverse source pose is kept,
            /// since the combined mesh's vertices are already in world space.
            /// </summary>
            public Matrix4x4 Rel;
            public int Layer;
        }

        private sealed class Moved
        {
            /// <summary>
            /// Transform that places the copy; Draw skips the entry once it is destroyed.
            /// </summary>
            public Transform Anchor;
            public readonly List<Part> Parts = new List<Part>();
        }

        private static readonly List<Moved> MovedProps = new List<Moved>();
        /// <summary>
        /// Kept so that the same delegate can be removed from Camera.onPreCull; null means Draw is
        /// not hooked.
        /// </summary>
        private static Camera.CameraCallback _draw;

        private static bool Has(string uid)
        {
            return VendavelEvents.Has(uid);
        }

        /// <summary>
        /// Unhooks Draw so that parts captured in the previous scene are no longer drawn, and lets
        /// Tick run again in the new scene.
        /// </summary>
        public static void OnSceneChanged()
        {
            if (_draw != null)
                Camera.onPreCull -= _draw;
            _draw = null;
            _checked = false;
            Built.Clear();
            MovedProps.Clear();
        }

        private static bool _checked;

        public static void Tick()
        {
            // _checked is set only after the scene and CharacterManager checks pass, so until then
            // the check is retried every tick. After that it runs once per scene: if the healed
            // event is set later in this scene, nothing appears until the next scene change.
            if (SceneManagerHelper.ActiveSceneName != FortScene || CharacterManager.Instance == null || _checked)
                return;
            _checked = true;
            // Only once the nurse has healed the wounded.
            if (!Has("prirabex.vendavel.q2.infirmaryhealed"))
                return;

            int props = PlaceProps();
            GameObject healed4 = null;
            foreach (StandingNpcLook look in Figures)
            {
                // A null result skips that figure, and the log then shows fewer than five.
                GameObject built = StandingNpc.Build("prirabex.vendavel.q2." + look.Name, look);
                if (built == null)
                    continue;
                Built.Add(built);
                if (look.Name == "healed4")
                    healed4 = built;
            }

            // healed4 holds a copy of Crock's cup.
            bool gave = GiveCup(healed4);

            SceneLog.Info($"Fortress: the healed are back on duty on this screen ({Built.Count} of {Figures.Length} figures; {props} of {Copies.Length} props at Crock's table (2 chairs, healed2's bowl); healed4's cup {(gave ? "in her hand" : "missing")}).");
        }

        /// <summary>
        /// Finds the first transform named CupName whose parent is "hand_left" anywhere under
        /// Crock, inactive ones included. It rebuilds that hand's path below Crock's root, so a
        /// chain A/B/hand_left gives "A/B/hand_left", and looks the same path up under healed4.
        /// This only succeeds when both rigs use matching bone names.
        /// </summary>
        private static bool GiveCup(GameObject healed4)
        {
            GameObject crock = GameObject.Find(CrockPath);
            if (healed4 == null || crock == null)
                return false;
            Transform cup = null;
            foreach (Transform t in crock.GetComponentsInChildren<Transform>(true))
                if (t.name == CupName && t.parent != null && t.parent.name == "hand_left")
                {
                    cup = t;
                    break;
                }
            if (cup == null)
                return false;
            string path = cup.parent.name;
            for (Transform t = cup.parent.parent; t != null && t != crock.transform; t = t.parent)
                path = t.name + "/" + path;
            Transform socket = healed4.transform.Find(path);
            if (socket == null)
                return false;
            GameObject copy = Object.Instantiate(cup.gameObject);
            copy.name = "Prirabex_HealedCup";
            // worldPositionStays false, so the local pose copied next is taken relative to
            // healed4's hand, the same as the cup's pose in Crock's hand.
            copy.transform.SetParent(socket, false);
            copy.transform.localPosition = cup.localPosition;
            copy.transform.localRotation = cup.localRotation;
            copy.transform.localScale = cup.localScale;
            // The cup is only shown in her hand, so its colliders are turned off.
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
            copy.SetActive(true);
            return true;
        }

        /// <summary>
        /// Returns how many copies found a source; each copy scans every active Transform in the
        /// scene.
        /// </summary>
        private static int PlaceProps()
        {
            int made = 0;
            foreach (PropCopy copy in Copies)
            {
                Transform source = null;
                // Only candidates strictly closer than 4 units count. The nearest one wins, and on
                // a tie the first one found keeps it.
                float best = 4f;
                foreach (Transform t in Object.FindObjectsOfType<Transform>())
                {
                    if (t == null || t.name != copy.Name)
                        continue;
                    float d = Vector3.Distance(t.position, copy.Near);
                    if (d < best)
                    {
                        best = d;
                        source = t;
                    }
                }
                if (source == null)
                {
                    SceneLog.Warn($"Fortress: {copy.Name} not found near {copy.Near.ToString("F1")}; not placed at Crock's table.");
                    continue;
                }
                Moved moved = new Moved();
                Matrix4x4 invSource = Matrix4x4.TRS(source.position, source.rotation, Vector3.one).inverse;
                int drawn = 0;
                foreach (MeshRenderer mr in source.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (copy.Move)
                        mr.enabled = false;   // the original is hidden
                    // Only the base LOD is drawn, judged by renderer name; the LOD renderers have
                    // already been hidden above when Move is set.
                    if (mr.name.Contains("_LOD1") || mr.name.Contains("_LOD2") || mr.name.Contains("_LOD3"))
                        continue;
                    // The source's own renderer is always kept; with OnlyChild set, any other part
                    // must start with that prefix.
                    if (copy.OnlyChild != null && mr.transform != source && !mr.name.StartsWith(copy.OnlyChild))
                        continue;
                    // Counted before the mesh check, so the root alone gives 1, and the warning
                    // below fires when no part with the prefix was found.
                    drawn++;
                    MeshFilter filter = mr.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                        continue;
                    Material[] mats = mr.sharedMaterials;
                    // Each submesh slot gets its own copy of the renderer's property block.
                    MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[mats.Length];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        blocks[i] = new MaterialPropertyBlock();
                        mr.GetPropertyBlock(blocks[i]);
                    }
                    moved.Parts.Add(new Part
                    {
                        Mesh = filter.sharedMesh,
                        First = mr.isPartOfStaticBatch ? mr.subMeshStartIndex : 0,
                        Count = mats.Length,
                        Materials = mats,
                        Blocks = blocks,
                        Rel = invSource * (mr.isPartOfStaticBatch ? Matrix4x4.identity : mr.localToWorldMatrix),
                        Layer = mr.gameObject.layer,
                    });
                }
                if (copy.OnlyChild != null && drawn < 2)
                    SceneLog.Warn($"Fortress: {copy.Name} has no part {copy.OnlyChild}; drawn without it.");
                // Anchor objects are numbered by made, the index among placed copies.
                GameObject anchor = new GameObject("Prirabex_HealedProp_" + made);
                anchor.transform.position = copy.At;
                anchor.transform.rotation = Quaternion.Euler(0f, copy.Yaw, 0f);
                moved.Anchor = anchor.transform;
                MovedProps.Add(moved);
                made++;
            }

            // Draw is hooked once, and only if at least one copy was placed.
            if (made > 0 && _draw == null)
            {
                _draw = Draw;
                Camera.onPreCull += _draw;
            }
            return made;
        }

        /// <summary>
        /// Runs before each camera culls and queues every submesh for that camera only, at anchor *
        /// Rel. For example, a source renderer with position P, rotation R and scale s gives Rel =
        /// inverse(TRS(P,R,1)) · TRS(P,R,s), which is a pure scale s. The copy therefore appears at
        /// At, turned by Yaw, at the original size.
        /// </summary>
        private static void Draw(Camera cam)
        {
            foreach (Moved m in MovedProps)
            {
                if (m.Anchor == null)
                    continue;
                Matrix4x4 anchor = m.Anchor.localToWorldMatrix;
                foreach (Part p in m.Parts)
                    for (int i = 0; i < p.Count && i < p.Materials.Length; i++)
                    {
                        // Skips empty material slots and any index past the mesh's submesh count,
                        // which a static-batch start index could otherwise reach.
                        if (p.Materials[i] == null || p.First + i >= p.Mesh.subMeshCount)
                            continue;
                        // The anchor serves as the light-probe anchor; the copy casts shadows and
                        // receives them.
                        Graphics.DrawMesh(p.Mesh, anchor * p.Rel, p.Materials[i], p.Layer, cam,
                            p.First + i, p.Blocks[i],
                            UnityEngine.Rendering.ShadowCastingMode.On, true, m.Anchor,
                            UnityEngine.Rendering.LightProbeUsage.BlendProbes, null);
                    }
            }
        }
    }
}
