using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VendavelRising;

// build a standing person out of a finished person in the live village.
//
// the body is copied from a villager standing in the scene; his own dialogue, triggers
// and held props are taken off, and the look is set from the given dials: face, hair,
// skin and the items he wears, put on through the game's own cloth call. only the pose
// replaces the clip the copied villager stood in.
internal static class StandingNpc
{
    private const string HeadMesh = "mdl_cha_head";

    public static GameObject Build(string uid, StandingNpcLook look)
    {
        try
        {
            CharacterVisualsPresets presets = CharacterManager.CharacterVisualsPresets;
            // every failure, including any exception below, ends in a log line and null.
            if (presets == null) { VendavelRisingPlugin.Log.LogError(look.Name + ": no character presets; not built."); return null; }

            SNPC source = FindSource(look.Pose);
            if (source == null)
            {
                VendavelRisingPlugin.Log.LogError(look.Name + ": no SNPC body to copy in " + SceneManagerHelper.ActiveSceneName + "; not built.");
                return null;
            }

            // instantiate it switched off, so nothing switched on wakes for the copy
            GameObject prefab = source.gameObject;
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            prefab.SetActive(wasActive);
            go.name = "Wrango_" + uid;

            Strip(go);

            SNPC snpc = go.GetComponent<SNPC>();
            snpc.LocKey = "";          // no villager name floating over his head
            snpc.SetUID(new UID(uid));

            SetPose(go, snpc, look);
            go.transform.position = look.Position;
            go.transform.rotation = Quaternion.Euler(0f, look.Facing, 0f);
            go.SetActive(true);

            Dress(go, presets, look);

            VendavelRisingPlugin.Log.LogMessage(look.Name + " built from " + prefab.name + " at " + look.Position.ToString("F1") + ".");
            return go;
        }
        catch (Exception e)
        {
            VendavelRisingPlugin.Log.LogError(look.Name + " could not be built: " + e);
            return null;
        }
    }

    // a finished person of this scene to copy, read straight off the SNPC script;
    // SNPCMoving is left out. among the bodies with an underwear head, a male one
    // scores higher, and one that already holds the wanted pose scores one more.
    private static SNPC FindSource(string pose)
    {
        string scene = SceneManagerHelper.ActiveSceneName;
        SNPC best = null;
        int bestScore = -1;
        foreach (SNPC s in Resources.FindObjectsOfTypeAll<SNPC>())
        {
            if (s == null || s is SNPCMoving) continue;
            // FindObjectsOfTypeAll also returns unloaded and other-scene objects; the name check
            // skips copies this class made itself (see the name set in Build).
            if (s.gameObject.scene.name != scene || s.name.StartsWith("Wrango_")) continue;
            Animation anim = s.GetComponent<Animation>();
            if (anim == null || s.GetComponent<CharacterVisuals>() == null) continue;
            SkinnedMeshRenderer head = FindHead(s.gameObject);
            if (head == null || head.sharedMesh == null) continue;
            string m = head.sharedMesh.name.ToLower();
            if (!m.Contains("underwearhead")) continue;
            // male with the pose scores 3, male without it 2, female with it 1, female without it
            // 0, so a male body always beats the pose; strict > keeps the first one found on a
            // tie.
            int score = (m.Contains("female") ? 0 : 2) + (anim.GetClip(pose) != null ? 1 : 0);
            if (score > bestScore) { best = s; bestScore = score; }
        }
        return best;
    }

