using System;
using System.Linq;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using NodeCanvas.Tasks.Conditions;
using UnityEngine;
using ActionList = NodeCanvas.Framework.ActionList;
using Choice = NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice;
using GiveReward = NodeCanvas.Tasks.Actions.GiveReward;

namespace VendavelRising
{
    // The nurse's errand: she asks for 3 Bandages and 3 Life Potions, handing over the Life Potion
    // recipe once per world, and turning the supplies in heals the wounded
    // (b_prirabex.vendavel.q2.infirmaryhealed). From then on the infirmary's beds are empty.
    internal static class InfirmaryFavour
    {
        public const int Bandages = 4400010;
        public const int LifePotion = 4300010;
        /// <summary>The Life Potion recipe the nurse gives.</summary>
        public const int LifePotionRecipe = 5700110;
        /// <summary>
        /// The same count is used by the CarriesSupplies check and by the removal in HandIn.
        /// </summary>
        public const int Needed = 3;

        // Set once the recipe was given (Vendavel_GotHealthPotionReceipe).
        private const string GotRecipe = "h2SqdY-t3kW5coDMNsCJaQ";

        private static bool Has(string uid)
        {
            return VendavelEvents.Has(uid);
        }

        // The infirmary; sleeping patients within RoomRadius of it are hidden once healed.
        private static readonly UnityEngine.Vector3 Room = new UnityEngine.Vector3(5.889f, -9.97f, 4.135f);
        private const float RoomRadius = 9f;

        private static bool _checked;
        private static bool _empty;
        private const string FortScene = "Chersonese_Dungeon1";

        /// <summary>Whether the nurse's errand may open right now.</summary>
        internal static bool Open()
        {
            // Once the wounded are healed, the errand never opens again.
            return VendavelEvents.IsMember()
                && GatheringWinds.BriefingGiven()
                && !GatheringWinds.QuestOver()
                && !Has("prirabex.vendavel.q2.infirmaryhealed");
        }

        private const string AnswerSent = "Balira sent me to see to the wounded.";
        private const string N1 = "Then make yourself useful. I need <b>3 Bandages</b> and <b>3 Life Potions</b> before these men run out of blood.";
        private const string AnswerGive = "(Give 3 Bandages and 3 Life Potions)";
        private const string AnswerLooking = "I'm still looking.";
        private const string AnswerNothing = "Nothing for now.";
        private const string N3 = "That'll do. They'll be on their feet in a day or two and bleeding for the Vendavel again soon after.";
        private const string N4 = "The beds are empty, raider. Keep it that way.";

        private const string NurseVoice = "OtherInns_BloodSun_02";
        private const string AskVoice = "Medic_Vendavel_02";
        private const string ThanksVoice = "Medic_Vendavel_04";

