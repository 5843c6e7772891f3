// A plain stand-in for the Unity engine, which is not to be had here: no renderer, physics engine
// or sound device. It holds only what the plugin, the other stand-ins and the host example call,
// with real behaviour where the plugin reads back what it set. Engine runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The engine loop, for the host example and the tests alike.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> World = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        /// <summary>Presses a key in the next frame, with the given keys held.</summary>
        public static void PressKey(KeyCode key, params KeyCode[] held)
        {
            Pressed.Add(key);
            Held.UnionWith(held);
        }

        /// <summary>Runs one frame: Update on every enabled behaviour of an active object, then the coroutines.</summary>
        public static void RunFrame(float step)
        {
            // Unlike Unity, no Start, LateUpdate or FixedUpdate is ever called; behaviours get
            // only Awake, Update and OnDestroy.
            Time.unscaledDeltaTime = step;
            Time.deltaTime = step * Time.timeScale;
            foreach (GameObject go in World.ToArray())
            {
                foreach (MonoBehaviour behaviour in go.Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (go.activeInHierarchy && behaviour.enabled && !behaviour.destroyed)
                        Call(behaviour, "Update");
                }
            }
            // The stand-in's requests are done when sent, so whatever a coroutine yielded, it
            // resumes in the next frame.
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (coroutine.owner.destroyed || !coroutine.routine.MoveNext())
                    Coroutines.Remove(coroutine);
            }
            Pressed.Clear();
            Held.Clear();
        }

        /// <summary>Starts a fresh world: every object destroyed, time, keys and scene as at start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in World.ToArray())
                Object.Destroy(go);
            Coroutines.Clear();
            Pressed.Clear();
            Held.Clear();
            Time.timeScale = 1f;
            SceneManager.Active = default;
        }

        internal static void Call(Component component, string method)
        {
            MethodInfo info = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
                ((Action)Delegate.CreateDelegate(typeof(Action), component, info))();
        }
    }

    public class Object
    {
        public string name;
        internal bool destroyed;
        internal bool kept;

        /// <summary>Destroys at once: a GameObject leaves the world with its children, and its behaviours get OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the frame and calls OnDisable before
            // OnDestroy; here both the removal and OnDestroy happen during the call.
            if (obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (GameObject child in Engine.World.Where(o => o.transform.parent == go.transform).ToArray())
                    Destroy(child);
                Engine.World.Remove(go);
                foreach (Component component in go.Components.ToArray())
                    Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour) Engine.Call(component, "OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object target) => target.kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Engine.World.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unlike Unity, no OnEnable or OnDisable runs, and a behaviour
        /// added while inactive never gets its Awake on activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component and, as Unity does, calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // A UI graphic's transform is a RectTransform.
            if (component is UI.Image && !(transform is RectTransform))
            {
                var rect = new RectTransform { gameObject = this, parent = transform.parent };
                Components[Components.IndexOf(transform)] = rect;
                transform = rect;
            }
            if (component is MonoBehaviour && activeInHierarchy) Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity's quad also gets a mesh, a mesh collider and a default material; here the
            // renderer's material stays null.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        /// <summary>For the host and the tests: the first object in the world of that name, active or not.</summary>
        public static GameObject Find(string name) => Engine.World.FirstOrDefault(o => o.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field: switching it runs no OnEnable or OnDisable, as Unity's property
        /// does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield at once; the engine loop resumes it.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.Coroutines.Add((this, routine));
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent { get; internal set; }
        public Vector3 forward { get; private set; } = new Vector3(0f, 0f, 1f);
        public Vector3 up { get; private set; } = Vector3.up;

        /// <summary>
        /// worldPositionStays is ignored, and position here never follows the parent, whereas a
        /// Unity child moves with its parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            forward = (worldPosition - position).normalized;
            up = Vector3.Cross(forward, Vector3.Cross(worldUp, forward).normalized);
        }

        /// <summary>Turns about the local axes in Unity's order: y, then x, then z.</summary>
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            Turn(up, yAngle);
            Turn(Vector3.Cross(up, forward), xAngle);
            Turn(forward, zAngle);
        }

        private void Turn(Vector3 axis, float degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            Vector3 Around(Vector3 v) => v * cos + Vector3.Cross(axis, v) * sin + axis * (Vector3.Dot(axis, v) * (1f - cos));
            forward = Around(forward);
            up = Around(up);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", x, y);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();
        public static void InitState(int seed) => _random = new System.Random(seed);
        /// <summary>The upper bound is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
        /// <summary>
        /// The upper bound is never returned here, since NextDouble stays below one; Unity's float
        /// Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
        public static float value => (float)_random.NextDouble();
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, where Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);
        /// <summary>
        /// Held keys count for one frame only; in Unity, GetKey stays true for as long as the key
        /// is held down.
        /// </summary>
        public static bool GetKey(KeyCode key) => Engine.Pressed.Contains(key) || Engine.Held.Contains(key);
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only these keys exist, numbered from zero in order, unlike Unity's KeyCode values, so
        /// only key names carry over.
        /// </summary>
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum RenderMode { ScreenSpaceOverlay }

    /// <summary>
    /// main here takes the first enabled camera on an active object, without the MainCamera tag
    /// that Unity looks for.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object: the one the host placed.</summary>
        public static Camera main => Engine.World.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// The format and mip chain are ignored, and no pixels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's header; anything else leaves the texture as it was.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also decodes JPG and fills in the pixels; here only PNG is
            // accepted, and only its size is read.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a shader here; Unity's Shader.Find returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader;
        public Texture2D mainTexture;
        public Color color;
        // With no renderer behind it, every shader has every property and nothing reads them.
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) { }
        public void SetInt(string name, int value) { }
    }

    public class MeshRenderer : Component
    {
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    public class Collider : Component { }

    public enum PrimitiveType { Quad }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>The stand-in world is flat ground at y = 0 that every layer hits.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized;
            float distance = dir.y < 0f ? origin.y / -dir.y : -1f;
            hitInfo = new RaycastHit { point = origin + dir * distance };
            return distance >= 0f && distance <= maxDistance;
        }
    }

    public enum AudioType { MPEG, OGGVORBIS, WAV }

    public class AudioClip : Object
    {
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples, Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>With no sound device, PlayOneShot prints the clip and volume: that line is the speaker.</summary>
    public class AudioSource : Behaviour
    {
        public bool playOnAwake;
        public void PlayOneShot(AudioClip clip, float volumeScale) =>
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} at volume {1:0.00}", clip.name, volumeScale));
    }

    public class AsyncOperation { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public bool raycastTarget;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
    public enum CullMode { Off }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        internal static Scene Active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => Active;

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, then makes the scene active.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity loads the scene in the following frame, and only if the scene is in the build;
            // here any name loads at once and sceneLoaded fires inside the call.
            foreach (GameObject go in Engine.World.Where(o => o.transform.parent == null && !o.kept).ToArray())
                Object.Destroy(go);
            Active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(Active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private readonly string _url;
        private readonly AudioType _type;
        internal AudioClip Clip;

        internal UnityWebRequest(string url, AudioType type) { _url = url; _type = type; }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file behind the URL; it succeeds only when the bytes are of the asked type.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Only URLs that name a local file can succeed; Unity would download from a web
            // address.
            string path = new Uri(_url).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot read file " + path;
            }
            else if (!IsOfType(File.ReadAllBytes(path)))
            {
                result = Result.DataProcessingError;
                error = "The data is not " + _type + " audio";
            }
            else
            {
                result = Result.Success;
                Clip = new AudioClip { name = Path.GetFileName(path) };
            }
            return new UnityWebRequestAsyncOperation();
        }

        private bool IsOfType(byte[] bytes)
        {
            bool Holds(int at, string text) => bytes.Length >= at + text.Length && Encoding.ASCII.GetString(bytes, at, text.Length) == text;
            switch (_type)
            {
                case AudioType.WAV: return Holds(0, "RIFF") && Holds(8, "WAVE");
                case AudioType.OGGVORBIS: return Holds(0, "OggS");
                default: return Holds(0, "ID3") || (bytes.Length > 1 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0);
            }
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
