/*
 * Builds the text labels and measures the mesh bounds used by the trade book's added controls.
 * Position turns page coordinates into local space, Text creates a black TextMesh child at such a
 * position, and InFrameBounds gives a renderer's box in another transform's space so callers can
 * size labels to fit.
 */
using UnityEngine;

namespace BetterTradeBook
{
    static class BookUI
    {
        const float TextScale = 0.8f;
        /// <summary>
        /// Both page coordinates are negated into the local x and z axes; the fixed depth is the
        /// local y offset.
        /// </summary>
        internal static Vector3 Position(float x, float y, float depth = 0.022f) { return new Vector3(-x, depth, -y); }
        internal static TextMesh Text(Transform parent, Font font, string text, float x, float y, float size, float width = 0, TextAnchor anchor = TextAnchor.LowerLeft)
        {
            var go = new GameObject("Better Trade Book text"); go.layer = parent.gameObject.layer; go.transform.SetParent(parent, false);
            go.transform.localPosition = Position(x, y); go.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
            // The scale pairs with fontSize 64 and characterSize 1, so size 0.012 gives a uniform
            // scale of 0.012 * 0.8 / 6.4 = 0.0015.
            go.transform.localScale = Vector3.one * (size * TextScale / 6.4f);
            var mesh = go.AddComponent<TextMesh>(); mesh.font = font; mesh.fontSize = 64; mesh.characterSize = 1; mesh.anchor = anchor;
            mesh.alignment = anchor == TextAnchor.LowerRight ? TextAlignment.Right : anchor == TextAnchor.MiddleCenter ? TextAlignment.Center : TextAlignment.Left;
            mesh.color = Color.black; mesh.richText = false; mesh.lineSpacing = 0.58f; mesh.text = text;
            go.GetComponent<MeshRenderer>().sharedMaterial = mesh.font.material;
            // A positive width adds a TextFit that shrinks the label from this starting scale
            // whenever its text grows wider.
            if (width > 0) { var fit = go.AddComponent<TextFit>(); fit.maxWidth = width; fit.originalScale = go.transform.localScale; }
            return mesh;
        }
        internal static Bounds InFrameBounds(MeshRenderer renderer, Transform frame)
        {
            var b = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
            Vector3 first = frame.InverseTransformPoint(renderer.transform.TransformPoint(b.center));
            var bounds = new Bounds(first, Vector3.zero);
            // Each bit of i picks the sign on one axis, which yields all 8 corners of the mesh
            // box; each corner goes to world space and then into the frame, so the result is an
            // axis-aligned box in frame space.
            for (int i = 0; i < 8; i++) bounds.Encapsulate(frame.InverseTransformPoint(renderer.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))));
            return bounds;
        }
    }
}