        public static void Extend(DialogueTreeExt graph, StatementNodeExt greeting)
        {
            TreeBuilder tb = new TreeBuilder(graph, greeting);

            // The first connection of a condition node is followed when its test passes and the
            // second when it fails. That is why asleep is connected before notOver.
            ConditionNode healed = tb.If(() => Has("prirabex.vendavel.q2.infirmaryhealed"));
            // Whatever led to the greeting now leads to the healed check first.
            foreach (Node node in graph.allNodes.ToList())
                if (!ReferenceEquals(node, healed))
                    for (int i = 0; i < node.outConnections.Count; i++)
                    {
                        Connection connection = node.outConnections[i];
                        if (ReferenceEquals(connection.targetNode, greeting))
                        {
                            graph.RemoveConnection(connection);
                            graph.ConnectNodes(node, healed, i);
                        }
                    }
            // The entry point is redirected as well, so a talk that starts at the greeting also
            // passes the healed check.
            if (ReferenceEquals(graph.primeNode, greeting))
                graph.primeNode = healed;

            // Once healed: the beds are empty, then her services.
            StatementNodeExt asleep = tb.Say(N4);
            DialogueText.VoiceLike(asleep.statement, NurseVoice);
            tb.Connect(healed, asleep);
            tb.Chain(asleep, MemberServices.NurseAnswers(tb));

            // The greeting itself leads straight to her services.
            foreach (Connection edge in greeting.outConnections.ToList())
                graph.RemoveConnection(edge);
            tb.Chain(greeting, MemberServices.NurseAnswers(tb));

            ConditionNode notOver = tb.If(Open);
            tb.Connect(healed, notOver);

            // The greeting's words again, leading to the errand's answers.
            StatementNodeExt greetingCopy = Copy(tb, greeting);

            // Her asking is remembered for the rows below.
            ActionNode asked = tb.Do(_ =>
            {
                VendavelEvents.Set("prirabex.vendavel.q2.nurseasked");
                SceneLog.Info("Gathering Winds: the nurse asked for 3 Bandages and 3 Life Potions (section 4).");
            });

            // The hand-in: the supplies are taken, she thanks and the talk ends.
            ActionNode give = tb.Do(HandIn);
            StatementNodeExt said = tb.Say(N3);
            DialogueText.VoiceLike(said.statement, ThanksVoice);
            tb.Chain(give, said, tb.End());

            // After she asks: hand the supplies in now or later.
            MultipleChoiceNodeExt row = tb.Answers(
                TreeBuilder.Choice(AnswerGive, new CarriesSupplies()),
                TreeBuilder.Choice(AnswerLooking));
            // Port numbers follow the choice order: 0 is the hand-in, 1 ends the talk.
            graph.ConnectNodes(row, give, 0);
            graph.ConnectNodes(row, tb.End(), 1);

            // She asks for the supplies; the recipe comes with it once per world, after her vanilla
            // recipe line when that is found.
            StatementNodeExt ask = tb.Say(N1);
            DialogueText.VoiceLike(ask.statement, AskVoice);

            // If the recipe was already given, the talk goes straight on to the asking. Otherwise
            // it goes to the vanilla line or to the reward.
            ConditionNode gotIt = tb.If(() => Has(GotRecipe));
            ActionNode reward = graph.AddNode<ActionNode>();
            reward.action = TownHall.HostReward(LifePotionRecipe);
            ActionNode learned = tb.Do(_ => RecipeGiven());
            tb.Chain(reward, learned);
            tb.Chain(ask, gotIt);
            tb.Connect(gotIt, asked);
            StatementNodeExt vanilla = VanillaRecipeLine(graph);
            if (vanilla != null)
            {
                StatementNodeExt theirs = tb.Say(N1);
                // The node takes the vanilla line's statement, so her own words lead into the
                // reward.
                theirs.statement = vanilla.statement;
                tb.Connect(gotIt, theirs);
                tb.Chain(theirs, reward);
            }
            else
            {
                VendavelRisingPlugin.Log.LogWarning("Infirmary: the nurse's vanilla recipe line was not found; the recipe is given without it.");
                tb.Connect(gotIt, reward);
            }
            tb.Chain(learned, asked, row);
            // "Sent" and "Nothing" show only before she has asked, and "Looking" only after. Ports
            // 0-4 below follow this order.
            MultipleChoiceNodeExt opening = tb.Answers(
                TreeBuilder.Choice(AnswerSent, new When { Test = () => !Has("prirabex.vendavel.q2.nurseasked") }),
                TreeBuilder.Choice(AnswerGive, new CarriesSupplies()),
                MemberServices.PatchChoice(),
                TreeBuilder.Choice(AnswerLooking, new When { Test = () => Has("prirabex.vendavel.q2.nurseasked") }),
                TreeBuilder.Choice(AnswerNothing, new When { Test = () => !Has("prirabex.vendavel.q2.nurseasked") }));
            graph.ConnectNodes(opening, ask, 0);
            graph.ConnectNodes(opening, give, 1);
            graph.ConnectNodes(opening, MemberServices.NurseHeal(tb), 2);
            graph.ConnectNodes(opening, tb.End(), 3);
            graph.ConnectNodes(opening, tb.End(), 4);

            // While the errand is open, the copied greeting leads to its answers.
            tb.Connect(notOver, greetingCopy);
            // When the errand is closed, the original greeting, now leading to her services, is
            // used.
            tb.Connect(notOver, greeting);
            tb.Chain(greetingCopy, opening);
            VendavelRisingPlugin.Log.LogMessage("Infirmary: the nurse's section 4 talk added after her member greeting"
                + (vanilla != null ? " (with her vanilla recipe line)." : "."));
        }

