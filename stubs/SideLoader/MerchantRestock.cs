// Stand-in for SideLoader's hook on the game's merchants: drop-table additions stock the merchants they target on each restock.
using HarmonyLib;

namespace SideLoader
{
    internal static class MerchantRestock
    {
        /// <summary>Patches Merchant.RefreshInventory once, when SideLoader starts.</summary>
        internal static void Patch()
        {
            new Harmony("sideloader.merchants").Patch(AccessTools.Method(typeof(Merchant), nameof(Merchant.RefreshInventory)),
                postfix: new HarmonyMethod(typeof(MerchantRestock), nameof(Postfix)));
        }

        // The game has just refilled the pouch from the merchant's own tables; the additions come on top.
        private static void Postfix(Merchant __instance, UID ___m_uid)
        {
            if (___m_uid != null) SL_DropTableAddition.ApplyTo(___m_uid, __instance.MerchantPouch);
        }
    }
}
