/*
 * Sizes, places and fits two container RectTransforms on screen. TryGetAreaScaledScale turns a
 * capacity ratio into a scale. PositionContainersSideBySide reads each container's rect,
 * localScale and localRotation, so scale and rotation should be set before it runs. GetFitScale
 * then measures the placed containers' world corners against the layout root, so it only reflects
 * positions that have already been applied.
 */
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class LiquidContainerLayout
    {
        internal const float ContainerScale = 4f;
        internal const float ContainerGap = 40f;
        internal const float ScreenPadding = 40f;

        internal static bool TryGetAreaScaledScale(
            float targetCapacity,
            float referenceCapacity,
            double referenceArea,
            double spriteArea,
            out float scale)
        {
            // Starts at the base scale, so a rejected input hands the caller ContainerScale.
            scale = ContainerScale;
            if (targetCapacity <= 0f ||
                referenceCapacity <= 0f ||
                referenceArea <= 0.0 ||
                spriteArea <= 0.0)
            {
                return false;
            }

            // Area grows with the square of scale, so the square root below turns the area ratio
            // into a length factor. Example: capacities 200 and 100, areas 1000 and 500 give 2 × 2
            // = 4, so scale = 4 × 2 = 8.
            double cubedRatio = (targetCapacity / referenceCapacity) *
                (referenceArea / spriteArea);
            // Catches a product that overflowed or became NaN in the divisions.
            if (cubedRatio <= 0.0 ||
                double.IsNaN(cubedRatio) ||
                double.IsInfinity(cubedRatio))
            {
                return false;
            }

            scale = ContainerScale * (float)System.Math.Sqrt(cubedRatio);
            // If the float cast overflows, this returns false while scale still holds the
            // non-finite value, not ContainerScale.
            return !float.IsNaN(scale) && !float.IsInfinity(scale);
        }

        /// <summary>
        /// Applies only local scale, then rotation, ignoring position and z. The result is the
        /// point's offset from the pivot in parent space.
        /// </summary>
        internal static Vector2 TransformOpeningPoint(RectTransform container, Vector2 point)
        {
            Vector3 scaled = Vector3.Scale(point, container.localScale);
            Vector3 rotated = container.localRotation * scaled;
            return new Vector2(rotated.x, rotated.y);
        }

        internal static void PositionContainersSideBySide(
            RectTransform receiver,
            Vector2 receiverOpeningPoint,
            RectTransform source,
            Vector2 sourceOpeningPoint)
        {
            float receiverWidth = receiver.rect.width * receiver.localScale.x;
            float sourceWidth = source.rect.width * source.localScale.x;
            // Centres the whole row on x = 0. Example: widths 100 and 60 with gap 40 give a total
            // of 200, receiver centre −50 and source centre 70. These are visual centres when
            // pivot x is 0.5.
            float receiverCenter = -(receiverWidth + ContainerGap + sourceWidth) * 0.5f +
                receiverWidth * 0.5f;
            float sourceCenter = receiverCenter + receiverWidth * 0.5f +
                ContainerGap + sourceWidth * 0.5f;

            Vector2 receiverOffset = TransformOpeningPoint(receiver, receiverOpeningPoint);
            Vector2 sourceOffset = TransformOpeningPoint(source, sourceOpeningPoint);
            // A y of minus the opening offset puts each opening point at y = 0, so both openings
            // line up.
            receiver.anchoredPosition = new Vector2(
                receiverCenter,
                -receiverOffset.y);
            source.anchoredPosition = new Vector2(
                sourceCenter,
                -sourceOffset.y);
        }

        internal static float GetFitScale(
            RectTransform screen,
            RectTransform layoutRoot,
            params RectTransform[] containers)
        {
            // Extents are measured outward from the layout root's origin, so half the screen minus
            // padding is the room available on each side.
            Vector2 availableExtent = screen.rect.size * 0.5f -
                Vector2.one * ScreenPadding;
            float maxExtentX = 0f;
            float maxExtentY = 0f;
            foreach (RectTransform container in containers)
            {
                IncludeExtent(layoutRoot, container, ref maxExtentX, ref maxExtentY);
            }

            // A zero extent gives factor 1. The clamp only ever shrinks, down to 1%.
            float fitX = maxExtentX > 0f ? availableExtent.x / maxExtentX : 1f;
            float fitY = maxExtentY > 0f ? availableExtent.y / maxExtentY : 1f;
            return Mathf.Clamp(Mathf.Min(fitX, fitY), 0.01f, 1f);
        }

        /// <summary>
        /// Converts the target's four world corners into the reference's local space. It grows the
        /// running maxima by the farthest absolute coordinate on each axis, treating extent as
        /// symmetric about the origin.
        /// </summary>
        private static void IncludeExtent(
            RectTransform reference,
            RectTransform target,
            ref float maxX,
            ref float maxY)
        {
            float minX = float.PositiveInfinity;
            float maxCornerX = float.NegativeInfinity;
            float minY = float.PositiveInfinity;
            float maxCornerY = float.NegativeInfinity;

            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            foreach (Vector3 corner in corners)
            {
                Vector3 local = reference.InverseTransformPoint(corner);
                minX = Mathf.Min(minX, local.x);
                maxCornerX = Mathf.Max(maxCornerX, local.x);
                minY = Mathf.Min(minY, local.y);
                maxCornerY = Mathf.Max(maxCornerY, local.y);
            }

            maxX = Mathf.Max(maxX, Mathf.Abs(minX), Mathf.Abs(maxCornerX));
            maxY = Mathf.Max(maxY, Mathf.Abs(minY), Mathf.Abs(maxCornerY));
        }
    }
}
