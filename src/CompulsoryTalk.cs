using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;

namespace VendavelRising
{
    // Builds a talk as a chain of steps. A compulsory talk is primed with
    // "Interruptable(false)" and ends with "Interruptable(true)", so it cannot be
    // left until it has run to its end; a walked talk is the same chain without
    // the gates.
    internal static class CompulsoryTalk
    {
        /// <summary>
        /// A step node that sets whether the running talk can be interrupted. Build places one with
        /// false as the prime node and one with true after the last step.
        /// </summary>
        private static ActionNode Interruptable(DialogueTreeExt graph, bool interruptable)
        {
            var setter = graph.AddNode<ActionNode>();
            setter.action = new SetDialogueInterruptable { Interruptable = interruptable };
            return setter;
        }

        // A log breadcrumb at a step boundary: if a talk falls through, the last
        // boundary it reached shows where.
        private static ActionNode Logged(DialogueTreeExt graph, string talk, string stage)
        {
            var mark = graph.AddNode<ActionNode>();
            mark.action = new Mark { Talk = talk, Stage = stage };
            return mark;
        }

        // The shared shape of a talk: compulsory (`compulsory`: prime
        // Interruptable(false), Interruptable(true) to unlock; ends "finished (Esc
        // unlocked)") or walked (ends "finished"); each `content[i]` is a step,
        // preceded by a breadcrumb (`labels[i]`, else "step i+1"); `after` are
        // extra nodes chained after the final breadcrumb.
        public static void Build(DialogueTreeExt graph, bool compulsory, string talk,
            string[] labels, Node[] content, params Node[] after)
        {
            Node previous = null;
            if (compulsory)
            {
                previous = Interruptable(graph, false);
                graph.primeNode = previous;
            }

            for (var i = 0; i < content.Length; i++)
            {
                // Labels may be fewer than steps. With two labels, the third step logs "step 3
                // shows.".
                var mark = Logged(graph, talk, (i < labels.Length ? labels[i] : "step " + (i + 1)) + " shows.");
                // A walked talk has no gate node, so its first breadcrumb becomes the prime node.
                if (previous == null)
                    graph.primeNode = mark;
                else
                    graph.ConnectNodes(previous, mark);
                graph.ConnectNodes(mark, content[i]);
                // The next breadcrumb hangs off this content node, so steps run in array order.
                previous = content[i];
            }

            if (compulsory)
            {
                // The unlock sits after the last step and before the finish breadcrumb, so
                // "finished (Esc unlocked)." is logged only once Esc is usable again.
                var unlock = Interruptable(graph, true);
                graph.ConnectNodes(previous, unlock);
                previous = unlock;
            }

            var finish = Logged(graph, talk, compulsory ? "finished (Esc unlocked)." : "finished.");
            graph.ConnectNodes(previous, finish);
            previous = finish;

            // The `after` nodes run after the unlock, so in a compulsory talk they are
            // interruptable.
            foreach (var extra in after)
            {
                graph.ConnectNodes(previous, extra);
                previous = extra;
            }
        }

        // One breadcrumb per open: who the talk opens for and whether it is
        // already running.
        public static void Opened(string talk, Character player, DialogueTreeExt graph)
        {
            // A null player logs "?", and a null graph counts as not running.
            SceneLog.Info(talk + ": opens for " + (player != null ? player.Name : "?") + " (talk running: " + (graph != null && graph.isRunning) + ").");
        }

        internal class Mark : ActionTask
        {
            public string Talk;
            public string Stage;

            protected override void OnExecute()
            {
                SceneLog.Info(Talk + ": " + Stage);
                // Ends at once with success, so a breadcrumb never holds up the chain.
                EndAction(true);
            }
        }
    }
}
