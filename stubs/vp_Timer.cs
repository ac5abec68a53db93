// Stand-in for vp_Timer, the outside timer library that ParticleDelay calls: a hidden behaviour
// checks the pending calls each frame and makes each once its delay of Time.time has passed.
using System.Collections.Generic;
using UnityEngine;

public class vp_Timer : MonoBehaviour
{
    public delegate void ArgCallback(object arg);

    public class Handle
    {
        internal bool mCancelled;

        public void Cancel()
        {
            mCancelled = true;
        }
    }

    private class Event
    {
        public float time;
        public ArgCallback callback;
        public object arg;
        public Handle handle;
    }

    private static vp_Timer sInstance;
    private readonly List<Event> mEvents = new List<Event>();

    public static void In(float delay, ArgCallback callback, object arg, Handle handle)
    {
        if (!sInstance)
            sInstance = new GameObject("vp_Timer").AddComponent<vp_Timer>();
        sInstance.mEvents.Add(new Event { time = Time.time + delay, callback = callback, arg = arg, handle = handle });
    }

    private void Update()
    {
        foreach (Event e in mEvents.ToArray())
        {
            if (e.handle.mCancelled)
            {
                mEvents.Remove(e);
            }
            else if (Time.time >= e.time)
            {
                mEvents.Remove(e);
                e.callback(e.arg);
            }
        }
    }
}
