// Stand-in for NodeCanvas's dialogue trees: the tree, its owner, its actors and its kinds of node.
using System;
using System.Collections.Generic;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class DialogueTree : Graph
    {
        /// <summary>A named speaker slot of the tree, filled with an actor in the scene.</summary>
        public class ActorParameter
        {
            private string _id;
            public string name;
            public DialogueActor actor;

            public ActorParameter(string name, DialogueActor actor) { this.name = name; this.actor = actor; }

            public string ID => string.IsNullOrEmpty(_id) ? _id = Guid.NewGuid().ToString() : _id;
        }

        private List<ActorParameter> _actorParameters = new List<ActorParameter>();

        public List<ActorParameter> actorParameters => _actorParameters;
    }

    public class DialogueTreeExt : DialogueTree { }

    /// <summary>The owner of a tree. Its graph is bound: every copy of the owner holds its own graph.</summary>
    public class DialogueTreeController : MonoBehaviour
    {
        private Graph _graph;
        private Graph _instance;
        private Blackboard _blackboard;

        /// <summary>The graph the owner runs: its instance once one was made.</summary>
        public Graph graph
        {
            get => _instance ?? _graph;
            set { _graph = value; _instance = null; }
        }

        public Blackboard blackboard => _blackboard ?? (_blackboard = new Blackboard());
        public bool isRunning => _instance != null && _instance.isRunning;

        private void Awake()
        {
            // A copied owner arrives holding its original's graph and state.
            _instance = null;
            _blackboard = null;
            if (_graph != null) _graph = _graph.Clone();
        }

        /// <summary>The copy of the graph a talk runs, made on the first call and kept.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Graph GetInstance()
        {
            if (_instance == null && _graph != null) _instance = _graph.Clone();
            return _instance;
        }
    }

    public class DialogueActor : MonoBehaviour
    {
        private string _name;
        private string _actorRefKey;

        /// <summary>The speaker's shown name: the one given, else the object's.</summary>
        public new string name => string.IsNullOrEmpty(_name) ? gameObject.name : _name;

        public void SetName(string name) => _name = name;
        public void SetActorRefKey(string key) => _actorRefKey = key;
    }

    public abstract class DTNode : Node
    {
        /// <summary>The speaker's name when no actor parameter is chosen: the one who started the talk.</summary>
        public const string INSTIGATOR = "INSTIGATOR";

        private string _actorName = INSTIGATOR;
        private string _actorParameterID;

        /// <summary>The name of the node's speaker: its actor parameter's, else its own.</summary>
        public string actorName
        {
            get
            {
                if (graph is DialogueTree tree && _actorParameterID != null)
                    foreach (DialogueTree.ActorParameter p in tree.actorParameters)
                        if (p.ID == _actorParameterID) return p.name;
                return _actorName;
            }
        }

        public void SetActorName(string name) => _actorName = name;
    }

    public class Statement
    {
        public string text;
        /// <summary>The line's localization key.</summary>
        public string meta;

        public Statement(string text) { this.text = text; }
    }

    public class StatementNodeExt : DTNode
    {
        public Statement statement;
    }

    /// <summary>The player's answers; choice i leads through the node's output i.</summary>
    public class MultipleChoiceNodeExt : DTNode
    {
        public class Choice
        {
            public Statement statement;
            /// <summary>The answer is offered while this passes; always without one.</summary>
            public ConditionTask condition;

            public Choice(Statement statement) { this.statement = statement; }
        }

        public List<Choice> availableChoices = new List<Choice>();
    }

    /// <summary>Goes on through its first output when the condition passes, its second when not.</summary>
    public class ConditionNode : DTNode, ITaskAssignable
    {
        public ConditionTask condition;

        public Task task { get => condition; set => condition = (ConditionTask)value; }
    }

    public class ActionNode : DTNode, ITaskAssignable
    {
        public ActionTask action;

        public Task task { get => action; set => action = (ActionTask)value; }
    }

    public class FinishNode : DTNode { }

    public class GoToNode : DTNode
    {
        private DTNode _targetNode;

        public DTNode targetNode => _targetNode;
    }
}

/// <summary>The game's key of a speaker's localized name.</summary>
public class DialogueActorLocalize : MonoBehaviour
{
    public string LocKey;
}
