/*
 * Lays out a two-piece funnel in a UI pouring view and reports its wall segments in root
 * coordinates. Reference-pixel points for the top, bend and outlet are rescaled to the real sprite
 * size by ToSpriteLocalPoint, and every method uses them. PositionSides sizes, mirrors and places
 * the two side RectTransforms and returns the scale that GetInitialCenter needs. WriteWallPoints
 * reads the placed sides' transforms, so it must run after any change made by PositionSides.
 */
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class FunnelGeometry
    {
        internal const float RimFitRatio = 0.95f;
        internal const float OutletGapRatio = 0.84f;
        internal const float RimInsertionMargin = 8.841675f;
        internal const float WallCollisionHalfWidth = 0.75f;
        internal const int WallPointCount = 8;

        private const float ReferenceSpriteWidth = 59f;
        private const float ReferenceSpriteHeight = 88f;
        private const float FittedOutletGapPixels = 12f;
        /// <summary>
        /// Points of one side wall in reference pixels; the bend and outlet share an x, so the
        /// lower segment is vertical in sprite space.
        /// </summary>
        private static readonly Vector2 TopPoint = new(27f, 43f);
        private static readonly Vector2 BendPoint = new(-27f, -12.5f);
        private static readonly Vector2 OutletPoint = new(-27f, -43f);

        internal static float PositionSides(
            RectTransform leftSide,
            RectTransform rightSide,
            Vector2 spriteSize,
            Vector2 openingCenter,
            float targetTopWidth,
            float outletGap)
        {
            if (!leftSide || !rightSide)
            {
                throw new System.ArgumentNullException(!leftSide ? nameof(leftSide) : nameof(rightSide));
            }
            if (spriteSize.x <= 0.0f || spriteSize.y <= 0.0f || targetTopWidth <= 0.0f || outletGap < 0.0f)
            {
                throw new System.ArgumentOutOfRangeException(outletGap < 0.0f ? nameof(outletGap) : nameof(targetTopWidth));
            }

            Vector2 localTop = ToSpriteLocalPoint(TopPoint, spriteSize);
            Vector2 localOutlet = ToSpriteLocalPoint(OutletPoint, spriteSize);
            // The fitted gap scales with sprite width like the x coordinates, so it stays 12
            // reference pixels wide at any sprite size.
            float sourceGapPixels = FittedOutletGapPixels * spriteSize.x / ReferenceSpriteWidth;
            // The scale makes the two tops' span plus the fitted gap fill RimFitRatio of
            // targetTopWidth. For a 59x88 sprite the denominator is 2*(27+27)+12 = 120, so a
            // targetTopWidth of 120 gives a scale of 0.95.
            float scale = targetTopWidth * RimFitRatio / (2.0f * (localTop.x - localOutlet.x) + sourceGapPixels);
            // Each pivot is offset from the center by the outlet's scaled distance, so the outlets
            // meet at openingCenter.x and then part by outletGap. The left side's negative x scale
            // mirrors its outlet inward. With a scale of 0.95 and an outletGap of 4, halfGap is
            // 25.65+2 = 27.65, so each outlet lands 2 from the center.
            float halfGap = -localOutlet.x * scale + outletGap * 0.5f;
            // Raising the pivot by the outlet's scaled depth puts the outlet RimInsertionMargin
            // below openingCenter.y. At a scale of 0.95 the pivot sits 43*0.95-8.841675 =
            // 32.008325 above it.
            float anchorY = openingCenter.y - RimInsertionMargin - localOutlet.y * scale;
            leftSide.sizeDelta = spriteSize;
            leftSide.localRotation = Quaternion.identity;
            leftSide.localScale = new Vector3(-scale, scale, 1f);
            leftSide.anchoredPosition = new Vector2(openingCenter.x - halfGap, anchorY);
            rightSide.sizeDelta = spriteSize;
            rightSide.localRotation = Quaternion.identity;
            rightSide.localScale = new Vector3(scale, scale, 1f);
            rightSide.anchoredPosition = new Vector2(openingCenter.x + halfGap, anchorY);
            return scale;
        }

        internal static Vector2 GetInitialCenter(
            RectTransform root,
            RectTransform receiver,
            Vector2 spriteSize,
            float scale,
            float outletGap,
            float receiverGap)
        {
            if (!root || !receiver)
            {
                throw new System.ArgumentNullException(!root ? nameof(root) : nameof(receiver));
            }
            if (spriteSize.x <= 0.0f || spriteSize.y <= 0.0f || scale <= 0.0f || outletGap < 0.0f || receiverGap < 0.0f)
            {
                throw new System.ArgumentOutOfRangeException(nameof(scale));
            }

            // Taking the smallest x and the largest y of the four corners in root space gives the
            // left and top edges of the receiver's bounding box, whatever its rotation.
            var receiverCorners = new Vector3[4];
            receiver.GetWorldCorners(receiverCorners);
            float receiverLeft = float.PositiveInfinity;
            float receiverTop = float.NegativeInfinity;
            foreach (Vector3 receiverCorner in receiverCorners)
            {
                Vector3 local = root.InverseTransformPoint(receiverCorner);
                receiverLeft = Mathf.Min(receiverLeft, local.x);
                receiverTop = Mathf.Max(receiverTop, local.y);
            }

            Vector2 localOutlet = ToSpriteLocalPoint(OutletPoint, spriteSize);
            float halfWidth = spriteSize.x * 0.5f;
            float halfHeight = spriteSize.y * 0.5f;
            // For a 59x88 sprite at a scale of 0.95 with no outlet gap, the offsets are
            // (29.5+27)*0.95 = 53.675 and (44+43)*0.95 = 82.65. The center therefore lands
            // 53.675+receiverGap left of the receiver and 82.65-8.841675 = 73.808325 below its
            // top.
            float relativeCenterX = (halfWidth - localOutlet.x) * scale + outletGap * 0.5f;
            float relativeCenterY = (halfHeight - localOutlet.y) * scale;
            return new Vector2(
                receiverLeft - receiverGap - relativeCenterX,
                receiverTop + RimInsertionMargin - relativeCenterY);
        }

        internal static void WriteWallPoints(
            RectTransform root,
            RectTransform leftSide,
            RectTransform rightSide,
            Vector2 spriteSize,
            Vector2[] wallPoints)
        {
            if (!root || !leftSide || !rightSide)
            {
                throw new System.ArgumentNullException(nameof(root));
            }
            if (wallPoints == null || wallPoints.Length != WallPointCount)
            {
                throw new System.ArgumentException(
                    $"Funnel wall points must contain exactly {WallPointCount} endpoints.",
                    nameof(wallPoints));
            }

            Vector2 top = ToSpriteLocalPoint(TopPoint, spriteSize);
            Vector2 bend = ToSpriteLocalPoint(BendPoint, spriteSize);
            Vector2 outlet = ToSpriteLocalPoint(OutletPoint, spriteSize);
            // The left side fills slots 0-3 and the right side fills 4-7. Both get the same
            // unmirrored points, and each side's own transform applies any mirroring.
            WriteSideWallPoints(root, leftSide, top, bend, outlet, wallPoints, 0);
            WriteSideWallPoints(root, rightSide, top, bend, outlet, wallPoints, 4);
        }

        private static void WriteSideWallPoints(
            RectTransform root,
            RectTransform side,
            Vector2 topPoint,
            Vector2 bendPoint,
            Vector2 outletPoint,
            Vector2[] wallPoints,
            int index)
        {
            // Segments are stored as endpoint pairs, top-bend then bend-outlet. The bend is
            // therefore written twice: it ends the first segment and starts the second.
            wallPoints[index] = ToRootPoint(root, side, topPoint);
            wallPoints[index + 1] = ToRootPoint(root, side, bendPoint);
            wallPoints[index + 2] = wallPoints[index + 1];
            wallPoints[index + 3] = ToRootPoint(root, side, outletPoint);
        }

        private static Vector2 ToRootPoint(RectTransform root, RectTransform side, Vector2 point)
        {
            // Converts side-local to world to root-local; z is dropped because the wall points are
            // 2D.
            Vector3 world = side.TransformPoint(point);
            Vector3 local = root.InverseTransformPoint(world);
            return new Vector2(local.x, local.y);
        }

        // Pixel values are from the 59x88 reference funnel; coordinates are relative to its center.
        private static Vector2 ToSpriteLocalPoint(Vector2 referencePoint, Vector2 spriteSize)
        {
            return new Vector2(
                referencePoint.x * spriteSize.x / ReferenceSpriteWidth,
                referencePoint.y * spriteSize.y / ReferenceSpriteHeight);
        }
    }
}
