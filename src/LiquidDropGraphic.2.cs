using System;
using UnityEngine;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Draws every exact finite liquid drop in one UI graphic. Drops that are
    /// swapping places are drawn along their path with a bridge between the
    /// previous and current position.
    /// </summary>
    internal sealed class LiquidDropGraphic : MaskableGraphic
    {
        /// <summary>
        /// CircleSegmentCount is a constant, so it already has its value when this static
        /// initializer runs, even though it is declared below.
        /// </summary>
        private static readonly Vector2[] UnitCircle = CreateUnitCircle();
        private const Int32 CircleSegmentCount = 12;

        /// <summary>
        /// The arrays are stored by reference, not copied. Drop indices run from start to start +
        /// count - 1 in every one of them.
        /// </summary>
        private Vector2[] positions;
        private Vector2 localOffset;
        private Int32 start;
        private Int32 count;
        private Single radius;
        private Byte[] volumes;
        private Vector4[] colors;
        private Vector4[] swapPaths;
        private Single[] swapProgress;

        internal void SetDrops(
            Vector2[] dropPositions,
            Byte[] dropVolumes,
            Vector4[] dropColors,
            Vector4[] densitySwapPaths,
            Single[] densitySwapProgress,
            Int32 first,
            Int32 length,
            Single dropRadius,
            Vector2 offset)
        {
            positions = dropPositions;
            volumes = dropVolumes;
            colors = dropColors;
            swapPaths = densitySwapPaths;
            swapProgress = densitySwapProgress;
            start = first;
            count = length;
            radius = dropRadius;
            localOffset = offset;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            // Null positions or a non-positive count leave the graphic empty.
            if (positions == null || count <= 0)
            {
                return;
            }

            for (Int32 index = 0; index < count; index++)
            {
                Int32 drop = start + index;
                Vector2 end = GetVisualPosition(drop) - localOffset;
                // Radius grows with the square root of volume so that disc area follows volume:
                // volume 4 gives twice the base radius. Volume 0 is drawn like volume 1.
                Single scaledRadius = radius * Mathf.Sqrt(Mathf.Max(1, volumes[start + index]));
                Vector4 dropColor = colors[start + index];
                // A negative progress means the drop is not swapping.
                if (swapProgress[drop] >= 0f)
                {
                    Vector4 path = swapPaths[drop];
                    Vector2 previous = new Vector2(path.x, path.y) - localOffset;
                    // Below a distance of 0.01 the bridge direction would be close to zero, so
                    // only the plain circle is drawn.
                    if ((end - previous).sqrMagnitude > 0.0001f)
                    {
                        // The bridge and a circle at the path start stretch the drop between its
                        // old place and its current animated position.
                        AddTransitionBridge(vertexHelper, previous, end, scaledRadius, dropColor);
                        AddDropCircle(vertexHelper, previous, scaledRadius, dropColor);
                    }
                }

                AddDropCircle(vertexHelper, end, scaledRadius, dropColor);
            }
        }

        private void AddTransitionBridge(VertexHelper vertexHelper, Vector2 startPosition, Vector2 endPosition, Single dropRadius, Vector4 dropColor)
        {
            Vector2 direction = (endPosition - startPosition).normalized;
            // The bridge's half-width equals the drop radius, so its edges meet the rims of both
            // circles.
            Vector2 normal = new Vector2(-direction.y, direction.x) * dropRadius;
            Int32 index = vertexHelper.currentVertCount;
            AddVertex(vertexHelper, startPosition + normal, dropColor);
            AddVertex(vertexHelper, startPosition - normal, dropColor);
            AddVertex(vertexHelper, endPosition - normal, dropColor);
            AddVertex(vertexHelper, endPosition + normal, dropColor);
            vertexHelper.AddTriangle(index, index + 1, index + 2);
            vertexHelper.AddTriangle(index, index + 2, index + 3);
        }

        private void AddDropCircle(VertexHelper vertexHelper, Vector2 center, Single dropRadius, Vector4 dropColor)
        {
            Int32 centerIndex = vertexHelper.currentVertCount;
            AddVertex(vertexHelper, center, dropColor);
            for (Int32 segment = 0; segment < UnitCircle.Length; segment++)
            {
                AddVertex(vertexHelper, center + UnitCircle[segment] * dropRadius, dropColor);
            }

            for (Int32 segment = 0; segment < UnitCircle.Length; segment++)
            {
                Int32 nextSegment = (segment + 1) % UnitCircle.Length;
                // This is a triangle fan around the centre vertex. The modulo closes the last
                // segment back onto the first rim vertex.
                vertexHelper.AddTriangle(centerIndex, centerIndex + 1 + segment, centerIndex + 1 + nextSegment);
            }
        }

        private Vector2 GetVisualPosition(Int32 drop)
        {
            Vector2 end = positions[drop];
            Single progress = swapProgress[drop];
            if (progress < 0f)
            {
                return end;
            }

            Vector4 path = swapPaths[drop];
            // Smoothstep easing: progress 0.25 gives 0.15625 and 0.5 gives 0.5. Progress 0 is the
            // path start and 1 is the stored position.
            Single time = progress * progress * (3f - 2f * progress);
            return Vector2.Lerp(new Vector2(path.x, path.y), end, time);
        }

        private void AddVertex(VertexHelper vertexHelper, Vector2 position, Vector4 dropColor)
        {
            UIVertex vertex = UIVertex.simpleVert;
            // The w component of the drop color is ignored. Drops are opaque except for the alpha
            // of the graphic's own color.
            vertex.color = new Color(dropColor.x, dropColor.y, dropColor.z, 1f) * color;
            vertex.position = position;
            // Every vertex samples the texture centre, so each drop is a flat color tinted by
            // mainTexture.
            vertex.uv0 = new Vector2(0.5f, 0.5f);
            vertexHelper.AddVert(vertex);
        }

        private static Vector2[] CreateUnitCircle()
        {
            Vector2[] circle = new Vector2[CircleSegmentCount];
            for (Int32 index = 0; index < circle.Length; index++)
            {
                Single angle = index * Mathf.PI * 2f / circle.Length;
                circle[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }

            return circle;
        }
    }
}
