/*
 * Tests 2D container outlines for overlap, for nearness within a gap, and for contact with pairs
 * of line segments. Each public check first maps the local outline into world space by scaling,
 * rotating by an angle in degrees about z and translating, writing into static buffers shared by
 * all calls. It then runs a bounds rejection where it has one, an edge-against-edge test and, for
 * closed outlines, a containment test. Null or too-short inputs return false rather than throwing.
 */
using System;
using UnityEngine;

namespace RealisticLiquidTransfer;

internal static class ContainerShapeCollision
{
    /// <summary>
    /// Absolute tolerance used both for coordinates and for cross products, which grow with the
    /// product of two edge lengths, so its effect on orientation tests depends on shape size.
    /// </summary>
    private const float Epsilon = 0.001f;
    /// <summary>
    /// Scratch arrays reused across calls, so a test allocates only when the outline length
    /// changes; each public call overwrites them, and the loops rely on their length matching the
    /// current outline exactly.
    /// </summary>
    private static Vector2[] firstPoints = Array.Empty<Vector2>();
    private static Vector2[] secondPoints = Array.Empty<Vector2>();

    internal static bool Overlaps(
        Vector2[] firstOutline,
        Vector2 firstPosition,
        float firstScale,
        float firstAngle,
        Vector2[] secondOutline,
        Vector2 secondPosition,
        float secondScale,
        float secondAngle)
    {
        if (firstOutline == null || secondOutline == null ||
            firstOutline.Length < 3 || secondOutline.Length < 3)
        {
            return false;
        }

        EnsureBuffer(ref firstPoints, firstOutline.Length);
        EnsureBuffer(ref secondPoints, secondOutline.Length);
        TransformPoints(firstOutline, firstPosition, firstScale,
            firstAngle, firstPoints);
        TransformPoints(secondOutline, secondPosition, secondScale,
            secondAngle, secondPoints);

        if (!BoundsOverlap(firstPoints, secondPoints))
        {
            return false;
        }

        for (int firstIndex = 0; firstIndex < firstPoints.Length; firstIndex++)
        {
            Vector2 firstStart = firstPoints[firstIndex];
            Vector2 firstEnd = firstPoints[(firstIndex + 1) %
                firstPoints.Length];

            for (int secondIndex = 0; secondIndex < secondPoints.Length;
                secondIndex++)
            {
                Vector2 secondStart = secondPoints[secondIndex];
                Vector2 secondEnd = secondPoints[(secondIndex + 1) %
                    secondPoints.Length];

                if (SegmentsIntersect(
                    firstStart,
                    firstEnd,
                    secondStart,
                    secondEnd))
                {
                    return true;
                }
            }
        }

        // No edges cross, so the outlines are either apart or one lies wholly inside the other;
        // one vertex of each, tested against the other polygon, decides which.
        return IsPointInside(firstPoints[0], secondPoints) ||
            IsPointInside(secondPoints[0], firstPoints);
    }