    // take the copied person off everything of his own and out of his own saved state.
    // done before SetUID so the scripts this removes are gone before anything of
    // theirs wakes.
    private static void Strip(GameObject go)
    {
        // puts an object back to its saved scene position
        EditorLoadSceneUID els = go.GetComponent<EditorLoadSceneUID>();
        if (els != null) UnityEngine.Object.DestroyImmediate(els);
        // the copied person's own conversation and trigger team, still inside him
        for (int i = go.transform.childCount - 1; i >= 0; i--)
        {
            Transform ch = go.transform.GetChild(i);
            if (ch.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>(true) != null ||
                ch.GetComponentInChildren<InteractionTriggerBase>(true) != null)
                UnityEngine.Object.DestroyImmediate(ch.gameObject);
        }
        // an item visual of the source that carries no skinned mesh comes off;
        // one with a skinned mesh stays.
        int stripped = 0;
        foreach (ItemVisual iv in go.GetComponentsInChildren<ItemVisual>(true))
        {
            if (iv != null && iv.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
            {
                UnityEngine.Object.DestroyImmediate(iv.gameObject);
                stripped++;
            }
        }
        // a static prop left in either hand goes; anything skinned there stays.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || (t.name != "hand_left" && t.name != "hand_right")) continue;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform ch = t.GetChild(i);
                if (ch.GetComponentInChildren<MeshRenderer>(true) != null && ch.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
                {
                    UnityEngine.Object.DestroyImmediate(ch.gameObject);
                    stripped++;
                }
            }
        }
        if (stripped > 0) VendavelRisingPlugin.Log.LogMessage(go.name + ": " + stripped + " held prop(s) of the copied body removed.");
    }

    private static void SetPose(GameObject go, SNPC snpc, StandingNpcLook look)
    {
        Animation anim = go.GetComponent<Animation>();
        AnimationClip want = anim.GetClip(look.Pose);
        if (want == null)
        {
            // a clip not on the copied animation list may still be loaded in the game
            foreach (AnimationClip ac in Resources.FindObjectsOfTypeAll<AnimationClip>())
                if (ac != null && ac.legacy && ac.name == look.Pose) { want = ac; anim.AddClip(ac, look.Pose); break; }
        }
        if (want == null)
        {
            VendavelRisingPlugin.Log.LogWarning(look.Name + ": pose " + look.Pose + " not loaded here; he keeps the copied idle.");
            return;
        }
        // the SNPC replays its idles itself, so the pose becomes its only idle
        snpc.IdleAnimations = new[] { want };
        // with no idle breaks the SNPC has nothing to switch to away from the pose.
        snpc.IdleBreaks = new AnimationClip[0];
        anim.clip = want;
        // keeps the pose playing while he is off screen.
        anim.cullingType = AnimationCullingType.AlwaysAnimate;
        AnimationState state = anim[look.Pose];
        if (state != null) state.wrapMode = WrapMode.Loop;
        anim.Play(look.Pose);
    }

    private static void Dress(GameObject go, CharacterVisualsPresets presets, StandingNpcLook look)
    {
        CharacterVisuals cv = go.GetComponent<CharacterVisuals>();
        SkinnedMeshRenderer keepHead = FindHead(go);
        // the head renderer's bones are the frame every new piece binds to, so it stays out of
        // riddance and is only switched off below.
        Transform[] bones = keepHead.bones;
        Transform rootBone = keepHead.rootBone;

        // everything else the copied model carries goes
        List<GameObject> riddance = new List<GameObject>();
        // gathered before any item or part is added, so only what the copy came with is listed,
        // skinned item visuals kept by Strip included; they are destroyed below, after the new
        // pieces exist.
        foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr != keepHead) riddance.Add(smr.gameObject);

        int gender = look.Female ? 1 : 0;
        List<ArmorVisuals> outfit = new List<ArmorVisuals>();
        AddItem(cv, EquipmentSlot.EquipmentSlotIDs.Helmet, look.Helmet, bones, rootBone, outfit, look);
        if (look.Chest > 0) AddItem(cv, EquipmentSlot.EquipmentSlotIDs.Chest, look.Chest, bones, rootBone, outfit, look);
        else AddPart(go.transform, presets.Bodies[gender], bones, rootBone);
        if (look.Boots > 0) AddItem(cv, EquipmentSlot.EquipmentSlotIDs.Foot, look.Boots, bones, rootBone, outfit, look);
        else AddPart(go.transform, presets.Feet[gender], bones, rootBone);

        foreach (GameObject old in riddance) if (old != null) UnityEngine.Object.DestroyImmediate(old);

        // any worn item that hides the face or the hair hides it
        bool faceCovered = false, hairCovered = false;
        foreach (ArmorVisuals av in outfit) { faceCovered |= av.HideFace; hairCovered |= av.HideHair; }

