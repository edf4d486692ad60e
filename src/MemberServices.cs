/*
 * Builds two members-only services that follow the nurse's and cook's greetings: a paid heal from
 * the nurse, and the cook's shop plus a once-a-day ration. NurseHeal, NurseAnswers and ExtendCook
 * use TreeBuilder to wire new nodes into an existing dialogue graph. The condition and action
 * tasks near the end of the file run when the dialogue reaches those nodes. Ration state lives in
 * the static LastRation map, keyed by character UID; RationSave copies it into the character save
 * and back on load, and GiveRation stamps it with the current game time.
 */
using System.Collections;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;
using SideLoader;

namespace VendavelRising
{
    // Keeps each player's last ration time in the character's save.
    public class RationSave : SideLoader.SaveData.PlayerSaveExtension
    {
        /// <summary>
        /// MinValue is the "never fed" marker, the same value LastRationOf returns for an unknown
        /// UID.
        /// </summary>
        public double LastRation = double.MinValue;
        public override void Save(Character character, bool isWorldHost) { LastRation = MemberServices.LastRationOf(character.UID); }
        public override void ApplyLoadedSave(Character character, bool isWorldHost)
        {
            // Only a real stamp is copied back, so a save with no recorded ration adds no map
            // entry.
            if (LastRation > double.MinValue) MemberServices.SetLastRation(character.UID, LastRation);
        }
    }

    internal static class MemberServices
    {
        // Nurse price in silver.
        public const int Price = 10;
        // The ration (Cook): Meat Stew.
        public const int MeatStew = 4100220;
        /// <summary>
        /// Ration hour on the same 24-hour scale as TimeOfDay; WindowStart measures each daily
        /// window from it.
        /// </summary>
        public const float RationHour = 18.5f;
        private const int CoinSound = 90400;
        private const string AnswerPatch = "Patch me up.";
        private const string NursePrice  = "That's 10 silver. Hold still.";
        private const string NurseDone   = "Done. Next time duck.";

        private const string PayKey = "Merchant_Generic_Pay_01";
        private const string PayText = "Deal, here’s your money.";
        private const string NotNowKey = "Merchant_Generic_NotNow_01";
        private const string NotNowText = "Not now.";
        private const string ShopKey = "Merchant_Generic_Shop_01";
        private const string ShopText = "I want to buy something.";
        // Vanilla Merchant_Berg_InnKeeper_* used where the inn keeper said fitting lines
        private const string NurseRefuse     = "No silver, no stitches.";
        private const string NurseNotHurt    = "Nothing to stitch. Next.";
        private const string PriceVoice      = "Merchant_Berg_InnKeeper_05";
        private const string RefuseVoice     = "Merchant_Berg_InnKeeper_07";
        private const string AnswerRation    = "I'm here for my rations.";
        private const string CookGives       = "Stew. Eat it while it's hot.";
        private const string CookAlreadyFed  = "You've had yours. Next pot's at sundown.";
        private const string AnswerNothing   = "Nothing for now.";

        // The per-player ration stamp, mirrored by RationSave.
        private static readonly Dictionary<string, double> LastRation = new Dictionary<string, double>();

        public static MultipleChoiceNodeExt.Choice PatchChoice()
        {
            return TreeBuilder.Choice(AnswerPatch);
        }

        // The nurse: a hurt member is offered healing for silver; paying fades the screen and heals.
        public static Node NurseHeal(TreeBuilder b)
        {
            // A ConditionNode takes its first connection when the condition holds and its second
            // when it fails. The order of the Connect calls at the end of this method therefore
            // decides which branch is which.
            var hurt = b.Graph.AddNode<ConditionNode>();       // hurt: the price; not hurt: sent off
            hurt.condition = new Hurt();
            var taunt = b.Say(NurseNotHurt);
            b.Chain(taunt, b.End());

            var price = b.Say(NursePrice);
            DialogueText.VoiceLike(price.statement, PriceVoice);
            // Answer index 0 is pay and index 1 is "not now"; the ConnectNodes calls below rely on
            // this order.
            var board = b.Answers(Vanilla(PayKey, PayText), Vanilla(NotNowKey, NotNowText));

            // HasSilver only checks for Price; the silver itself is taken later, inside FadeHeal.
            var silver = b.Graph.AddNode<ConditionNode>();
            silver.condition = new HasSilver { Amount = Price };
            var heal = b.Graph.AddNode<ActionNode>();
            heal.action = new FadeHeal();
            var done = b.Say(NurseDone);
            b.Chain(heal, done, b.End());

            var refuse = b.Say(NurseRefuse);
            DialogueText.VoiceLike(refuse.statement, RefuseVoice);
            b.Chain(refuse, b.End());

            b.Connect(silver, heal);
            b.Connect(silver, refuse);
            b.Chain(price, board);
            b.Graph.ConnectNodes(board, silver, 0, -1);                   // 'Deal, here's your money.'
            b.Graph.ConnectNodes(board, b.End(), 1, -1);                  // 'Not now.'
            // hurt is this subtree's entry and is returned to the caller; a member at full health
            // hears the taunt and the talk ends.
            b.Connect(hurt, price);
            b.Connect(hurt, taunt);
            return hurt;
        }

