// Stand-in for the game's behaviour trees on scene objects (NodeCanvas's BehaviourTreeOwner): checks and actions run every frame.
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace Host
{
    internal class BehaviourTree : Graph { }

    /// <summary>
    /// Runs its tree from the first node each frame: a check goes on through its first link when it passes and its
    /// second when not, an action runs (one still running is taken up again next frame), a finish node ends the pass.
    /// The checks and actions work on this owner, so their agent is the owner's object.
    /// </summary>
    internal class BehaviourTreeOwner : MonoBehaviour
    {
        private const int MaxSteps = 100;

        public Graph graph;
        private readonly Blackboard _blackboard = new Blackboard();
        private Node _running;

        public void Update()
        {
            if (graph == null) return;
            Node node = _running ?? graph.primeNode;
            _running = null;
            for (int step = 0; node != null && step < MaxSteps; step++)
            {
                switch (node)
                {
                    case ConditionNode check:
                        check.condition.SetOwnerSystem(graph);
                        node = Next(node, check.condition.CheckCondition(this, _blackboard) ? 0 : 1);
                        break;
                    case ActionNode act:
                        act.action.SetOwnerSystem(graph);
                        if (act.action.ExecuteAction(this, _blackboard) == Status.Running) { _running = act; return; }
                        node = Next(node, 0);
                        break;
                    case GoToNode jump:
                        node = jump.targetNode;
                        break;
                    default:
                        return;
                }
            }
        }

        private static Node Next(Node node, int output) => output < node.outConnections.Count ? node.outConnections[output].targetNode : null;
    }
}