        // Skin 1 is the white set, 2 the black set, any other value the asian set.
        GameObject[] faces = look.Female
            ? (look.Skin == 1 ? presets.FHeadsWhite : look.Skin == 2 ? presets.FHeadsBlack : presets.FHeadsAsian)
            : (look.Skin == 1 ? presets.MHeadsWhite : look.Skin == 2 ? presets.MHeadsBlack : presets.MHeadsAsian);
        // Face is counted from 1 and clamped, so with 3 faces Face 0 gives index 0 and Face 5
        // gives index 2.
        int faceId = Mathf.Clamp(look.Face - 1, 0, faces.Length - 1);
        GameObject face = null;
        if (!faceCovered) face = AddPart(go.transform, faces[faceId], bones, rootBone);

        keepHead.gameObject.SetActive(false);              // the face he came in with
        // HairStyle 1 or below is bald; HairStyle 3 picks Hairs[2]; Hairs[0] is never used, and a
        // style past the end also leaves him bald.
        int hairId = look.HairStyle - 1;                   // 0 is bald
        if (!faceCovered && !hairCovered && hairId > 0 && hairId < presets.Hairs.Length)
        {
            GameObject hair = AddPart(go.transform, presets.Hairs[hairId], bones, rootBone);
            int colour = Mathf.Clamp(look.HairColour - 1, 0, presets.HairMaterials.Length - 1);
            foreach (SkinnedMeshRenderer hr in hair.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                hr.material = presets.HairMaterials[colour];
        }

        Material[] skins = look.Female ? presets.FSkins : presets.MSkins;
        Material skin = skins[Mathf.Clamp(look.Skin - 1, 0, skins.Length - 1)];
        foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // renderers under the face part keep their own materials.
            if (face != null && smr.transform.IsChildOf(face.transform)) continue;
            // sharedMaterials hands back a copy, so the array has to be assigned back for the swap
            // to take.
            Material[] mats = smr.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null && mats[i].name.Contains("_skin")) { mats[i] = skin; changed = true; }
            if (changed) smr.sharedMaterials = mats;
        }
    }

    private static void AddItem(CharacterVisuals cv, EquipmentSlot.EquipmentSlotIDs slot, int itemID, Transform[] bones, Transform rootBone, List<ArmorVisuals> outfit, StandingNpcLook look)
    {
        if (itemID <= 0) return;
        string constructName = look.Name;
        // the item's own look: its female prefab when it has one, its default otherwise
        Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
        Transform prefab = null;
        // the female prefab comes first, then GetItemVisual(true), then GetItemVisual(false).
        if (look.Female && item != null && item.HasSpecialVisualFemalePrefab)
            prefab = ResourcesPrefabManager.Instance.GetItemVisualPrefab(item.SpecialVisualPrefabFemalePath);
        if (prefab == null && item != null) prefab = item.GetItemVisual(true);
        if (prefab == null && item != null) prefab = item.GetItemVisual(false);
        if (prefab == null) { VendavelRisingPlugin.Log.LogError(constructName + ": item " + itemID + " has no look; left out."); return; }

        // the vanilla path to an equipped cloth: a visual under the character, then equipped
        Transform copy = cv.InstantiateVisuals(prefab, cv.transform);
        copy.localPosition = Vector3.zero;
        copy.localRotation = Quaternion.identity;
        copy.localScale = Vector3.one;
        copy.gameObject.SetActive(true);
        ArmorVisuals av = copy.GetComponent<ArmorVisuals>();
        if (av != null)
        {
            outfit.Add(av);
            // a throw here is tolerated; the item is already in the outfit, so its hide flags
            // still count, and Bind below still ties it to the bones.
            try { cv.EquipVisuals(slot, av); }
            catch (Exception e)
            {
                VendavelRisingPlugin.Log.LogWarning(constructName + ": vanilla's equip of " + itemID + " stopped early (" + e.Message + "); tied by hand.");
            }
        }
        Bind(copy.gameObject, bones, rootBone);
    }

    // a body, feet, face or hair part, copied under his bones from the presets
    private static GameObject AddPart(Transform parent, GameObject prefab, Transform[] bones, Transform rootBone)
    {
        GameObject g = UnityEngine.Object.Instantiate(prefab, parent);
        g.name = prefab.name;
        g.transform.localPosition = Vector3.zero;
        g.transform.localRotation = Quaternion.identity;
        g.transform.localScale = Vector3.one;
        g.SetActive(true);
        Bind(g, bones, rootBone);
        return g;
    }

    // the skinning frame of the villager's own head
    private static void Bind(GameObject part, Transform[] bones, Transform rootBone)
    {
        foreach (SkinnedMeshRenderer smr in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            smr.bones = bones;
            smr.rootBone = rootBone;
            // every part gets the same fixed box, 3 units a side, around the root bone, rather
            // than the prefab's own bounds.
            smr.localBounds = new Bounds(Vector3.zero, new Vector3(3f, 3f, 3f));
            smr.enabled = true;
        }
    }

    // the head mesh, whose bones every visual is skinned against
    private static SkinnedMeshRenderer FindHead(GameObject go)
    {
        foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr.name == HeadMesh) return smr;   // one person has one head
        return null;
    }
}

