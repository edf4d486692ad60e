/*
 * Lays a copy of Balira's map on her table in the fortress scene, once per scene visit. It does
 * this only after the schematics-given event has fired. Tick runs one attempt after each
 * OnSceneChanged: it finds the prison wing's map renderer, loads the OBJ mesh and PNG page, and
 * builds a new object from them. The mesh and texture are kept across scenes and reused. The
 * spawned object is destroyed on the next scene change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace VendavelRising
{
    internal static class BaliraMap
    {
        private const string FortScene = "Chersonese_Dungeon1";
        private const string SourceName = "mdl_env_propMapAuraiD (1)";
        private const string SourcePath = "Interaction/mdl_env_propMapAuraiD (1)";
        private static readonly Vector3 Target = new Vector3(-10.963f, 22.487f, -8.588f);
        private const float Yaw = 25f;
        /// <summary>
        /// Set on the first Tick in the fortress scene, whatever the outcome, so a failed lookup is
        /// not retried until OnSceneChanged clears it.
        /// </summary>
        private static bool _checked;
        /// <summary>
        /// Loaded on first need and marked DontDestroyOnLoad, so later visits to the fortress reuse
        /// the same mesh.
        /// </summary>
        private static Mesh _mesh;
        private static Texture2D _texture;
        /// <summary>
        /// The object spawned for the current scene visit; OnSceneChanged destroys it so a re-entry
        /// never stacks two maps.
        /// </summary>
        private static GameObject _map;

        public static void OnSceneChanged()
        {
            _checked = false;
            if (_map != null) UnityEngine.Object.Destroy(_map);
            _map = null;
        }

        public static void Tick()
        {
            // Any other scene returns without touching _checked, so the lookup waits until the
            // fortress is active.
            if (_checked || SceneManagerHelper.ActiveSceneName != FortScene) return;
            _checked = true;
            // Laid only once Balira has given it over.
            if (!VendavelEvents.Has("prirabex.vendavel.q2.schematicsgiven")) return;

            MeshRenderer source = null;
            // FindObjectsOfTypeAll also returns inactive renderers and assets outside any scene,
            // hence the scene-name filter below.
            foreach (var r in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            {
                if (r == null || r.gameObject.scene.name != FortScene) continue;
                // Name and full hierarchy path must both match, which tells this prop apart from
                // others with the same name elsewhere in the hierarchy.
                if (r.name != SourceName || PathOf(r.transform) != SourcePath) continue;
                source = r;
                break;
            }
            if (source == null || source.sharedMaterial == null)
            {
                SceneLog.Warn("Fortress: the prison wing's map (" + SourcePath +
                    ") was not found; Balira's map has no material and is not laid.");
                return;
            }

            string dir = Path.GetDirectoryName(VendavelRisingPlugin.Instance.Info.Location);
            if (_mesh == null) _mesh = LoadObj(Path.Combine(dir, "Models", "BaliraMap.obj"));
            // Also warms the texture cache; a missing file leaves _texture null, and the next
            // fortress visit tries to load it again.
            Texture();
            if (_mesh == null || _texture == null) return;

            // The source's own material, with the Cierzo page in its place.
            var material = new Material(source.sharedMaterial);
            material.name = source.sharedMaterial.name + " (Balira)";
            material.mainTexture = _texture;
            // Reset because the copied material may carry the source's tiling, which would crop or
            // repeat the new page.
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;

            _map = new GameObject("Prirabex_BaliraMap");
            _map.transform.position = Target;
            _map.transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
            _map.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = _map.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            SceneLog.Info("Fortress: Balira's map of Cierzo lies on her table at " + BaliraMap.Target.ToString("F2") + " turned " + Yaw.ToString("0") + " (" + _mesh.vertexCount + " vertices, texture " + _texture.width + "x" + _texture.height + "; the prison wing's map stays).");
        }

        // A Wavefront file read with x mirrored, the way Unity's own importer does, and each
        // triangle's winding reversed along with it.
        private static Mesh LoadObj(string file)
        {
            if (!File.Exists(file))
            {
                SceneLog.Warn("Fortress: Balira's map model missing (" + file + "); her map is not laid.");
                return null;
            }
            var v = new List<Vector3>();
            var vt = new List<Vector2>();
            var vn = new List<Vector3>();
            var outV = new List<Vector3>();
            var outUV = new List<Vector2>();
            var outN = new List<Vector3>();
            var tri = new List<int>();
            var corners = new Dictionary<string, int>();
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (string raw in File.ReadAllLines(file))
            {
                // Splits on spaces and drops empty tokens, so repeated spaces between values are
                // harmless; keywords other than v, vt, vn and f are ignored.
                string[] t = raw.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                if (t[0] == "v" && t.Length >= 4)
                    v.Add(new Vector3(-float.Parse(t[1], ci), float.Parse(t[2], ci), float.Parse(t[3], ci)));
                else if (t[0] == "vt" && t.Length >= 3)
                    vt.Add(new Vector2(float.Parse(t[1], ci), float.Parse(t[2], ci)));
                else if (t[0] == "vn" && t.Length >= 4)
                    vn.Add(new Vector3(-float.Parse(t[1], ci), float.Parse(t[2], ci), float.Parse(t[3], ci)));
                else if (t[0] == "f" && t.Length >= 4)
                {
                    int[] ids = new int[t.Length - 1];
                    for (int i = 1; i < t.Length; i++)
                    {
                        int id;
                        // Keyed on the raw corner token such as "3/5/2", so a corner repeated
                        // across faces reuses one output vertex while the same position with
                        // another UV or normal gets its own.
                        if (!corners.TryGetValue(t[i], out id))
                        {
                            string[] p = t[i].Split(new char[] { '/' });
                            // OBJ indices start at 1; subtracting 1 indexes the lists built above,
                            // so a face must come after the vertices it names.
                            int pv = int.Parse(p[0], ci) - 1;
                            // An empty or absent UV or normal slot becomes -1, which falls back to
                            // a zero UV and an up normal below.
                            int pt = p.Length > 1 && p[1].Length > 0 ? int.Parse(p[1], ci) - 1 : -1;
                            int pn = p.Length > 2 && p[2].Length > 0 ? int.Parse(p[2], ci) - 1 : -1;
                            id = outV.Count;
                            outV.Add(v[pv]);
                            outUV.Add(pt >= 0 ? vt[pt] : Vector2.zero);
                            outN.Add(pn >= 0 ? vn[pn] : Vector3.up);
                            corners[t[i]] = id;
                        }
                        ids[i - 1] = id;
                    }
                    // Fan triangulation with each winding reversed: for corners a b c d this
                    // yields c b a and then d c a, which offsets the x mirror.
                    for (int i = 1; i + 1 < ids.Length; i++)
                    {
                        tri.Add(ids[i + 1]);
                        tri.Add(ids[i]);
                        tri.Add(ids[0]);
                    }
                }
            }
            var mesh = new Mesh();
            mesh.name = "BaliraMap (mdl_env_propMapAuraiA)";
            mesh.SetVertices(outV);
            mesh.SetUVs(0, outUV);
            mesh.SetNormals(outN);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            // Tangents are recomputed from the UVs and normals just set, for shaders that read
            // them.
            mesh.RecalculateTangents();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            return mesh;
        }

        // The map's page, loaded once and kept across scenes.
        internal static Texture2D Texture()
        {
            if (_texture == null)
                _texture = LoadTexture(Path.Combine(Path.GetDirectoryName(VendavelRisingPlugin.Instance.Info.Location), "Images", "BaliraMap.png"));
            return _texture;
        }

        private static Texture2D LoadTexture(string file)
        {
            if (!File.Exists(file))
            {
                SceneLog.Warn("Balira's map texture missing (" + file + "); her map and the vault's keep no texture of theirs.");
                return null;
            }
            // The 2x2 size is replaced by LoadImage with the file's real size; the last argument
            // asks for mipmaps, which trilinear filtering needs.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file)))
            {
                SceneLog.Warn("Balira's map texture unreadable (" + file + ").");
                return null;
            }
            tex.name = "BaliraMap";
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Rebuilds the mip chain and then drops the CPU copy, so the texture can no longer be
            // read back from script.
            tex.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }

        /// <summary>
        /// Builds the slash-joined path from the root down to the given transform, as
        /// "Root/Child/Leaf", for comparison with SourcePath.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }
    }
}
