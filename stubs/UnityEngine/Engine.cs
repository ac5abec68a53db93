// Stand-in for the Unity engine (UnityEngine.dll), not the engine itself: scene objects, behaviours,
// coroutines and the frames, which the host's part (the player, the tests) runs through Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInInspector = 1,
        DontSave = 2
    }

    public class Object
    {
        internal bool mDestroyed;
        public string name;
        public HideFlags hideFlags;

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.mDestroyed;
        }

        /// <summary>
        /// A destroyed object equals null.
        /// </summary>
        public static bool operator ==(Object lhs, Object rhs)
        {
            return ReferenceEquals(lhs, rhs) || (ReferenceEquals(rhs, null) && !lhs) || (ReferenceEquals(lhs, null) && !rhs);
        }

        public static bool operator !=(Object lhs, Object rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Unity also destroys whole GameObjects and defers destruction until the current frame's
        /// updates are done. This stub ignores anything but a Component and removes it and sends
        /// OnDestroy at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Component component = obj as Component;
            if (component == null || component.mDestroyed)
                return;
            component.mDestroyed = true;
            component.gameObject.mComponents.Remove(component);
            Host.Send(component, "OnDestroy");
        }

        /// <summary>
        /// Unity keeps the object alive across scene loads; this stub does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        private Transform mParent;
        private readonly List<Transform> mChildren = new List<Transform>();

        public Transform parent
        {
            get { return mParent; }
            set
            {
                if (mParent != null)
                    mParent.mChildren.Remove(this);
                mParent = value;
                if (value != null)
                    value.mChildren.Add(this);
            }
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.mChildren.Find(child => child.gameObject.name == part);
                if (found == null)
                    return null;
            }
            return found;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> mComponents = new List<Component>();
        private bool mActive = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Host.sObjects.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return mActive; }
        }

        public bool activeInHierarchy
        {
            get { return mActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Unity sends OnEnable or OnDisable to the object's behaviours and stops their coroutines
        /// when it deactivates. Here only the flag changes, and Host.Frame ends a routine only when
        /// its owner is destroyed.
        /// </summary>
        public void SetActive(bool value)
        {
            mActive = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            mComponents.Add(component);
            // Unity sends Awake only when the GameObject is active and follows it with OnEnable.
            // This stub always sends Awake and never sends OnEnable.
            if (component is MonoBehaviour)
            {
                Host.sStarting.Add((MonoBehaviour)(object)component);
                Host.Send(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return mComponents.OfType<T>().FirstOrDefault();
        }
    }

    public class Behaviour : Component
    {
        private bool mEnabled = true;

        public bool enabled
        {
            get { return mEnabled; }
            // Enabling sends nothing here, where Unity sends OnEnable.
            set
            {
                bool disabling = mEnabled && !value;
                mEnabled = value;
                if (disabling)
                    Host.Send(this, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.mDone)
                Host.sCoroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>
    /// A running routine: it waits a frame on null or any other object, on a Coroutine until that
    /// one ends, and on a WWW until it is done.
    /// </summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour mOwner;
        private readonly IEnumerator mRoutine;
        private object mWaitFor;
        private int mFrame;
        internal bool mDone;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            mOwner = owner;
            mRoutine = routine;
        }

        internal bool ready
        {
            get
            {
                Coroutine coroutine = mWaitFor as Coroutine;
                WWW www = mWaitFor as WWW;
                return Host.sFrame > mFrame && (coroutine == null || coroutine.mDone) && (www == null || www.isDone);
            }
        }

        internal void Step()
        {
            mFrame = Host.sFrame;
            try
            {
                if (mRoutine.MoveNext())
                {
                    mWaitFor = mRoutine.Current;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            mDone = true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unity's time follows the real clock. Here it grows by a fixed 0.02 per Host.Frame,
        /// however long a frame takes.
        /// </summary>
        public static float time { get; internal set; }
    }

    /// <summary>
    /// The engine's loop, which the host's part drives: Reset gives a fresh scene, each Frame call
    /// runs one frame.
    /// </summary>
    public static class Host
    {
        private const float frameTime = 0.02f;
        internal static readonly List<GameObject> sObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> sStarting = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> sCoroutines = new List<Coroutine>();
        internal static int sFrame;

        /// <summary>
        /// True while any routine is still running.
        /// </summary>
        public static bool busy
        {
            get { return sCoroutines.Count > 0; }
        }

        public static void Reset()
        {
            foreach (GameObject gameObject in sObjects)
            {
                gameObject.mDestroyed = true;
                gameObject.mComponents.ForEach(component => component.mDestroyed = true);
            }
            sObjects.Clear();
            sStarting.Clear();
            sCoroutines.Clear();
            sFrame = 0;
            Time.time = 0;
            Debug.logger = new Logger();
            Application.Reset();
            PlayerPrefs.Reset();
        }

        /// <summary>
        /// Runs one frame; false once Application.Quit was called, after OnApplicationQuit.
        /// </summary>
        public static bool Frame()
        {
            sFrame++;
            MonoBehaviour[] starting = sStarting.ToArray();
            sStarting.Clear();
            foreach (MonoBehaviour behaviour in starting)
            {
                if (behaviour)
                    Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Send(behaviour, "Update");
            }
            foreach (Coroutine coroutine in sCoroutines.ToArray())
            {
                if (!coroutine.mOwner)
                    coroutine.mDone = true;
                else if (coroutine.ready)
                    coroutine.Step();
            }
            sCoroutines.RemoveAll(coroutine => coroutine.mDone);
            Time.time += frameTime;
            if (!Application.sQuitting)
                return true;
            Quit();
            return false;
        }

        /// <summary>
        /// Sends OnApplicationQuit to every behaviour.
        /// </summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                Send(behaviour, "OnApplicationQuit");
        }

        private static MonoBehaviour[] Behaviours()
        {
            return sObjects.SelectMany(gameObject => gameObject.mComponents).OfType<MonoBehaviour>().ToArray();
        }

        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                return;
            }
        }
    }
}
