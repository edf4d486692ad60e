/*
 * Builds a shop for the fortress cook each time the fortress scene loads and keeps it in a static
 * property that the dialogue action reads. OnSceneLoaded clears that property, then Build finds
 * the cook's DialogueActor, mirrors the chef's drop-table additions, makes an inactive stock-table
 * object with one GuaranteedDrop per stock list, and attaches a Merchant, configured by
 * reflection, under the actor. A coroutine waits for the merchant and level loading before the
 * first restock. CookShopAction restocks again and opens the shop for the player who started the
 * talk.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VendavelRising
{
    // The fortress cook's shop: a Merchant on a child of the cook's actor, with a
    // stock table built from three guaranteed-drop lists (a copy of Cierzo's
    // chef's stock). Drop-table additions that target Cierzo's chef are mirrored
    // onto this merchant too.
    internal static class CookMerchant
    {
        private const string FortScene = "Chersonese_Dungeon1";
        private const string CookPath = "AISquadManagerStructure/UNPC/UNPC_Cook_Vendavel";
        private const string MerchantUid = "prirabex.vendavel.cook.merchant";
        private const string CierzoChefUid = "Ityds-MoT0yeuDsZWf3uig";

        private static readonly StockList[] Stock = new StockList[]
        {
            new StockList { Name = "Currency",    Silver = new Vector2(200f, 400f), Drops = new Drop[] {
                new Drop(6300030, 3, 3) } },
            new StockList { Name = "Recipes",     Silver = Vector2.zero, Drops = new Drop[] {
                new Drop(5700011, 1, 1), new Drop(5700013, 1, 1), new Drop(5700015, 1, 1),
                new Drop(5700016, 1, 1), new Drop(5700018, 1, 1), new Drop(5700021, 1, 1),
                new Drop(5700046, 1, 1), new Drop(5700047, 1, 1), new Drop(5700050, 1, 1),
                new Drop(5700073, 1, 1), new Drop(5700075, 1, 1) } },
            new StockList { Name = "ItemDropper", Silver = new Vector2(200f, 400f), Drops = new Drop[] {
                new Drop(4000130, 2, 3), new Drop(4100012, 7, 10), new Drop(4100220, 5, 7),
                new Drop(4100270, 3, 4), new Drop(4100230, 1, 3), new Drop(4200060, 2, 2),
                new Drop(4100030, 7, 10), new Drop(4100550, 7, 10), new Drop(4100590, 3, 4),
                new Drop(5010100, 1, 1), new Drop(4100170, 8, 10), new Drop(4000110, 1, 1) } },
        };

        internal static Merchant Merchant { get; private set; }

        public static void OnSceneLoaded(Scene scene)
        {
            // Cleared on every scene load, so leaving the fortress, or a failed build, leaves the
            // shop action with no merchant rather than one from an earlier visit.
            Merchant = null;
            if (scene.name != FortScene) return;
            try
            {
                // Any exception is logged and swallowed so the scene load goes on; if it is thrown
                // before the property is set, Merchant stays null.
                Build(scene);
            }
            catch (System.Exception ex)
            {
                VendavelRisingPlugin.Log.LogError("Cook merchant: not built: " + ex);
            }
        }

        // The stock table carries its own uid (prirabex.vendavel.cook.stocktable)
        // and does not drop on its own (AutoDrop off).
        private static void Build(Scene scene)
        {
            Transform cook = null;
            // Only the first root named AISquadManagerStructure is searched; Find takes a path
            // relative to that root, so the prefix is stripped, leaving "UNPC/UNPC_Cook_Vendavel".
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root.name != "AISquadManagerStructure") continue;
                cook = root.transform.Find(CookPath.Substring("AISquadManagerStructure/".Length));
                break;
            }
            // The true argument lets an inactive child actor be found too.
            var actor = cook != null ? cook.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>(true) : null;
            if (actor == null)
            {
                VendavelRisingPlugin.Log.LogWarning("Cook merchant: the cook (" + CookPath + ") or his actor was not found; no shop on this visit.");
                return;
            }

            // Runs on every fortress visit; the second Contains check inside keeps repeat visits
            // from adding the merchant's uid more than once.
            MirrorAdditions();

            var table = new GameObject("Prirabex_CookStockTable");
            // Kept inactive while its components are set up, so their Awake does not run until the
            // private fields below are filled in.
            table.SetActive(false);
            SceneManager.MoveGameObjectToScene(table, scene);
            var dropable = table.AddComponent<Dropable>();
            AccessTools.Field(typeof(Dropable), "m_uid").SetValue(dropable, "prirabex.vendavel.cook.stocktable");
            dropable.AutoDrop = false;
            var listsField = AccessTools.Field(typeof(GuaranteedDrop), "m_itemDrops");
            var silverField = AccessTools.Field(typeof(GuaranteedDrop), "m_silverDrop");
            // Adds one GuaranteedDrop per list, three in all; for example Drop(4100012, 7, 10)
            // becomes a BasicItemDrop with MinDropCount 7 and MaxDropCount 10, and the Recipes
            // list gets Vector2.zero as its silver drop.
            foreach (var list in Stock)
            {
                var drop = table.AddComponent<GuaranteedDrop>();
                drop.ItemGenatorName = list.Name;
                var items = new System.Collections.Generic.List<BasicItemDrop>();
                foreach (var d in list.Drops)
                    items.Add(new BasicItemDrop { ItemID = d.Id, MinDropCount = d.Min, MaxDropCount = d.Max });
                listsField.SetValue(drop, items);
                silverField.SetValue(drop, list.Silver);
            }
            table.SetActive(true);

            var owner = new GameObject("Prirabex_CookMerchant");
            owner.SetActive(false);
            // Parented to the actor without keeping world position, so the shop sits on the cook's
            // own object.
            owner.transform.SetParent(actor.transform, false);
            var merchant = owner.AddComponent<Merchant>();
            var t = typeof(Merchant);
            AccessTools.Field(t, "m_uid").SetValue(merchant, new UID(MerchantUid));
            AccessTools.Field(t, "m_isSeller").SetValue(merchant, true);
            AccessTools.Field(t, "m_isBuyer").SetValue(merchant, true);
            // The stock table's transform is handed over as the merchant's inventory table.
            AccessTools.Field(t, "m_merchantInventoryTablePrefab").SetValue(merchant, table.transform);
            AccessTools.Field(t, "m_inventoryRefreshRate").SetValue(merchant, -1f);
            merchant.NonSavableInventory = false;
            merchant.AverageGoldOnRefresh = 10;
            merchant.GoldRandomMarginOnRefresh = 5;
            merchant.AverageSilverOnRefresh = 50;
            merchant.SilverRandomMarginOnRefresh = 10;
            owner.SetActive(true);

            // Published only once the merchant is fully configured and active, so the shop action
            // never sees a half-built one.
            Merchant = merchant;
            // The coroutine runs on the plugin instance because this static class has no
            // MonoBehaviour of its own.
            VendavelRisingPlugin.Instance.StartCoroutine(RestockWhenReady(merchant));
            VendavelRisingPlugin.Log.LogMessage("Cook merchant: built under " + actor.name + " (" + MerchantUid + "; Cierzo's chef's stock).");
        }

        /// <summary>
        /// Called both after the first load and each time the shop opens; it returns without effect
        /// until the pouch and dropable inventory exist.
        /// </summary>
        internal static void Restock(Merchant merchant)
        {
            if (merchant == null || PhotonNetwork.isNonMasterClientInRoom) return;   // only the master client restocks
            if (merchant.MerchantPouch == null || merchant.DropableInventory == null) return;
            merchant.RefreshInventory();
        }

        private static IEnumerator RestockWhenReady(Merchant merchant)
        {
            // Wait (at most 60 seconds) until the merchant has its pouch and
            // inventory and the level has finished loading, then a couple of
            // frames more, before the first restock.
            var until = Time.realtimeSinceStartup + 60f;
            // The loop ends when the merchant is destroyed (a Unity null), when 60 seconds of real
            // time pass, or when every readiness condition holds. A timeout does not cancel the
            // restock: it still goes ahead if the pouch exists.
            while (merchant != null && Time.realtimeSinceStartup < until
                   && (merchant.MerchantPouch == null || merchant.DropableInventory == null
                       || NetworkLevelLoader.Instance == null
                       || !NetworkLevelLoader.Instance.IsOverallLoadingDone
                       || NetworkLevelLoader.Instance.IsGameplayLoading))
                yield return null;
            yield return null;
            yield return null;
            // Re-checked because the merchant may have been destroyed, or may still lack a pouch
            // after the timeout, during the extra frames.
            if (merchant == null || merchant.MerchantPouch == null) yield break;
            Restock(merchant);
            // Logged only where Restock ran, matching its master-client check.
            if (!PhotonNetwork.isNonMasterClientInRoom) SceneLog.Info("Fortress: the cook's stock checked (" + merchant.MerchantPouch.GetContainedItems().Count + " item stack(s), " + merchant.MerchantPouch.ContainedSilver + " silver).");
        }

        // Every registered drop-table addition that targets Cierzo's chef gets
        // this merchant's uid as a target too, so it stocks him as well.
        private static void MirrorAdditions()
        {
            // Reads SideLoader's private static registry by reflection; if the field is absent or
            // its value is not enumerable, nothing is mirrored.
            var field = AccessTools.Field(typeof(SideLoader.SL_DropTableAddition), "s_registeredDropTableSources");
            var additions = field != null ? field.GetValue(null) as System.Collections.IEnumerable : null;
            if (additions == null) return;
            var mirrored = 0;
            foreach (var a in additions)
            {
                var def = a as SideLoader.SL_DropTableAddition;
                // Skips entries that are not drop-table additions, have no target list, or do not
                // target Cierzo's chef.
                if (def == null || def.SelectorTargets == null || !def.SelectorTargets.Contains(CierzoChefUid)) continue;
                if (def.SelectorTargets.Contains(MerchantUid)) continue;
                def.SelectorTargets.Add(MerchantUid);
                mirrored++;
            }
            if (mirrored > 0) VendavelRisingPlugin.Log.LogMessage("Cook merchant: " + mirrored + " drop-table addition(s) for Cierzo's chef now stock him too.");
        }

        /// <summary>
        /// An item id with the minimum and maximum counts for one guaranteed drop.
        /// </summary>
        private sealed class Drop
        {
            public int Id, Min, Max;
            public Drop(int id, int min, int max) { Id = id; Min = min; Max = max; }
        }
        /// <summary>
        /// Name becomes the GuaranteedDrop's ItemGenatorName, and Silver is written unchanged into
        /// its silver-drop field.
        /// </summary>
        private sealed class StockList
        {
            public string Name;
            public Vector2 Silver;
            public Drop[] Drops;
        }
    }

    // The dialogue action that opens the cook's shop for the player who started
    // the talk.
    internal class CookShopAction : NodeCanvas.Tasks.Actions.ShopDialogueAction
    {
        /// <summary>
        /// The base action's blackboard parameters are filled with empty instances; OnExecute finds
        /// the merchant and player itself rather than reading them.
        /// </summary>
        public CookShopAction()
        {
            Merchant = new NodeCanvas.Framework.BBParameter<Merchant>();
            PlayerCharacter = new NodeCanvas.Framework.BBParameter<Character>();
        }

        protected override void OnExecute()
        {
            var player = CrockJoin.Instigator(this);
            var merchant = CookMerchant.Merchant;
            // The merchant is null outside the fortress or after a failed build; the warning names
            // whichever part is missing.
            if (player == null || merchant == null)
            {
                SceneLog.Warn("Members: the cook's shop could not open (" + (merchant == null ? "no merchant" : "no player") + ").");
                EndAction(false);
                return;
            }
            // Refreshes the stock on each open; on a non-master client this does nothing.
            CookMerchant.Restock(merchant);
            // The action succeeds only if StartShopping reports that shopping began.
            EndAction(merchant.StartShopping(player, this));
        }
    }
}
