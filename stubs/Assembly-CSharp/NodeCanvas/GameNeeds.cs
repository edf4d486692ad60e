// Stand-in for the members of the game's classes that its NodeCanvas tasks use.

/// <summary>A task's pointer to a quest event, by its uid.</summary>
public partial class QuestEventReference
{
    public string EventUID;
}

public partial class ItemReference
{
    public int ItemID => m_itemID;
}
