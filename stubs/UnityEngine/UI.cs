// Stand-in for the Unity engine (UnityEngine.dll), not the engine itself: the UI controls, the mesh
// types that UI effects edit, particle systems and the AssetBundle build's manifest. Nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    public sealed class SerializeField : Attribute
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1, 1, 1, 1); }
        }

        public static Color black
        {
            get { return new Color(0, 0, 0, 1); }
        }

        public static implicit operator Color32(Color c)
        {
            // Unity clamps each channel to 0..1 and rounds, while this stub truncates without
            // clamping. So 0.5 gives 127 here, where Unity gives 128.
            return new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255));
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Unity starts a system with playOnAwake set by itself; here only Play starts it.
        /// </summary>
        public bool playOnAwake;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }
    }

    /// <summary>
    /// The AssetBundle build's manifest: the build makes it from the bundles' names and hashes.
    /// </summary>
    public class AssetBundleManifest : Object
    {
        private readonly Dictionary<string, Hash128> mHashes;

        /// <summary>
        /// Unity's manifest has no public constructor and is loaded from the build's bundle.
        /// </summary>
        public AssetBundleManifest(Dictionary<string, Hash128> hashes)
        {
            mHashes = hashes;
        }

        public string[] GetAllAssetBundles()
        {
            return mHashes.Keys.ToArray();
        }

        public Hash128 GetAssetBundleHash(string assetBundleName)
        {
            return mHashes[assetBundleName];
        }
    }

    public struct Hash128
    {
        private readonly uint mU0;
        private readonly uint mU1;
        private readonly uint mU2;
        private readonly uint mU3;

        public Hash128(uint u0, uint u1, uint u2, uint u3)
        {
            mU0 = u0;
            mU1 = u1;
            mU2 = u2;
            mU3 = u3;
        }

        public override string ToString()
        {
            return string.Format("{0:x8}{1:x8}{2:x8}{3:x8}", mU0, mU1, mU2, mU3);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction mCalls;

        public void AddListener(UnityAction call)
        {
            mCalls += call;
        }

        public void Invoke()
        {
            if (mCalls != null)
                mCalls();
        }
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> mCalls;

        public void AddListener(UnityAction<T0> call)
        {
            mCalls += call;
        }

        public void Invoke(T0 arg0)
        {
            if (mCalls != null)
                mCalls(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return enabled && gameObject.activeInHierarchy;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public class Graphic : UIBehaviour
    {
        private bool mVerticesDirty;

        /// <summary>
        /// Marks the mesh for a rebuild; there is no renderer to read the mark.
        /// </summary>
        public void SetVerticesDirty()
        {
            mVerticesDirty = true;
        }
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }

    public class Slider : UIBehaviour
    {
        private float mValue;
        public readonly UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float value
        {
            get { return mValue; }
            set
            {
                // The range is fixed at 0 to 1 here; Unity clamps to minValue and maxValue, which
                // default to 0 and 1.
                float clamped = Math.Max(0f, Math.Min(1f, value));
                if (clamped == mValue)
                    return;
                mValue = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class Button : UIBehaviour
    {
        public readonly UnityEvent onClick = new UnityEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public Transform content;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic
        {
            get { return GetComponent<Graphic>(); }
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class VertexHelper
    {
        private readonly List<UIVertex> mVertices = new List<UIVertex>();

        public int currentVertCount
        {
            get { return mVertices.Count; }
        }

        public void AddVert(UIVertex vertex)
        {
            mVertices.Add(vertex);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex = mVertices[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            mVertices[i] = vertex;
        }
    }
}
