/*
 * Redraws the Cierzo town hall study with extra copies of props already in the scene, and hosts
 * the quest step where the defense schematics are read from the copied map. Tick runs each frame.
 * In the town hall scene it builds once: Find looks up the props by hierarchy path, and each
 * Copies entry becomes a Group of mesh pieces with a shift matrix, a collider and property blocks.
 * Draw is then hooked onto Camera.onPreCull. While the step is open and the map is not taken, Tick
 * keeps a dialogue reader at the map. Clear undoes everything on leaving.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using UnityEngine;
using UnityEngine.Rendering;

namespace VendavelRising
{
    // The Cierzo town hall's study, redesigned by drawing copies of props that
    // already stand in the scene at new places.
    internal static class TownHall
    {
        /// <summary>
        /// Tick compares the active scene name with this; in any other scene the copies are cleared
        /// and nothing is built.
        /// </summary>
        private const string Scene = "CierzoNewTerrain";

        /// <summary>
        /// Find matches full hierarchy paths from the scene root, so every prop path must start at
        /// the root object.
        /// </summary>
        private const string Props = "Interiors/mdl_env_cierzoMayorInterior/Props/";
        /// <summary>
        /// Build gives up for the visit when this renderer is not found. The desk is also the first
        /// piece of the first entry, whose bounds set that group's pivot and collider.
        /// </summary>
        private const string Desk = Props + "mdl_env_propFurnitureTableFancyA/mdl_env_propFurnitureTableFancyA_LOD0";

        // The props copied for the redesign, by their paths in the scene.
        private const string Map = Props + "mdl_env_propMapAuraiA";
        private const string Scrolls = Props + "mdl_env_propMapAuraiB";
        private const string Chair = Props + "mdl_env_propFurnitureChairA (6)/mdl_env_propFurnitureChairA_LOD0";
        /// <summary>
        /// Several lanterns share this path, so Find picks one by distance to VaultLanternNear
        /// rather than taking the first match.
        /// </summary>
        private const string Lantern = Props + "mdl_env_propLanternTorchB_light";
        private const string Stack = Props + "mdl_env_propBookCaseBooksB/mdl_env_propBookCaseBooksB_LOD0";
        private const string OpenBook = Props + "mdl_env_propBookCaseBookOpenA/mdl_env_propBookCaseBookOpenA_LOD0";
        // Of several lanterns, the one nearest this point is copied.
        private static readonly Vector3 VaultLanternNear = new Vector3(-394.13f, -1510.08f, 739.73f);

        /// <summary>
        /// One prop group to place: its Paths are drawn together, the first path's bounds give the
        /// pivot, and Yaw and Target place that pivot. The defaults of Tint 1 and Warm 0 leave
        /// colours unchanged.
        /// </summary>
        private class Copy
        {
            public string[] Paths;
            public float Yaw;
            public Vector3 Target;
            public float Tint = 1f;
            public float Warm;
            /// <summary>
            /// When set, Build calls CopyLights so the Light components under the source prop are
            /// duplicated at the new place.
            /// </summary>
            public bool Lights;
        }

        /// <summary>
        /// Tick places the reader at _groups[0].MapCentre, so the desk entry carrying the map is
        /// kept first. One prop may be copied by several entries, as the open book is three times.
        /// </summary>
        private static readonly Copy[] Copies =
        {
            // the desk with the map and the scrolls on it
            new Copy { Paths = new[] { Desk, Map, Scrolls }, Yaw = 0f, Target = new Vector3(-390.858f, -1511.087f, 749.758f), Tint = 0.6f, Warm = 0.5f },
            // a chair at the desk
            new Copy { Paths = new[] { Chair }, Yaw = 70f, Target = new Vector3(-390.600f, -1511.087f, 748.686f), Tint = 0.6f, Warm = 0.5f },
            // the lantern, with its lights copied
            new Copy { Paths = new[] { Lantern }, Yaw = 0f, Target = new Vector3(-392.743f, -1511.087f, 750.715f), Lights = true },
            // a stack of books with open books beside it
            new Copy { Paths = new[] { Stack }, Yaw = 45f, Target = new Vector3(-376.082f, -1499.080f, 771.388f), Tint = 1f, Warm = 0.4f },
            new Copy { Paths = new[] { OpenBook }, Yaw = 20f, Target = new Vector3(-377.550f, -1499.080f, 772.200f), Tint = 0.9f, Warm = 0.6f },
            new Copy { Paths = new[] { OpenBook }, Yaw = -30f, Target = new Vector3(-377.000f, -1499.080f, 771.200f), Tint = 0.9f, Warm = 0.6f },
            new Copy { Paths = new[] { OpenBook }, Yaw = 0f, Target = new Vector3(-377.739f, -1499.097f, 771.652f), Tint = 0.9f, Warm = 0.6f },
        };

        // the originals the copies stand in for are no longer drawn
        private static readonly string[] Hidden = { Map, OpenBook };

        // the colour properties the tint is applied to
        private static readonly string[] ColourNames = { "_Color", "_BaseColor", "_TintColor", "_MainColor" };
        /// <summary>
        /// Built groups in Copies order, drawn by Draw each time a camera culls.
        /// </summary>
        private static readonly List<Group> _groups = new List<Group>();
        /// <summary>
        /// The colliders and lights made for the copies, destroyed by Clear.
        /// </summary>
        private static readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Property blocks cached by renderer, material, tint and warmth, so equal combinations
        /// share one block.
        /// </summary>
        private static readonly Dictionary<string, MaterialPropertyBlock> _blocks = new Dictionary<string, MaterialPropertyBlock>();
        /// <summary>
        /// The exact delegate added to Camera.onPreCull, kept so Clear can remove the same
        /// instance.
        /// </summary>
        private static Camera.CameraCallback _draw;
        /// <summary>
        /// _built keeps Build from running twice; _gaveUp stops retries after a missing desk until
        /// OnSceneChanged resets it.
        /// </summary>
        private static bool _built, _gaveUp;
        /// <summary>
        /// While true, Draw skips the map piece and Tick drops the reader.
        /// </summary>
        private static bool _mapTaken;
        private static GameObject _reader;

        /// <summary>
        /// Checked in BuildItem, given by the reader's reward, tested by CarriesSchematics and
        /// removed in HandIn.
        /// </summary>
        public const int SchematicsID = -88210;
        private const string SchematicsName = "Cierzo Defense Schematics";

        // the lines read from the schematics
        private const string W1 = "(Plans of Cierzo: the walls, the gate towers, every watch post, and the hours the guards change.)";
        private const string W2 = "(A note in the margin, in a heavy hand: \"North wall drain too wide. Fix before the rains.\")";
        private const string W3 = "(You roll up the schematics and take them with you.)";
        /// <summary>
        /// Used both as the reader's press text and by ReadPromptPatch as the processed prompt.
        /// </summary>
        private const string ReadPrompt = "Read";

        // The reader's prompt fields, the dialogue's actor parameters and a reward
        // reference's item id, reached by reflection.
        private static readonly FieldInfo ActorParameters = AccessTools.Field(typeof(DialogueTree), "_actorParameters");
        /// <summary>
        /// AccessTools.Field yields null for an absent field, so MakeReader sets these prompt
        /// fields with ?. and skips any that are missing.
        /// </summary>
        private static readonly FieldInfo OverridePressText = AccessTools.Field(typeof(InteractionBase), "m_overridePressText");
        private static readonly FieldInfo OverridePressLocKey = AccessTools.Field(typeof(InteractionBase), "m_overridePressLocKey");
        private static readonly FieldInfo OverrideHoldText = AccessTools.Field(typeof(InteractionBase), "m_overrideHoldText");
        private static readonly FieldInfo RefreshLoc = AccessTools.Field(typeof(InteractionBase), "m_refreshLoc");
        private static readonly FieldInfo ItemReferenceID = AccessTools.Field(typeof(ItemReference), "m_itemID");

        // One renderer of a copy: its mesh and the sub-meshes it draws. A part of a
        // static batch has its vertices in world space already.
        private class Piece
        {
            public Renderer Renderer;
            public Mesh Mesh;
            /// <summary>
            /// First is where this renderer's sub-meshes start in its mesh (subMeshStartIndex for a
            /// batched renderer, else 0). Count is its material count, so sub-meshes First to
            /// First+Count-1 are drawn.
            /// </summary>
            public int First, Count;
            /// <summary>
            /// A batched mesh is drawn without the renderer's localToWorldMatrix, since its
            /// vertices are already in world space.
            /// </summary>
            public bool Batched;
            /// <summary>
            /// Set for the map: it gets the schematics texture, is turned half round, gives the
            /// reader's place and is skipped once taken.
            /// </summary>
            public bool IsMap;
            /// <summary>
            /// A world-space transform applied before the group's Shift; identity except for the
            /// map's half turn.
            /// </summary>
            public Matrix4x4 Local = Matrix4x4.identity;
            /// <summary>
            /// Parallel to the materials array; a slot stays null where its material is null.
            /// </summary>
            public MaterialPropertyBlock[] Blocks;
            public Material[] Materials;
        }

        private class Group
        {
            public List<Piece> Pieces = new List<Piece>();
            /// <summary>
            /// Maps world positions at the source prop to world positions at the copy's place.
            /// </summary>
            public Matrix4x4 Shift;
            /// <summary>
            /// The copy's collider, also passed to DrawMesh as probe anchor so the copy is lit from
            /// its new place.
            /// </summary>
            public GameObject Box;
            public float Tint, Warm;
            /// <summary>
            /// World centre of the copied map, where the reader is put; stays zero if no map piece
            /// was found.
            /// </summary>
            public Vector3 MapCentre;
        }

        // checks that the schematics item was loaded from the SideLoader pack
        public static void BuildItem()
        {
            // Only checks and logs; the item itself must come from the SideLoader pack.
            if (ResourcesPrefabManager.Instance.GetItemPrefab(SchematicsID) == null)
            {
                VendavelRisingPlugin.Log.LogError("Item " + SchematicsID + " '" + SchematicsName +
                                                  "' is missing: SideLoader\\Items\\-88210_CierzoDefenseSchematics was not loaded.");
                return;
            }

            VendavelRisingPlugin.Log.LogMessage("Item " + SchematicsID + " '" + SchematicsName + "' loaded from the pack.");
        }

        public static void OnSceneChanged()
        {
            // _gaveUp is reset so a missing desk is looked for again in the next scene.
            Clear();
            _gaveUp = false;
        }

        // each frame: notes the key, builds the copies in the town hall's scene and
        // keeps the reader while the schematics can be taken
        public static void Tick()
        {
            // Runs before the scene check, so the key is noted in whatever scene the player is in.
            NoteKey();

            if (SceneManagerHelper.ActiveSceneName != Scene)
            {
                if (_built) Clear();
                return;
            }

            // the map is gone once the schematics were taken
            _mapTaken = VendavelEvents.Has("prirabex.vendavel.q2.schematics");

            // If Build gave up, it is not retried until OnSceneChanged.
            if (!_built && !_gaveUp) Build();
            if (!_built) return;

            // If MakeReader returns null, _reader stays null and the reader is tried again on the
            // next tick.
            bool held = GatheringWinds.SchematicsOpen() && !_mapTaken;
            if (held && _reader == null) _reader = MakeReader(_groups[0].MapCentre);
            else if (!held && _reader != null)
            {
                Object.Destroy(_reader);
                _reader = null;
            }
        }

        // notes the key once the player carries the town key while the quest step is open
        private static void NoteKey()
        {
            // Returns early once the key event is set or while the step is not open, so this sets
            // the event at most once.
            if (VendavelEvents.Has("prirabex.vendavel.q2.key") || !GatheringWinds.SchematicsOpen()) return;
            // Without a CharacterManager, player is null and the inventory check is skipped.
            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (player != null && player.Inventory != null && player.Inventory.OwnsItem(VendavelEvents.CierzoTownKey))
            {
                VendavelEvents.Set("prirabex.vendavel.q2.key");
                VendavelRisingPlugin.Log.LogMessage("Gathering Winds: the Cierzo Town Key is held; the vault can be searched.");
            }
        }

        private static void Build()
        {
            Dictionary<string, MeshRenderer> found = Find();
            if (!found.ContainsKey(Desk))
            {
                _gaveUp = true;
                VendavelRisingPlugin.Log.LogWarning("Town hall: the study desk was not found; the redesign is not drawn on this visit.");
                return;
            }

            foreach (Copy copy in Copies)
            {
                Group group = new Group { Tint = copy.Tint, Warm = copy.Warm };

                foreach (string path in copy.Paths)
                {
                    MeshRenderer renderer;
                    // A missing path only shortens the group; the entry's other paths are still
                    // copied.
                    if (!found.TryGetValue(path, out renderer))
                    {
                        VendavelRisingPlugin.Log.LogWarning("Town hall: " + path + " was not found; that copy is incomplete.");
                        continue;
                    }

                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;

                    group.Pieces.Add(new Piece
                    {
                        Renderer = renderer,
                        Mesh = filter.sharedMesh,
                        Batched = renderer.isPartOfStaticBatch,
                        First = renderer.isPartOfStaticBatch ? renderer.subMeshStartIndex : 0,
                        Count = renderer.sharedMaterials.Length,
                        IsMap = path == Map,
                    });
                }

                // An entry with no usable piece makes no group, so _groups can hold fewer groups
                // than Copies has entries.
                if (group.Pieces.Count == 0) continue;

                foreach (Piece piece in group.Pieces)
                {
                    Material[] materials = piece.Renderer.sharedMaterials;
                    piece.Blocks = new MaterialPropertyBlock[materials.Length];
                    // Only batched pieces get the entry's tint and warmth; an unbatched piece gets
                    // tint 1 and warmth 0, which Block leaves uncoloured.
                    for (int i = 0; i < materials.Length; i++)
                        if (materials[i] != null)
                            piece.Blocks[i] = Block(piece.Renderer, materials[i],
                                piece.Batched ? group.Tint : 1f, piece.Batched ? group.Warm : 0f);

                    // the map draws the schematics' texture
                    piece.Materials = piece.IsMap ? VaultMapMaterials(materials) : materials;

                    if (piece.IsMap)
                    {
                        // the map is turned half round about its centre
                        Vector3 at = piece.Renderer.bounds.center;
                        // translate(at) * rotateY(180) * translate(-at) turns the map about its
                        // own centre: the centre stays put, and a point 1 m east of it ends 1 m
                        // west.
                        piece.Local = Matrix4x4.TRS(at, Quaternion.Euler(0f, 180f, 0f), Vector3.one) *
                                      Matrix4x4.TRS(-at, Quaternion.identity, Vector3.one);
                    }
                }

                // The first piece's world bounds define the group: their bottom centre is the
                // pivot and their size the collider.
                Bounds bounds = group.Pieces[0].Renderer.bounds;
                Vector3 pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                Quaternion rotation = Quaternion.Euler(0f, copy.Yaw, 0f);
                // The pivot is moved to the origin, turned by Yaw about the vertical, then placed
                // on Target. Example: pivot (2,0,3), Yaw 0 and Target (5,1,5) move every point by
                // (3,1,2).
                group.Shift = Matrix4x4.TRS(copy.Target, rotation, Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);

                // a collider stands where the copy is drawn
                group.Box = new GameObject("VendavelTownHallBox");
                group.Box.transform.position = group.Shift.MultiplyPoint3x4(bounds.center);
                group.Box.transform.rotation = rotation;
                BoxCollider box = group.Box.AddComponent<BoxCollider>();
                box.size = bounds.size;
                _made.Add(group.Box);

                foreach (Piece piece in group.Pieces)
                    if (piece.IsMap) group.MapCentre = group.Shift.MultiplyPoint3x4(piece.Renderer.bounds.center);

                if (copy.Lights) CopyLights(group);
                _groups.Add(group);
            }

            // The originals of the map and the open book stop rendering, but Draw still reads
            // their renderers for mesh, layer and matrix.
            foreach (string path in Hidden)
            {
                MeshRenderer renderer;
                if (found.TryGetValue(path, out renderer)) renderer.enabled = false;
            }

            // From here Draw runs for every camera before it culls, each frame, until Clear
            // removes it.
            _draw = Draw;
            Camera.onPreCull += _draw;
            _built = true;
            VendavelRisingPlugin.Log.LogMessage("Town hall redesigned on this screen: " + _groups.Count + " copies drawn.");
        }

        // the props are found by their names and full paths in the scene
        private static Dictionary<string, MeshRenderer> Find()
        {
            // Leaf names are collected first so most renderers are rejected by name before their
            // full path is built.
            HashSet<string> wanted = new HashSet<string>();
            foreach (Copy copy in Copies)
                foreach (string path in copy.Paths)
                    wanted.Add(path.Substring(path.LastIndexOf('/') + 1));

            Dictionary<string, MeshRenderer> result = new Dictionary<string, MeshRenderer>();
            float distance = float.MaxValue;
            // FindObjectsOfTypeAll also returns inactive and non-scene objects, hence the scene
            // name and activeInHierarchy checks.
            foreach (MeshRenderer renderer in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            {
                if (renderer == null || !wanted.Contains(renderer.name)) continue;
                if (renderer.gameObject.scene.name != Scene || !renderer.gameObject.activeInHierarchy) continue;

                string key = PathOf(renderer.transform);
                if (key == Lantern)
                {
                    // of the lanterns at this path, the unbatched one nearest the
                    // vault is taken
                    if (renderer.isPartOfStaticBatch) continue;
                    // distance holds the best lantern so far, so a nearer one replaces the entry.
                    float d = Vector3.Distance(renderer.bounds.center, VaultLanternNear);
                    if (d < distance) { distance = d; result[key] = renderer; }
                }
                else if (!result.ContainsKey(key)) result[key] = renderer;
            }

            // For other paths the first match is kept; a missing key means the prop was not found.
            return result;
        }

        /// <summary>
        /// Builds the path from the scene root down: LOD0 under Table under Props gives
        /// Props/Table/LOD0.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string key = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                key = t.name + "/" + key;
            }
            return key;
        }

        // the lights under a copied prop (or under its LOD node's parent) are
        // copied to the new place
        private static void CopyLights(Group group)
        {
            foreach (Piece piece in group.Pieces)
            {
                Transform t = piece.Renderer.transform;
                // A renderer named with _LOD sits in an LOD node, so its parent is searched to
                // reach lights beside it; inactive lights are included.
                if (t.name.Contains("_LOD") && t.parent != null) t = t.parent;

                foreach (Light light in t.GetComponentsInChildren<Light>(true))
                {
                    GameObject copy = new GameObject("VendavelTownHallLight");
                    copy.transform.position = group.Shift.MultiplyPoint3x4(light.transform.position);
                    // Position goes through Shift; rotation is prefixed by Shift's rotation, that
                    // is the copy's yaw.
                    copy.transform.rotation = group.Shift.rotation * light.transform.rotation;
                    Light l = copy.AddComponent<Light>();
                    l.type = light.type;
                    l.color = light.color;
                    l.intensity = light.intensity;
                    l.range = light.range;
                    l.spotAngle = light.spotAngle;
                    l.shadows = light.shadows;
                    l.shadowStrength = light.shadowStrength;
                    l.renderMode = light.renderMode;
                    l.cullingMask = light.cullingMask;
                    l.bounceIntensity = light.bounceIntensity;
                    // Tracked so Clear destroys the copied lights.
                    _made.Add(copy);
                }
            }
        }

        /// <summary>
        /// DrawMesh with a camera draws only in that camera for the current frame, so it is issued
        /// again at every cull.
        /// </summary>
        private static void Draw(Camera cam)
        {
            for (int g = 0; g < _groups.Count; g++)
            {
                Group group = _groups[g];
                Transform receive = group.Box != null ? group.Box.transform : null;

                for (int p = 0; p < group.Pieces.Count; p++)
                {
                    Piece piece = group.Pieces[p];
                    // Pieces whose source renderer or mesh was destroyed are skipped.
                    if (piece.Renderer == null || piece.Mesh == null) continue;
                    // Take sets _mapTaken directly, so the map vanishes from the next draw.
                    if (piece.IsMap && _mapTaken) continue;

                    // An unbatched mesh goes through its renderer's transform, then Local, then
                    // Shift; a batched one skips the first step.
                    Matrix4x4 matrix = piece.Batched ? group.Shift * piece.Local : group.Shift * piece.Local * piece.Renderer.localToWorldMatrix;
                    Material[] materials = piece.Materials ?? piece.Renderer.sharedMaterials;
                    // The smaller of the stored count and the current array length bounds the
                    // loop.
                    int count = Mathf.Min(piece.Count, materials.Length);
                    for (int s = 0; s < count; s++)
                    {
                        // Null materials and sub-mesh indices past the mesh's count are skipped.
                        if (materials[s] == null || piece.First + s >= piece.Mesh.subMeshCount) continue;
                        Graphics.DrawMesh(piece.Mesh, matrix, materials[s], piece.Renderer.gameObject.layer, cam, piece.First + s,
                            piece.Blocks != null && s < piece.Blocks.Length ? piece.Blocks[s] : null,
                            ShadowCastingMode.On, true, receive);
                    }
                }
            }
        }

        // the map's materials, copied to show the schematics' texture
        private static Material[] VaultMapMaterials(Material[] originals)
        {
            // Without the texture the original materials are drawn unchanged.
            Texture2D texture = BaliraMap.Texture();
            if (texture == null) return originals;

            Material[] materials = new Material[originals.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                if (originals[i] == null) continue;
                // Each slot gets a new material copy, leaving the scene's own map material
                // untouched; null slots stay null and Draw skips them.
                materials[i] = new Material(originals[i]) { name = originals[i].name + " (schematics)" };
                materials[i].mainTexture = texture;
                // Scale and offset are reset so the whole texture covers the UV range once.
                materials[i].mainTextureScale = Vector2.one;
                materials[i].mainTextureOffset = Vector2.zero;
            }

            VendavelRisingPlugin.Log.LogMessage("Town hall: the vault map shows the schematics (Balira's map texture).");
            return materials;
        }

        // one property block per renderer, material, tint and warmth, with the
        // colours darkened by the tint and warmed
        private static MaterialPropertyBlock Block(Renderer r, Material mat, float tint, float warm)
        {
            // Tint and warmth are part of the key, so one material coloured two ways gets two
            // blocks.
            string key = r.GetInstanceID() + "_" + mat.GetInstanceID() + "_" + tint + "_" + warm;
            MaterialPropertyBlock block;
            if (_blocks.TryGetValue(key, out block)) return block;

            block = new MaterialPropertyBlock();
            // Starts from the renderer's current block so properties already set on it are kept.
            r.GetPropertyBlock(block);

            if (tint != 1f || warm != 0f)
            {
                foreach (string name in ColourNames)
                {
                    if (!mat.HasProperty(name)) continue;
                    Color c = mat.GetColor(name);
                    // Colours come from the material. The desk entry, with tint 0.6 and warmth
                    // 0.5, turns white into (0.6, 0.54, 0.465): blue drops most, red only by the
                    // tint, and alpha stays.
                    block.SetColor(name, new Color(c.r * tint, c.g * tint * (1f - 0.2f * warm), c.b * tint * (1f - 0.45f * warm), c.a));
                }
            }

            _blocks[key] = block;
            return block;
        }

        private static void Clear()
        {
            if (_draw != null) Camera.onPreCull -= _draw;
            _draw = null;
            // Objects already destroyed with the scene compare equal to null and are skipped.
            foreach (GameObject made in _made) if (made != null) Object.Destroy(made);
            _made.Clear();
            _groups.Clear();
            _blocks.Clear();
            if (_reader != null) Object.Destroy(_reader);
            _reader = null;
            // _gaveUp is left as it is; OnSceneChanged resets it.
            _built = false;
        }

        // the reader at the map: a dialogue that reads the schematics, hands them
        // over and notes them taken
        private static GameObject MakeReader(Vector3 at)
        {
            // Any exception is logged and null returned, so Tick tries again on later frames.
            try
            {
                // The trainer template supplies the interaction, colliders and dialogue tree; the
                // copy is repurposed as the reader.
                GameObject clone = Object.Instantiate(
                    Resources.Load<GameObject>("editor/templates/TrainerTemplate"));
                TreeBuilder.LocalTalk(clone, DialogueText.Name(SchematicsName));
                clone.name = "VendavelSchematicsReader";
                clone.transform.position = at;
                clone.transform.rotation = Quaternion.identity;

                // the prompt reads Read
                foreach (InteractionBase prompt in clone.GetComponentsInChildren<InteractionBase>(true))
                {
                    OverridePressText?.SetValue(prompt, ReadPrompt);
                    OverridePressLocKey?.SetValue(prompt, "");
                    OverrideHoldText?.SetValue(prompt, "");
                    RefreshLoc?.SetValue(prompt, true);
                }

                // the prompt reaches at least 0.8 metres
                foreach (SphereCollider prompt in clone.GetComponentsInChildren<SphereCollider>(true))
                    prompt.radius = Mathf.Max(prompt.radius, 0.8f);

                DialogueTreeController dialogue = clone.GetComponentInChildren<DialogueTreeController>();
                DialogueTreeExt graph = dialogue != null ? dialogue.graph as DialogueTreeExt : null;

                // Local helper capturing graph; it is only called after the null check below.
                StatementNodeExt Say(string text)
                {
                    StatementNodeExt statement = graph.AddNode<StatementNodeExt>();
                    statement.statement = DialogueText.Auto(text);
                    statement.SetActorName(DialogueText.Name(SchematicsName));
                    return statement;
                }

                if (graph == null)
                {
                    VendavelRisingPlugin.Log.LogError("Schematics: the trainer template has no dialogue tree; the map cannot be read.");
                    Object.Destroy(clone);
                    return null;
                }

                // the dialogue's actor is the schematics, and the template's nodes go
                foreach (DialogueActorLocalize key in clone.GetComponentsInChildren<DialogueActorLocalize>(true))
                    key.LocKey = DialogueText.Name(SchematicsName);
                DialogueActor actor = clone.GetComponentInChildren<DialogueActor>();
                if (actor != null)
                {
                    actor.SetName(SchematicsName);
                    actor.SetActorRefKey(DialogueText.Name(SchematicsName));
                }
                // The pattern match skips this when the field holds no list or the list is empty.
                if (ActorParameters.GetValue(graph) is List<DialogueTree.ActorParameter> parameters && parameters.Count > 0)
                {
                    parameters[0].actor = actor;
                    parameters[0].name = DialogueText.Name(SchematicsName);
                }

                // Template nodes are removed before the new ones are added, so only the chain
                // below remains.
                graph.allNodes.Clear();

                StatementNodeExt first = Say(W1);
                StatementNodeExt second = Say(W2);
                StatementNodeExt third = Say(W3);

                // the schematics are given to the player
                ActionNode give = graph.AddNode<ActionNode>();
                // With Instigator as receiver, the item goes to whoever started the dialogue.
                give.action = HostReward(SchematicsID);

                // and noted as taken
                ActionNode taken = graph.AddNode<ActionNode>();
                // Take, as this Run action's body, sets the taken event after the item is given.
                taken.action = new Run { Body = Take };

                FinishNode finish = graph.AddNode<FinishNode>();

                // The chain runs through three statements, then the item, then the taken event,
                // then the end.
                graph.primeNode = first;
                graph.ConnectNodes(first, second);
                graph.ConnectNodes(second, third);
                graph.ConnectNodes(third, give);
                graph.ConnectNodes(give, taken);
                graph.ConnectNodes(taken, finish);

                VendavelRisingPlugin.Log.LogMessage("Schematics: the vault map can be read on this screen.");
                return clone;
            }
            catch (System.Exception e)
            {
                VendavelRisingPlugin.Log.LogError("Schematics: the map's Read could not be built: " + e);
                return null;
            }
        }

        // a reward of one item, its id set by reflection
        internal static GiveReward HostReward(int itemID)
        {
            ItemReference reference = new ItemReference();
            ItemReferenceID.SetValue(reference, itemID);
            // No silver or experience; one schematics item, not equipped.
            return new GiveReward
            {
                RewardReceiver = GiveReward.Receiver.Instigator,
                SilverAmount = new BBParameter<int>(0),
                XpAmount = new BBParameter<int>(0),
                ItemReward = new List<ItemQuantity> { new ItemQuantity { Item = new BBParameter<ItemReference>(reference), Quantity = new BBParameter<int>(1), TryToEquip = new BBParameter<bool>(false) } },
            };
        }

        // notes the schematics as taken, once
        private static void Take(Character reader)
        {
            // Guarded by the event, so a second call sets and logs nothing.
            if (VendavelEvents.Has("prirabex.vendavel.q2.schematics")) return;
            VendavelEvents.Set("prirabex.vendavel.q2.schematics");
            _mapTaken = true;
            VendavelRisingPlugin.Log.LogMessage("Schematics taken from the vault by " + (reader != null ? reader.Name : "?") + ".");
        }

        // the schematics leave the player's hands when they are given to Balira
        internal static void HandIn(Character player)
        {
            // The item is removed only when a player and inventory exist, but the given event is
            // set either way.
            if (player != null && player.Inventory != null)
                player.Inventory.RemoveItem(SchematicsID, 1);
            VendavelEvents.Set("prirabex.vendavel.q2.schematicsgiven");
            VendavelRisingPlugin.Log.LogMessage("Schematics given to Balira: section 1 of Gathering Winds is done.");
        }

        // the reader's prompt text is Read
        [HarmonyPatch(typeof(NPCInteraction), "ProcessText")]
        internal static class ReadPromptPatch
        {
            [HarmonyPostfix]
            private static void Postfix(NPCInteraction __instance, ref string __result)
            {
                // Replaces whatever prompt text the game built with Read for any interaction under
                // the reader object.
                if (_reader != null && __instance != null &&
                    __instance.transform.IsChildOf(_reader.transform)) __result = ReadPrompt;
            }
        }
    }

    // whether the instigator carries the schematics while the quest step is open
    internal class CarriesSchematics : ConditionTask
    {
        /// <summary>
        /// True only while the step is open and the instigator, found through CrockJoin.Instigator,
        /// owns the schematics item.
        /// </summary>
        protected override bool OnCheck()
        {
            Character bearer = CrockJoin.Instigator(this);
            return GatheringWinds.SchematicsOpen() && bearer != null &&
                   bearer.Inventory != null && bearer.Inventory.OwnsItem(TownHall.SchematicsID);
        }
    }
}