        // A vanilla answer: the English text with its loc key as meta.
        internal static MultipleChoiceNodeExt.Choice Vanilla(string key, string english)
        {
            // meta carries the loc key, the field the greeting code reads back (trimmed) to
            // recognise lines.
            return new MultipleChoiceNodeExt.Choice(new Statement(english) { meta = key });
        }

        public static MultipleChoiceNodeExt NurseAnswers(TreeBuilder b)
        {
            // Choice 0 leads into the nurse's heal subtree, choice 1 ends the talk.
            var answers = b.Answers(PatchChoice(), TreeBuilder.Choice(AnswerNothing));
            b.Graph.ConnectNodes(answers, NurseHeal(b), 0, -1);
            b.Graph.ConnectNodes(answers, b.End(), 1, -1);
            return answers;
        }

        internal static void Pay(Character player)
        {
            if (player == null || player.Inventory == null) return;
            // Takes exactly Price with no purse check of its own; in the nurse tree, the HasSilver
            // branch comes before this. The coin sound plays for the local player alone.
            player.Inventory.RemoveMoney(Price, false);
            if (player.IsLocalPlayer && Global.AudioManager != null)
                Global.AudioManager.PlaySound((GlobalAudioManager.Sounds)CoinSound, 0f, 1f, 1f, 1f, 1f);
        }

        internal static void Heal(Character player)
        {
            if (player == null || player.Stats == null) return;
            var stats = player.Stats;
            // The burnt amount is read first, so all of it is restored and the log can show before
            // and after. FullHealth then tops up current health.
            float burnt = stats.BurntHealth;
            stats.RestoreBurntHealth(burnt, false);
            stats.FullHealth();
            SceneLog.Info("Members: the nurse patched up " + player.Name + " for " + Price + " silver"
                + " (burnt health " + burnt.ToString("0.0") + " -> " + stats.BurntHealth.ToString("0.0")
                + ", health " + stats.CurrentHealth.ToString("0.0") + " of " + stats.MaxHealth.ToString("0.0") + ").");
        }

        // The cook's member greeting leads to his shop and a once-a-day ration.
        public static void ExtendCook(DialogueTreeExt graph, StatementNodeExt greeting)
        {
            var b = new TreeBuilder(graph, greeting);
            // The list is copied before removing, because RemoveConnection alters the list being
            // walked. The greeting's old continuation is dropped and replaced by the answer board
            // below.
            foreach (var connection in new List<Connection>(greeting.outConnections))
                graph.RemoveConnection(connection);
            var shop = b.Answers(
                Vanilla(ShopKey, ShopText),                      //   shop
                TreeBuilder.Choice(AnswerRation),                //   the day's ration
                TreeBuilder.Choice(AnswerNothing));              //   nothing for now

            var sell = graph.AddNode<ActionNode>();              // the cook's shop
            sell.action = new CookShopAction();
            b.Chain(sell, b.End());
            graph.ConnectNodes(shop, sell, 0, -1);
            // RationReady sends a ready member to gave (first link) and anyone else to recent
            // (second link).
            var ready = graph.AddNode<ConditionNode>();
            ready.condition = new RationReady();
            var gave = b.Do((Character c) => GiveRation(c));
            var eat = b.Say(CookGives);                          // 'Stew. Eat it while it's hot.'
            b.Chain(gave, eat, b.End());
            var recent = b.Say(CookAlreadyFed);                  // 'You've had yours. Next pot's at sundown.'
            b.Chain(recent, b.End());
            b.Connect(ready, gave);
            b.Connect(ready, recent);

            graph.ConnectNodes(shop, ready, 1, -1);              // 'I'm here for my rations.'
            graph.ConnectNodes(shop, b.End(), 2, -1);            // 'Nothing for now.'

            // Chaining last, after the greeting's links were cleared, makes the board the
            // greeting's only continuation.
            b.Chain(greeting, shop);

            VendavelRisingPlugin.Log.LogMessage("Members: the cook's shop and ration answers added after his member greeting.");
        }

