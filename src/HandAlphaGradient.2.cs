using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Applies a mesh-space alpha fade to the lower part of the hand artwork.
    /// The upper palm remains opaque while the bottom fades out to transparent.
    /// </summary>
    internal sealed class HandAlphaGradient : BaseMeshEffect
    {
        private const int FadeSteps = 16;
        private const float TransparentHeight = 0.45f;
        private const float FadeHeight = 0.3f;

        private readonly List<UIVertex> sourceVertices = new List<UIVertex>();
        private readonly List<UIVertex> lowerClip = new List<UIVertex>(6);
        private readonly List<UIVertex> clippedPolygon = new List<UIVertex>(6);

        /// <summary>
        /// Each source triangle is cut into horizontal bands so the smoothstep fade survives linear
        /// per-vertex colour interpolation. For a 200-unit-high rect, alpha is 0 up to 90 units,
        /// ramps over 60 units in 3.75-unit strips, and is 1 from 150 up.
        /// </summary>
        public override void ModifyMesh(VertexHelper vertexHelper)
        {
            if (!IsActive() || vertexHelper.currentVertCount < 3)
            {
                return;
            }

            Rect bounds = graphic.rectTransform.rect;
            float transparentBoundary = bounds.height * TransparentHeight;
            float fadeHeight = bounds.height * FadeHeight;
            // A zero-height rect would divide by zero in the alpha ramp, so the mesh is left
            // unchanged.
            if (fadeHeight <= 0f)
            {
                return;
            }

            sourceVertices.Clear();
            // The stream must be copied before Clear, which discards the vertices being rebuilt.
            vertexHelper.GetUIVertexStream(sourceVertices);
            vertexHelper.Clear();

            float step = fadeHeight / FadeSteps;
            for (int i = 0; i + 2 < sourceVertices.Count; i += 3)
            {
                // Band 0 is the fully transparent base, bands 1 to FadeSteps cover the ramp, and
                // the last band runs to the top.
                for (int band = 0; band <= FadeSteps + 1; band++)
                {
                    float topHeight = band == 0 ? bounds.yMin : transparentBoundary + bounds.yMin + (band - 1) * step;
                    float bottomHeight = band == FadeSteps + 1 ? bounds.yMax : band == 0 ?
                        bounds.yMin + transparentBoundary : topHeight + step;

                    clippedPolygon.Clear();
                    clippedPolygon.Add(sourceVertices[i]);
                    clippedPolygon.Add(sourceVertices[i + 1]);
                    clippedPolygon.Add(sourceVertices[i + 2]);
                    ClipAtHeight(clippedPolygon, lowerClip, topHeight, keepAbove: true);
                    // Clipping a triangle by two half-planes leaves a convex polygon of at most
                    // five vertices, so the fan below is valid.
                    ClipAtHeight(lowerClip, clippedPolygon, bottomHeight, keepAbove: false);

                    // Fewer than three vertices means the triangle does not reach this band.
                    if (clippedPolygon.Count < 3)
                    {
                        continue;
                    }

                    // Read before AddVert so the triangle indices point at this polygon's
                    // vertices.
                    int firstIndex = vertexHelper.currentVertCount;
                    foreach (UIVertex source in clippedPolygon)
                    {
                        UIVertex vertex = source;
                        float rawAlpha = Mathf.Clamp01((vertex.position.y - bounds.yMin - transparentBoundary) / fadeHeight);
                        // Smoothstep gives zero slope at both ends, so raw 0.25 yields 0.15625.
                        float fadeAlpha = rawAlpha * rawAlpha * (3f - 2f * rawAlpha);
                        Color color = vertex.color;
                        color.a *= fadeAlpha;
                        vertex.color = color;
                        vertexHelper.AddVert(vertex);
                    }

                    for (int index = 1; index < clippedPolygon.Count - 1; index++)
                    {
                        vertexHelper.AddTriangle(firstIndex, firstIndex + index, firstIndex + index + 1);
                    }
                }
            }
        }

        private static void ClipAtHeight(
            List<UIVertex> source,
            List<UIVertex> destination,
            float height,
            bool keepAbove)
        {
            destination.Clear();
            if (source.Count == 0)
            {
                return;
            }

            UIVertex previous = source[source.Count - 1];
            bool previousInside = IsInside(previous.position.y, height, keepAbove);
            foreach (UIVertex current in source)
            {
                UIVertex currentVertex = current;
                bool currentInside = IsInside(currentVertex.position.y, height, keepAbove);
                if (currentInside != previousInside)
                {
                    // The two vertices lie on opposite sides, so their heights differ and the
                    // divisor is never zero.
                    float amount = (height - previous.position.y) /
                        (currentVertex.position.y - previous.position.y);
                    destination.Add(Interpolate(previous, currentVertex, amount));
                }

                if (currentInside)
                {
                    destination.Add(currentVertex);
                }

                previous = currentVertex;
                previousInside = currentInside;
            }
        }

        private static bool IsInside(float y, float height, bool keepAbove)
        {
            return keepAbove ? y >= height : y <= height;
        }

        private static UIVertex Interpolate(UIVertex from, UIVertex to, float amount)
        {
            return new UIVertex
            {
                position = Vector3.LerpUnclamped(from.position, to.position, amount),
                normal = Vector3.LerpUnclamped(from.normal, to.normal, amount),
                tangent = Vector4.LerpUnclamped(from.tangent, to.tangent, amount),
                color = Color32.Lerp(from.color, to.color, amount),
                uv0 = Vector4.LerpUnclamped(from.uv0, to.uv0, amount),
                uv1 = Vector4.LerpUnclamped(from.uv1, to.uv1, amount),
                uv2 = Vector4.LerpUnclamped(from.uv2, to.uv2, amount),
                uv3 = Vector4.LerpUnclamped(from.uv3, to.uv3, amount),
            };
        }
    }
}
