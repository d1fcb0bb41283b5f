// Stand-in of the Unity engine's camera, meshes, materials, text and input. Nothing is drawn: the camera is a
// plain orthographic mapping, the font has a fixed advance of half its size per character, and Input answers
// what the host holds (Hold, Click, mousePosition).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity cameras default to perspective; this one always maps orthographically, so
    /// ScreenPointToRay starts on the camera plane and points along transform.forward.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unity's Camera.main is read-only and finds the enabled camera tagged MainCamera; here it
        /// is only what the host assigns, null until then.
        /// </summary>
        public static Camera main { get; set; }
        public float orthographicSize { get; set; } = 1;
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        float HalfWidth => orthographicSize * pixelWidth / pixelHeight;
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformPoint(position);
            return new Vector3((l.x / HalfWidth + 1) * pixelWidth / 2, (l.y / orthographicSize + 1) * pixelHeight / 2, l.z);
        }
        public Ray ScreenPointToRay(Vector3 position)
        {
            var l = new Vector3((position.x * 2 / pixelWidth - 1) * HalfWidth, (position.y * 2 / pixelHeight - 1) * orthographicSize, 0);
            return new Ray(transform.TransformPoint(l), transform.forward);
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = new Vector3[0];
        public Vector3[] vertices { get => points; set { points = value; RecalculateBounds(); } }
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        /// <summary>Nothing is lit here, so there are no normals to compute.</summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            bounds = b;
        }
    }

    public sealed class Material : Object
    {
        public Color color { get; set; } = Color.white;
        public Material() { }
        public Material(Material source) { color = source.color; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class MeshRenderer : Component { public Material sharedMaterial { get; set; } }

    public enum TextAnchor { MiddleLeft, MiddleCenter, LowerLeft, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Italic }

    public struct CharacterInfo { public int advance; }

    public sealed class Font : Object
    {
        public Material material { get; set; } = new Material();
        /// <summary>Glyphs need no texture here.</summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        /// <summary>
        /// Unity returns false until the glyph has been requested into the font texture; here every
        /// non-control character succeeds at once, whatever was requested.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = new CharacterInfo { advance = Mathf.RoundToInt((size > 0 ? size : 16) * 0.5f) };
            return !char.IsControl(ch);
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; }
        public bool richText { get; set; }
        public float lineSpacing { get; set; } = 1;
        public FontStyle fontStyle { get; set; }
    }

    public enum KeyCode { None, LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static bool click;
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button == 0 && click;

        /// <summary>Host side: presses (down for this frame, then held) or releases a key.</summary>
        public static void Hold(KeyCode key, bool pressed)
        {
            if (!pressed) held.Remove(key);
            else if (held.Add(key)) down.Add(key);
        }
        public static void ReleaseAll() { held.Clear(); }
        /// <summary>Host side: the left mouse button goes down in the next frame.</summary>
        public static void Click() { click = true; }
        internal static void EndFrame() { down.Clear(); click = false; }
    }
}