        internal static double LastRationOf(string uid)
        { double v; return uid != null && LastRation.TryGetValue(uid, out v) ? v : double.MinValue; }

        internal static void SetLastRation(string uid, double time) { if (uid != null) LastRation[uid] = time; }

        /// <summary>
        /// Returns the game time of the most recent 18:30. For example, with GameTime 1000 and
        /// TimeOfDay 10, today's 18:30 (1008.5) is still ahead, so 24 is subtracted, giving 984.5.
        /// At TimeOfDay 20 the result is 998.5. With no EnvironmentConditions it returns MaxValue,
        /// so every stamp counts as earlier than the window.
        /// </summary>
        private static double WindowStart()
        {
            var env = EnvironmentConditions.Instance;
            if (env == null) return double.MaxValue;
            double start = EnvironmentConditions.GameTime - env.TimeOfDay + RationHour;
            if (env.TimeOfDay < RationHour) start -= 24.0;
            return start;
        }

        internal static bool Ready(Character player)
        {
            if (player == null || !VendavelEvents.IsMember()) return false;
            double last = LastRationOf(player.UID);
            // Ready when the last ration predates the window, or lies after the current game time.
            // With a window start of 984.5, a stamp at 990 waits for the next 18:30, while one at
            // 980 is ready. Non-members never qualify.
            return last < WindowStart() || last > EnvironmentConditions.GameTime;
        }

        private static void GiveRation(Character player)
        {
            if (player == null || player.Inventory == null) return;
            player.Inventory.ReceiveItemReward(MeatStew, 1, false);
            // The stamp is written after the stew is given, so another request before the next
            // 18:30 reaches the "already fed" line.
            SetLastRation(player.UID, EnvironmentConditions.GameTime);
            SceneLog.Info("Members: the cook gave " + player.Name + " the day's ration (1 Meat Stew) at "
                + EnvironmentConditions.Instance.TimeOfDay.ToString("0.00") + ".");
        }
    }

    // True for a member who is hurt.
    internal class Hurt : ConditionTask
    {
        protected override bool OnCheck()
        {
            var character = CrockJoin.Instigator(this);
            // The 0.01 margin keeps float rounding at full health from counting as hurt.
            return VendavelEvents.IsMember() && character != null && character.Stats != null && character.Stats.CurrentHealth < character.Stats.MaxHealth - 0.01f;
        }
    }

    internal class RationReady : ConditionTask
    {
        protected override bool OnCheck() { return MemberServices.Ready(CrockJoin.Instigator(this)); }
    }

    // Pays the nurse, fades the screen out, heals and fades back in.
    internal class FadeHeal : ActionTask
    {
        private const float Hold = 0.3f;
        private const float MaxWait = 3f;

        protected override void OnExecute()
        {
            var player = CrockJoin.Instigator(this);
            // Payment is taken before either path below, so it happens whether or not a fade runs.
            MemberServices.Pay(player);
            // Without a CharacterUI there is nothing to fade, so healing happens at once and the
            // action ends immediately.
            if (player == null || player.CharacterUI == null) { MemberServices.Heal(player); EndAction(true); return; }
            // The coroutine runs on the plugin's MonoBehaviour. EndAction is called only when the
            // coroutine finishes, which holds the dialogue until then.
            VendavelRisingPlugin.Instance.StartCoroutine(Run(player));
        }

        private IEnumerator Run(Character player)
        {
            // true fades out; healing happens while the screen is dark, then false fades back in.
            player.CharacterUI.StartFade(true, null);
            yield return Wait(player);
            yield return new WaitForSecondsRealtime(Hold);
            MemberServices.Heal(player);
            player.CharacterUI.StartFade(false, null);
            yield return Wait(player);
            EndAction(true);
        }

        private static IEnumerator Wait(Character player)
        {
            // Skips one frame, then waits while IsInFade is set, capped at MaxWait real seconds so
            // a fade that never clears cannot hold the dialogue. Realtime waits ignore
            // Time.timeScale.
            float until = Time.realtimeSinceStartup + MaxWait;
            yield return null;
            while (player != null && player.CharacterUI != null && player.CharacterUI.IsInFade && Time.realtimeSinceStartup < until) yield return null;
        }
    }
}
