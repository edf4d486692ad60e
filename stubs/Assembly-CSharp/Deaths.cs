// Stand-in for the game's handling of a death: a lootable body fills its pouch from its drop tables and can be searched.
public partial class LootableOnDeath
{
    /// <summary>The body's drop tables give their contents into the pouch, which lies in the world to be searched.</summary>
    internal void OnDeath(Character character)
    {
        if (m_lootable || character.Inventory == null) return;
        // The room's host decides the loot; a guest's screen leaves the body as it fell.
        if (PhotonNetwork.isNonMasterClientInRoom) return;
        m_lootable = true;
        if (EnabledPouch)
            foreach (LootDrop drop in LootDrops)
                if (drop.Dropper != null) drop.Dropper.GenerateContents(character.Inventory.Pouch);
        character.Inventory.MakeLootable(false, EnabledPouch, false, DropWeapons);
    }
}