// keeps a talking person from being started again while a conversation with them
// is open: the triggers of every registered holder are switched off for as long as
// the panel last announced that person is still talking
internal static class TalkLock
{
    // the longest a person counts as busy without the panel's own stop
    private const float Timeout = 60f;

    // keyed by the trimmed name key: one name, one busy mark
    private static readonly List<Entry> Holders = new List<Entry>();
    private static readonly Dictionary<string, float> BusyUntil = new Dictionary<string, float>();
    private class Entry { public GameObject Holder; public string Key; public bool Hidden; }
    private static string _listening;

    public static void Add(GameObject holder, string key)
    {
        if (holder == null || string.IsNullOrEmpty(key)) return;
        // trimmed so it matches the trimmed key written by ShowDialogue.
        Holders.Add(new Entry { Holder = holder, Key = key.Trim() });
    }

    /// <summary>
    /// a key never marked, or one whose time has passed, counts as free even if it is still in the
    /// dictionary.
    /// </summary>
    private static bool Busy(string key) { float t; return BusyUntil.TryGetValue(key, out t) && Time.time < t; }

    // switches each holder's triggers and their colliders off while its person is busy,
    // and back on afterwards; holders that are gone are dropped
    public static void Tick()
    {
        // counts down so RemoveAt does not skip the next entry.
        for (int i = Holders.Count - 1; i >= 0; i--)
        {
            Entry e = Holders[i];
            if (e.Holder == null) { Holders.RemoveAt(i); continue; }
            bool busy = Busy(e.Key);
            // triggers are touched only when the state flips; Hidden starts false, so nothing
            // changes until the person is first busy.
            if (busy == e.Hidden) continue;
            e.Hidden = busy;
            foreach (InteractionTriggerBase trig in e.Holder.GetComponentsInChildren<InteractionTriggerBase>(true))
            {
                trig.enabled = !busy;
                foreach (Collider c in trig.GetComponentsInChildren<Collider>(true)) c.enabled = !busy;
            }
        }
    }

    /// <summary>Which panel is up, and who it is up with.</summary>
    [HarmonyPatch(typeof(VicinityDialoguePanel), "ShowDialogue")]
    internal static class OnListen
    {
        [HarmonyPostfix]
        private static void Postfix(string _npcLocKey)
        {
            if (string.IsNullOrEmpty(_npcLocKey)) return;
            _listening = _npcLocKey.Trim();
            // a new ShowDialogue pushes the mark out again: shown at time 100, busy until 160.
            BusyUntil[_listening] = Time.time + Timeout;
        }
    }

    // the panel closing frees its person again
    [HarmonyPatch(typeof(VicinityDialoguePanel), "StopDialogue")]
    internal static class OnStop
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // only the person last shown is freed; Tick turns the triggers back on the next time
            // it runs.
            if (_listening != null) BusyUntil.Remove(_listening);
            _listening = null;
        }
    }
}
