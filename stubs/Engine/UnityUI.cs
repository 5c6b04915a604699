// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// graphics keep their settings and, when rebuilt, run OnPopulateMesh and every mesh effect into a
// VertexHelper whose vertices can be read. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component { }

    public sealed class Font : Object { }

    /// <summary>
    /// Only five anchors exist here, unlike Unity, which also has UpperRight, MiddleRight,
    /// LowerLeft and LowerRight.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, LowerCenter = 7 }

    public static class Resources
    {
        /// <summary>
        /// Each call makes a new object named after the path, unlike Unity, which returns its one
        /// built-in asset for that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex
        {
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255)
        };
    }
}

namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnDestroy() { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public sealed class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex vertex) => vertices.Add(vertex);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = color;
            vertex.uv0 = uv0;
            vertices.Add(vertex);
        }
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        public void AddUIVertexQuad(UIVertex[] quad)
        {
            int start = vertices.Count;
            vertices.AddRange(quad);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            Clear();
            vertices.AddRange(stream);
            for (int i = 0; i < stream.Count; i++) indices.Add(i);
        }
        /// <summary>Three vertices per triangle, in index order.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            stream.AddRange(indices.Select(i => vertices[i]));
        }
        public void PopulateUIVertex(ref UIVertex vertex, int index) => vertex = vertices[index];
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper vertexHelper);
    }

    public abstract class Graphic : UIBehaviour
    {
        protected static Texture2D s_WhiteTexture = new Texture2D(1, 1);
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => s_WhiteTexture;
        public RectTransform rectTransform => transform as RectTransform;
        private bool verticesDirty = true;
        public bool IsVerticesDirty => verticesDirty;
        public virtual void SetVerticesDirty() => verticesDirty = true;
        /// <summary>
        /// Does nothing here, unlike Unity, which queues the graphic for a material rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }

        /// <summary>Builds the mesh as a canvas update would and returns it.</summary>
        public VertexHelper Rebuild()
        {
            VertexHelper vertexHelper = new VertexHelper();
            OnPopulateMesh(vertexHelper);
            foreach (IMeshModifier modifier in GetComponents<IMeshModifier>()) modifier.ModifyMesh(vertexHelper);
            verticesDirty = false;
            return vertexHelper;
        }

        protected virtual void OnPopulateMesh(VertexHelper vertexHelper)
        {
            Rect r = rectTransform.rect;
            vertexHelper.Clear();
            vertexHelper.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0f, 0f));
            vertexHelper.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0f, 1f));
            vertexHelper.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1f, 1f));
            vertexHelper.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
            vertexHelper.AddTriangle(0, 1, 2);
            vertexHelper.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Rebuilds as the plain rectangle quad whatever the sprite or preserveAspect, unlike Unity,
    /// whose Image builds its mesh from the sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        private Sprite spriteValue;
        public Sprite sprite { get => spriteValue; set { spriteValue = value; SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => sprite ? sprite.texture : s_WhiteTexture;
    }

    /// <summary>
    /// Rebuilds as the plain rectangle quad, unlike Unity, whose Text emits quads for its
    /// characters.
    /// </summary>
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vertexHelper);
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public class TextMeshProUGUI : MaskableGraphic
    {
        public string text { get; set; } = "";
    }
}
