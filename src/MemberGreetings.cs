using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace VendavelRising
{
    // A spoken greeting for members on each Vendavel merchant's dialogue, written into the game's copy of the
    // dialogue tree behind a member check, so a prisoner meets vanilla exactly as before. GetInstance is patched;
    // no game files are touched.
    //
    // Placeholder lines ('No loc - (They are ignoring you)') get a crew greeting in front of them for members.
    [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
    internal static class MemberGreetings
    {
        // The exit answer added for members beside the arrest and the fight.
        private const string ExitAnswer = "Nothing for now.";
        // The contraband merchant: members are turned away before her shop.
        private const string ContrabandMerchant = "MerchantSlaveVendavel";

        // First-spoken greeting per Vendavel merchant, keyed by the vanilla line's loc key.
        private static readonly Dictionary<string, string> Lines = new Dictionary<string, string>
        {
            { "BaliraWitch_Vendavel_01",        "[PlayerName]. Make it quick, raider. I have little patience for idle talk." },
            { "Rospa_Vendavel_01",              "Aho, [PlayerName]! No Kazite, but one of ours now. What do you want from Rospa Akiyuki?" },
            { "Crock_Vendavel_17",              "HAH! If it ain't our new raider! What can ol' Crock do for ya?" },
            { "GateKeeper_Vendavel_01",         "Ah, the new raider! Taspo, go on through." }
        };

        // Answers hidden from members after each greeting.
        private static readonly Dictionary<string, string[]> Hidden = new Dictionary<string, string[]>
        {
            { "BaliraWitch_Vendavel_01", new[] { "Player_Crock_Vendavel_a_01" } },
            { "Rospa_Vendavel_01",       new[] { "Player_GateKeeper_Vendavel_c_01" } },
            { "Crock_Vendavel_17",       new[] { "Player_Crock_Vendavel_a_01", "Player_Crock_Vendavel_b_01" } },
            { "GateKeeper_Vendavel_01",  new[] { "Player_BaliraWitch_Vendavel_a_01" } }
        };

        // The game's own emote voiced with a member greeting.
        private static readonly Dictionary<string, string> Emotes = new Dictionary<string, string>
        {
            { "Ah, the new raider! Taspo, go on through.", "OtherInns_BloodSun_06" },
            { "Raider. Unless you're bleeding, I have no time for you. These men won't stitch themselves.", "OtherInns_BloodSun_02" },
            { "Out of my kitchen, raider, unless you've brought me meat. Stew's at sundown.", "OtherInns_BloodSun_02" }
        };

        // Greetings whose answers get the members' exit.
        private static readonly string[] ExitAt = { "BaliraWitch_Vendavel_01", "Rospa_Vendavel_01", "Crock_Vendavel_17" };
        // Greetings after which the member talk ends instead of continuing into vanilla.
        private static readonly string[] EndAfter = { "GateKeeper_Vendavel_01" };

        // The placeholder lines and the member greetings put in front of them.
        private const string Placeholder = "No loc - (They are ignoring you)";
        private const string NurseLine  = "Raider. Unless you're bleeding, I have no time for you. These men won't stitch themselves.";
        private const string CookLine   = "Out of my kitchen, raider, unless you've brought me meat. Stew's at sundown.";
        private const string PrisonerLine = "(The prisoner turns away from you.)";

        // Trees already handled, so each tree copy is changed once.
        private static readonly HashSet<int> PlaceholdersDone = new HashSet<int>();
        private static readonly FieldInfo ActorName = AccessTools.Field(typeof(DTNode), "_actorName");
        private static readonly FieldInfo GoToTarget = AccessTools.Field(typeof(GoToNode), "_targetNode");

        [HarmonyPostfix]
        private static void Postfix(DialogueTreeController __instance, Graph __result)
        {
            // Only DialogueTreeExt results are changed; any other graph is returned untouched.
            var graph = __result as DialogueTreeExt;
            if (graph == null) return;
            try
            {
                // This shares the PlaceholdersDone set with the placeholder pass below, so a
                // contraband merchant tree marked here never gets placeholder greetings.
                if (__instance != null && IsUnder(__instance.transform, ContrabandMerchant) && PlaceholdersDone.Add(graph.GetInstanceID()))
                    TurnAwayShop(graph);
                foreach (var st in graph.allNodes.OfType<StatementNodeExt>().ToList())
                {
                    // Meta is trimmed at the end before the lookup. Statements with null meta are
                    // skipped.
                    string key = st.statement != null && st.statement.meta != null ? st.statement.meta.TrimEnd() : null;
                    if (key == null) continue;
                    // Only the greeting's first link is looked at for an answer board.
                    var answers = st.outConnections.Count > 0 ? st.outConnections[0].targetNode as MultipleChoiceNodeExt : null;
                    // A HiddenFromMembers condition marks a board as already handled, so a second
                    // pass over the same copy doesn't add a second exit answer.
                    if (answers != null && answers.availableChoices.Any(c => c.condition is HiddenFromMembers)) continue;   // already done on this tree
                    string[] keys;
                    if (answers != null && Hidden.TryGetValue(key, out keys)) Hide(answers, keys, key);
                    if (answers != null && Array.IndexOf(ExitAt, key) >= 0) AddExit(graph, answers, key);
                    string line;
                    // The greeting is only inserted if no statement already carries its tagged
                    // text, which keeps repeated passes from stacking greetings.
                    if (Lines.TryGetValue(key, out line)
                        && !graph.allNodes.OfType<StatementNodeExt>().Any(n => n.statement != null && n.statement.text == TreeBuilder.Tags(line)))
                    {
                        ConditionNode member;
                        Insert(graph, st, line, key, Array.IndexOf(EndAfter, key) >= 0, out member);
                    }
                }
                // Add returns false for a copy seen before, so each copy has its placeholders
                // replaced at most once.
                if (PlaceholdersDone.Add(graph.GetInstanceID())) ReplacePlaceholders(graph);
            }
            catch (Exception e)
            {
                // The catch only logs. Whatever was rewired before the exception stays in the
                // tree.
                VendavelRisingPlugin.Log.LogError("A warlord's member greeting could not be added: " + e);
            }
        }

        /// <summary>
        /// The check starts with the transform itself and then walks every parent up to the root.
        /// </summary>
        private static bool IsUnder(Transform t, string name)
        {
            for (var current = t; current != null; current = current.parent)
                if (current.name == name) return true;
            return false;
        }

        // The contraband merchant turns members away before anything else.
        private static void TurnAwayShop(DialogueTreeExt graph)
        {
            // A member gets the prisoner refusal instead of the shop.
            Node first = graph.primeNode;
            // TreeBuilder needs a DTNode anchor, so a first node of any other type leaves the tree
            // unchanged.
            DTNode gate = first as DTNode;
            if (first == null || gate == null)
            {
                VendavelRisingPlugin.Log.LogWarning("The contraband merchant's talk has no first line; members are not turned away.");
                return;
            }
            var t = new TreeBuilder(graph, gate);
            var member = t.If(() => VendavelEvents.IsMember());
            var refuse = t.Say(PrisonerLine);
            // The check's first link is taken when it passes, and its second link otherwise.
            // Swapping these would send prisoners away and let members into the shop.
            t.Connect(member, refuse); t.Connect(member, first); t.Connect(refuse, t.End());
            // The check becomes the entry, so it runs before anything vanilla does first.
            graph.primeNode = member;
            VendavelRisingPlugin.Log.LogMessage("The contraband merchant (Prisoner C) turns members away.");
        }

        // Members' answer set at a merchant: the arrest/fight options hidden.
        private static void Hide(MultipleChoiceNodeExt answers, string[] keys, string greetingKey)
        {
            var gated = 0;
            foreach (var choice in answers.availableChoices)
            {
                string meta = choice.statement == null || choice.statement.meta == null
                    ? null : choice.statement.meta.TrimEnd();
                if (meta != null && Array.IndexOf(keys, meta) >= 0)
                {
                    // Vanilla's condition is wrapped rather than replaced. A null one leaves the
                    // row always shown to non-members.
                    choice.condition = new HiddenFromMembers { Inner = choice.condition };   // vanilla gating still applies
                    gated++;
                }
            }
            VendavelRisingPlugin.Log.LogMessage("After " + greetingKey + ": " + gated + " arrest/fight answer(s) hidden from members.");
        }

        private static void AddExit(DialogueTreeExt graph, MultipleChoiceNodeExt answers, string greetingKey)
        {
            // The exit is appended last. The connect below relies on this, because Count - 1 is
            // the new choice's index.
            answers.availableChoices.Add(new MultipleChoiceNodeExt.Choice(DialogueText.Auto(ExitAnswer))
                { condition = new When { Test = () => VendavelEvents.IsMember() } });   // members only
            var exit = graph.AddNode<FinishNode>();
            graph.ConnectNodes(answers, exit, answers.availableChoices.Count - 1, -1);
            VendavelRisingPlugin.Log.LogMessage("After " + greetingKey + ": members' exit answer added (answer " + answers.availableChoices.Count + ").");
        }

        // Each placeholder line gets a member greeting in front of it, picked by its speaker.
        private static void ReplacePlaceholders(DialogueTreeExt graph)
        {
            // A null tree name becomes empty, so cook and nurse placeholders in that tree are
            // skipped.
            var treeName = graph.name == null ? "" : graph.name.ToLower();   // the tree copy carries the speaker's name
            var lifted = false;
            foreach (var st in graph.allNodes.OfType<StatementNodeExt>().ToList())
            {
                if (st.statement == null || st.statement.text == null || st.statement.text.Trim() != Placeholder) continue;
                // If the field isn't found or is null, the speaker is empty and gets the prisoner
                // line.
                string speaker = ActorName == null ? "" : ActorName.GetValue(st) as string ?? "";
                string who = speaker.ToLower();
                if (who.Contains("cook") && !treeName.Contains("cook")) continue;       // only in their own merchant's tree
                if (who.Contains("nurse") && !treeName.Contains("nurse")) continue;
                // Nurse is tested before cook. Any other speaker gets the prisoner refusal.
                string line = who.Contains("nurse") ? NurseLine : who.Contains("cook") ? CookLine : PrisonerLine;
                // endAfter is true, so the greeting first ends in a FinishNode. The extensions
                // below may rewire what follows it.
                ConditionNode memberGate; var rewired = Insert(graph, st, line, "the placeholder of " + who.Trim(), true, out memberGate);
                if (rewired != null && who.Contains("nurse"))
                    InfirmaryFavour.Extend(graph, rewired);     // the infirmary favour follows the nurse's greeting
                if (rewired != null && who.Contains("cook"))
                    MemberServices.ExtendCook(graph, rewired);  // the cook's shop and ration follow his greeting
                // Only one member check is lifted to the top. If lifting fails, the next
                // placeholder tries again.
                if (rewired != null && !lifted)
                {
                    lifted = MembersFirst(graph, memberGate, who.Trim());    // the member check goes to the tree top
                }
            }
        }

        // The member check goes to the tree's first position, ahead of whatever the tree does at its top; for
        // non-members the tree's behaviour is otherwise unchanged.
        private static bool MembersFirst(DialogueTreeExt graph, ConditionNode member, string who)
        {
            Node prime = graph.primeNode;
            // If prime is already this check, Insert has already made it the entry, and it leads.
            if (member != null && prime == member) return true;
            if (member == null || prime == null) return false;
            var ahead = graph.AddNode<ConditionNode>();
            ahead.condition = new Check { Test = () => VendavelEvents.IsMember() };
            // The first link goes to member talk when the check passes, and the second to the old
            // entry.
            graph.ConnectNodes(ahead, member);
            graph.ConnectNodes(ahead, prime);
            graph.primeNode = ahead;
            VendavelRisingPlugin.Log.LogMessage("Members go straight to the member talk of " + who + " (before vanilla's prisoner gate).");
            return true;
        }

        private static StatementNodeExt Insert(DialogueTreeExt graph, StatementNodeExt greeting, string line, string key, bool endAfter, out ConditionNode member)
        {
            member = null;
            // The member path resumes at the greeting's first target. A greeting in EndAfter ends
            // at a new FinishNode instead.
            Node continuation = null;
            if (!endAfter)
            {
                // If there is no continuation, nothing is built and member stays null.
                if (greeting.outConnections.Count == 0) { VendavelRisingPlugin.Log.LogWarning(key + " leads nowhere; member greeting not added."); return null; }
                continuation = greeting.outConnections[0].targetNode;
            }
            else continuation = graph.AddNode<FinishNode>();

            var t = new TreeBuilder(graph, greeting);
            member = t.If(() => VendavelEvents.IsMember());                       // members only — a prisoner's path below is vanilla
            var memberGreeting = t.Say(line);
            string emote;
            // Emotes are keyed by the exact line text, so rewording a line drops its voice.
            if (Emotes.TryGetValue(line, out emote)) DialogueText.VoiceLike(memberGreeting.statement, emote);   // the game's own emote

            // Every way into the greeting now arrives at the member check: links, GoTo nodes and the tree top.
            int moved = 0;
            // The list is snapshotted because connections are rewired during the loop.
            foreach (var src in graph.allNodes.ToList())
            {
                // The member check's own link to the greeting must not be redirected back to
                // itself.
                if (src == member) continue;
                for (int i = 0; i < src.outConnections.Count; i++)
                {
                    var conn = src.outConnections[i];
                    if (conn.targetNode != greeting) continue;
                    graph.RemoveConnection(conn);
                    // Reconnecting at the same index i keeps a multiple-choice answer on the same
                    // row.
                    graph.ConnectNodes(src, member, i, -1);
                    moved++;
                }
            }
            foreach (var go in graph.allNodes.OfType<GoToNode>())
            {
                // If the field can't be found, GoTo jumps still land on the greeting and skip the
                // member check.
                if (GoToTarget != null && GoToTarget.GetValue(go) == greeting) { GoToTarget.SetValue(go, member); moved++; }
            }
            if (graph.primeNode == greeting) { graph.primeNode = member; moved++; }

            t.Connect(member, memberGreeting);                           // member flow: greeting, then the continuation
            t.Connect(member, greeting);                                 // prisoner flow: straight to vanilla's line
            t.Connect(memberGreeting, continuation);

            VendavelRisingPlugin.Log.LogMessage("Member greeting added before " + key + " (" + moved + " link(s) moved).");
            // The member-only statement is returned so callers can attach more talk after it.
            return memberGreeting;
        }
    }

    // Hides an answer row from members, AND-ed with whatever vanilla's own gating says.
    internal class HiddenFromMembers : ConditionTask
    {
        public ConditionTask Inner;
        /// <summary>
        /// This is always false for members. Non-members get vanilla's answer unless its own
        /// condition says otherwise.
        /// </summary>
        protected override bool OnCheck() { return !VendavelEvents.IsMember() && (Inner == null || Inner.CheckCondition(agent, blackboard)); }
    }
}
