/*
 * Plays each listed particle system after its own delay using vp_Timer, keeping one handle per
 * scheduled timer. Start schedules them all and resets the counter. Each Play call starts one
 * system and bumps the count, and isDelayFinish becomes true once the count reaches the list
 * length. Disabling or destroying the object cancels any timers still pending.
 */
using UnityEngine;


public class ParticleDelay : MonoBehaviour
{
    [System.Serializable]
    public class DelayInfo
    {
        public ParticleSystem ps;
        public float delay;
    }


    public DelayInfo[] pses;
    public vp_Timer.Handle[] handles;

    private int count = 0;

    public bool isDelayFinish = false;

	void Start()
    {
        if (pses == null)
        {
            pses = new DelayInfo[0];
        }

        handles = new vp_Timer.Handle[pses.Length];
        for (int i = 0; i < pses.Length; i++)
        {
            DelayInfo di = pses[i];
            handles[i] = new vp_Timer.Handle();
            vp_Timer.In(di.delay, Play, di.ps, handles[i]);
        }

        count = 0;
        isDelayFinish = false;
        // With an empty list the count already equals the length, so isDelayFinish is true at
        // once.
        TestDelayFinish();
	}

    void TestDelayFinish()
    {
        isDelayFinish = count == pses.Length;
    }

    void TestError()
    {
        for (int i = 0; i < pses.Length; i++)
        {
            ParticleSystem ps = pses[i].ps;
            if (ps.playOnAwake)
            {
                string err = string.Format("ParticleSystem {0} is play on awake!!", ps.gameObject.name);
                Debug.LogError(err);
            }
        }

        // Each pair is checked in both orders, so one system placed in two slots logs two errors.
        for (int i = 0; i < pses.Length; i++)
        {
            ParticleSystem ps = pses[i].ps;
            for (int j = 0; j < pses.Length; j++)
            {
                if (i != j)
                {
                    ParticleSystem ps1 = pses[j].ps;
                    if (ps == ps1)
                    {
                        string err = string.Format("ParticleSystem {0} is same!!", ps.gameObject.name);
                        Debug.LogError(err);
                    }
                }
            }
        }
    }

    void Play(object obj)
    {
        // A null argument cancels every pending timer instead of playing anything.
        if (obj == null)
        {
            RemoveHandles();
            return;
        }

        ParticleSystem ps = (ParticleSystem)obj;
        ps.Play();

        count++;
        TestDelayFinish();
    }
	
    void OnDestroy()
    {
        RemoveHandles();

        pses = null;
    }

    void OnDisable()
    {
        RemoveHandles();
    }

    void RemoveHandles()
    {
        if (handles != null)
        {
            for (int i = 0; i < handles.Length; i++)
            {
                vp_Timer.Handle handle = handles[i];
                handle.Cancel();
            }

            // Clearing the array lets a later call, such as OnDestroy after OnDisable, skip the
            // cancel loop.
            handles = null;
        }
    }
}