        /// <summary>A new statement node with the given line's words.</summary>
        private static StatementNodeExt Copy(TreeBuilder b, StatementNodeExt line)
        {
            StatementNodeExt copy = b.Say(N4);
            copy.statement = line.statement;
            return copy;
        }

        // The statement that follows the vanilla action giving a reward.
        private static StatementNodeExt VanillaRecipeLine(DialogueTreeExt graph)
        {
            // The first match in node order wins. Its action list must give a reward and have
            // exactly one exit, into a statement.
            foreach (ActionNode a in graph.allNodes.OfType<ActionNode>())
                if (a.action is ActionList list
                    && list.actions.Any(t => t is GiveReward)
                    && a.outConnections.Count == 1
                    && a.outConnections[0].targetNode is StatementNodeExt line)
                    return line;
            return null;
        }

        private static void RecipeGiven()
        {
            VendavelEvents.Set(GotRecipe);
            SceneLog.Info("Gathering Winds: the nurse gave the host the Life Potion recipe (once per world: Vendavel_GotHealthPotionReceipe set).");
        }

        // The hand-in: 3 + 3 taken off the player, and the wounded are healed.
        private static void HandIn(Character player)
        {
            // The healed event is set even when there is no player or inventory.
            if (player != null && player.Inventory != null)
            {
                player.Inventory.RemoveItem(Bandages, Needed);
                player.Inventory.RemoveItem(LifePotion, Needed);
            }
            // Tick reads this event once per scene, so the beds empty only after the next area
            // load.
            VendavelEvents.Set("prirabex.vendavel.q2.infirmaryhealed");
            SceneLog.Info($"Gathering Winds: {(player != null ? player.Name : "?")} gave the nurse 3 Bandages and 3 Life Potions: the wounded are healed (section 4 done; beds empty from the next area load).");
        }

        // Once healed, the sleeping patients near the infirmary are hidden in the fortress, with
        // the healed state read once per scene.
        public static void OnSceneChanged()
        {
            _checked = false;
            _empty = false;
        }

        /// <summary>
        /// Tick runs every frame while the beds are empty, so patients activated later in the scene
        /// are hidden too.
        /// </summary>
        public static void Tick()
        {
            if (SceneManagerHelper.ActiveSceneName != FortScene)
                return;
            if (!_checked)
            {
                _checked = true;
                _empty = Has("prirabex.vendavel.q2.infirmaryhealed");
            }
            if (!_empty)
                return;
            int cleared = 0;
            foreach (SNPC npc in UnityEngine.Object.FindObjectsOfType<SNPC>())
            {
                if (npc == null || !npc.gameObject.activeSelf)
                    continue;
                // Example: a patient at x 12 (same y and z as Room) is 6.1 away and hidden. One at
                // x 15 is 9.1 away and stays.
                if (Vector3.Distance(npc.transform.position, Room) > RoomRadius)
                    continue;
                if (npc.name.StartsWith("UNPC_SleepingGuy_Vendavel") || npc.name.StartsWith("UNPC_SleepingGirl_Vendavel"))
                {
                    npc.gameObject.SetActive(false);
                    cleared++;
                }
            }
            if (cleared > 0)
                SceneLog.Info($"Gathering Winds: the infirmary's beds are empty ({cleared} patient(s) gone; healed in section 4).");
        }
    }

    // The hand-in row: shown while the errand is open and asked for, and the speaker carries
    // 3 Bandages and 3 Life Potions.
    internal class CarriesSupplies : ConditionTask
    {
        protected override bool OnCheck()
        {
            // The errand must be open and already asked for, and the speaker must hold both
            // supplies in the needed count.
            return InfirmaryFavour.Open() && VendavelEvents.Has("prirabex.vendavel.q2.nurseasked")
                && CrockJoin.Instigator(this) is Character player
                && player.Inventory != null
                && player.Inventory.OwnsItem(InfirmaryFavour.Bandages, InfirmaryFavour.Needed)
                && player.Inventory.OwnsItem(InfirmaryFavour.LifePotion, InfirmaryFavour.Needed);
        }
    }
}
