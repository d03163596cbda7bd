// Part of the Unity stand-in: the UI members that the boot scene's scripts call.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }

    /// <summary>The mesh being built; the host reads positions and uvs.</summary>
    public class VertexHelper
    {
        public readonly List<Vector3> positions = new List<Vector3>();
        public readonly List<Color32> colors = new List<Color32>();
        public readonly List<Vector2> uvs = new List<Vector2>();
        public readonly List<int> indices = new List<int>();

        public int currentVertCount
        {
            get { return positions.Count; }
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            positions.Add(position);
            colors.Add(color);
            uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            uvs.Clear();
            indices.Clear();
        }
    }

    public class Image : MonoBehaviour
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        float m_FillAmount = 1f;
        Sprite m_OverrideSprite;
        /// <summary>
        /// Only fillAmount marks the mesh dirty here; Unity's Image also rebuilds when its sprite,
        /// type or color changes.
        /// </summary>
        internal bool dirty = true;

        /// <summary>The mesh built by OnPopulateMesh.</summary>
        public readonly VertexHelper mesh = new VertexHelper();

        public Type type { get; set; }

        public Sprite sprite { get; set; }

        public Sprite overrideSprite
        {
            get { return m_OverrideSprite ?? sprite; }
            set { m_OverrideSprite = value; }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                value = Math.Clamp(value, 0f, 1f);
                if (value != m_FillAmount)
                {
                    m_FillAmount = value;
                    dirty = true;
                }
            }
        }

        /// <summary>A sprite of 100 pixels a unit on a canvas of 100 reference pixels a unit.</summary>
        public float pixelsPerUnit
        {
            get { return 1f; }
        }

        public Color32 color { get; set; } = new Color32(255, 255, 255, 255);

        /// <summary>The rect that a RectTransform would give; the host sets it.</summary>
        public Rect rect { get; set; }

        public Rect GetPixelAdjustedRect()
        {
            return rect;
        }

        /// <summary>
        /// Here the base mesh is always one quad over the rect with uvs from 0 to 1, ignoring
        /// sprite, type and fillAmount; Unity's Image builds simple, sliced, tiled and filled
        /// meshes from the sprite.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper toFill)
        {
            Rect r = GetPixelAdjustedRect();
            toFill.Clear();
            toFill.AddVert(new Vector3(r.x, r.y, 0f), color, new Vector2(0f, 0f));
            toFill.AddVert(new Vector3(r.x, r.y + r.height, 0f), color, new Vector2(0f, 1f));
            toFill.AddVert(new Vector3(r.x + r.width, r.y + r.height, 0f), color, new Vector2(1f, 1f));
            toFill.AddVert(new Vector3(r.x + r.width, r.y, 0f), color, new Vector2(1f, 0f));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            OnPopulateMesh(mesh);
            dirty = false;
        }
    }
}
