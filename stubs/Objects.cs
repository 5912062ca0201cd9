/*
 * Stand-in for the Unity engine's objects, components and frame loop, written from what src/
 * calls plus what a host needs to set a scene up. One call of Engine.Step is one frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public static class Time {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The frame loop and the scene: every live GameObject and every running coroutine.
    /// </summary>
    public static class Engine {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Empties the scene and sets the clock back to 0, for a new level.
        /// </summary>
        public static void Reset() {
            objects.Clear(); coroutines.Clear(); Time.time = 0f; Time.deltaTime = 0f;
            Application.ClearListeners();
        }

        /// <summary>
        /// Advances the world by one frame: Start on new behaviours, then Update, then coroutines.
        /// Objects made during the frame wait for the next one.
        /// </summary>
        public static void Step(float deltaTime) {
            Time.deltaTime = deltaTime; Time.time += deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach(var behaviour in behaviours.Where(b => !b.started)) { behaviour.started = true; behaviour.Start(); }
            foreach(var behaviour in behaviours) if(behaviour.gameObject.activeInHierarchy) behaviour.Update();
            foreach(var coroutine in coroutines.ToList()) {
                if(coroutines.Contains(coroutine) && Time.time > coroutine.resumeAt) coroutine.MoveNext();
            }
        }
    }

    public class Object {
        public string name;
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position; clone.transform.rotation = rotation;
            foreach(var component in original.components.Where(c => !(c is Transform))) clone.components.Add(component.CloneFor(clone));
            return clone;
        }
        /// <summary>
        /// Only components of live, active objects; an inactive object serves as a prefab.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.GetComponents<T>()).ToArray();
        public static void Destroy(Object target) {
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if(gameObject == null) return;
            gameObject.destroyed = true;
            Engine.objects.Remove(gameObject);
            Engine.coroutines.RemoveAll(c => c.owner.gameObject == gameObject);
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        bool activeSelf = true;
        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && !destroyed;
        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// The stand-in keeps a body's parts on one object, so its own components are the whole
        /// hierarchy.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponents<T>();
        internal virtual Component CloneFor(GameObject owner) {
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            return clone;
        }
    }

    public sealed class Transform : Component {
        /// <summary>
        /// A child follows its parent's position and turn, as a camera follows a player's head.
        /// </summary>
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 position {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Quaternion rotation {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Component {
        internal bool started;
        public virtual void Start() { }
        public virtual void Update() { }
        /// <summary>
        /// Runs the routine at once up to its first yield, as the engine does.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) {
            var coroutine = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(coroutine);
            coroutine.MoveNext();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) => Engine.coroutines.Remove(routine);
        internal override Component CloneFor(GameObject owner) {
            var clone = (MonoBehaviour)base.CloneFor(owner);
            clone.started = false;
            return clone;
        }
    }

    public sealed class WaitForSeconds {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        /// <summary>
        /// A yielded null waits for the next frame, a WaitForSeconds for its seconds to pass.
        /// </summary>
        internal void MoveNext() {
            if(!routine.MoveNext()) { Engine.coroutines.Remove(this); return; }
            resumeAt = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
        }
    }

    public class ScriptableObject : Object { }
    public class Renderer : Component { public bool enabled = true; }
    public class Collider : Component { public bool enabled = true; }
    public class Camera : Component { }

    public class Animator : Component {
        /// <summary>
        /// The state last crossfaded to.
        /// </summary>
        public string state { get; private set; }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => state = stateName;
    }

    public sealed class AudioClip : Object {
        float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) {
            System.Array.Copy(data, 0, this.data, offsetSamples, System.Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Component {
        public bool mute;
        public float minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        /// <summary>
        /// Every clip played, in order.
        /// </summary>
        public readonly List<AudioClip> played = new List<AudioClip>();
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add(clip);
    }
}
