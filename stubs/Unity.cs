// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.InputSystem, UnityEngine.SceneManagement):
// it holds state and draws nothing. Engine.RunFrame is the host's frame; ImageConversion decodes with StbImageSharp.
using System;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, whose == reports a destroyed object as null, this stub keeps plain
    /// reference equality, so a reference kept after Destroy still isn't null here.
    /// </summary>
    public class Object
    {
        /// <summary>
        /// Unity destroys at the end of the frame; this stub removes the object and calls OnDestroy
        /// at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                GameObject.live.Remove(gameObject);
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                return;
            }
            Component destroyed = obj as Component;
            if (destroyed != null && destroyed.gameObject.components.Remove(destroyed))
            {
                destroyed.Call("OnDestroy");
            }
        }

        /// <summary>
        /// Empty, unlike Unity, which keeps the object alive across a scene load; the stub's scene
        /// loads destroy nothing anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject gameObject in GameObject.live)
            {
                foreach (Component component in gameObject.components)
                {
                    if (component is T) return (T)(Object)component;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            // Unity gives a new GameObject a plain Transform; this stub always makes a
            // RectTransform, which RawImage.rectTransform relies on.
            transform = new RectTransform();
            live.Add(this);
        }

        public Transform transform { get; }

        /// <summary>Makes the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // Unity also calls OnEnable right after Awake and Start before the first Update; this
            // stub calls neither, so only Awake, Update, LateUpdate and OnDestroy ever run.
            component.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null) info.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Engine
    {
        /// <summary>Runs one frame: Time.frameCount goes up, then every live enabled behaviour's Update, then its LateUpdate.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                foreach (GameObject gameObject in GameObject.live.ToArray())
                {
                    foreach (Component component in gameObject.components.ToArray())
                    {
                        Behaviour behaviour = component as Behaviour;
                        if (behaviour != null && behaviour.enabled) behaviour.Call(method);
                    }
                }
            }
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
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
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != width * height * 4)
            {
                throw new ArgumentException("LoadRawTextureData: the data is not width * height * 4 bytes.");
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            colors.CopyTo(pixels, 0);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes into the texture, resizing it to the image; false when they don't decode.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            // StbImageSharp gives the top row first, while Unity's LoadImage stores the bottom row
            // first, so pixel order here is upside down compared with Unity.
            tex.Resize(image.Width, image.Height);
            tex.LoadRawTextureData(image.Data);
            return true;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }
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

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    public enum CursorMode
    {
        Auto,
        ForceSoftware
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        /// <summary>The last cursor set, for the host to read.</summary>
        public static Texture2D texture { get; private set; }
        public static CursorMode mode { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            mode = cursorMode;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get { return (RectTransform)gameObject.transform; }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Unity loads the scene on a later frame and raises sceneLoaded then; this stub raises it
        /// at once, inside the call, and replaces no objects.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; set; }

        public Vector2Control position { get; } = new Vector2Control();

        /// <summary>Moves the pointer to the nearest whole pixel, as a real pointer reports whole pixels.</summary>
        public void WarpCursorPosition(Vector2 position)
        {
            this.position.value = new Vector2((float)Math.Round(position.x), (float)Math.Round(position.y));
        }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }
    }
}
