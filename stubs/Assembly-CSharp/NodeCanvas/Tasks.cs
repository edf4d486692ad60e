// Stand-in for the game's NodeCanvas tasks: quest event checks and sends, rewards, object switches and the shop.
using System.Collections.Generic;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.Tasks.Actions
{
    public class SendQuestEvent : ActionTask
    {
        public QuestEventReference QuestEventRef;

        protected override void OnExecute()
        {
            if (QuestEventRef != null) QuestEventManager.Instance.AddEvent(QuestEventRef.EventUID);
            EndAction(true);
        }
    }

    /// <summary>Switches its agent's object on, off or over.</summary>
    public class SetObjectActive : ActionTask<Transform>
    {
        public enum SetActiveMode { Deactivate, Activate, Toggle }

        public SetActiveMode setTo = SetActiveMode.Toggle;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnExecute()
        {
            GameObject go = agent != null ? agent.gameObject : null;
            if (go != null) go.SetActive(setTo == SetActiveMode.Toggle ? !go.activeSelf : setTo == SetActiveMode.Activate);
            EndAction(true);
        }
    }

    /// <summary>Gives the one who started the talk silver and items; the game has no experience, so XpAmount gives nothing.</summary>
    public class GiveReward : ActionTask
    {
        public enum Receiver { Instigator }

        public Receiver RewardReceiver;
        public BBParameter<int> SilverAmount = new BBParameter<int>();
        public BBParameter<int> XpAmount = new BBParameter<int>();
        public List<ItemQuantity> ItemReward = new List<ItemQuantity>();

        protected override void OnExecute()
        {
            Character receiver = blackboard?.GetVariable<Character>("gInstigator")?.value;
            if (receiver == null || receiver.Inventory == null) { EndAction(false); return; }
            if (SilverAmount != null && SilverAmount.value > 0) receiver.Inventory.ReceiveMoneyReward(SilverAmount.value);
            foreach (ItemQuantity q in ItemReward)
                if (q?.Item?.value != null) receiver.Inventory.ReceiveItemReward(q.Item.value.ItemID, q.Quantity?.value ?? 1, q.TryToEquip?.value ?? false);
            EndAction(true);
        }
    }

    public class ShopDialogueAction : ActionTask
    {
        public BBParameter<Merchant> Merchant;
        public BBParameter<Character> PlayerCharacter;

        /// <summary>Opens the merchant's shop for the one who started the talk.</summary>
        protected override void OnExecute()
        {
            Character player = PlayerCharacter?.value ?? blackboard?.GetVariable<Character>("gInstigator")?.value;
            EndAction(Merchant?.value != null && Merchant.value.StartShopping(player, this));
        }
    }

    /// <summary>Whether the player may leave the running talk; the host's talks are only left by starting another, so there is nothing to lock.</summary>
    public class SetDialogueInterruptable : ActionTask
    {
        public bool Interruptable;

        protected override void OnExecute() => EndAction(true);
    }
}

namespace NodeCanvas.Tasks.Conditions
{
    public class Condition_QuestEventOccured : ConditionTask
    {
        public QuestEventReference QuestEventRef;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override bool OnCheck() => QuestEventRef != null && QuestEventManager.Instance.HasQuestEvent(QuestEventRef.EventUID);
    }

    /// <summary>True once the event has been active for the given game hours.</summary>
    public class Condition_CheckQuestEventExpiry : ConditionTask
    {
        public QuestEventReference QuestEventRef;
        public int ExpiryHours;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override bool OnCheck() => QuestEventRef != null && QuestEventManager.Instance.CheckEventExpire(QuestEventRef.EventUID, ExpiryHours);
    }
}
