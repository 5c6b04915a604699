/*
 * Rebuilds a UI graphic's mesh by cutting every source triangle against a stack of horizontal
 * bands: one at the bottom, FadeSteps across the fade region, and one up to the rect top. Each
 * resulting piece's vertex alpha is scaled by a smoothstep of its height. Vertex colour
 * interpolates linearly across a triangle, so the band cuts let the smoothstep curve be followed
 * piecewise. The three lists are reused between calls, and ClipAtHeight alternates between
 * clippedPolygon and lowerClip as source and destination.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Leaves the lower part of the hand sprite transparent while smoothly
    /// restoring its authored alpha above that area.  The source triangles
    /// are split into horizontal bands across the fade height.
    /// </summary>
    internal sealed class HandAlphaGradient : BaseMeshEffect
    {
        /// <summary>
        /// More bands follow the curve more closely but emit more vertices.
        /// </summary>
        private const int FadeSteps = 16;
        /// <summary>
        /// Fractions of rect height: the bottom 45% is transparent, the next 30% fades, and the top
        /// 25% keeps its alpha.
        /// </summary>
        private const float TransparentHeight = 0.45f;
        private const float FadeHeight = 0.30f;

        private readonly List<UIVertex> sourceVertices = new List<UIVertex>();
        private readonly List<UIVertex> lowerClip = new List<UIVertex>(6);
        private readonly List<UIVertex> clippedPolygon = new List<UIVertex>(6);

        public override void ModifyMesh(VertexHelper vertexHelper)
        {
            // With fewer than three vertices there is no triangle, so the mesh is left as it is.
            if (!IsActive() || vertexHelper.currentVertCount < 3) return;
            Rect rect = graphic.rectTransform.rect;
            float transparentHeight = rect.height * TransparentHeight;
            float fadeHeight = rect.height * FadeHeight;
            // This also guards the division by fadeHeight further down when the rect has no
            // height.
            if (fadeHeight <= 0f) return;

            sourceVertices.Clear();
            // The stream holds three vertices per triangle, hence the loop's step of 3. The helper
            // is only cleared after it has been read.
            vertexHelper.GetUIVertexStream(sourceVertices);
            vertexHelper.Clear();

            float stepHeight = fadeHeight / FadeSteps;
            for (int index = 0; index + 2 < sourceVertices.Count; index += 3)
            {
                // Covers FadeSteps + 2 bands, 18 in all.
                for (int bandIndex = 0; bandIndex <= FadeSteps + 1; bandIndex++)
                {
                    // Example: yMin −50 and height 100 give a step of 1.875. Band 0 spans −50..−5,
                    // band 1 spans −5..−3.125, and band 17 spans 25..50.
                    float lowBoundary = bandIndex == 0 ?
                        rect.yMin :
                        transparentHeight + rect.yMin + (bandIndex - 1) * stepHeight;
                    float highBoundary = bandIndex == 0 ?
                        transparentHeight + rect.yMin :
                        (bandIndex == FadeSteps + 1 ?
                            rect.yMax :
                            lowBoundary + stepHeight);

                    // Keeps the part above the low boundary, then the part below the high
                    // boundary. A triangle outside the band ends with fewer than three vertices
                    // and is skipped.
                    clippedPolygon.Clear();
                    clippedPolygon.Add(sourceVertices[index]);
                    clippedPolygon.Add(sourceVertices[index + 1]);
                    clippedPolygon.Add(sourceVertices[index + 2]);
                    ClipAtHeight(clippedPolygon, lowerClip, lowBoundary, true);
                    ClipAtHeight(lowerClip, clippedPolygon, highBoundary, false);
                    if (clippedPolygon.Count < 3) continue;

                    // AddVert appends, so triangle indices are offset from the count before this
                    // piece.
                    int firstVertex = vertexHelper.currentVertCount;
                    foreach (UIVertex vertex in clippedPolygon)
                    {
                        UIVertex transformed = vertex;
                        // Gives 0 at the top of the transparent zone and 1 at the top of the fade.
                        // Example: y = 8.125 in the rect above gives 0.4375, which smoothstep
                        // turns into about 0.407.
                        float normalized = (transformed.position.y -
                            rect.yMin - transparentHeight) / fadeHeight;
                        normalized = Mathf.Clamp01(normalized);
                        // Smoothstep gives a smooth start and smooth finish.
                        normalized = normalized * normalized * (3f - 2f * normalized);
                        Color color = transformed.color;
                        color.a *= normalized;
                        transformed.color = color;
                        vertexHelper.AddVert(transformed);
                    }
                    // Fans out from the first vertex. Each clip of a triangle by a half-plane
                    // keeps the piece convex, and after two clips it has at most five vertices, so
                    // at most three triangles.
                    for (int triangle = 1; triangle < clippedPolygon.Count - 1; triangle++)
                        vertexHelper.AddTriangle(
                            firstVertex,
                            firstVertex + triangle,
                            firstVertex + triangle + 1);
                }
            }
        }

        /// <summary>
        /// Walks each edge from the previous vertex to the current one. It emits the crossing point
        /// when the edge crosses the line and the current vertex when it is inside. The destination
        /// is cleared first.
        /// </summary>
        private static void ClipAtHeight(
            List<UIVertex> source,
            List<UIVertex> destination,
            float height,
            bool keepAbove)
        {
            destination.Clear();
            if (source.Count == 0) return;
            UIVertex previous = source[source.Count - 1];
            bool previousInside = IsInside(previous.position.y, height, keepAbove);
            foreach (UIVertex current in source)
            {
                bool currentInside = IsInside(current.position.y, height, keepAbove);
                if (currentInside != previousInside)
                {
                    // The ends lie on opposite sides, so their y values differ and the denominator
                    // is nonzero.
                    float amount = (height - previous.position.y) /
                        (current.position.y - previous.position.y);
                    destination.Add(Interpolate(previous, current, amount));
                }
                if (currentInside) destination.Add(current);
                previous = current;
                previousInside = currentInside;
            }
        }

        private static bool IsInside(float y, float height, bool keepAbove)
        {
            // A point exactly on the line counts as inside for either side.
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
                uv3 = Vector4.LerpUnclamped(from.uv3, to.uv3, amount)
            };
        }
    }
}
