// Stand-in for the engine's animation: legacy clips and states, and animators that keep the parameters set on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class AnimationClip : Object
    {
        public bool legacy { get; set; }
    }

    public sealed class AnimationState
    {
        internal AnimationState(string name, AnimationClip clip) { this.name = name; this.clip = clip; }
        public string name { get; }
        public AnimationClip clip { get; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        // The clips are kept on the component (copies keep them); the states are the playing
        // of the moment, made for each component.
        private AnimationClip[] _clips = new AnimationClip[0];
        private string[] _names = new string[0];
        [NonSerialized] private readonly Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>();
        [NonSerialized] private string _playing;

        public AnimationClip clip { get; set; }
        public AnimationCullingType cullingType { get; set; } = AnimationCullingType.BasedOnRenderers;

        public AnimationState this[string name]
        {
            get
            {
                int i = Array.IndexOf(_names, name);
                if (i < 0) return null;
                if (!_states.TryGetValue(name, out AnimationState s)) _states[name] = s = new AnimationState(name, _clips[i]);
                return s;
            }
        }

        public AnimationClip GetClip(string name) => this[name]?.clip;

        public void AddClip(AnimationClip clip, string newName)
        {
            int i = Array.IndexOf(_names, newName);
            if (i < 0)
            {
                _names = _names.Concat(new[] { newName }).ToArray();
                _clips = _clips.Concat(new[] { clip }).ToArray();
            }
            else
            {
                _clips = (AnimationClip[])_clips.Clone();
                _clips[i] = clip;
                _states.Remove(newName);
            }
        }

        public bool Play(string animation)
        {
            if (this[animation] == null) return false;
            _playing = animation;
            return true;
        }

        public bool IsPlaying(string name) => _playing == name;

        // No pose is evaluated here: the states' times are all there is to sample.
        public void Sample() { }

        public IEnumerator GetEnumerator() => _names.Select(n => this[n]).ToList().GetEnumerator();
    }

    public sealed class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public AnimatorCullingMode cullingMode { get; set; }

        public void SetBool(string name, bool value) => _parameters[name] = value;
        public bool GetBool(string name) => _parameters.TryGetValue(name, out object v) && v is bool b && b;

        /// <summary>Back to the start: the parameters set are dropped.</summary>
        public void Rebind() => _parameters.Clear();

        // No state machine is evaluated here.
        public void Update(float deltaTime) { }
    }
}
