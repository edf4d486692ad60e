// Stand-in for NodeCanvas's framework: graphs of nodes and connections, tasks, and the blackboard they read.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public enum Status { Failure, Success, Running, Resting }

    /// <summary>The named variables a graph's tasks read, such as the dialogue's "gInstigator".</summary>
    public class Blackboard
    {
        /// <summary>
        /// The variables sit in a plain dictionary on a plain object here, while NodeCanvas's
        /// Blackboard is a component on a game object.
        /// </summary>
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        public Variable<T> GetVariable<T>(string varName) => _variables.TryGetValue(varName, out object v) ? v as Variable<T> : null;

        public Variable<T> SetVariableValue<T>(string varName, T value)
        {
            Variable<T> v = GetVariable<T>(varName);
            if (v == null) _variables[varName] = v = new Variable<T>();
            v.value = value;
            return v;
        }
    }

    public class Variable<T>
    {
        public T value;
    }

    /// <summary>A task's parameter: here always its own value, never bound to a blackboard variable.</summary>
    public class BBParameter<T>
    {
        public T value;
        public BBParameter() { }
        public BBParameter(T value) { this.value = value; }
    }

    public abstract class Task
    {
        /// <summary>The object the task works on instead of the graph's agent, when set.</summary>
        public GameObject overrideAgent;
        private Component _agent;

        public Component agent => _agent;
        public Blackboard blackboard { get; private set; }
        public Graph ownerSystem { get; private set; }

        public void SetOwnerSystem(Graph owner) => ownerSystem = owner;

        protected void Bind(Component agent, Blackboard blackboard)
        {
            _agent = overrideAgent != null ? overrideAgent.transform : agent;
            this.blackboard = blackboard;
        }
    }

    public abstract class ConditionTask : Task
    {
        public bool CheckCondition(Component agent, Blackboard blackboard)
        {
            Bind(agent, blackboard);
            return OnCheck();
        }

        /// <summary>
        /// A condition that does not override this passes here; in NodeCanvas, OnCheck is abstract,
        /// so each condition must define it.
        /// </summary>
        protected virtual bool OnCheck() => true;
    }

    public abstract class ActionTask : Task
    {
        private Status _status = Status.Resting;

        public bool isRunning => _status == Status.Running;

        /// <summary>One tick: starts the action when resting, else updates it; an ended action reports its end once and rests again.</summary>
        public Status ExecuteAction(Component agent, Blackboard blackboard)
        {
            if (_status == Status.Running) OnUpdate();
            else if (_status == Status.Resting)
            {
                Bind(agent, blackboard);
                _status = Status.Running;
                OnExecute();
            }
            Status result = _status;
            if (result != Status.Running) _status = Status.Resting;
            return result;
        }

        protected virtual void OnExecute() { }
        protected virtual void OnUpdate() { }

        protected void EndAction(bool success)
        {
            if (_status == Status.Running) _status = success ? Status.Success : Status.Failure;
        }
    }

    /// <summary>An action whose agent is a component of the given type.</summary>
    public abstract class ActionTask<T> : ActionTask where T : Component
    {
        public new T agent => base.agent as T ?? (base.agent != null ? base.agent.GetComponent<T>() : null);
    }

    public class ConditionList : ConditionTask
    {
        public enum ConditionsCheckMode { AllTrueRequired, AnyTrueSuffice }

        public ConditionsCheckMode checkMode;
        public List<ConditionTask> conditions = new List<ConditionTask>();

        protected override bool OnCheck()
        {
            bool all = checkMode == ConditionsCheckMode.AllTrueRequired;
            foreach (ConditionTask c in conditions)
            {
                c.SetOwnerSystem(ownerSystem);
                if (c.CheckCondition(agent, blackboard) != all) return !all;
            }
            return all;
        }
    }

    /// <summary>Runs its actions one after the other; a failed one fails the list.</summary>
    public class ActionList : ActionTask
    {
        public List<ActionTask> actions = new List<ActionTask>();
        private int _current;

        protected override void OnExecute()
        {
            _current = 0;
            OnUpdate();
        }

        protected override void OnUpdate()
        {
            for (; _current < actions.Count; _current++)
            {
                actions[_current].SetOwnerSystem(ownerSystem);
                Status s = actions[_current].ExecuteAction(agent, blackboard);
                if (s == Status.Running) return;
                if (s == Status.Failure) { EndAction(false); return; }
            }
            EndAction(true);
        }
    }

    public interface ITaskAssignable
    {
        Task task { get; set; }
    }

    public class Connection
    {
        public Node sourceNode;
        public Node targetNode;
    }

    public abstract class Node
    {
        public Graph graph;
        public List<Connection> inConnections = new List<Connection>();
        public List<Connection> outConnections = new List<Connection>();
    }

    /// <summary>
    /// Derives straight from UnityEngine.Object here, while NodeCanvas graphs are
    /// ScriptableObjects.
    /// </summary>
    public abstract class Graph : UnityEngine.Object
    {
        public List<Node> allNodes = new List<Node>();
        public Node primeNode;

        public bool isRunning { get; private set; }
        public Component agent { get; private set; }
        public Blackboard blackboard { get; private set; }

        public T AddNode<T>() where T : Node, new()
        {
            var node = new T { graph = this };
            allNodes.Add(node);
            if (primeNode == null) primeNode = node;
            return node;
        }

        /// <summary>Links two nodes; the link goes at the given place among the source's outputs, or last.</summary>
        public Connection ConnectNodes(Node sourceNode, Node targetNode, int indexToInsert = -1, int targetIndex = -1)
        {
            var c = new Connection { sourceNode = sourceNode, targetNode = targetNode };
            if (indexToInsert < 0 || indexToInsert > sourceNode.outConnections.Count) sourceNode.outConnections.Add(c);
            else sourceNode.outConnections.Insert(indexToInsert, c);
            if (targetIndex < 0 || targetIndex > targetNode.inConnections.Count) targetNode.inConnections.Add(c);
            else targetNode.inConnections.Insert(targetIndex, c);
            return c;
        }

        public void RemoveConnection(Connection connection, bool recordUndo = true)
        {
            connection.sourceNode.outConnections.Remove(connection);
            connection.targetNode.inConnections.Remove(connection);
        }

        /// <summary>
        /// Only records the agent and blackboard and marks the graph running; no node is executed
        /// here, while NodeCanvas starts updating the graph's nodes.
        /// </summary>
        public void StartGraph(Component agent, Blackboard blackboard)
        {
            this.agent = agent;
            this.blackboard = blackboard;
            isRunning = true;
        }

        public void Stop() => isRunning = false;

        /// <summary>A deep copy: new nodes, connections and tasks; engine objects (actors, agents) are shared.</summary>
        public Graph Clone()
        {
            var copy = (Graph)Activator.CreateInstance(GetType(), true);
            copy.name = name;
            var map = new Dictionary<object, object>(ReferenceComparer.Instance) { [this] = copy };
            for (Type t = GetType(); t != typeof(UnityEngine.Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Copy(f.GetValue(this), map));
            copy.Stop();
            return copy;
        }

        private static object Copy(object o, Dictionary<object, object> map)
        {
            if (o == null) return null;
            if (map.TryGetValue(o, out object done)) return done;
            Type type = o.GetType();
            if (type.IsPrimitive || type.IsEnum || o is string || o is decimal || o is UnityEngine.Object || o is Delegate || o is MemberInfo) return o;
            if (o is Array array)
            {
                var copyArray = (Array)array.Clone();
                map[o] = copyArray;
                for (int i = 0; i < array.Length; i++) copyArray.SetValue(Copy(array.GetValue(i), map), i);
                return copyArray;
            }
            // A struct arrives boxed, so its copy is filled in place; a class is made without running its constructor.
            object copy = type.IsValueType ? o : FormatterServices.GetUninitializedObject(type);
            if (!type.IsValueType) map[o] = copy;
            for (Type t = type; t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Copy(f.GetValue(o), map));
            return copy;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
