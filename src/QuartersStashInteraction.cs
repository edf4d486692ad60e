/*
 * Adds three behaviours through Harmony. A stash interaction picks a stash once per use, either
 * through another mod's Stashes type, found by reflection and cached in static fields, or as the
 * character's own stash. That same choice feeds both the opening sound and the panel that is
 * shown. A postfix on dialogue tree creation finds one greeting node and splices in a branch of
 * conditions, lines, actions and a four-way answer node built with TreeBuilder, and it skips any
 * answer node that already holds the join answer. A fade helper keeps timestamps in static fields,
 * and a second postfix reads them on each map category update to switch local controls off while
 * they are live.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VendavelRising
{
    /// <summary>
    /// Opens a stash: the character's own one, or the one Vheos MP's Stashes
    /// resolves for that character while its Stashes section is on.
    /// </summary>
    internal class QuartersStashInteraction : InteractionBase
    {
        /// <summary>
        /// Makes the reflection lookup happen once per process; once it is set, a type or method
        /// that was not found stays null and the own stash is used from then on.
        /// </summary>
        private static bool _vmpLooked;
        private static Type _vmpStashes;
        /// <summary>
        /// Bound to a static TryGetStash(Character, out ItemContainer); null when the type or that
        /// overload was not found.
        /// </summary>
        private static MethodInfo _vmpTryGetStash;

        protected override string DefaultPressLocKey => "Interaction_Item_OpenContainer";

        protected override string ProcessText(string _text)
        {
            // Appends a space and the localized word for stash, in the highlight colour, after the
            // base prompt text.
            return base.ProcessText(_text) + " " + Global.SetTextColor(
                LocalizationManager.Instance.GetLoc("General_Stash"), Global.HIGHLIGHT);
        }

        /// <summary>The interaction's own sound if set, else the stash's, else a chest's.</summary>
        protected override GlobalAudioManager.Sounds GetActivationSound()
        {
            if (base.GetActivationSound() != GlobalAudioManager.Sounds.None)
            {
                return base.GetActivationSound();
            }
            // Resolves the stash the same way OnActivationDone does, so the sound matches the
            // stash that opens; a null LastCharacter gives a null stash here and falls through to
            // the chest sound.
            var stash = StashFor(LastCharacter);
            if (stash != null && stash.OpenSoundOverride != GlobalAudioManager.Sounds.None)
            {
                return stash.OpenSoundOverride;
            }
            return GlobalAudioManager.Sounds.CHEST_Ruins_Desert_01_Open;
        }

        protected override void OnActivationDone()
        {
            // Base completion runs first; the panel work below only happens for a local player who
            // has a CharacterUI.
            base.OnActivationDone();
            var character = LastCharacter;
            if (character == null || !character.IsLocalPlayer || character.CharacterUI == null)
            {
                return;
            }
            var stash = StashFor(character);
            if (stash == null)
            {
                return;
            }
            // Vheos MP's Stashes may hand back another character's stash.
            if (stash != character.Stash)
            {
                SceneLog.Info($"Quarters: {character.Name} opened another character's stash ({stash.UID}; VMP's Stashes gave it: player bound + player-shared).");
            }
            // The panel is given the chosen stash before that stash's content is shown for this
            // character.
            character.CharacterUI.StashPanel.SetStash(stash);
            stash.ShowContent(character);
        }

        /// <summary>
        /// The stash for that character: Vheos MP's answer when it answers, the
        /// character's own stash otherwise.
        /// </summary>
        internal static ItemContainer StashFor(Character character)
        {
            if (character == null)
            {
                return null;
            }
            // Any failure here, including an invalid cast of the result or an exception from the
            // invoked method, lands in the catch and falls back to the character's own stash.
            try
            {
                if (!_vmpLooked)
                {
                    _vmpLooked = true;
                    // Looked up by full name, so there is no compile-time dependency; null when no
                    // loaded assembly has that type.
                    _vmpStashes = AccessTools.TypeByName("Vheos.Mods.Outward.Stashes");
                    if (_vmpStashes != null)
                    {
                        // The second parameter type is ItemContainer by reference, which matches
                        // an out parameter.
                        _vmpTryGetStash = AccessTools.Method(_vmpStashes, "TryGetStash", new[] { typeof(Character), typeof(ItemContainer).MakeByRefType() });
                    }
                }
                // The patch check is not cached and runs on every call, so a change in Harmony's
                // patches is seen on the next stash lookup.
                if (_vmpTryGetStash != null && VmpStashesOn())
                {
                    // Reflection writes the out value back into args[1], which starts as null.
                    object[] args = { character, null };
                    if ((bool)_vmpTryGetStash.Invoke(null, args))
                    {
                        var vmp = args[1] as ItemContainer;
                        // A true result with a null or non-container out value still falls through
                        // to the own stash.
                        if (vmp != null)
                        {
                            return vmp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VendavelRisingPlugin.Log.LogWarning("Quarters: VMP's stash choice failed, the character's own stash is used: " + ex.Message);
            }
            return character.Stash;
        }

        // Vheos MP's Stashes counts as on while it has a prefix on TreasureChest.ShowContent.
        private static bool VmpStashesOn()
        {
            // Reads Harmony's patch info for TreasureChest.ShowContent across all Harmony
            // instances; null when nothing has patched it.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(TreasureChest), "ShowContent"));
            if (patches == null)
            {
                return false;
            }
            foreach (Patch prefix in patches.Prefixes)
            {
                // Matches by declaring type, so any prefix defined in the Stashes type counts,
                // whatever the method is called.
                if (prefix.PatchMethod != null && prefix.PatchMethod.DeclaringType == _vmpStashes)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // Adds Rospa's favour answers to his Vendavel greeting.
    [HarmonyPatch(typeof(NodeCanvas.DialogueTrees.DialogueTreeController), "GetInstance")]
    internal static class RospaFavour
    {
        /// <summary>
        /// Compared with a statement's meta after trailing whitespace is trimmed.
        /// </summary>
        private const string GreetingKey = "Rospa_Vendavel_01";
        private const string PassingByKey = "Player_GateKeeper_Vendavel_c_01";

        /// <summary>
        /// Item IDs used both in the answer conditions and for removal from the inventory in Give.
        /// </summary>
        private const int RustedSword = 2000151;
        private const int Brand = 2000150;

        private const string AnswerJoin = "Crock sent me. I want to join the Vendavel.";
        private const string AnswerFavour = "About the favour you asked of me.";
        private const string AnswerWord = "Do I have your word, then?";

        private const string Gift1Line = "Aho... I can feel it, even under the rust. Amba, [PlayerName]. Rospa does not forget a gift like this. You have my word.";
        private const string Gift2Line = "Silver, not steel. It will do. Rospa honors a fair trade. You have my word.";
        private const string Gift3Line = "...You already woke it. Brand, whole again, in the hands of an ash-face! Rospa takes no such gift for nothing. 600 silver, and it is mine. You have my word, too.";

        private const string R1 = "Aho! An ash-face, wanting to sail with Rospa Akiyuki? You have courage, or no brain at all.";
        private const string R2 = "Kio mu, I will hear you, because I have a use for you. There is talk of a blade called <color=#00CCFF><b>Brand</b></color>. A sword fit for a warlord, lying rusted somewhere in the Chersonese.";
        private const string R3 = "Bring me that <color=#00CCFF><b>rusted sword</b></color>, and I will make it whole again. When my Nanzome nephew kneels before me, it will be Brand that answers for the blood he betrayed.";
        private const string R4 = "Or bring me <color=#00CCFF><b>300 silver</b></color>. Good steel can be bought, when a sword cannot be found.";

        private const string AnswerRusted = "(Give the Strange Rusted Sword)";
        private const string AnswerSilver = "(Give 300 silver)";
        private const string AnswerSell = "(Sell him Brand for 600 silver)";
        private const string AnswerLater = "I will be back.";
        private const string R9 = "You come back with empty hands? Brand, or silver. Rospa does not wait forever.";
        private const string R10 = "You have my word already. Go, before I change my mind.";

        [HarmonyPostfix]
        private static void Postfix(NodeCanvas.Framework.Graph __result)
        {
            // GetInstance returns a general Graph; only extended dialogue trees are changed.
            var graph = __result as NodeCanvas.DialogueTrees.DialogueTreeExt;
            if (graph == null)
            {
                return;
            }
            try
            {
                // Takes the first statement node whose trimmed meta equals the greeting key; its
                // first out connection must lead to a multiple choice node, or nothing is changed.
                var greeting = graph.allNodes.OfType<NodeCanvas.DialogueTrees.StatementNodeExt>()
                    .FirstOrDefault(n => n.statement != null && n.statement.meta != null && n.statement.meta.TrimEnd(Array.Empty<char>()) == GreetingKey);
                if (greeting == null || greeting.outConnections.Count == 0
                    || !(greeting.outConnections[0].targetNode is NodeCanvas.DialogueTrees.MultipleChoiceNodeExt answers))
                {
                    return;
                }
                // The answers are added only once.
                if (answers.availableChoices.Any(c => c.statement != null && c.statement.text == AnswerJoin))
                {
                    return;
                }
                Inject(graph, greeting, answers);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so GetInstance still returns its graph
                // to the caller.
                VendavelRisingPlugin.Log.LogError("Rospa's Initiation answer could not be added: " + ex);
            }
        }

        private static void Inject(NodeCanvas.DialogueTrees.DialogueTreeExt graph,
            NodeCanvas.DialogueTrees.StatementNodeExt greeting, NodeCanvas.DialogueTrees.MultipleChoiceNodeExt answers)
        {
            var tree = new TreeBuilder(graph, greeting);
            // Two condition nodes route the three states: done connects first to the closing line
            // and then to asked, and asked connects first to the short reminder and then to the
            // full offer.
            var done = tree.If(() => VendavelEvents.Has("prirabex.vendavel.init.rospadone"));
            var asked = tree.If(() => VendavelEvents.Has("prirabex.vendavel.init.rospaasked"));

            var given = tree.Say(R10);
            tree.Chain(given, tree.End());

            // The sword and Brand choices need the item carried, the silver choice needs 300
            // silver, and the last choice has no condition.
            var favour = tree.Answers(
                TreeBuilder.Choice(AnswerRusted, new Carries { ItemID = RustedSword }),
                TreeBuilder.Choice(AnswerSilver, new HasSilver { Amount = 300 }),
                TreeBuilder.Choice(AnswerSell, new Carries { ItemID = Brand }),
                TreeBuilder.Choice(AnswerLater, null));
            var offer = tree.Say(R1);
            var offer2 = tree.Say(R2);
            var offer3 = tree.Say(R3);
            var offer4 = tree.Say(R4);
            // The asked flag is set after the four offer lines, right before the choices appear.
            var offered = tree.Do(_ => VendavelEvents.Set("prirabex.vendavel.init.rospaasked"));
            tree.Chain(offer, offer2, offer3, offer4, offered, favour);
            var again = tree.Say(R9);
            // The reminder line leads into the same answer node, so both paths share the four
            // choices.
            tree.Chain(again, favour);

            // Each gift action calls Give with the player it is handed and a gift number, then
            // says its thanks line, then ends.
            var giveSword = tree.Do(p => Give(p, 1));
            var swordThanks = tree.Say(Gift1Line);
            tree.Chain(giveSword, swordThanks, tree.End());
            var giveSilver = tree.Do(p => Give(p, 2));
            var silverThanks = tree.Say(Gift2Line);
            tree.Chain(giveSilver, silverThanks, tree.End());
            var sellBrand = tree.Do(p => Give(p, 3));
            var saleThanks = tree.Say(Gift3Line);
            tree.Chain(sellBrand, saleThanks, tree.End());

            // Connected in the same order as the choices, so choice 1 goes to the sword, 2 to the
            // silver, 3 to the sale and 4 ends the talk.
            tree.Connect(favour, giveSword);
            tree.Connect(favour, giveSilver);
            tree.Connect(favour, sellBrand);
            tree.Connect(favour, tree.End());

            tree.Connect(done, given);
            tree.Connect(done, asked);
            tree.Connect(asked, again);
            tree.Connect(asked, offer);

            // The new answers go right after the passing-by answer, or last when there is none.
            int passingByAt = answers.availableChoices.FindIndex(c => c.statement != null && c.statement.meta != null && c.statement.meta.TrimEnd(Array.Empty<char>()) == PassingByKey);
            // Example: with the passing-by answer at index 2, the three answers go to indices 3, 4
            // and 5; with none among 4 answers, they go to 4, 5 and 6.
            int favourAt = passingByAt >= 0 ? passingByAt + 1 : answers.availableChoices.Count;
            // At most one of the three choices can show at a time, since their conditions split on
            // the asked and done flags, and all three also need Offered.
            var answer = new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerJoin))
            {
                condition = new When { Test = () => Offered() && !RospaFavourAsked() && !RospaFavourDone() },
            };
            var reminder = new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerFavour))
            {
                condition = new When { Test = () => Offered() && RospaFavourAsked() && !RospaFavourDone() },
            };
            var word = new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerWord))
            {
                condition = new When { Test = () => Offered() && RospaFavourDone() },
            };
            var column = new[] { answer, reminder, word };
            for (int i = 0; i < column.Length; i++)
            {
                answers.availableChoices.Insert(favourAt + i, column[i]);
                // All three choices connect to the done condition node, which picks the branch;
                // each out index is the index its choice was inserted at.
                graph.ConnectNodes(answers, done, favourAt + i, -1);
            }
            // The log gives one-based positions, for example answers 4-6 of 10.
            VendavelRisingPlugin.Log.LogMessage($"Rospa's Initiation answers added (answers {favourAt + 1}-{favourAt + column.Length} of {answers.availableChoices.Count}).");
        }

        private static bool Offered()
        {
            // The answers only show after the crockmet event is set and while GatekeeperDoor
            // reports recruiting.
            return VendavelEvents.Has("prirabex.vendavel.init.crockmet") && GatekeeperDoor.Recruiting();
        }

        /// <summary>
        /// Gift 1 removes the rusted sword, 2 removes 300 silver and 3 swaps Brand for 600 silver;
        /// any other number removes nothing but still marks the favour done.
        /// </summary>
        private static void Give(Character player, int gift)
        {
            if (player == null || player.Inventory == null)
            {
                VendavelRisingPlugin.Log.LogError("Rospa's favour: no player found; favour not done.");
                return;
            }
            var inventory = player.Inventory;
            switch (gift)
            {
                case 1:
                    // Nothing is checked here; the choice conditions decide whether the item or
                    // silver was carried when the answer was offered.
                    inventory.RemoveItem(RustedSword, 1);
                    break;
                case 2:
                    inventory.RemoveMoney(300, false);
                    break;
                case 3:
                    inventory.RemoveItem(Brand, 1);
                    inventory.ReceiveMoneyReward(600);
                    break;
            }
            VendavelEvents.Set("prirabex.vendavel.init.rospadone");
            var quests = QuestEventManager.Instance;
            // The rospagift event, with the gift number as its amount, is added only the first
            // time, so a later gift does not replace it.
            if (quests != null && !VendavelEvents.Has("prirabex.vendavel.init.rospagift"))
            {
                quests.AddEvent("prirabex.vendavel.init.rospagift", gift, true);
            }
            string what;
            switch (gift)
            {
                case 1:
                    what = "the Strange Rusted Sword given";
                    break;
                case 2:
                    what = "300 silver given";
                    break;
                default:
                    what = "Brand sold for 600 silver";
                    break;
            }
            VendavelRisingPlugin.Log.LogMessage("Rospa's favour done by " + player.Name + ": " + what + ".");
        }

        internal static bool RospaFavourAsked()
        {
            return VendavelEvents.Has("prirabex.vendavel.init.rospaasked");
        }

        internal static bool RospaFavourDone()
        {
            return VendavelEvents.Has("prirabex.vendavel.init.rospadone");
        }
    }

    /// <summary>
    /// Fades the screen to black and back up. While the screen is held dark (for
    /// up to Longest seconds) or still fading back, the local players' controls
    /// stay off.
    /// </summary>
    internal static class SceneBlack
    {
        /// <summary>
        /// Cap in seconds on how long ToBlack keeps controls off if Back is never called.
        /// </summary>
        private const float Longest = 8f;

        private static float _deadline = -1f;
        private static float _until = -1f;
        private static bool _held;

        /// <summary>
        /// Example: ToBlack at 10 s and Back at 12 s with a delay of 1.5 keep controls off until
        /// 13.5 s; with no Back they come back at 18 s.
        /// </summary>
        private static bool Active => (_held && Time.time < _deadline) || Time.time < _until;

        /// <summary>Fades to black and holds the local players' controls meanwhile.</summary>
        public static void ToBlack(CharacterUI ui, UnityEngine.Events.UnityAction atBlack)
        {
            if (ui == null)
            {
                return;
            }
            _held = true;
            _deadline = Time.time + Longest;
            ui.StartFade(true, atBlack);
        }

        /// <summary>Fades the screen back up after the delay.</summary>
        public static void Back(CharacterUI ui, float delay)
        {
            _held = false;
            // A negative delay counts as zero for the hold, while the raw delay is still passed to
            // the fade.
            _until = Time.time + Mathf.Max(0f, delay);
            if (ui != null)
            {
                ui.StartFade(false, null, delay);
            }
        }

        /// <summary>Ends any hold at once.</summary>
        public static void Reset()
        {
            _held = false;
            _deadline = _until = -1f;
        }

        // While the fade runs, the local players' movement, camera, actions and
        // quick slots are switched off.
        [HarmonyPatch(typeof(CharacterManager), "UpdateActiveMapCategories")]
        internal static class LockMaps
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Runs after the game sets its map categories, so while active it switches them
                // off again on every update; once Active is false it returns early and leaves the
                // game's settings in place.
                if (!Active || !ControlsInput.IsInputReady || SplitScreenManager.Instance == null)
                {
                    return;
                }
                foreach (var player in SplitScreenManager.Instance.LocalPlayers)
                {
                    // Players without a CharUI are skipped, since the RewiredID comes from it.
                    var ui = player == null ? null : player.CharUI;
                    if (ui == null)
                    {
                        continue;
                    }
                    ControlsInput.SetMovementActive(ui.RewiredID, false);
                    ControlsInput.SetCameraActive(ui.RewiredID, false);
                    ControlsInput.SetActionActive(ui.RewiredID, false);
                    ControlsInput.SetQuickSlotActive(ui.RewiredID, false);
                }
            }
        }
    }
}
