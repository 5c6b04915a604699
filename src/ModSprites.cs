/*
 * Loads the mod's embedded PNG images as cropped sprites keyed by name, picks a container sprite
 * for a game sprite name and capacity, and measures container sprites from their pixels. Load must
 * run before any lookup, because it fills the shared case-insensitive dictionary and the fallback
 * sprite; Unload destroys the sprites and their textures. The measuring methods work in sprite
 * pixels relative to the pivot. TryFindOpening locates the rim gap. TryFindOutline and
 * FindInteriorWalls take that opening: the first joins its ends with an A* path along opaque
 * pixels, the second wraps separate enclosed pieces in convex hulls. Pixels with alpha below 32
 * count as empty throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class ModSprites
    {
        /// <summary>
        /// Only manifest resources starting with this prefix and ending in .png are loaded, and the
        /// text between the two becomes the sprite key.
        /// </summary>
        private const string ResourcePrefix = "RealisticLiquidTransfer.Resources.";
        private const string DefaultContainerName = "default";
        private const string ReferenceSpriteName = "coffee";
        /// <summary>
        /// Alpha threshold shared by cropping, run finding and the opaque masks: a pixel with alpha
        /// 31 counts as empty, one with 32 as solid.
        /// </summary>
        private const byte MinimumVisibleAlpha = 32;
        /// <summary>
        /// Capacities above this value, negative ones, NaN and infinities fall back to the plain
        /// default sprite.
        /// </summary>
        private const float MaxSupportedCapacity = 999999f;
        /// <summary>
        /// Each band maximum is inclusive, so 150 picks default0-150 while 150.5 already picks
        /// default151-350.
        /// </summary>
        private const float Capacity150Maximum = 150f;
        private const float Capacity350Maximum = 350f;
        private const float Capacity750Maximum = 750f;
        private const float Capacity2000Maximum = 2000f;
        private const float Capacity5000Maximum = 5000f;
        /// <summary>
        /// Keys ignore case, so coffee and Coffee are one key. Every sprite here owns its own
        /// texture, and Unload destroys the texture together with the sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> ContainerSprites =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sprite loaded from default.png. GetContainer returns it when no better match exists, and
        /// it is null until Load succeeds.
        /// </summary>
        private static Sprite defaultContainer;

        /// <summary>
        /// Unload runs first, so calling Load again destroys the earlier sprites and rebuilds the
        /// dictionary from scratch instead of adding duplicates.
        /// </summary>
        internal static void Load()
        {
            Unload();
            try
            {
                string[] resourceNames = typeof(ModSprites).Assembly.GetManifestResourceNames();
                foreach (string resourceName in resourceNames)
                {
                    if (!resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        || !resourceName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // For RealisticLiquidTransfer.Resources.funnel-world.png (50 characters) the
                    // length is 50 - 34 - 4 = 12, giving funnel-world; a dotted name such as
                    // a.b.png keeps its inner dot.
                    int spriteNameLength = resourceName.Length - ResourcePrefix.Length - ".png".Length;
                    string spriteName = resourceName.Substring(ResourcePrefix.Length, spriteNameLength);
                    Sprite sprite = LoadSprite(resourceName);
                    // Dictionary.Add throws on a key already present, so two resources whose names
                    // differ only in case abort the whole load through the catch below.
                    ContainerSprites.Add(spriteName, sprite);
                    if (string.Equals(spriteName, DefaultContainerName, StringComparison.OrdinalIgnoreCase))
                    {
                        defaultContainer = sprite;
                    }
                }
                // Checked after the loop, so resource order does not matter; both default.png and
                // coffee.png must exist or loading fails.
                if (!defaultContainer)
                {
                    throw new InvalidDataException("Required embedded fallback sprite '"
                        + ResourcePrefix + DefaultContainerName + ".png' was not found.");
                }
                if (!ContainerSprites.ContainsKey(ReferenceSpriteName))
                {
                    throw new InvalidDataException("Required embedded calibration sprite '"
                        + ResourcePrefix + ReferenceSpriteName + ".png' was not found.");
                }
            }
            catch
            {
                // Any failure, including a bad PNG or a duplicate key, destroys whatever was
                // loaded so far and clears the fallback before rethrowing, so a failed load leaves
                // no half-filled dictionary.
                Unload();
                throw;
            }
        }

        /// <summary>
        /// A NaN capacity makes the band step resolve to the plain default name, so this overload
        /// tries the exact name, then the family name, then the default.
        /// </summary>
        internal static Sprite GetContainer(string originalSpriteName)
        {
            return GetContainer(originalSpriteName, float.NaN);
        }

        /// <summary>
        /// Falls back in four steps. For example, bottle_2 with capacity 500 tries bottle_2, then
        /// bottle, then default351-750, and finally the plain default sprite. Null or blank names
        /// skip both name steps, and the result is null only when Load has not succeeded.
        /// </summary>
        internal static Sprite GetContainer(string originalSpriteName, float capacity)
        {
            if (!string.IsNullOrWhiteSpace(originalSpriteName)
                && ContainerSprites.TryGetValue(originalSpriteName, out Sprite exactSprite))
            {
                return exactSprite;
            }

            string familyName = RemoveTrailingStateNumber(originalSpriteName);
            // The family lookup runs only when stripping changed the name, which also keeps a null
            // name away from the dictionary.
            if (!string.Equals(familyName, originalSpriteName, StringComparison.Ordinal)
                && ContainerSprites.TryGetValue(familyName, out Sprite familySprite))
            {
                return familySprite;
            }

            // Band sprites are optional; when no sprite with the band name was loaded, the plain
            // default is returned.
            string defaultName = GetDefaultContainerNameForCapacity(capacity);
            if (ContainerSprites.TryGetValue(defaultName, out Sprite specificDefaultSprite))
            {
                return specificDefaultSprite;
            }

            return defaultContainer;
        }

        /// <summary>
        /// The loaded sprite with exactly this name (case aside), or null.
        /// </summary>
        internal static Sprite GetSprite(string spriteName)
        {
            return ContainerSprites.TryGetValue(spriteName, out Sprite sprite) ? sprite : null;
        }

        internal static Sprite GetFunnelWorldSprite()
        {
            // Null when no funnel-world.png was embedded.
            return GetSprite("funnel-world");
        }

        /// <summary>
        /// Finds the name the sprite was loaded under and looks that name up in the generated
        /// catalog.
        /// </summary>
        internal static bool TryGetPrecomputedBoundary(Sprite sprite, out ContainerBoundaryData boundary)
        {
            // Compares by object identity over every entry, so only a sprite object created by
            // Load matches; a different sprite with the same name returns false.
            foreach (KeyValuePair<string, Sprite> entry in ContainerSprites)
            {
                if (entry.Value == sprite)
                {
                    return GeneratedContainerBoundaryCatalog.TryGet(entry.Key, out boundary);
                }
            }
            boundary = default(ContainerBoundaryData);
            return false;
        }

        /// <summary>
        /// Maps a capacity to one of six band names, for example 1200 to default751-2000 and 6000
        /// to default5001-999999.
        /// </summary>
        private static string GetDefaultContainerNameForCapacity(float capacity)
        {
            if (float.IsNaN(capacity) || float.IsInfinity(capacity)
                || capacity < 0f || capacity > MaxSupportedCapacity)
            {
                return DefaultContainerName;
            }
            if (capacity <= Capacity150Maximum)
            {
                return "default0-150";
            }
            if (capacity <= Capacity350Maximum)
            {
                return "default151-350";
            }
            if (capacity <= Capacity750Maximum)
            {
                return "default351-750";
            }
            if (capacity <= Capacity2000Maximum)
            {
                return "default751-2000";
            }
            if (capacity <= Capacity5000Maximum)
            {
                return "default2001-5000";
            }
            return "default5001-999999";
        }

        /// <summary>
        /// Drops trailing digits and the separators before them, for example "bottle_2" to "bottle",
        /// "cup-10" to "cup" and "jar (3)" to "jar". A name without trailing digits is returned
        /// unchanged.
        /// </summary>
        private static string RemoveTrailingStateNumber(string spriteName)
        {
            // Null and blank names come back unchanged, so GetContainer's family step skips them.
            if (string.IsNullOrWhiteSpace(spriteName))
            {
                return spriteName;
            }
            // A bracketed number, as in "bottle (2)", ends with the closing bracket.
            int digitEnd = spriteName.EndsWith(")") ? spriteName.Length - 1 : spriteName.Length;
            int digitStart = digitEnd;
            // Walks left over the digit run; for cup-10 it stops with digitStart at 4, just after
            // the hyphen.
            while (digitStart > 0 && char.IsDigit(spriteName[digitStart - 1]))
            {
                digitStart--;
            }
            // No digits at the end, or just before a final bracket, means there is no state
            // number, so names like bottle or jar (x) stay unchanged.
            if (digitStart == digitEnd)
            {
                return spriteName;
            }
            // An opening bracket is swallowed only when the name ended in a closing one; for jar
            // (3) digitStart moves from 5 to 4, leaving jar plus a space for the trim.
            if (digitEnd < spriteName.Length && digitStart > 0 && spriteName[digitStart - 1] == '(')
            {
                digitStart--;
            }
            // Only spaces, underscores and hyphens are trimmed; a name made only of digits, such
            // as 42, becomes an empty string.
            return spriteName.Substring(0, digitStart).TrimEnd(' ', '_', '-');
        }

        /// <summary>
        /// Destroys each sprite together with its texture, then empties the dictionary and the
        /// fallback; with nothing loaded it only clears them.
        /// </summary>
        internal static void Unload()
        {
            foreach (Sprite sprite in ContainerSprites.Values)
            {
                DestroySprite(sprite);
            }
            ContainerSprites.Clear();
            defaultContainer = null;
        }

        /// <summary>
        /// Scans rows from the top of the sprite down through its upper 40%. It returns the first
        /// row holding two visible runs whose gap is at least a tenth of the sprite width and whose
        /// pairing persists on the three rows below. width is that gap in pixels, and position is
        /// the gap's centre on that row, relative to the sprite pivot. Returns false, with zeros,
        /// for a missing sprite or texture or when no row qualifies.
        /// </summary>
        internal static bool TryFindOpening(Sprite sprite, out Vector2 position, out float width)
        {
            position = Vector2.zero;
            width = 0f;
            if (!sprite || !sprite.texture)
            {
                return false;
            }

            int spriteWidth = Mathf.RoundToInt(sprite.rect.width);
            int spriteHeight = Mathf.RoundToInt(sprite.rect.height);
            int originX = Mathf.RoundToInt(sprite.rect.x);
            int originY = Mathf.RoundToInt(sprite.rect.y);
            int textureWidth = sprite.texture.width;
            // GetPixels32 returns the whole texture, bottom row first, so sprite row y starts at
            // index (originY + y) * textureWidth + originX within it.
            Color32[] pixels = sprite.texture.GetPixels32();
            List<AlphaRun> runs = new List<AlphaRun>();
            // IsStablePair refills its own list, so the runs of the current row are not
            // overwritten while the pair loops still walk them.
            List<AlphaRun> candidatePairRuns = new List<AlphaRun>();
            // For a sprite 100 pixels high, CeilToInt(40) is 40, so rows 99 down to 60 are
            // searched.
            int lowestRow = Mathf.Max(0, spriteHeight - Mathf.CeilToInt(spriteHeight * 0.40f));
            // For a sprite 50 pixels wide, the gap must be at least 5 pixels and run centres may
            // drift by max(3, 3.0) = 3 pixels between rows.
            int minimumGap = Mathf.CeilToInt(spriteWidth * 0.10f);
            float centerTolerance = Mathf.Max(3f, spriteWidth * 0.06f);

            for (int y = spriteHeight - 1; y >= lowestRow; y--)
            {
                FindRuns(pixels, textureWidth, originX, originY + y, spriteWidth, runs);
                for (int left = 0; left < runs.Count; left++)
                {
                    // Every pair of runs is tried, not only adjacent ones; for a non-adjacent pair
                    // the gap also spans the runs between them.
                    for (int right = left + 1; right < runs.Count; right++)
                    {
                        AlphaRun leftRun = runs[left];
                        AlphaRun rightRun = runs[right];
                        int gap = rightRun.Start - leftRun.End - 1;
                        if (gap < minimumGap)
                        {
                            continue;
                        }
                        // The pair must also appear, with a wide enough gap, on the three rows
                        // beneath this one before it is accepted.
                        if (!IsStablePair(pixels, textureWidth, originX, originY, spriteWidth,
                            y, spriteHeight, leftRun, rightRun, minimumGap, centerTolerance,
                            candidatePairRuns))
                        {
                            continue;
                        }

                        width = gap;
                        // Midway between the inner edge pixel centres, as for y. A left run ending
                        // at 20 and a right run starting at 41 give a gap of 20 and a centre of 31.
                        float center = (leftRun.End + rightRun.Start) * 0.5f + 0.5f;
                        // sprite.pivot is measured in pixels from the rect corner, so subtracting
                        // it gives pivot-relative coordinates; with LoadSprite's centred pivot, a
                        // sprite 60 pixels wide has pivot x 30.
                        position = new Vector2(
                            center - sprite.pivot.x,
                            y + 0.5f - sprite.pivot.y);
                        // Returns at the first stable pair, so a higher row beats a lower one and,
                        // within a row, the leftmost left run wins.
                        return width > 0f;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a line along opaque pixels from one end of the opening to the other. Both opening
        /// ends snap to their nearest opaque pixel, these are joined by the shortest 8-connected
        /// route through opaque pixels, and the route's pixel centres are bracketed by the exact
        /// opening ends and then simplified. Points are pivot-relative, like TryFindOpening's
        /// result. Fails when the texture is missing, no opaque pixel exists or the two ends lie in
        /// separate opaque pieces.
        /// </summary>
        internal static bool TryFindOutline(Sprite sprite, Vector2 openingPosition, float openingWidth, out Vector2[] points)
        {
            points = Array.Empty<Vector2>();
            if (!sprite || !sprite.texture)
            {
                return false;
            }

            int spriteWidth = Mathf.RoundToInt(sprite.rect.width);
            int spriteHeight = Mathf.RoundToInt(sprite.rect.height);
            int originX = Mathf.RoundToInt(sprite.rect.x);
            int originY = Mathf.RoundToInt(sprite.rect.y);
            int textureWidth = sprite.texture.width;
            Color32[] pixels = sprite.texture.GetPixels32();
            // Mask indexed y * spriteWidth + x over the sprite rect only, so pivot-relative points
            // map into it by adding the pivot back.
            bool[] opaque = new bool[spriteWidth * spriteHeight];
            for (int y = 0; y < spriteHeight; y++)
            {
                int sourceIndex = (originY + y) * textureWidth + originX;
                int outputIndex = y * spriteWidth;
                for (int x = 0; x < spriteWidth; x++)
                {
                    opaque[outputIndex + x] = pixels[sourceIndex + x].a >= MinimumVisibleAlpha;
                }
            }

            Vector2 left = openingPosition - new Vector2(openingWidth * 0.5f, 0f);
            Vector2 right = openingPosition + new Vector2(openingWidth * 0.5f, 0f);
            // Adding the pivot converts the pivot-relative ends back to mask coordinates.
            int start = FindNearestOpaquePixel(opaque, spriteWidth, spriteHeight, left + sprite.pivot);
            int end = FindNearestOpaquePixel(opaque, spriteWidth, spriteHeight, right + sprite.pivot);
            if (start < 0 || end < 0 || !TryFindPixelPath(opaque, spriteWidth, spriteHeight, start, end, out List<int> path))
            {
                return false;
            }

            // The exact opening ends go first and last, so the outline meets the opening even when
            // the snapped pixels lie a little off it.
            List<Vector2> outline = new List<Vector2>(path.Count + 2) { left };
            for (int i = 0; i < path.Count; i++)
            {
                int pixel = path[i];
                int pixelX = pixel % spriteWidth;
                int pixelY = pixel / spriteWidth;
                outline.Add(new Vector2(pixelX + 0.5f - sprite.pivot.x,
                    pixelY + 0.5f - sprite.pivot.y));
            }
            outline.Add(right);
            // The tolerance is 1.2% of the width but never under one pixel: a sprite 200 pixels
            // wide gets 2.4, one 50 pixels wide gets 1.
            points = SimplifyPath(outline, Mathf.Max(1f, spriteWidth * 0.012f));
            return points.Length >= 2;
        }

        /// <summary>
        /// Returns closed convex hulls, in pivot-relative pixels, around each opaque piece that is
        /// separate from the piece found near the opening and that encloses a transparent area
        /// within its bounding box. Pieces come from an 8-connected flood fill. An empty array
        /// comes back for a missing sprite or texture, or for a sprite with no opaque pixel.
        /// </summary>
        internal static Vector2[][] FindInteriorWalls(Sprite sprite, Vector2 openingPosition, float openingWidth)
        {
            if (!sprite || !sprite.texture)
            {
                return Array.Empty<Vector2[]>();
            }

            int spriteWidth = Mathf.RoundToInt(sprite.rect.width);
            int spriteHeight = Mathf.RoundToInt(sprite.rect.height);
            int originX = Mathf.RoundToInt(sprite.rect.x);
            int originY = Mathf.RoundToInt(sprite.rect.y);
            int textureWidth = sprite.texture.width;
            Color32[] pixels = sprite.texture.GetPixels32();
            bool[] opaque = new bool[spriteWidth * spriteHeight];
            for (int y = 0; y < spriteHeight; y++)
            {
                int sourceIndex = (originY + y) * textureWidth + originX;
                int outputIndex = y * spriteWidth;
                for (int x = 0; x < spriteWidth; x++)
                {
                    opaque[outputIndex + x] = pixels[sourceIndex + x].a >= MinimumVisibleAlpha;
                }
            }

            // This point lies half an opening width left of openingPosition, at the left end of
            // the opening; its nearest opaque pixel picks the piece to skip.
            Vector2 openingCenter = openingPosition - new Vector2(openingWidth * 0.5f, 0f);
            int openingPixel = FindNearestOpaquePixel(opaque, spriteWidth, spriteHeight,
                openingCenter + sprite.pivot);
            if (openingPixel < 0)
            {
                return Array.Empty<Vector2[]>();
            }

            // Labels start at 1 so that 0 can mean not yet visited; the piece labelled k is stored
            // at componentPixels[k - 1].
            int[] components = new int[opaque.Length];
            List<List<int>> componentPixels = new List<List<int>>();
            List<int> frontier = new List<int>();
            int componentCount = 0;
            for (int pixel = 0; pixel < opaque.Length; pixel++)
            {
                if (!opaque[pixel] || components[pixel] != 0)
                {
                    continue;
                }
                componentCount++;
                List<int> current = new List<int>();
                components[pixel] = componentCount;
                frontier.Add(pixel);
                // The frontier list works as a queue read by index instead of removing items, and
                // it is cleared once a piece is complete so the next piece starts empty.
                for (int frontierIndex = 0; frontierIndex < frontier.Count; frontierIndex++)
                {
                    int currentPixel = frontier[frontierIndex];
                    current.Add(currentPixel);
                    int pixelX = currentPixel % spriteWidth;
                    int pixelY = currentPixel / spriteWidth;
                    for (int deltaY = -1; deltaY <= 1; deltaY++)
                    {
                        int neighborY = pixelY + deltaY;
                        if (neighborY < 0 || neighborY >= spriteHeight)
                        {
                            continue;
                        }
                        for (int deltaX = -1; deltaX <= 1; deltaX++)
                        {
                            if (deltaX == 0 && deltaY == 0)
                            {
                                continue;
                            }
                            int neighborX = pixelX + deltaX;
                            if (neighborX < 0 || neighborX >= spriteWidth)
                            {
                                continue;
                            }
                            int neighbor = neighborY * spriteWidth + neighborX;
                            if (opaque[neighbor] && components[neighbor] == 0)
                            {
                                components[neighbor] = componentCount;
                                frontier.Add(neighbor);
                            }
                        }
                    }
                }
                componentPixels.Add(current);
                frontier.Clear();
            }

            int openingComponent = components[openingPixel];
            List<Vector2[]> walls = new List<Vector2[]>();
            for (int componentIndex = 0; componentIndex < componentPixels.Count; componentIndex++)
            {
                List<int> component = componentPixels[componentIndex];
                // Skips the piece holding the opening pixel and every piece without an enclosed
                // gap.
                if (componentIndex + 1 == openingComponent
                    || !HasEnclosedRegion(opaque, component, spriteWidth, spriteHeight))
                {
                    continue;
                }
                List<Vector2> hull = CreateConvexHull(component, spriteWidth, sprite.pivot);
                // Hulls with fewer than three points enclose no area and are dropped.
                if (hull.Count < 3)
                {
                    continue;
                }
                // Repeats the first point so the polygon is explicitly closed.
                hull.Add(hull[0]);
                walls.Add(hull.ToArray());
            }
            return walls.ToArray();
        }

        /// <summary>
        /// Flood-fills transparent pixels inward from the border of the piece's bounding box using
        /// 4-neighbour steps; any transparent pixel left unreached is enclosed. A ring around a 3
        /// by 3 hole returns true, while a solid blob or an open U returns false. Every opaque
        /// pixel inside the box blocks the fill, not only this piece's, and because the fill moves
        /// only orthogonally a diagonal gap in a wall still counts as closed.
        /// </summary>
        private static bool HasEnclosedRegion(bool[] opaque, List<int> component, int width, int height)
        {
            int minimumX = width;
            int minimumY = height;
            int maximumX = -1;
            int maximumY = -1;
            foreach (int pixel in component)
            {
                int pixelX = pixel % width;
                int pixelY = pixel / width;
                minimumX = Mathf.Min(minimumX, pixelX);
                minimumY = Mathf.Min(minimumY, pixelY);
                maximumX = Mathf.Max(maximumX, pixelX);
                maximumY = Mathf.Max(maximumY, pixelY);
            }

            int boundsWidth = maximumX - minimumX + 1;
            int boundsHeight = maximumY - minimumY + 1;
            bool[] outside = new bool[boundsWidth * boundsHeight];
            List<int> frontier = new List<int>();

            // Ignores cells outside the box, cells already marked and opaque cells, so each cell
            // enters the frontier at most once.
            void EnqueueOutside(int x, int y)
            {
                if (x < 0 || x >= boundsWidth || y < 0 || y >= boundsHeight)
                {
                    return;
                }
                int boundsIndex = y * boundsWidth + x;
                int spriteIndex = (minimumY + y) * width + minimumX + x;
                if (outside[boundsIndex] || opaque[spriteIndex])
                {
                    return;
                }
                outside[boundsIndex] = true;
                frontier.Add(boundsIndex);
            }

            for (int x = 0; x < boundsWidth; x++)
            {
                EnqueueOutside(x, 0);
                EnqueueOutside(x, boundsHeight - 1);
            }
            for (int y = 0; y < boundsHeight; y++)
            {
                EnqueueOutside(0, y);
                EnqueueOutside(boundsWidth - 1, y);
            }
            for (int frontierIndex = 0; frontierIndex < frontier.Count; frontierIndex++)
            {
                int boundsIndex = frontier[frontierIndex];
                int boundsX = boundsIndex % boundsWidth;
                int boundsY = boundsIndex / boundsWidth;
                EnqueueOutside(boundsX - 1, boundsY);
                EnqueueOutside(boundsX + 1, boundsY);
                EnqueueOutside(boundsX, boundsY - 1);
                EnqueueOutside(boundsX, boundsY + 1);
            }

            for (int y = 0; y < boundsHeight; y++)
            {
                for (int x = 0; x < boundsWidth; x++)
                {
                    int boundsIndex = y * boundsWidth + x;
                    int spriteIndex = (minimumY + y) * width + minimumX + x;
                    if (!outside[boundsIndex] && !opaque[spriteIndex])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the hull of the pixel centres with the monotone chain method: sort the points,
        /// build a lower chain left to right and an upper chain right to left, and pop points that
        /// do not turn left. The result runs counterclockwise without repeating its first point. A
        /// zero cross product also pops, so collinear points are dropped.
        /// </summary>
        private static List<Vector2> CreateConvexHull(List<int> component, int width, Vector2 pivot)
        {
            List<Vector2> points = new List<Vector2>(component.Count);
            foreach (int pixel in component)
            {
                points.Add(new Vector2(pixel % width + 0.5f - pivot.x,
                    pixel / width + 0.5f - pivot.y));
            }
            points.Sort((first, second) =>
            {
                int comparison = first.x.CompareTo(second.x);
                return comparison == 0 ? first.y.CompareTo(second.y) : comparison;
            });

            List<Vector2> lowerHull = new List<Vector2>();
            foreach (Vector2 point in points)
            {
                while (lowerHull.Count >= 2
                    && CrossProduct(lowerHull[lowerHull.Count - 1] - lowerHull[lowerHull.Count - 2],
                        point - lowerHull[lowerHull.Count - 1]) <= 0f)
                {
                    lowerHull.RemoveAt(lowerHull.Count - 1);
                }
                lowerHull.Add(point);
            }

            int lowerHullCount = lowerHull.Count;
            // The upper chain may pop only points it added itself, so the lower chain stays
            // intact; it starts at the second-to-last point because the last one already ends the
            // lower chain.
            for (int pointIndex = points.Count - 2; pointIndex >= 0; pointIndex--)
            {
                Vector2 point = points[pointIndex];
                while (lowerHull.Count > lowerHullCount
                    && CrossProduct(lowerHull[lowerHull.Count - 1] - lowerHull[lowerHull.Count - 2],
                        point - lowerHull[lowerHull.Count - 1]) <= 0f)
                {
                    lowerHull.RemoveAt(lowerHull.Count - 1);
                }
                lowerHull.Add(point);
            }
            // The upper chain ends back at the first point, and that duplicate is removed here.
            if (lowerHull.Count > 1)
            {
                lowerHull.RemoveAt(lowerHull.Count - 1);
            }
            return lowerHull;
        }

        /// <summary>
        /// The z component of the 2D cross product: positive for a left turn, zero for collinear
        /// points, negative for a right turn.
        /// </summary>
        private static float CrossProduct(Vector2 first, Vector2 second)
        {
            return first.x * second.y - first.y * second.x;
        }

        /// <summary>
        /// Decodes one embedded PNG into its own texture and returns a sprite cropped to the
        /// visible pixels. The texture is destroyed before the invalid-PNG and no-visible-pixel
        /// exceptions; on success the sprite keeps it until DestroySprite.
        /// </summary>
        private static Sprite LoadSprite(string resourceName)
        {
            using (Stream stream = typeof(ModSprites).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidDataException("Embedded sprite resource '" + resourceName + "' was not found.");
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    // LoadImage replaces the 2 by 2 size with the PNG's own dimensions.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!texture.LoadImage(buffer.ToArray()))
                    {
                        UnityEngine.Object.Destroy(texture);
                        throw new InvalidDataException("Embedded sprite resource '" + resourceName + "' is not a valid PNG.");
                    }
                    // Cropping to visible pixels makes sprite.rect, the pivot and every later
                    // pixel scan ignore transparent margins.
                    if (!TryFindVisiblePixelBounds(texture.GetPixels32(), texture.width, texture.height, out RectInt visibleBounds))
                    {
                        UnityEngine.Object.Destroy(texture);
                        throw new InvalidDataException("Embedded sprite resource '" + resourceName + "' contains no visible pixels.");
                    }
                    // Point filtering keeps single pixels sharp, and clamping keeps edge pixels
                    // from sampling the opposite side.
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // Pivot at the centre of the cropped rect, 100 pixels per unit; a 60 by 80
                    // crop has sprite.pivot (30, 40) in pixels.
                    return Sprite.Create(texture,
                        new Rect(visibleBounds.x, visibleBounds.y, visibleBounds.width, visibleBounds.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
        }

        /// <summary>
        /// Finds the tightest box around pixels with alpha of at least 32; visible pixels spanning
        /// x 10 to 53 and y 0 to 63 give RectInt(10, 0, 44, 64).
        /// </summary>
        private static bool TryFindVisiblePixelBounds(Color32[] pixels, int width, int height, out RectInt bounds)
        {
            int left = width;
            int bottom = height;
            int right = -1;
            int top = -1;
            for (int y = 0; y < height; y++)
            {
                int rowIndex = y * width;
                for (int x = 0; x < width; x++)
                {
                    if (pixels[rowIndex + x].a < MinimumVisibleAlpha)
                    {
                        continue;
                    }
                    left = Math.Min(left, x);
                    bottom = Math.Min(bottom, y);
                    right = Math.Max(right, x);
                    top = Math.Max(top, y);
                }
            }
            // right stays -1 when no pixel is visible, which also covers a texture of zero size.
            if (right < left || top < bottom)
            {
                bounds = default(RectInt);
                return false;
            }
            bounds = new RectInt(left, bottom, right - left + 1, top - bottom + 1);
            return true;
        }

        /// <summary>
        /// Splits one row into runs of visible pixels with inclusive, sprite-local x ends. With
        /// width 12 and visible pixels at 2 to 5 and 9 to 11, the list becomes (2, 5) and (9, 11).
        /// The list is cleared first so callers can reuse it, and y is a texture row, not a sprite
        /// row.
        /// </summary>
        private static void FindRuns(Color32[] pixels, int textureWidth, int originX, int y, int width, List<AlphaRun> runs)
        {
            runs.Clear();
            int runStart = -1;
            int row = y * textureWidth + originX;
            for (int x = 0; x < width; x++)
            {
                bool visible = pixels[row + x].a >= MinimumVisibleAlpha;
                if (visible && runStart < 0)
                {
                    runStart = x;
                }
                else if (!visible && runStart >= 0)
                {
                    runs.Add(new AlphaRun(runStart, x - 1));
                    runStart = -1;
                }
            }
            // A run still open at the end of the row is closed at the last column.
            if (runStart >= 0)
            {
                runs.Add(new AlphaRun(runStart, width - 1));
            }
        }

        /// <summary>
        /// Start and End are both inclusive columns, so the run (4, 4) is one pixel wide.
        /// </summary>
        private readonly struct AlphaRun
        {
            internal AlphaRun(int start, int end)
            {
                Start = start;
                End = end;
            }

            internal int Start { get; }
            internal int End { get; }
        }

        /// <summary>
        /// Index range into the point list used by path simplification; neighbouring ranges share
        /// their split point.
        /// </summary>
        private readonly struct PathRange
        {
            internal PathRange(int start, int end)
            {
                Start = start;
                End = end;
            }

            internal int Start { get; }
            internal int End { get; }
        }

        /// <summary>
        /// Binary min-heap of pixel indices ordered by priority, stored in a list where the
        /// children of i sit at 2i + 1 and 2i + 2. The same pixel may be queued more than once, and
        /// TryFindPixelPath skips the stale copies. Dequeue needs a non-empty queue.
        /// </summary>
        private sealed class MinPriorityQueue
        {
            private readonly struct QueueEntry
            {
                internal QueueEntry(int pixel, float priority)
                {
                    Pixel = pixel;
                    Priority = priority;
                }

                internal int Pixel { get; }
                internal float Priority { get; }
            }

            private readonly List<QueueEntry> entries = new List<QueueEntry>();

            internal int Count => entries.Count;

            internal void Enqueue(int pixel, float priority)
            {
                int position = entries.Count;
                entries.Add(new QueueEntry(pixel, priority));
                // Sifts up by shifting larger parents down and writing the new entry once, at its
                // final slot.
                while (position > 0)
                {
                    int parent = (position - 1) / 2;
                    if (entries[parent].Priority <= priority)
                    {
                        break;
                    }
                    entries[position] = entries[parent];
                    position = parent;
                }
                entries[position] = new QueueEntry(pixel, priority);
            }

            internal int Dequeue()
            {
                int pixel = entries[0].Pixel;
                // The last entry is removed and then sifted down from the root to fill the hole
                // left by the dequeued minimum.
                QueueEntry last = entries[entries.Count - 1];
                entries.RemoveAt(entries.Count - 1);
                if (entries.Count == 0)
                {
                    return pixel;
                }

                int position = 0;
                while (true)
                {
                    int leftChild = position * 2 + 1;
                    if (leftChild >= entries.Count)
                    {
                        break;
                    }
                    int rightChild = leftChild + 1;
                    int smallest = rightChild < entries.Count && entries[rightChild].Priority < entries[leftChild].Priority
                        ? rightChild
                        : leftChild;
                    if (entries[smallest].Priority >= last.Priority)
                    {
                        break;
                    }
                    entries[position] = entries[smallest];
                    position = smallest;
                }
                entries[position] = last;
                return pixel;
            }
        }

        /// <summary>
        /// Scans the whole mask for the opaque pixel whose centre is nearest the point, which is
        /// given in mask coordinates; returns -1 when the mask has no opaque pixel. Ties keep the
        /// first pixel met, with rows scanned upward from the bottom and each row left to right.
        /// </summary>
        private static int FindNearestOpaquePixel(bool[] opaque, int width, int height, Vector2 point)
        {
            int bestPixel = -1;
            float bestDistance = float.PositiveInfinity;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pixel = y * width + x;
                    if (!opaque[pixel])
                    {
                        continue;
                    }
                    float distance = (new Vector2(x + 0.5f, y + 0.5f) - point).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestPixel = pixel;
                        bestDistance = distance;
                    }
                }
            }
            return bestPixel;
        }

        /// <summary>
        /// A* search over opaque pixels with 8-neighbour steps that cost 1 straight and √2
        /// diagonally, guided by the straight-line distance to end. That estimate never exceeds the
        /// true cost, so the route is shortest when end is first dequeued. path runs from start to
        /// end inclusive, and start equal to end yields a one-pixel path. Returns false when end
        /// cannot be reached.
        /// </summary>
        private static bool TryFindPixelPath(bool[] opaque, int width, int height, int start, int end, out List<int> path)
        {
            path = null;
            float[] distances = new float[opaque.Length];
            int[] previous = new int[opaque.Length];
            bool[] finalized = new bool[opaque.Length];
            for (int i = 0; i < distances.Length; i++)
            {
                distances[i] = float.PositiveInfinity;
                previous[i] = -1;
            }
            MinPriorityQueue queue = new MinPriorityQueue();
            distances[start] = 0f;
            queue.Enqueue(start, PixelDistance(start, end, width));

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                // When a shorter route was found, the older queue copy is skipped here instead of
                // being removed from the heap.
                if (finalized[current])
                {
                    continue;
                }
                if (current == end)
                {
                    path = new List<int>();
                    // Follows previous links back from end; only start has no predecessor, so the
                    // walk stops there and the list is reversed.
                    for (int pixel = end; pixel >= 0; pixel = previous[pixel])
                    {
                        path.Add(pixel);
                        if (pixel == start)
                        {
                            path.Reverse();
                            return true;
                        }
                    }
                    return false;
                }

                finalized[current] = true;
                int x = current % width;
                int y = current / width;
                for (int deltaY = -1; deltaY <= 1; deltaY++)
                {
                    int neighborY = y + deltaY;
                    if (neighborY < 0 || neighborY >= height)
                    {
                        continue;
                    }
                    for (int deltaX = -1; deltaX <= 1; deltaX++)
                    {
                        if (deltaX == 0 && deltaY == 0)
                        {
                            continue;
                        }
                        int neighborX = x + deltaX;
                        if (neighborX < 0 || neighborX >= width)
                        {
                            continue;
                        }
                        int neighbor = neighborY * width + neighborX;
                        if (!opaque[neighbor] || finalized[neighbor])
                        {
                            continue;
                        }
                        // Diagonal steps are allowed even when both orthogonal neighbours are
                        // transparent, so the route can pass between pixels that touch only at
                        // corners.
                        float stepLength = deltaX != 0 && deltaY != 0 ? Mathf.Sqrt(2f) : 1f;
                        float tentative = distances[current] + stepLength;
                        if (tentative >= distances[neighbor])
                        {
                            continue;
                        }
                        distances[neighbor] = tentative;
                        previous[neighbor] = current;
                        // Priority is the cost so far plus the remaining straight-line distance,
                        // the A* estimate.
                        queue.Enqueue(neighbor, tentative + PixelDistance(neighbor, end, width));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Euclidean distance between two mask pixels; with width 10, pixel 3 at (3, 0) and pixel
        /// 47 at (7, 4) are √32 ≈ 5.66 apart.
        /// </summary>
        private static float PixelDistance(int first, int second, int width)
        {
            int firstX = first % width;
            int firstY = first / width;
            int secondX = second % width;
            int secondY = second / width;
            int deltaX = firstX - secondX;
            int deltaY = firstY - secondY;
            return Mathf.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        /// <summary>
        /// Ramer-Douglas-Peucker simplification without recursion: a range keeps its farthest inner
        /// point if that point lies more than tolerance from the chord, and both halves are then
        /// checked again. Endpoints always stay. For (0, 0), (1, 0.5), (2, 0) with tolerance 1, the
        /// middle point is 0.5 away and is dropped.
        /// </summary>
        private static Vector2[] SimplifyPath(List<Vector2> points, float tolerance)
        {
            if (points.Count <= 2)
            {
                return points.ToArray();
            }
            bool[] keep = new bool[points.Count];
            keep[0] = true;
            keep[points.Count - 1] = true;
            Stack<PathRange> ranges = new Stack<PathRange>();
            ranges.Push(new PathRange(0, points.Count - 1));
            float squaredTolerance = tolerance * tolerance;

            while (ranges.Count > 0)
            {
                PathRange range = ranges.Pop();
                // Starting at the squared tolerance means only points strictly farther than
                // tolerance are kept.
                float farthestDistance = squaredTolerance;
                int farthestPoint = -1;
                for (int pointIndex = range.Start + 1; pointIndex < range.End; pointIndex++)
                {
                    float distance = DistanceToSegmentSquared(points[pointIndex], points[range.Start], points[range.End]);
                    if (distance > farthestDistance)
                    {
                        farthestDistance = distance;
                        farthestPoint = pointIndex;
                    }
                }
                if (farthestPoint < 0)
                {
                    continue;
                }
                keep[farthestPoint] = true;
                ranges.Push(new PathRange(range.Start, farthestPoint));
                ranges.Push(new PathRange(farthestPoint, range.End));
            }

            List<Vector2> simplified = new List<Vector2>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keep[i])
                {
                    simplified.Add(points[i]);
                }
            }
            return simplified.ToArray();
        }

        /// <summary>
        /// Squared distance to the nearest point of the segment, found by clamping the projection
        /// to 0..1. Point (1, 1) and segment (0, 0)-(2, 0) give amount 0.5, nearest point (1, 0)
        /// and result 1; a zero-length segment falls back to the distance to start.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            float segmentLength = segment.sqrMagnitude;
            if (segmentLength <= Mathf.Epsilon)
            {
                return (point - start).sqrMagnitude;
            }
            float amount = Mathf.Clamp01(Vector2.Dot(point - start, segment) / segmentLength);
            return (point - (start + segment * amount)).sqrMagnitude;
        }

        /// <summary>
        /// Confirms a run pair on the three rows below y. Each of those rows needs one run whose
        /// centre lies within tolerance of the left run's centre and one within tolerance of the
        /// right run's, and the gap between these two must still reach minimumGap. A pair on rows 0
        /// to 2 fails because the test would leave the sprite. runs is a scratch list owned by the
        /// caller.
        /// </summary>
        private static bool IsStablePair(Color32[] pixels, int textureWidth, int originX, int originY, int spriteWidth, int y, int spriteHeight, AlphaRun left, AlphaRun right, int minimumGap, float tolerance, List<AlphaRun> runs)
        {
            float leftCenter = (left.Start + left.End) * 0.5f;
            float rightCenter = (right.Start + right.End) * 0.5f;
            for (int step = 1; step <= 3; step++)
            {
                int testedY = y - step;
                if (testedY < 0 || testedY >= spriteHeight)
                {
                    return false;
                }
                FindRuns(pixels, textureWidth, originX, originY + testedY, spriteWidth, runs);
                bool foundLeft = false;
                bool foundRight = false;
                AlphaRun matchingLeft = default(AlphaRun);
                AlphaRun matchingRight = default(AlphaRun);
                foreach (AlphaRun run in runs)
                {
                    float center = (run.Start + run.End) * 0.5f;
                    // When several runs fall within tolerance, the last one in the row wins, and
                    // one run can match both sides if the two centres are close.
                    if (Mathf.Abs(center - leftCenter) <= tolerance)
                    {
                        matchingLeft = run;
                        foundLeft = true;
                    }
                    if (Mathf.Abs(center - rightCenter) <= tolerance)
                    {
                        matchingRight = run;
                        foundRight = true;
                    }
                }
                if (!foundLeft || !foundRight || matchingRight.Start - matchingLeft.End - 1 < minimumGap)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The texture is destroyed along with the sprite because each sprite from LoadSprite has
        /// its own texture; Unity's Destroy takes effect after the current frame's update, and a
        /// null or already destroyed sprite is skipped.
        /// </summary>
        private static void DestroySprite(Sprite sprite)
        {
            if (!sprite)
            {
                return;
            }
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
    }
}
