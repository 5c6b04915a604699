/*
 * Builds a UI mesh of liquid drops from arrays the caller supplies, drawing the slice that starts
 * at start and holds count drops. Each drop is a filled 12-segment circle whose radius grows with
 * the square root of its volume byte. A drop with non-negative swap progress is drawn eased from
 * its path start toward its target, with an extra circle at the start and a bridge quad between
 * them, so the move reads as a streak. SetDrops keeps references to the caller's arrays and marks
 * the vertices dirty, so each rebuild reads whatever the arrays hold at that moment.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RealisticLiquidTransfer;

internal sealed class LiquidDropGraphic : MaskableGraphic
{
    private const int CircleSegmentCount = 12;

    /// <summary>
    /// Built once for the type and scaled per drop, so no trigonometry runs per frame.
    /// </summary>
    private static readonly Vector2[] UnitCircle = CreateUnitCircle();

    private Vector2[] positions;
    /// <summary>
    /// Subtracted from every drop and path position to move them into this graphic's local space.
    /// </summary>
    private Vector2 localOffset;
    private int start;
    private int count;
    private float radius;
    private byte[] volumes;
    private Vector4[] colors;
    private Vector4[] swapPaths;
    private float[] swapProgress;

    internal void SetDrops(
        Vector2[] dropPositions,
        byte[] dropVolumes,
        Vector4[] dropColors,
        Vector4[] densitySwapPaths,
        float[] densitySwapProgress,
        int first,
        int length,
        float dropRadius,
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
        // Only positions and count are checked; the other arrays must cover every index from start
        // to start + count - 1 whenever positions is set.
        if (positions == null || count <= 0) return;
        for (var index = 0; index < count; index++)
        {
            var drop = start + index;
            var center = GetVisualPosition(drop) - localOffset;
            // Max with 1 draws an empty drop as if it held volume 1; for radius 2 and volume 9 the
            // drawn radius is 2 × 3 = 6.
            var dropRadius = radius * Mathf.Sqrt(Mathf.Max(1, volumes[start + index]));
            var dropColor = colors[start + index];
            // Negative progress marks a drop that is not moving.
            if (swapProgress[drop] >= 0f)
            {
                var path = swapPaths[drop];
                var startPosition = new Vector2(path.x, path.y) - localOffset;
                // The bridge is skipped when the start and the current position are within 0.01,
                // where the normalized direction would be zero and the quad would collapse.
                if ((center - startPosition).sqrMagnitude > 0.0001f)
                {
                    AddTransitionBridge(vertexHelper, startPosition, center, dropRadius, dropColor);
                    AddDropCircle(vertexHelper, startPosition, dropRadius, dropColor);
                }
            }
            AddDropCircle(vertexHelper, center, dropRadius, dropColor);
        }
    }

    private void AddTransitionBridge(
        VertexHelper vertexHelper,
        Vector2 startPosition,
        Vector2 endPosition,
        float dropRadius,
        Vector4 dropColor)
    {
        var direction = (endPosition - startPosition).normalized;
        // A perpendicular scaled by the radius makes the bridge 2 × radius wide, which matches the
        // circle diameter at both ends.
        var normal = new Vector2(-direction.y, direction.x) * dropRadius;
        var first = vertexHelper.currentVertCount;
        AddVertex(vertexHelper, startPosition + normal, dropColor);
        AddVertex(vertexHelper, startPosition - normal, dropColor);
        AddVertex(vertexHelper, endPosition - normal, dropColor);
        AddVertex(vertexHelper, endPosition + normal, dropColor);
        // Two triangles split the four corners into one quad.
        vertexHelper.AddTriangle(first, first + 1, first + 2);
        vertexHelper.AddTriangle(first, first + 2, first + 3);
    }

    private void AddDropCircle(VertexHelper vertexHelper, Vector2 center, float dropRadius, Vector4 dropColor)
    {
        var first = vertexHelper.currentVertCount;
        // The center vertex comes first, followed by 12 rim vertices, and they form a fan; the
        // modulo wraps the last wedge from rim 11 back to rim 0.
        AddVertex(vertexHelper, center, dropColor);
        for (var segment = 0; segment < UnitCircle.Length; segment++)
            AddVertex(vertexHelper, center + UnitCircle[segment] * dropRadius, dropColor);
        for (var segment = 0; segment < UnitCircle.Length; segment++)
        {
            var next = (segment + 1) % UnitCircle.Length;
            vertexHelper.AddTriangle(first, first + 1 + segment, first + 1 + next);
        }
    }

    private Vector2 GetVisualPosition(int drop)
    {
        var target = positions[drop];
        var progress = swapProgress[drop];
        if (progress < 0f) return target;
        var path = swapPaths[drop];
        // Smoothstep easing: progress 0.5 stays 0.5, while 0.25 becomes 0.0625 × 2.5 = 0.15625, so
        // motion starts and ends slowly.
        var eased = progress * progress * (3f - 2f * progress);
        return Vector2.Lerp(new Vector2(path.x, path.y), target, eased);
    }

    private void AddVertex(VertexHelper vertexHelper, Vector2 position, Vector4 dropColor)
    {
        var vertex = UIVertex.simpleVert;
        // The drop color's w is ignored and alpha is forced to 1 before tinting with the Graphic's
        // color.
        vertex.color = (Color32)(new Color(dropColor.x, dropColor.y, dropColor.z, 1f) * color);
        vertex.position = position;
        // Every vertex samples the texture center, so the drop takes a single flat texel.
        vertex.uv0 = new Vector2(0.5f, 0.5f);
        vertexHelper.AddVert(vertex);
    }

    private static Vector2[] CreateUnitCircle()
    {
        var vectors = new Vector2[CircleSegmentCount];
        for (var segment = 0; segment < vectors.Length; segment++)
        {
            // Angles step by 2π/12, which is 30° per segment, starting on the +x axis.
            var angle = segment * Mathf.PI * 2f / vectors.Length;
            vectors[segment] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        return vectors;
    }
}