    internal static bool Near(
        Vector2[] firstOutline,
        Vector2 firstPosition,
        float firstScale,
        float firstAngle,
        Vector2[] secondOutline,
        Vector2 secondPosition,
        float secondScale,
        float secondAngle,
        float maximumGap)
    {
        if (firstOutline == null || secondOutline == null ||
            firstOutline.Length < 3 || secondOutline.Length < 3)
        {
            return false;
        }

        EnsureBuffer(ref firstPoints, firstOutline.Length);
        EnsureBuffer(ref secondPoints, secondOutline.Length);
        TransformPoints(firstOutline, firstPosition, firstScale,
            firstAngle, firstPoints);
        TransformPoints(secondOutline, secondPosition, secondScale,
            secondAngle, secondPoints);

        // A negative gap counts as zero, so the test reduces to touching within the Epsilon
        // tolerance.
        float boundedGap = Mathf.Max(0f, maximumGap);
        float maximumGapSquared = boundedGap * boundedGap;
        GetBounds(firstPoints, out Vector2 firstMinimum,
            out Vector2 firstMaximum);
        GetBounds(secondPoints, out Vector2 secondMinimum,
            out Vector2 secondMaximum);
        // Per-axis separation of the bounding boxes, zero where they overlap; x ranges [0,1] and
        // [3,4] give max(0-4, 3-1) = 2, and with overlapping y and maximumGap 1 the squared gap 4
        // exceeds 1, so the method returns false.
        float boundsGapX = Mathf.Max(0f,
            Mathf.Max(firstMinimum.x - secondMaximum.x,
                secondMinimum.x - firstMaximum.x));
        float boundsGapY = Mathf.Max(0f,
            Mathf.Max(firstMinimum.y - secondMaximum.y,
                secondMinimum.y - firstMaximum.y));
        if (boundsGapX * boundsGapX + boundsGapY * boundsGapY >
            maximumGapSquared)
        {
            return false;
        }

        // Containment is checked before distances because a polygon deep inside another can be far
        // from every edge of the outer one.
        if (IsPointInside(firstPoints[0], secondPoints) ||
            IsPointInside(secondPoints[0], firstPoints))
        {
            return true;
        }

        // The Epsilon slack means a gap of 0.5 accepts squared distances up to 0.251.
        float gapSquared = maximumGapSquared + Epsilon;
        for (int firstIndex = 0; firstIndex < firstPoints.Length; firstIndex++)
        {
            Vector2 firstStart = firstPoints[firstIndex];
            Vector2 firstEnd = firstPoints[(firstIndex + 1) %
                firstPoints.Length];
            for (int secondIndex = 0; secondIndex < secondPoints.Length;
                secondIndex++)
            {
                Vector2 secondStart = secondPoints[secondIndex];
                Vector2 secondEnd = secondPoints[(secondIndex + 1) %
                    secondPoints.Length];
                // Each vertex starts exactly one edge, so every vertex of one outline is measured
                // against every edge of the other; for segments that do not cross, the shortest
                // distance always lies between an endpoint and the other segment, so these checks
                // find the true gap.
                if (SegmentsIntersect(
                    firstStart,
                    firstEnd,
                    secondStart,
                    secondEnd) ||
                    PointSegmentDistanceSquared(
                        firstStart, secondStart, secondEnd) <=
                        gapSquared ||
                    PointSegmentDistanceSquared(
                        secondStart, firstStart, firstEnd) <=
                        gapSquared)
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static bool OverlapsSegments(
        Vector2[] outline,
        Vector2 position,
        float scale,
        float angle,
        Vector2[] segments,
        float collisionRadius)
    {
        if (outline == null || outline.Length < 3 ||
            segments == null || segments.Length < 2)
        {
            return false;
        }

        EnsureBuffer(ref firstPoints, outline.Length);
        TransformPoints(outline, position, scale, angle, firstPoints);
        // Squaring makes the sign of collisionRadius irrelevant; a radius of zero leaves only
        // crossings and exact touches.
        float collisionRadiusSquared = collisionRadius * collisionRadius;
        // Points are read in pairs (0,1), (2,3) and so on; with five points the last one has no
        // partner and is skipped.
        for (int index = 0; index + 1 < segments.Length; index += 2)
        {
            Vector2 segmentStart = segments[index];
            Vector2 segmentEnd = segments[index + 1];
            // An endpoint inside the outline means contact even when no edge is crossed, as for a
            // segment lying wholly within the container.
            if (IsPointInside(segmentStart, firstPoints) ||
                IsPointInside(segmentEnd, firstPoints))
            {
                return true;
            }

            for (int polygonIndex = 0;
                polygonIndex < firstPoints.Length; polygonIndex++)
            {
                Vector2 polygonStart = firstPoints[polygonIndex];
                Vector2 polygonEnd = firstPoints[(polygonIndex + 1) %
                    firstPoints.Length];
                // The four endpoint-to-segment distances give the shortest distance between two
                // non-crossing segments, and the modulo wrap includes the closing edge from the
                // last point to the first.
                if (SegmentsIntersect(
                    segmentStart,
                    segmentEnd,
                    polygonStart,
                    polygonEnd) ||
                    PointSegmentDistanceSquared(
                        polygonStart, segmentStart, segmentEnd) <=
                        collisionRadiusSquared ||
                    PointSegmentDistanceSquared(
                        polygonEnd, segmentStart, segmentEnd) <=
                        collisionRadiusSquared ||
                    PointSegmentDistanceSquared(
                        segmentStart, polygonStart, polygonEnd) <=
                        collisionRadiusSquared ||
                    PointSegmentDistanceSquared(
                        segmentEnd, polygonStart, polygonEnd) <=
                        collisionRadiusSquared)
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static bool OverlapsPolylineSegments(
        Vector2[] outline,
        Vector2 position,
        float scale,
        float angle,
        Vector2[] segments,
        float collisionRadius)
    {
        // Two points suffice because the outline is read as an open line, not an area.
        if (outline == null || outline.Length < 2 ||
            segments == null || segments.Length < 2)
        {
            return false;
        }

        EnsureBuffer(ref firstPoints, outline.Length);
        TransformPoints(outline, position, scale, angle, firstPoints);
        float collisionRadiusSquared = collisionRadius * collisionRadius;
        for (int index = 0; index + 1 < segments.Length; index += 2)
        {
            Vector2 segmentStart = segments[index];
            Vector2 segmentEnd = segments[index + 1];
            // Stopping at polygonIndex + 1 leaves out the closing edge, and no containment test
            // runs, so contact is found only near the drawn line itself.
            for (int polygonIndex = 0; polygonIndex + 1 <
                firstPoints.Length; polygonIndex++)
            {
                Vector2 polygonStart = firstPoints[polygonIndex];
                Vector2 polygonEnd = firstPoints[polygonIndex + 1];
                if (SegmentsIntersect(
                    segmentStart,
                    segmentEnd,
                    polygonStart,
                    polygonEnd) ||
                    PointSegmentDistanceSquared(
                        polygonStart, segmentStart, segmentEnd) <=
                        collisionRadiusSquared ||
                    PointSegmentDistanceSquared(
                        polygonEnd, segmentStart, segmentEnd) <=
                        collisionRadiusSquared ||
                    PointSegmentDistanceSquared(
                        segmentStart, polygonStart, polygonEnd) <=
                        collisionRadiusSquared ||
                    PointSegmentDistanceSquared(
                        segmentEnd, polygonStart, polygonEnd) <=
                        collisionRadiusSquared)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the buffer length equal to the outline length, which the modulo wrap-around in the
    /// callers depends on.
    /// </summary>
    private static void EnsureBuffer(ref Vector2[] buffer, int length)
    {
        if (buffer.Length != length)
        {
            buffer = new Vector2[length];
        }
    }

    private static void TransformPoints(
        Vector2[] points,
        Vector2 position,
        float scale,
        float angle,
        Vector2[] transformed)
    {
        // Quaternion.Euler takes degrees, and scaling comes before rotation: point (1,0) with
        // scale 2 and angle 90 becomes (0,2) before position is added.
        Quaternion rotation = Quaternion.Euler(0f, 0f, angle);
        for (int index = 0; index < points.Length; index++)
        {
            Vector3 rotated = rotation * (points[index] * scale);
            transformed[index] = position + new Vector2(rotated.x, rotated.y);
        }
    }

    private static bool BoundsOverlap(Vector2[] first, Vector2[] second)
    {
        GetBounds(first, out Vector2 firstMinimum, out Vector2 firstMaximum);
        GetBounds(second, out Vector2 secondMinimum, out Vector2 secondMaximum);
        return firstMinimum.x <= secondMaximum.x + Epsilon &&
            firstMaximum.x + Epsilon >= secondMinimum.x &&
            firstMinimum.y <= secondMaximum.y + Epsilon &&
            firstMaximum.y + Epsilon >= secondMinimum.y;
    }

    private static void GetBounds(
        Vector2[] points,
        out Vector2 minimum,
        out Vector2 maximum)
    {
        // All callers have already required at least three points, so the first element exists.
        minimum = points[0];
        maximum = points[0];
        for (int index = 1; index < points.Length; index++)
        {
            minimum = Vector2.Min(minimum, points[index]);
            maximum = Vector2.Max(maximum, points[index]);
        }
    }

    private static bool SegmentsIntersect(
        Vector2 a,
        Vector2 b,
        Vector2 c,
        Vector2 d)
    {
        // Each cross product gives the side of a point relative to a line: the first two place c
        // and d against ab, the last two place a and b against cd.
        float firstOrientation = Cross(b - a, c - a);
        float secondOrientation = Cross(b - a, d - a);
        float thirdOrientation = Cross(d - c, a - c);
        float fourthOrientation = Cross(d - c, b - c);

        // Strict opposite signs on both lines mean a proper crossing; a=(0,0), b=(2,0), c=(1,1),
        // d=(1,-1) give 2, -2, -2 and 2, so the segments cross.
        if (((firstOrientation > Epsilon && secondOrientation < -Epsilon) ||
            (firstOrientation < -Epsilon && secondOrientation > Epsilon)) &&
            ((thirdOrientation > Epsilon && fourthOrientation < -Epsilon) ||
            (thirdOrientation < -Epsilon && fourthOrientation > Epsilon)))
        {
            return true;
        }

        // Otherwise an endpoint within Epsilon of the other line and inside that segment's padded
        // box counts as touching, which covers collinear overlap and T-junctions.
        return (Mathf.Abs(firstOrientation) <= Epsilon && IsOnSegment(c, a, b)) ||
            (Mathf.Abs(secondOrientation) <= Epsilon && IsOnSegment(d, a, b)) ||
            (Mathf.Abs(thirdOrientation) <= Epsilon && IsOnSegment(a, c, d)) ||
            (Mathf.Abs(fourthOrientation) <= Epsilon && IsOnSegment(b, c, d));
    }

    /// <summary>
    /// Only a padded bounding-box test; it means the point lies on the segment only when the caller
    /// has already found it collinear.
    /// </summary>
    private static bool IsOnSegment(Vector2 point, Vector2 start, Vector2 end)
    {
        return point.x >= Mathf.Min(start.x, end.x) - Epsilon &&
            point.x <= Mathf.Max(start.x, end.x) + Epsilon &&
            point.y >= Mathf.Min(start.y, end.y) - Epsilon &&
            point.y <= Mathf.Max(start.y, end.y) + Epsilon;
    }

    private static float PointSegmentDistanceSquared(
        Vector2 point,
        Vector2 start,
        Vector2 end)
    {
        Vector2 direction = end - start;
        float lengthSquared = direction.sqrMagnitude;
        // A segment shorter than Epsilon is treated as a point, avoiding division by a near-zero
        // length.
        if (lengthSquared <= Epsilon * Epsilon)
        {
            return (point - start).sqrMagnitude;
        }

        // The projection is clamped to the segment: with start (0,0) and end (2,0), point (1,1)
        // gives t 0.5 and distance squared 1, while point (3,1) gives 1.5, clamped to 1, and
        // distance squared 2.
        float projection = Mathf.Clamp01(
            Vector2.Dot(point - start, direction) / lengthSquared);
        Vector2 closest = start + direction * projection;
        return (point - closest).sqrMagnitude;
    }

    private static bool IsPointInside(Vector2 point, Vector2[] polygon)
    {
        bool inside = false;
        // Even-odd ray casting toward +x: each edge the ray crosses flips inside, starting with
        // the edge from the last vertex to the first.
        for (int index = 0, previous = polygon.Length - 1;
            index < polygon.Length;
            previous = index++)
        {
            Vector2 current = polygon[index];
            Vector2 previousPoint = polygon[previous];
            // The division runs only when the edge straddles point.y, which guarantees its two y
            // values differ.
            if ((current.y > point.y) != (previousPoint.y > point.y) &&
                point.x < (previousPoint.x - current.x) *
                    (point.y - current.y) /
                    (previousPoint.y - current.y) +
                    current.x)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Z component of the 3D cross product, positive when second turns counterclockwise from first.
    /// </summary>
    private static float Cross(Vector2 first, Vector2 second)
    {
        return first.x * second.y - first.y * second.x;
    }
}
