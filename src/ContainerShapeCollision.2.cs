using System;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class ContainerShapeCollision
    {
        const float Epsilon = 0.001f;

        /// <summary>
        /// Shared across calls, so Overlaps is not reentrant, and transformed points last only
        /// until the next call.
        /// </summary>
        static Vector2[] firstPoints = Array.Empty<Vector2>();
        static Vector2[] secondPoints = Array.Empty<Vector2>();

        internal static bool Overlaps(Vector2[] firstOutline, Vector2 firstPosition, float firstScale, float firstAngle,
            Vector2[] secondOutline, Vector2 secondPosition, float secondScale, float secondAngle)
        {
            // Fewer than three points encloses no area, so it never overlaps.
            if (firstOutline == null || secondOutline == null || firstOutline.Length < 3 || secondOutline.Length < 3)
                return false;

            EnsureBuffer(ref firstPoints, firstOutline.Length);
            EnsureBuffer(ref secondPoints, secondOutline.Length);
            TransformPoints(firstOutline, firstPosition, firstScale, firstAngle, firstPoints);
            TransformPoints(secondOutline, secondPosition, secondScale, secondAngle, secondPoints);
            if (!BoundsOverlap(firstPoints, secondPoints))
                return false;

            for (int firstIndex = 0; firstIndex < firstPoints.Length; firstIndex++)
            {
                var firstStart = firstPoints[firstIndex];
                // Modulo joins the last vertex back to the first.
                var firstEnd = firstPoints[(firstIndex + 1) % firstPoints.Length];
                for (int secondIndex = 0; secondIndex < secondPoints.Length; secondIndex++)
                {
                    var secondStart = secondPoints[secondIndex];
                    var secondEnd = secondPoints[(secondIndex + 1) % secondPoints.Length];
                    if (SegmentsIntersect(firstStart, firstEnd, secondStart, secondEnd))
                        return true;
                }
            }

            // Reached only when no edges cross or touch, so either one outline lies wholly inside
            // the other or they are apart; one vertex is then enough to decide.
            return IsPointInside(firstPoints[0], secondPoints) || IsPointInside(secondPoints[0], firstPoints);
        }

        static void EnsureBuffer(ref Vector2[] buffer, int length)
        {
            // Loops iterate over buffer Length, so the buffer must match the outline length
            // exactly; a larger reused buffer would add stale points as extra vertices.
            if (buffer.Length != length)
                buffer = new Vector2[length];
        }

        static void TransformPoints(Vector2[] points, Vector2 position, float scale, float angle, Vector2[] transformed)
        {
            // Angle is in degrees about the z axis; points are scaled, rotated about the local
            // origin, then moved.
            var rotation = Quaternion.Euler(0f, 0f, angle);
            for (int index = 0; index < points.Length; index++)
            {
                var scaled = rotation * (Vector3)(points[index] * scale);
                transformed[index] = position + new Vector2(scaled.x, scaled.y);
            }
        }

        static bool BoundsOverlap(Vector2[] first, Vector2[] second)
        {
            GetBounds(first, out var firstMinimum, out var firstMaximum);
            GetBounds(second, out var secondMinimum, out var secondMaximum);
            // Widened by Epsilon so outlines that only touch still reach the exact tests.
            return firstMinimum.x <= secondMaximum.x + Epsilon
                && firstMaximum.x + Epsilon >= secondMinimum.x
                && firstMinimum.y <= secondMaximum.y + Epsilon
                && firstMaximum.y + Epsilon >= secondMinimum.y;
        }

        static void GetBounds(Vector2[] points, out Vector2 minimum, out Vector2 maximum)
        {
            minimum = points[0];
            maximum = points[0];
            for (int index = 1; index < points.Length; index++)
            {
                minimum = Vector2.Min(minimum, points[index]);
                maximum = Vector2.Max(maximum, points[index]);
            }
        }

        static bool SegmentsIntersect(Vector2 firstStart, Vector2 firstEnd, Vector2 secondStart, Vector2 secondEnd)
        {
            var firstDirection = firstEnd - firstStart;
            var secondDirection = secondEnd - secondStart;
            var firstStartSide = Cross(firstDirection, secondStart - firstStart);
            var firstEndSide = Cross(firstDirection, secondEnd - firstStart);
            var secondStartSide = Cross(secondDirection, firstStart - secondStart);
            var secondEndSide = Cross(secondDirection, firstEnd - secondStart);
            // A proper crossing needs each segment's endpoints strictly on opposite sides of the
            // other, beyond Epsilon.
            if (((firstStartSide > Epsilon && firstEndSide < -Epsilon) || (firstStartSide < -Epsilon && firstEndSide > Epsilon))
                && ((secondStartSide > Epsilon && secondEndSide < -Epsilon) || (secondStartSide < -Epsilon && secondEndSide > Epsilon)))
            {
                return true;
            }

            // A near-zero cross product puts the endpoint near the other line; the box check keeps
            // it within that segment's span.
            return (Mathf.Abs(firstStartSide) <= Epsilon && IsOnSegment(secondStart, firstStart, firstEnd))
                || (Mathf.Abs(firstEndSide) <= Epsilon && IsOnSegment(secondEnd, firstStart, firstEnd))
                || (Mathf.Abs(secondStartSide) <= Epsilon && IsOnSegment(firstStart, secondStart, secondEnd))
                || (Mathf.Abs(secondEndSide) <= Epsilon && IsOnSegment(firstEnd, secondStart, secondEnd));
        }

        static bool IsOnSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            return point.x >= Mathf.Min(start.x, end.x) - Epsilon
                && point.x <= Mathf.Max(start.x, end.x) + Epsilon
                && point.y >= Mathf.Min(start.y, end.y) - Epsilon
                && point.y <= Mathf.Max(start.y, end.y) + Epsilon;
        }

        static bool IsPointInside(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            for (int current = 0, previous = polygon.Length - 1; current < polygon.Length; previous = current++)
            {
                var currentPoint = polygon[current];
                var previousPoint = polygon[previous];
                // Half-open test: a horizontal edge never counts, so the division below never has
                // a zero denominator.
                bool crossesRay = (currentPoint.y > point.y) != (previousPoint.y > point.y);
                if (crossesRay && point.x < (previousPoint.x - currentPoint.x) * (point.y - currentPoint.y)
                    / (previousPoint.y - currentPoint.y) + currentPoint.x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        static float Cross(Vector2 first, Vector2 second)
        {
            return first.x * second.y - first.y * second.x;
        }
    }
}
