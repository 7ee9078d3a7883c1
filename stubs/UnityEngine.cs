// Stand-in for the game engine (namespaces UnityEngine and UnityEngine.UI): a plain replacement,
// written from what the plugin calls, that lets its code run in a console process. Nothing is
// rendered: each GUI draw is appended to Engine.Draws for the frame, and each sound to Engine.Played.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  /// <summary>One draw of the frame: where, what text or texture, and in what colour.</summary>
  public record Draw(Rect Rect, string Text, Texture Texture, Color Color);

  /// <summary>The host's side of the engine: runs frames and records what they drew and played.</summary>
  public static class Engine
  {
    public static readonly List<Draw> Draws = [];
    public static readonly List<string> Played = [];
    private static readonly HashSet<KeyCode> Keys = [];
    private static readonly HashSet<int> Buttons = [];

    internal static bool KeyDown(KeyCode key) => Keys.Contains(key);
    internal static bool ButtonDown(int button) => Buttons.Contains(button);

    /// <summary>
    /// Advances Time by step, presses the given keys and mouse buttons for this frame, runs what the
    /// game does in it (a skill gain, say), calls Update on every live behaviour, then OnGUI with a
    /// Repaint event.
    /// </summary>
    public static void Frame(float step = 0.1f, KeyCode[] keys = null, int[] buttons = null, Action game = null)
    {
      Draws.Clear();
      Played.Clear();
      Keys.Clear();
      Buttons.Clear();
      Keys.UnionWith(keys ?? []);
      Buttons.UnionWith(buttons ?? []);
      Time.unscaledDeltaTime = step;
      Time.unscaledTime += step;
      game?.Invoke();
      MonoBehaviour[] live = Object.All.OfType<MonoBehaviour>().Where(b => b.gameObject.activeInHierarchy).ToArray();
      foreach (MonoBehaviour b in live) Call(b, "Update");
      // Unity runs OnGUI for a Layout event before each Repaint and again for input events; here
      // it runs once a frame, for Repaint only, with the mouse turned to GUI coordinates, y down.
      Event.current = new Event { type = EventType.Repaint,
        mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
      foreach (MonoBehaviour b in live) Call(b, "OnGUI");
    }

    internal static void Call(object target, string method)
      => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
           null, Type.EmptyTypes, null)?.Invoke(target, null);
  }

  public class Object
  {
    internal static readonly List<Object> All = [];
    private string _name = "";

    public Object() => All.Add(this);

    public virtual string name { get => _name; set => _name = value; }

    /// <summary>Nothing is destroyed here, so an object exists while it is referenced.</summary>
    public static implicit operator bool(Object o) => o is not null;
  }

  public static class Resources
  {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
  }

  public class GameObject : Object
  {
    private readonly List<Component> _components = [];
    public GameObject parent;
    public bool activeSelf = true;

    /// <summary>
    /// The second argument sets the parent directly, unlike Unity, whose second constructor
    /// argument lists component types and whose parenting goes through the Transform.
    /// </summary>
    public GameObject(string name, GameObject parent = null)
    {
      this.name = name;
      this.parent = parent;
      AddComponent<Transform>();
    }

    public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);
    public Transform transform => GetComponent<Transform>();
    public IEnumerable<GameObject> children => All.OfType<GameObject>().Where(g => g.parent == this);

    /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
      T c = new() { gameObject = this };
      _components.Add(c);
      // Awake runs even when the GameObject is inactive, whereas Unity waits until it first
      // becomes active.
      Engine.Call(c, "Awake");
      return c;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

    public T[] GetComponentsInChildren<T>(bool includeInactive)
      => _components.OfType<T>().Concat(children.Where(g => includeInactive || g.activeSelf)
           .SelectMany(g => g.GetComponentsInChildren<T>(includeInactive))).ToArray();

    public T GetComponentInParent<T>() => GetComponent<T>() is { } c ? c : parent == null ? default : parent.GetComponentInParent<T>();
  }

  public class Component : Object
  {
    public GameObject gameObject;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
  }

  public class MonoBehaviour : Component;

  public class Transform : Component
  {
    public Vector3 position;
  }

  /// <summary>A UI rect, placed by the host in world units (screen pixels on an overlay canvas).</summary>
  public class RectTransform : Transform
  {
    public Rect rect;

    /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
    public void GetWorldCorners(Vector3[] corners)
    {
      corners[0] = new Vector3(rect.x, rect.y, 0f);
      corners[1] = new Vector3(rect.x, rect.yMax, 0f);
      corners[2] = new Vector3(rect.xMax, rect.yMax, 0f);
      corners[3] = new Vector3(rect.xMax, rect.y, 0f);
    }
  }

  public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

  public class Canvas : Component
  {
    public RenderMode renderMode;
    public Camera worldCamera;

    public Canvas rootCanvas => gameObject.parent?.GetComponentInParent<Canvas>()?.rootCanvas ?? this;
  }

  /// <summary>An orthographic camera at transform.position, showing orthographicSize world units above and below its centre.</summary>
  public class Camera : Component
  {
    public float orthographicSize = 5f;

    /// <summary>
    /// Returns a Vector2 for an orthographic camera only, while Unity's returns a Vector3 whose z
    /// is the distance from the camera.
    /// </summary>
    public Vector2 WorldToScreenPoint(Vector3 p)
    {
      float k = Screen.height / (2f * orthographicSize);
      return new Vector2(Screen.width / 2f + (p.x - transform.position.x) * k, Screen.height / 2f + (p.y - transform.position.y) * k);
    }
  }

  public static class RectTransformUtility
  {
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
      => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : cam.WorldToScreenPoint(worldPoint);
  }

  public struct Vector2(float x, float y)
  {
    public float x = x, y = y;
    public override string ToString() => $"({x:0.#}, {y:0.#})";
  }

  public struct Vector3(float x, float y, float z)
  {
    public float x = x, y = y, z = z;
  }

  public struct Vector4(float x, float y, float z, float w)
  {
    public float x = x, y = y, z = z, w = w;
    public static Vector4 zero => default;
    public static Vector4 operator *(Vector4 v, float k) => new(v.x * k, v.y * k, v.z * k, v.w * k);
  }

  public struct Quaternion
  {
    public static Quaternion identity => default;
  }

  public struct Color(float r, float g, float b, float a = 1f)
  {
    public float r = r, g = g, b = b, a = a;
    public static Color white => new(1f, 1f, 1f);
    public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
  }

  public struct Rect(float x, float y, float width, float height)
  {
    public float x = x, y = y, width = width, height = height;
    public static Rect zero => default;
    public float xMax => x + width;
    public float yMax => y + height;
    public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    public override string ToString() => $"(x:{x:0.#}, y:{y:0.#}, w:{width:0.#}, h:{height:0.#})";
  }

  public static class Mathf
  {
    public static float Round(float v) => MathF.Round(v);
    public static int RoundToInt(float v) => (int)MathF.Round(v);
    public static float Max(params float[] v) => v.Max();
    public static float Min(params float[] v) => v.Min();
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float MoveTowards(float current, float target, float maxDelta)
      => MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    public static float Exp(float v) => MathF.Exp(v);
    public static float Sqrt(float v) => MathF.Sqrt(v);
  }

  public static class Time
  {
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
  }

  public static class Screen
  {
    /// <summary>
    /// Plain fields the host may set, unlike Unity's read-only Screen properties.
    /// </summary>
    public static int width = 1920, height = 1080;
  }

  public enum KeyCode { None, Escape, J, K, LeftArrow, RightArrow }

  public static class Input
  {
    /// <summary>In screen pixels, y up; set by the host.</summary>
    public static Vector3 mousePosition;
    public static bool GetKeyDown(KeyCode key) => Engine.KeyDown(key);
    public static bool GetMouseButtonDown(int button) => Engine.ButtonDown(button);
  }

  public enum CursorLockMode { None, Locked }

  public static class Debug
  {
    public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
  }

  public enum EventType { Repaint }

  public class Event
  {
    public static Event current;
    public EventType type;
    public Vector2 mousePosition;
  }

  public class Texture : Object
  {
    public int width { get; internal set; }
    public int height { get; internal set; }
  }

  public enum TextureFormat { RGBA32 }

  public class Texture2D : Texture
  {
    private static Texture2D _white;

    /// <summary>
    /// format and mipChain are ignored and no pixels are kept, whereas Unity allocates the
    /// texture's pixel data.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
    {
      this.width = width;
      this.height = height;
    }

    public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "white" };
  }

  public static class ImageConversion
  {
    /// <summary>Reads the width and height from a PNG header; false for data that is no PNG.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
      byte[] sig = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];
      // Unity's LoadImage also accepts JPG data and loads the pixels, resizing the texture; here
      // only a PNG's size is read.
      if (data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
      int BigEndian(int i) => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
      tex.width = BigEndian(16);
      tex.height = BigEndian(20);
      return true;
    }
  }

  public class Material : Object;

  public class Sprite : Object
  {
    public Texture2D texture;
    public Rect textureRect;
    /// <summary>Left, bottom, right, top.</summary>
    public Vector4 border;
  }

  /// <summary>A font that holds the characters given.</summary>
  public class Font : Object
  {
    public string characters = "";
    public bool HasCharacter(char c) => characters.Contains(c);
  }

  public enum FontStyle { Normal, Bold, Italic }
  public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
  public enum TextClipping { Overflow }
  public enum ScaleMode { StretchToFill }

  public class GUIContent(string text)
  {
    public string text = text;
  }

  public class GUIStyleState
  {
    public Color textColor;
  }

  public class GUIStyle
  {
    public Font font;
    public FontStyle fontStyle;
    public int fontSize;
    public TextAnchor alignment;
    public bool wordWrap;
    public TextClipping clipping;
    public GUIStyleState normal = new();

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
      (font, fontStyle, fontSize, alignment, wordWrap, clipping) =
        (other.font, other.fontStyle, other.fontSize, other.alignment, other.wordWrap, other.clipping);
      normal.textColor = other.normal.textColor;
    }

    /// <summary>An estimate: half the font size a character, 1.25 times the font size a line.</summary>
    public Vector2 CalcSize(GUIContent content)
    {
      string[] lines = content.text.Split('\n');
      return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.25f);
    }
  }

  public class GUISkin
  {
    public GUIStyle label = new() { fontSize = 13 };
  }

  public static class GUI
  {
    public static Color color = Color.white;
    public static GUISkin skin = new();

    /// <summary>
    /// The text takes the style's colour alone, whereas Unity also tints it with GUI.color.
    /// </summary>
    public static void Label(Rect position, string text, GUIStyle style)
      => Engine.Draws.Add(new Draw(position, text, null, style.normal.textColor));

    /// <summary>
    /// scaleMode and alphaBlend are ignored; the draw is recorded with GUI.color.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
      => Engine.Draws.Add(new Draw(position, null, image, color));

    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
      => Engine.Draws.Add(new Draw(position, null, image, color));
  }

  public static class Graphics
  {
    /// <summary>
    /// sourceRect, the borders and mat are ignored, so nine-slicing is not reproduced; only the
    /// colour given is recorded.
    /// </summary>
    public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
                                   int topBorder, int bottomBorder, Color color, Material mat)
      => Engine.Draws.Add(new Draw(screenRect, null, texture, color));
  }

  /// <summary>Keeps its samples: samples is the length per channel, data every channel's samples.</summary>
  public class AudioClip : Object
  {
    public int samples, channels, frequency;
    public float[] data = [];

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
      => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

    /// <summary>
    /// Unity writes data into the clip starting at sample offsetSamples; here the first
    /// offsetSamples values of data are dropped and the rest becomes the whole clip.
    /// </summary>
    public bool SetData(float[] data, int offsetSamples)
    {
      this.data = data.Skip(offsetSamples).ToArray();
      return true;
    }
  }

  public class AudioSource : Component
  {
    public void PlayOneShot(AudioClip clip) => Engine.Played.Add("sound " + clip.name);
  }
}

namespace UnityEngine.UI
{
  public class Image : Component
  {
    public Sprite sprite;
    public Color color = Color.white;
    public Material material;
    public RectTransform rectTransform => GetComponent<RectTransform>();
  }
}
