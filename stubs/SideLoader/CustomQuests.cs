// Stand-in for SideLoader's quest helpers: custom quest events registered with the game.
namespace SideLoader
{
    public static class CustomQuests
    {
        /// <summary>Registers a new quest event with the game; null when the uid is taken.</summary>
        public static QuestEventSignature CreateQuestEvent(string uid, bool timed, bool stackable, bool hidden, string section, string name, string description)
        {
            if (string.IsNullOrEmpty(uid) || QuestEventDictionary.GetQuestEvent(uid) != null) return null;
            var signature = new QuestEventSignature(uid) { EventName = name, Description = description, IsTimedEvent = timed, IsStackable = stackable, IsHideEvent = hidden, Section = section };
            QuestEventDictionary.RegisterEvent(signature);
            return signature;
        }
    }
}
