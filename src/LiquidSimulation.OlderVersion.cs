using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Drop state lives in parallel arrays indexed by slot, while liquid contents live in two
    /// linked-list pools (units holding components) that each drop points into through a head and
    /// tail unit, so moving a drop between slots only copies two integers for its liquid.
    /// </summary>
    internal sealed class LiquidSimulation
    {
        /// <summary>
        /// Hard cap shared by the slot arrays, the liquid-unit pool and totalLiquidUnits; AddDrop
        /// never lets totalLiquidUnits pass it, and each unit of volume uses one pooled unit, so
        /// the unit pool of the same size matches the largest total volume allowed.
        /// </summary>
        private const int MaximumDrops = 20000;

        /// <summary>
        /// Index 0 and 1 are the two containers; containerAssignments and dropSizeZoneAssignments
        /// store index + 1, with 0 meaning no container.
        /// </summary>
        private readonly ContainerShape[] containers;
        /// <summary>
        /// Scratch flags rewritten for every drop inside EnforceContainerAssignments; a true entry
        /// means that drop is crossing or touching that container's opening this step, which
        /// suspends side enforcement against that container for the drop.
        /// </summary>
        private readonly bool[] openingTransitions;
        /// <summary>
        /// Aggregate volume (units per drop) used inside each container's size zone, from
        /// GetDropSizeForCapacity: one unit plus one per full 500 ml of capacity, so a 1200 ml
        /// container uses drops of 3.
        /// </summary>
        private readonly int[] containerDropSizes;
        /// <summary>
        /// Units assigned to each container right after seeding, captured at the end of the
        /// constructor for GetInitialContainerDropCount.
        /// </summary>
        private readonly int[] initialContainerDropCounts;
        /// <summary>
        /// Per-container profile entries; a null composition becomes an empty array, which gives
        /// that container zero spawn weight.
        /// </summary>
        private readonly LiquidProfileEntry[][] liquidProfiles;
        /// <summary>
        /// Maps each profile entry to its global liquid type index; entries with the same liquid id
        /// in either container share one type.
        /// </summary>
        private readonly int[][] liquidProfileTypeIndices;
        /// <summary>
        /// Entry indices of each profile sorted by descending density, so seeding consumes the
        /// densest liquid first; equal densities keep declared order.
        /// </summary>
        private readonly int[][] liquidProfileOrders;
        /// <summary>
        /// Read position in liquidProfileOrders while seeding; it survives across drops and only
        /// moves forward past exhausted entries, so each container's profile is consumed once from
        /// densest to lightest.
        /// </summary>
        private readonly int[] liquidProfileCursors;
        /// <summary>
        /// Upper bound on distinct liquid types (the total entry count of both profiles) and the
        /// stride of every flat per-container type array, which stores container c, type t at c *
        /// liquidTypeCapacity + t.
        /// </summary>
        private readonly int liquidTypeCapacity;
        private readonly string[] liquidIds;
        /// <summary>
        /// RGB from the first profile entry that introduced the type, alpha from
        /// LiquidTransparencyCatalog or 1 when the id is unknown there.
        /// </summary>
        private readonly Vector4[] liquidTypeColors;
        /// <summary>
        /// Density from LiquidDensityCatalog, or 1 when the catalog has no entry; only compared and
        /// averaged, never converted to physical units.
        /// </summary>
        private readonly float[] liquidTypeDensities;
        /// <summary>
        /// Amount of each type actually placed into seeded drops, per container, using the
        /// liquidTypeCapacity stride.
        /// </summary>
        private readonly float[] initialSimulatedLiquidAmounts;
        /// <summary>
        /// Liquid left to seed for each profile entry; container 1's entries start after container
        /// 0's, at offset liquidProfiles[0].Length.
        /// </summary>
        private readonly float[] remainingProfileAmounts;
        /// <summary>
        /// Seeding budget per container: the profile total capped at the rounded initial unit
        /// count, so the last unit of a fractional amount holds less than 1.
        /// </summary>
        private readonly float[] remainingSimulatedAmounts;
        /// <summary>
        /// Total spawn weight for three zones: container 0, container 1, and the combined zone used
        /// for drops spawned outside both containers or into a container with no liquid.
        /// </summary>
        private readonly float[] spawnWeightTotals;
        /// <summary>
        /// Cumulative weights per zone, three blocks of liquidTypeCapacity entries each;
        /// SelectSpawnLiquidType binary-searches one block.
        /// </summary>
        private readonly float[] spawnWeightPrefixes;
        /// <summary>
        /// Piston height per container in container-local space; NaN means no piston, which
        /// EnforceContainerAssignments checks before clamping.
        /// </summary>
        private readonly float[] syringePistonLocalY = { float.NaN, float.NaN };
        private int liquidTypeCount;
        /// <summary>
        /// Component pool: each component is one (liquid type, amount) pair chained through
        /// componentNext; the components of one unit together hold at most one unit of liquid.
        /// </summary>
        private int[] componentTypeIndices;
        private float[] componentAmounts;
        private int[] componentNext;
        /// <summary>
        /// Heads of the free lists threaded through unitNext and componentNext; -1 means that pool
        /// is empty.
        /// </summary>
        private int freeUnitHead;
        private int freeComponentHead;
        /// <summary>
        /// Container capacity per extra unit of aggregate size, see GetDropSizeForCapacity.
        /// </summary>
        private const int MillilitersPerDropTier = 500;
        /// <summary>
        /// Largest aggregate volume; volumes are stored as bytes, and pendingMergeIndices is sized
        /// to hold one full merge of this many singles.
        /// </summary>
        private const int MaximumDropVolume = 40;
        internal const float DefaultDropRadius = 8.841675f;
        /// <summary>
        /// Radius slider range in tenths: 40 to 160 matches the 4 to 16 clamp in SetDropRadius, and
        /// the default 95 equals the 9.5 the constructor applies.
        /// </summary>
        internal const int MinimumDropRadiusTenths = 40;
        internal const int MaximumDropRadiusTenths = 160;
        internal const int DefaultDropRadiusTenths = 95;
        /// <summary>
        /// Per-drop parallel arrays: slot i is live while i &lt; count. Slots move, because
        /// RemoveOffscreenDrops fills a removed slot with the last drop and BuildSpatialGrid and
        /// NormalizeDropSizes rewrite the order, so only dropIds follow one drop across steps.
        /// </summary>
        private Vector2[] positions = new Vector2[MaximumDrops];
        /// <summary>
        /// Position at the start of the current Step; Step derives velocity from the change, and
        /// EnforceContainerAssignments uses the pair as the swept path for zone and opening
        /// crossings.
        /// </summary>
        private Vector2[] previousPositions = new Vector2[MaximumDrops];
        private Vector2[] velocities = new Vector2[MaximumDrops];
        /// <summary>
        /// True when UpdateOutsideDropFastPath proved the drop cannot reach a container this step;
        /// such drops skip pair collisions and assignment checks.
        /// </summary>
        private bool[] fastOutsideDrops = new bool[MaximumDrops];
        /// <summary>
        /// Seconds a single drop must still wait after entering a merge zone before
        /// NormalizeDropSizes may merge it.
        /// </summary>
        private float[] mergeDelayRemaining = new float[MaximumDrops];
        /// <summary>
        /// Increasing id; NormalizeDropSizes gives every merged or split output drop a fresh id.
        /// </summary>
        private int[] dropIds = new int[MaximumDrops];
        /// <summary>
        /// Units in the drop, 1 to MaximumDropVolume; the drop's radius grows with the square root
        /// of this.
        /// </summary>
        private byte[] dropVolumes = new byte[MaximumDrops];
        private byte[] containerAssignments = new byte[MaximumDrops];
        /// <summary>
        /// Which container's size zone the drop is in (index + 1), or 0; it selects the target
        /// volume in NormalizeDropSizes.
        /// </summary>
        private byte[] dropSizeZoneAssignments = new byte[MaximumDrops];
        /// <summary>
        /// Amount-weighted average of the drop's liquid colors, recomputed whenever the drop's
        /// units are created, split or merged.
        /// </summary>
        private Vector4[] dropColors = new Vector4[MaximumDrops];
        /// <summary>
        /// Swap animation path: xy is where the drop visually starts and zw its destination; it is
        /// only read while densitySwapProgress is at least 0.
        /// </summary>
        private Vector4[] densitySwapPaths = new Vector4[MaximumDrops];
        /// <summary>
        /// -1 when idle, otherwise 0 to 1 through a density swap lasting DensitySwapDuration
        /// seconds.
        /// </summary>
        private float[] densitySwapProgress = new float[MaximumDrops];
        /// <summary>
        /// Pairs chosen by TryStartDensitySwaps are applied only after the scan finishes, so every
        /// candidate in one scan is tested against unswapped positions.
        /// </summary>
        private readonly int[] pendingDensitySwapFirstDrops = new int[96];
        private readonly int[] pendingDensitySwapSecondDrops = new int[96];
        /// <summary>
        /// First and last unit of each drop's unit list; a single has head equal to tail, and -1
        /// marks an empty drop.
        /// </summary>
        private int[] dropUnitHeads = new int[MaximumDrops];
        private int[] dropUnitTails = new int[MaximumDrops];
        /// <summary>
        /// Back buffers written by ReorderParticlesByCell and NormalizeDropSizes and then exchanged
        /// with the live arrays by SwapBuffers, so reordering allocates nothing.
        /// </summary>
        private Vector2[] reorderedPositions = new Vector2[MaximumDrops];
        private Vector2[] reorderedPreviousPositions = new Vector2[MaximumDrops];
        private Vector2[] reorderedVelocities = new Vector2[MaximumDrops];
        private bool[] reorderedFastOutsideDrops = new bool[MaximumDrops];
        private float[] reorderedMergeDelayRemaining = new float[MaximumDrops];
        private int[] reorderedDropIds = new int[MaximumDrops];
        private byte[] reorderedDropVolumes = new byte[MaximumDrops];
        private byte[] reorderedContainerAssignments = new byte[MaximumDrops];
        private byte[] reorderedDropSizeZoneAssignments = new byte[MaximumDrops];
        private Vector4[] reorderedDropColors = new Vector4[MaximumDrops];
        private Vector4[] reorderedDensitySwapPaths = new Vector4[MaximumDrops];
        private float[] reorderedDensitySwapProgress = new float[MaximumDrops];
        private int[] reorderedDropUnitHeads = new int[MaximumDrops];
        private int[] reorderedDropUnitTails = new int[MaximumDrops];
        /// <summary>
        /// Unit pool: unitNext links units within one drop or within the free list, and
        /// unitComponentHeads and unitComponentTails hold each unit's component chain.
        /// </summary>
        private int[] unitNext = new int[MaximumDrops];
        private int[] unitComponentHeads = new int[MaximumDrops];
        private int[] unitComponentTails = new int[MaximumDrops];
        /// <summary>
        /// Bounds of the parent RectTransform expressed in root space, fixed at construction; they
        /// size the spatial grid and density textures and define offscreen removal.
        /// </summary>
        private readonly float minimumScreenX;
        private readonly float maximumScreenX;
        private readonly float minimumScreenY;
        private readonly float maximumScreenY;
        /// <summary>
        /// Single-unit drop radius; starts at DefaultDropRadius and is replaced by the
        /// constructor's SetDropRadius call.
        /// </summary>
        private float dropRadius = DefaultDropRadius;
        internal const int MinimumPackingTenths = 120;
        internal const int MaximumPackingTenths = 220;
        internal const int DefaultPackingTenths = 185;
        /// <summary>
        /// Spacing multiplier for seeding and spawn lattices, clamped to 1.2 to 2.2 by
        /// SetInitialPacking; a lattice step is the relevant radius times this.
        /// </summary>
        private float initialPacking = DefaultPackingTenths / 100f;
        /// <summary>
        /// Uniform grid over the screen bounds with cells one single-drop diameter wide, refilled
        /// from scratch by every BuildSpatialGrid.
        /// </summary>
        private int gridColumns;
        private int gridRows;
        /// <summary>
        /// Per-cell totals and non-fast counts; cellOffsets is a prefix sum with one extra end
        /// entry, so after reordering cell c owns slots cellOffsets[c] up to cellOffsets[c + 1].
        /// </summary>
        private int[] cellCounts;
        private int[] cellActiveDropCounts;
        private int[] cellOffsets;
        /// <summary>
        /// Write cursors used while bucketing: non-fast drops fill each cell from its start, fast
        /// drops fill from just after the cell's non-fast block.
        /// </summary>
        private int[] cellWriteOffsets;
        private int[] cellSafeWriteOffsets;
        private int[] cellParticleIndices;
        /// <summary>
        /// Indices of non-empty cells, so pair resolution never visits empty cells.
        /// </summary>
        private int[] activeCells;
        private int activeCellCount;
        /// <summary>
        /// Drops not on the outside fast path this step; when 0, Step skips every collision and
        /// velocity pass.
        /// </summary>
        private int activeDropCount;
        /// <summary>
        /// Set when some unassigned drop has volume above 1, so Step can still split it when no
        /// collision pass runs NormalizeDropSizes.
        /// </summary>
        private bool hasUnassignedAggregate;
        private float cellSize;
        private float dropCollisionDistance;
        private float dropCollisionDistanceSquared;
        /// <summary>
        /// Live drop slots; totalLiquidUnits instead sums their volumes.
        /// </summary>
        private int count;
        private int totalLiquidUnits;
        private int nextDropId = 1;
        internal const int MinimumDropCollisionPasses = 2;
        internal const int MaximumDropCollisionPasses = 6;
        internal const int DefaultDropCollisionPasses = 6;
        /// <summary>
        /// Starts at the minimum until SetDropCollisionPasses is called.
        /// </summary>
        private int dropCollisionPasses = MinimumDropCollisionPasses;
        /// <summary>
        /// Density texture resolution of one pixel per two root units, clamped per side in
        /// CreateGraphics.
        /// </summary>
        private const float DensityTexturePixelsPerUnit = 0.5f;
        private const int MaximumDensityTextureDimension = 1024;
        /// <summary>
        /// Peak per-drop contribution before falloff: a resting drop's center pixel adds 1.2 * 255
        /// = 306, which the threshold channel caps at 255.
        /// </summary>
        private const float DensityContribution = 1.2f;
        /// <summary>
        /// Speed at which a drop's rendered tail reaches its full 2.5 radii.
        /// </summary>
        private const float TailSpeedForMaximumLength = 600f;
        /// <summary>
        /// Velocity magnitude that maps to the ends of the 0 to 255 green and blue channels.
        /// </summary>
        private const float MaximumEncodedVelocity = 800f;
        private int densityTextureWidth;
        private int densityTextureHeight;
        private int densityUploadTextureWidth;
        private int densityUploadTextureHeight;
        private int densityComputePixelCount;
        private Texture2D densityTexture;
        private RenderTexture densityRenderTexture;
        private Texture2D densityColorTexture;
        private RenderTexture densityColorRenderTexture;
        private Texture2D densityUploadTexture;
        private Color32[] densityPixels;
        private Color32[] densityUploadPixels;
        private Vector3[] densityVelocityFields;
        private Vector4[] densityWeightedColors;
        private Color32[] densityColorPixels;
        private Vector4[] computeDropData;
        private float[] computeDropRadii;
        private Vector4[] computeDropColors;
        private float[] computeDropOpacities;
        private int[] activeDensityPixelIndices;
        private int activeDensityPixelCount;
        /// <summary>
        /// Slots drawn by each LiquidDropGraphic; CreateGraphics makes ceil(20000 / 4096) = 5 of
        /// them.
        /// </summary>
        private const int DropsPerGraphic = 4096;
        private int clearAccumulationKernel;
        private int rasterizeDropsKernel;
        private int resolveDensityKernel;
        private ComputeBuffer densityAccumulationBuffer;
        private ComputeBuffer colorAccumulationBuffer;
        private ComputeBuffer computeDropDataBuffer;
        private ComputeBuffer computeDropRadiusBuffer;
        private ComputeBuffer computeDropColorBuffer;
        private ComputeBuffer computeDropOpacityBuffer;
        private ComputeBuffer computeDropSwapPathBuffer;
        private ComputeShader densityComputeShader;
        private bool supportsPartialTextureCopy;
        /// <summary>
        /// True when the compute shader, device support and both render textures all succeeded;
        /// otherwise the CPU splatting path runs.
        /// </summary>
        private bool useComputeRendering;
        /// <summary>
        /// Spawns owed but not yet made; whole spawns are made and the fraction carries to the next
        /// Tick.
        /// </summary>
        private float spawnAccumulator;
        /// <summary>
        /// Spawn calls per second while spawning is requested.
        /// </summary>
        private const float SpawnRate = 1000f;
        private const float MergeDelaySeconds = 2f;
        private const float Gravity = 420f;
        private const float GravityMultiplier = 2f;
        /// <summary>
        /// Physics step length; Tick runs at most three per call.
        /// </summary>
        private const float FixedStep = 1f / 30f;
        private const float DensitySwapDuration = 1f;
        private const float DensitySwapMaximumSpeed = 8f;
        /// <summary>
        /// Round-robin start for TryStartDensitySwaps, wrapped to count at each call because count
        /// changes between calls.
        /// </summary>
        private int densitySwapScanCursor;
        /// <summary>
        /// Number of drops with densitySwapProgress &gt;= 0; while it is 0, removals and reorders
        /// skip copying swap paths.
        /// </summary>
        private int activeDensitySwapCount;
        /// <summary>
        /// Margin by which a neighbor's density must exceed the drop's own density to qualify for a
        /// swap.
        /// </summary>
        private const float DensitySwapComparisonTolerance = 0.005f;
        /// <summary>
        /// Drops examined per call of TryStartDensitySwaps.
        /// </summary>
        private const int DensitySwapCandidateBudget = 96;
        private const int MaximumDensitySwapPairsPerFrame = 2;
        /// <summary>
        /// Unfrozen Tick time accumulated up to VelocityRampDuration; drives the start-up velocity
        /// scaling in Step.
        /// </summary>
        private float velocityRampElapsed;
        private const float VelocityRampDuration = 2f;
        /// <summary>
        /// Extra padding, in single-drop radii, added around container bounds when proving the
        /// outside fast path.
        /// </summary>
        private const float OutsideDropExtraBoundsPadding = 1f;
        internal const int MinimumCollisionCorrectionPercent = 25;
        internal const int MaximumCollisionCorrectionPercent = 100;
        internal const int DefaultCollisionCorrectionPercent = 100;
        internal const int MinimumVelocityContactMarginTenths = 0;
        internal const int MaximumVelocityContactMarginTenths = 20;
        internal const int DefaultVelocityContactMarginTenths = 5;
        /// <summary>
        /// Fraction of each overlap removed per collision pass, 0.25 to 1.
        /// </summary>
        private float collisionCorrectionStrength = DefaultCollisionCorrectionPercent / 100f;
        /// <summary>
        /// Extra distance beyond touching at which velocity constraints still act, 0 to 2 units.
        /// </summary>
        private float velocityContactMargin = DefaultVelocityContactMarginTenths / 10f;
        private float velocityContactDistanceSquared;
        private bool surfaceShaderEnabled;
        private LiquidSurfaceGraphic surfaceGraphic;
        private bool simulationFrozen;
        private readonly RectTransform root;
        private readonly System.Collections.Generic.List<LiquidDropGraphic> individualDropGraphics =
            new System.Collections.Generic.List<LiquidDropGraphic>();
        /// <summary>
        /// Unstepped time, capped in Tick so no call owes more than three fixed steps.
        /// </summary>
        private float simulationTime;
        private bool graphicsDirty = true;
        private float diagnosticTimer;
        /// <summary>
        /// Id of the last drop placed by the first SeedContainer call that placed anything.
        /// </summary>
        private int topSeededDropId;
        private long assignmentCorrections;
        private int offscreenDeleted;
        private int offscreenDeletedThisInterval;
        private int offscreenUnitsDeletedThisInterval;
        private int offscreenSamplesThisInterval;
        private int mergedAggregatesThisInterval;
        private int splitAggregatesThisInterval;
        private int largestSplitBatchThisInterval;
        /// <summary>
        /// Singles collected for one merge in NormalizeDropSizes; the count restarts for each zone.
        /// </summary>
        private readonly int[] pendingMergeIndices = new int[MaximumDropVolume];
        private float densitySwapDiagnosticsTimer;
        private int densitySwapScansSinceDiagnostic;
        private int densitySwapCandidatesSinceDiagnostic;
        private int densitySwapUnqualifiedSinceDiagnostic;
        private int densitySwapEligibleSinceDiagnostic;
        private int densitySwapOutsideContainerSinceDiagnostic;
        private int densitySwapTooFastSinceDiagnostic;
        private int densitySwapNoHigherDensitySinceDiagnostic;
        private int densitySwapStartedSinceDiagnostic;
        private int densitySwapCompletedSinceDiagnostic;

        // Both containers run one seeded stream per simulation; no
        // hardware/system entropy is mixed in.
        private uint randomState = 0xa341316c;

        /// <summary>
        /// Order matters here: profiles and node pools must exist before seeding, screen bounds
        /// before SetDropRadius builds the grid, and containers plus drop sizes before
        /// SeedContainer. Throws when the root has no RectTransform parent, when a profile entry is
        /// invalid, or when a container's profile total differs from its reported amount by more
        /// than 0.01 ml.
        /// </summary>
        internal LiquidSimulation(
            RectTransform root,
            RectTransform firstContainer,
            Vector2[] firstOutline,
            Vector2[][] firstInteriorWalls,
            float firstCapacity,
            RectTransform secondContainer,
            Vector2[] secondOutline,
            Vector2[][] secondInteriorWalls,
            float secondCapacity,
            float firstAmount,
            float secondAmount,
            LiquidProfileEntry[] firstLiquidComposition,
            LiquidProfileEntry[] secondLiquidComposition,
            float initialPacking = 1.75f)
        {
            this.root = root;
            liquidProfiles = new[]
            {
                firstLiquidComposition ?? System.Array.Empty<LiquidProfileEntry>(),
                secondLiquidComposition ?? System.Array.Empty<LiquidProfileEntry>()
            };
            // Each entry can introduce at most one new type, so the sum of entry counts bounds the
            // number of distinct types.
            liquidTypeCapacity = liquidProfiles[0].Length + liquidProfiles[1].Length;
            liquidProfileTypeIndices = new[]
            {
                new int[liquidProfiles[0].Length],
                new int[liquidProfiles[1].Length]
            };
            liquidProfileOrders = new[]
            {
                new int[liquidProfiles[0].Length],
                new int[liquidProfiles[1].Length]
            };
            liquidProfileCursors = new int[2];
            int totalProfileEntries = liquidProfiles[0].Length + liquidProfiles[1].Length;
            liquidIds = new string[liquidTypeCapacity];
            liquidTypeColors = new Vector4[liquidTypeCapacity];
            liquidTypeDensities = new float[liquidTypeCapacity];
            // Two blocks, one per container.
            initialSimulatedLiquidAmounts = new float[2 * liquidTypeCapacity];
            remainingProfileAmounts = new float[totalProfileEntries];
            // Three zones: container 0, container 1 and the combined outside zone.
            spawnWeightTotals = new float[3];
            spawnWeightPrefixes = new float[3 * liquidTypeCapacity];
            // One component per unit, plus one extra per profile entry, because while filling a
            // unit seeding only starts another component after the previous entry ran out, and
            // spawned units hold a single component each.
            componentTypeIndices = new int[MaximumDrops + totalProfileEntries];
            componentAmounts = new float[componentTypeIndices.Length];
            componentNext = new int[componentTypeIndices.Length];
            remainingSimulatedAmounts = new float[2];
            // Builds type tables, density order and spawn weights, all of which seeding below
            // reads.
            InitializeLiquidProfiles(firstAmount, secondAmount);
            // Threads every unit and component slot into its free list before any drop allocates.
            InitializeLiquidNodePools();

            // The screen bounds, spatial grid and textures all derive from this parent's
            // rectangle.
            RectTransform parent = root.parent as RectTransform;
            if (!parent)
            {
                throw new System.InvalidOperationException(
                    "The liquid simulation root must be parented to a RectTransform.");
            }

            // Maps the parent's four world corners into root space and keeps their extremes, so a
            // rotated or scaled parent still yields an axis-aligned box.
            Vector3[] parentCorners = new Vector3[4];
            parent.GetWorldCorners(parentCorners);
            Vector3 parentMinimum = root.InverseTransformPoint(parentCorners[0]);
            minimumScreenX = parentMinimum.x;
            maximumScreenX = parentMinimum.x;
            minimumScreenY = parentMinimum.y;
            maximumScreenY = parentMinimum.y;
            for (int corner = 1; corner < parentCorners.Length; corner++)
            {
                Vector3 point = root.InverseTransformPoint(parentCorners[corner]);
                minimumScreenX = Mathf.Min(minimumScreenX, point.x);
                maximumScreenX = Mathf.Max(maximumScreenX, point.x);
                minimumScreenY = Mathf.Min(minimumScreenY, point.y);
                maximumScreenY = Mathf.Max(maximumScreenY, point.y);
            }

            // DefaultDropRadius differs from 9.5 by more than SetDropRadius's 0.001 tolerance, so
            // this call runs and builds the contact distances and spatial grid; containers is
            // still null, so it skips the container refresh.
            SetDropRadius(9.5f);
            // Clamped to 1.2 to 2.2; the default argument 1.75 lies inside that range.
            SetInitialPacking(initialPacking);

            containers = new[]
            {
                new ContainerShape(root, firstContainer, firstOutline, firstInteriorWalls),
                new ContainerShape(root, secondContainer, secondOutline, secondInteriorWalls)
            };
            // SetDropRadius ran before the containers existed, so they get its largest aggregate
            // radius here.
            foreach (ContainerShape container in containers)
            {
                container.SetMaximumDropRadius(dropRadius * 6.3245554f);
                container.RefreshBoundaries();
            }
            openingTransitions = new bool[containers.Length];
            // Computed before seeding because SeedContainer and AddDrop size drops with
            // GetContainerDropSize.
            containerDropSizes = new[]
            {
                GetDropSizeForCapacity(firstCapacity),
                GetDropSizeForCapacity(secondCapacity)
            };
            // Screen-sized textures and graphics exist before any drop does; seeding marks
            // graphics dirty, so the first Tick draws the seeded drops.
            CreateGraphics();
            // Each container seeds from its own profile; GetInitialDropCount turns the amount in
            // ml into whole units, capped at MaximumDrops, which SeedContainer groups into drops
            // of the container's size.
            SeedContainer(containers[0], GetInitialDropCount(firstAmount));
            SeedContainer(containers[1], GetInitialDropCount(secondAmount));
            // Measured after seeding, so it reports the units that actually fit the outline, which
            // can be fewer than requested.
            initialContainerDropCounts = new[]
            {
                GetContainerDropCount(0),
                GetContainerDropCount(1)
            };
        }

        /// <summary>
        /// Total liquid units, not slots: an aggregate of volume 4 counts as 4.
        /// </summary>
        internal int Count => totalLiquidUnits;
        internal int LiquidTypeCount => liquidTypeCount;
        internal int LiquidTypeBufferLength => liquidTypeCapacity;

        /// <summary>
        /// Valid indices run from 0 to LiquidTypeCount - 1; the unsigned cast also rejects
        /// negatives.
        /// </summary>
        internal string GetLiquidId(int typeIndex)
        {
            if ((uint)typeIndex >= (uint)liquidTypeCount)
            {
                throw new System.ArgumentOutOfRangeException(nameof(typeIndex));
            }
            return liquidIds[typeIndex];
        }

        /// <summary>
        /// The buffer must hold 2 * LiquidTypeBufferLength floats; container c's amount of type t
        /// lands at c * LiquidTypeBufferLength + t.
        /// </summary>
        internal void GetInitialSimulatedLiquidAmounts(float[] amounts)
        {
            CopyLiquidAmounts(initialSimulatedLiquidAmounts, amounts);
        }

        /// <summary>
        /// Measures by geometry, not assignment: a drop counts toward the container whose outline
        /// contains its center, its assignment breaks ties only where both outlines contain it, and
        /// drops outside both are left out. Amounts are summed per type into the same layout as
        /// GetInitialSimulatedLiquidAmounts; entries past the first 2 * liquidTypeCapacity are left
        /// as they were.
        /// </summary>
        internal void GetFinalSimulatedLiquidAmounts(float[] amounts)
        {
            if (amounts == null || amounts.Length < initialSimulatedLiquidAmounts.Length)
            {
                throw new System.ArgumentException(
                    "The liquid amount buffer is too small.", nameof(amounts));
            }
            System.Array.Clear(amounts, 0, initialSimulatedLiquidAmounts.Length);
            for (int drop = 0; drop < count; drop++)
            {
                Vector2 position = positions[drop];
                bool insideFirstContainer = containers[0].Contains(position);
                bool insideSecondContainer = containers[1].Contains(position);
                // Overlap case: assignment 2 picks container 1, anything else picks container 0.
                int containerIndex = insideFirstContainer && insideSecondContainer
                    ? (containerAssignments[drop] == 2 ? 1 : 0)
                    : insideFirstContainer ? 0
                    : insideSecondContainer ? 1
                    : -1;
                if (containerIndex < 0)
                {
                    continue;
                }
                int baseIndex = containerIndex * liquidTypeCapacity;
                // Walks the drop's unit list and each unit's component list, adding every
                // component amount to its type's slot.
                int unit = dropUnitHeads[drop];
                while (unit >= 0)
                {
                    int component = unitComponentHeads[unit];
                    while (component >= 0)
                    {
                        amounts[baseIndex + componentTypeIndices[component]] +=
                            componentAmounts[component];
                        component = componentNext[component];
                    }
                    unit = unitNext[unit];
                }
            }
        }

        /// <summary>
        /// Same geometric membership rule as GetFinalSimulatedLiquidAmounts, summed over all types;
        /// a drop whose center has left both outlines counts for neither container even while still
        /// assigned.
        /// </summary>
        internal float GetContainerLiquidAmount(int containerIndex)
        {
            if ((uint)containerIndex >= (uint)containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(containerIndex));
            }
            float amount = 0f;
            for (int drop = 0; drop < count; drop++)
            {
                Vector2 position = positions[drop];
                bool insideFirstContainer = containers[0].Contains(position);
                bool insideSecondContainer = containers[1].Contains(position);
                int assignedContainer = insideFirstContainer && insideSecondContainer
                    ? (containerAssignments[drop] == 2 ? 1 : 0)
                    : insideFirstContainer ? 0
                    : insideSecondContainer ? 1
                    : -1;
                if (assignedContainer != containerIndex)
                {
                    continue;
                }
                int unit = dropUnitHeads[drop];
                while (unit >= 0)
                {
                    int component = unitComponentHeads[unit];
                    while (component >= 0)
                    {
                        amount += componentAmounts[component];
                        component = componentNext[component];
                    }
                    unit = unitNext[unit];
                }
            }
            return amount;
        }

        /// <summary>
        /// Throws rather than copying part of the data when the destination is shorter than the
        /// source.
        /// </summary>
        private void CopyLiquidAmounts(float[] source, float[] destination)
        {
            if (destination == null || destination.Length < source.Length)
            {
                throw new System.ArgumentException(
                    "The liquid amount buffer is too small.", nameof(destination));
            }
            System.Array.Copy(source, destination, source.Length);
        }

        /// <summary>
        /// Registers each entry's liquid type, records remaining amounts and raw weights, sorts
        /// each profile by density, checks totals against the reported amounts, then turns raw
        /// weights into cumulative prefixes for the three spawn zones.
        /// </summary>
        private void InitializeLiquidProfiles(float firstAmount, float secondAmount)
        {
            float[] profileAmounts = new float[2];
            for (int containerIndex = 0; containerIndex < liquidProfiles.Length; containerIndex++)
            {
                LiquidProfileEntry[] profile = liquidProfiles[containerIndex];
                int[] profileTypeIndices = liquidProfileTypeIndices[containerIndex];
                int profileBase = containerIndex == 0 ? 0 : liquidProfiles[0].Length;
                for (int entryIndex = 0; entryIndex < profile.Length; entryIndex++)
                {
                    LiquidProfileEntry entry = profile[entryIndex];
                    // Blank ids and non-positive or non-finite amounts abort construction, naming
                    // the 1-based container and the 0-based entry.
                    if (string.IsNullOrWhiteSpace(entry.LiquidId) || entry.Amount <= 0f
                        || float.IsNaN(entry.Amount) || float.IsInfinity(entry.Amount))
                    {
                        throw new System.InvalidOperationException(
                            $"Container {containerIndex + 1} has an invalid liquid profile entry at index {entryIndex}.");
                    }
                    // Ordinal match across both containers, so the same id in both profiles maps
                    // to one type and keeps the color of whichever entry was seen first.
                    int typeIndex = FindLiquidType(entry.LiquidId);
                    if (typeIndex < 0)
                    {
                        typeIndex = liquidTypeCount++;
                        liquidIds[typeIndex] = entry.LiquidId;
                        liquidTypeColors[typeIndex] = new Vector4(
                            entry.Color.r, entry.Color.g, entry.Color.b,
                            GetLiquidAlpha(entry.LiquidId));
                        if (!LiquidDensityCatalog.TryGetDensity(
                                entry.LiquidId, out liquidTypeDensities[typeIndex]))
                        {
                            liquidTypeDensities[typeIndex] = 1f;
                        }
                    }
                    profileTypeIndices[entryIndex] = typeIndex;
                    liquidProfileOrders[containerIndex][entryIndex] = entryIndex;
                    remainingProfileAmounts[profileBase + entryIndex] = entry.Amount;
                    // Raw weight for now: this type's amount in this container, accumulated if the
                    // profile lists the type twice; converted to prefixes further down.
                    spawnWeightPrefixes[containerIndex * liquidTypeCapacity + typeIndex] +=
                        entry.Amount;
                    profileAmounts[containerIndex] += entry.Amount;
                }
                // Runs after all of the container's entries are registered, because the sort needs
                // every entry's density.
                SortLiquidProfileByDensity(containerIndex);
            }

            float[] expectedAmounts = { firstAmount, secondAmount };
            for (int containerIndex = 0; containerIndex < 2; containerIndex++)
            {
                // A gap above 0.01 ml between the summed stack amounts and the reported total
                // aborts construction.
                if (Mathf.Abs(profileAmounts[containerIndex] - expectedAmounts[containerIndex]) > 0.01f)
                {
                    throw new System.InvalidOperationException(
                        $"Liquid stack amounts in container {containerIndex + 1} sum to {profileAmounts[containerIndex]:F3} ml, " +
                        $"but the game reports {expectedAmounts[containerIndex]:F3} ml.");
                }
                // Example: 12.6 ml rounds to 13 units but the budget stays 12.6, so the 13th unit
                // gets 0.6; 12.4 ml rounds to 12 units and the budget caps at 12, leaving 0.4 ml
                // of profile unseeded.
                remainingSimulatedAmounts[containerIndex] = Mathf.Min(
                    profileAmounts[containerIndex],
                    GetInitialDropCount(expectedAmounts[containerIndex]));
            }

            // Turns each container's raw type weights into running sums, so weights 3 and 5 become
            // prefixes 3 and 8 with total 8.
            for (int containerIndex = 0; containerIndex < 2; containerIndex++)
            {
                float weightTotal = 0f;
                int baseIndex = containerIndex * liquidTypeCapacity;
                for (int typeIndex = 0; typeIndex < liquidTypeCount; typeIndex++)
                {
                    weightTotal += spawnWeightPrefixes[baseIndex + typeIndex];
                    spawnWeightPrefixes[baseIndex + typeIndex] = weightTotal;
                }
                spawnWeightTotals[containerIndex] = weightTotal;
            }
            // Builds the combined zone's prefixes from per-type weights recovered as differences
            // of each container's prefixes. Example: container 0 prefixes 3, 3 and container 1
            // prefixes 0, 5 give per-type weights 3 and 5, so the combined prefixes are 3 and 8
            // with total 8.
            float combinedTotal = 0f;
            float firstOnly = 0f;
            float secondOnly = 0f;
            for (int typeIndex = 0; typeIndex < liquidTypeCount; typeIndex++)
            {
                float firstWeight = spawnWeightPrefixes[typeIndex];
                float secondWeight = spawnWeightPrefixes[liquidTypeCapacity + typeIndex];
                combinedTotal += firstWeight - firstOnly + secondWeight - secondOnly;
                spawnWeightPrefixes[2 * liquidTypeCapacity + typeIndex] = combinedTotal;
                firstOnly = firstWeight;
                secondOnly = secondWeight;
            }
            spawnWeightTotals[2] = combinedTotal;
        }

        private void SortLiquidProfileByDensity(int containerIndex)
        {
            int[] order = liquidProfileOrders[containerIndex];
            int[] typeIndices = liquidProfileTypeIndices[containerIndex];
            // Stable descending insertion sort. Strict comparisons retain
            // the declared profile order within equal densities.
            for (int i = 1; i < order.Length; i++)
            {
                // Example: densities 1.0, 1.3, 1.0 in declared order sort to order 1, 0, 2, the
                // two equal entries staying in declared order.
                int entryIndex = order[i];
                float entryDensity = liquidTypeDensities[typeIndices[entryIndex]];
                int j = i - 1;
                while (j >= 0
                    && liquidTypeDensities[typeIndices[order[j]]] < entryDensity)
                {
                    order[j + 1] = order[j];
                    j--;
                }
                order[j + 1] = entryIndex;
            }
        }

        /// <summary>
        /// Linear ordinal search over the registered types, -1 when absent; it runs only while
        /// building profiles, where the type count is bounded by the entry count.
        /// </summary>
        private int FindLiquidType(string liquidId)
        {
            for (int typeIndex = 0; typeIndex < liquidTypeCount; typeIndex++)
            {
                if (string.Equals(
                    liquidIds[typeIndex], liquidId, System.StringComparison.Ordinal))
                {
                    return typeIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Chains every slot to the next and ends the chain with -1, so allocation pops from index
        /// 0 upward; drop heads and tails start at -1 in both live and back buffers, so unused
        /// slots hold empty unit lists.
        /// </summary>
        private void InitializeLiquidNodePools()
        {
            for (int unit = 0; unit < MaximumDrops; unit++)
            {
                unitNext[unit] = unit + 1 < MaximumDrops ? unit + 1 : -1;
                dropUnitHeads[unit] = -1;
                dropUnitTails[unit] = -1;
                reorderedDropUnitHeads[unit] = -1;
                reorderedDropUnitTails[unit] = -1;
            }
            freeUnitHead = 0;
            for (int component = 0; component < componentNext.Length; component++)
            {
                componentNext[component] = component + 1 < componentNext.Length
                    ? component + 1 : -1;
            }
            // An empty component pool would leave the head at -1, so AppendComponentToUnit would
            // throw on first use.
            freeComponentHead = componentNext.Length == 0 ? -1 : 0;
        }

        /// <summary>
        /// Fills a seeded drop with volume units, each holding up to 1 of liquid drawn
        /// densest-first from the container's profile; a unit mixes entries when one runs out
        /// partway. Example: with 0.3 left in entry A, the next unit takes 0.3 of A and then 0.7 of
        /// the next entry chosen. Throws if the profile empties while a unit still needs more than
        /// 0.0001.
        /// </summary>
        private void CreateInitialDropUnits(int dropIndex, int containerIndex, int volume)
        {
            int head = -1;
            int tail = -1;
            for (int member = 0; member < volume; member++)
            {
                int unit = AllocateLiquidUnit();
                // Budget for this unit: 1, or less for the final unit of a fractional container
                // amount.
                float remainingUnitAmount = Mathf.Min(1f, remainingSimulatedAmounts[containerIndex]);
                int profileBase = containerIndex == 0 ? 0 : liquidProfiles[0].Length;
                // Works on a local copy of the cursor and writes it back once the unit is filled.
                int cursor = liquidProfileCursors[containerIndex];
                // The small epsilon stops float residue from pulling one more entry for a
                // near-empty remainder.
                while (remainingUnitAmount > 0.00001f)
                {
                    int nextIndex = SelectInitialProfileEntry(containerIndex, ref cursor);
                    if (nextIndex < 0)
                    {
                        break;
                    }
                    int profileIndex = profileBase + nextIndex;
                    float entryAmount = remainingProfileAmounts[profileIndex];
                    float appliedAmount = Mathf.Min(remainingUnitAmount, entryAmount);
                    int typeIndex = liquidProfileTypeIndices[containerIndex][nextIndex];
                    AppendComponentToUnit(unit, typeIndex, appliedAmount);
                    initialSimulatedLiquidAmounts[containerIndex * liquidTypeCapacity + typeIndex]
                        += appliedAmount;
                    remainingProfileAmounts[profileIndex] = entryAmount - appliedAmount;
                    remainingSimulatedAmounts[containerIndex] -= appliedAmount;
                    remainingUnitAmount -= appliedAmount;
                }
                if (remainingUnitAmount > 0.0001f)
                {
                    throw new System.InvalidOperationException(
                        $"Container {containerIndex + 1} has simulated liquid without a valid liquid ID.");
                }
                liquidProfileCursors[containerIndex] = cursor;
                AppendUnit(ref head, ref tail, unit);
            }
            dropUnitHeads[dropIndex] = head;
            dropUnitTails[dropIndex] = tail;
            // Color is set once all units exist, as their amount-weighted average.
            dropColors[dropIndex] = GetColorForUnits(head);
        }

        /// <summary>
        /// Returns the next profile entry to draw from: skips exhausted entries, gathers the band
        /// of entries sharing the head entry's exact density, and picks one at random weighted by
        /// remaining amount. Example: band remainders 2 and 6 with NextRandom 0.5 give target 4;
        /// subtracting 2 leaves 2, subtracting 6 goes negative, so the second entry is chosen.
        /// Returns -1 once the profile is exhausted.
        /// </summary>
        private int SelectInitialProfileEntry(int containerIndex, ref int cursor)
        {
            LiquidProfileEntry[] profile = liquidProfiles[containerIndex];
            int[] order = liquidProfileOrders[containerIndex];
            int[] typeIndices = liquidProfileTypeIndices[containerIndex];
            int profileBase = containerIndex == 0 ? 0 : liquidProfiles[0].Length;
            while (cursor < profile.Length)
            {
                while (cursor < profile.Length
                    && remainingProfileAmounts[profileBase + order[cursor]] <= 0.00001f)
                {
                    cursor++;
                }
                if (cursor >= profile.Length)
                {
                    return -1;
                }
                // Densities compare with exact float equality, so only identical catalog densities
                // share a band.
                float headDensity = liquidTypeDensities[typeIndices[order[cursor]]];
                int bandEnd = cursor;
                float bandTotal = 0f;
                while (bandEnd < profile.Length
                    && liquidTypeDensities[typeIndices[order[bandEnd]]] == headDensity)
                {
                    bandTotal += Mathf.Max(0f, remainingProfileAmounts[profileBase + order[bandEnd]]);
                    bandEnd++;
                }
                // A band whose entries are all near empty is skipped whole by moving the cursor to
                // its end.
                if (bandTotal <= 0f)
                {
                    cursor = bandEnd;
                    continue;
                }
                float target = NextRandom() * bandTotal;
                int lastAvailable = -1;
                for (int offset = cursor; offset < bandEnd; offset++)
                {
                    int entryIndex = order[offset];
                    float remainingAmount = remainingProfileAmounts[profileBase + entryIndex];
                    if (remainingAmount <= 0.00001f)
                    {
                        continue;
                    }
                    lastAvailable = entryIndex;
                    target -= remainingAmount;
                    if (target < 0f)
                    {
                        return entryIndex;
                    }
                }
                // Float rounding can leave target at or just above zero after the last entry; the
                // last entry that still had liquid is then returned.
                return lastAvailable;
            }
            return -1;
        }

        /// <summary>
        /// Spawned units each hold exactly 1 of one liquid type chosen by spawn weight, so a
        /// spawned aggregate can mix types unit by unit. Throws when the chosen zone has no weight
        /// at all.
        /// </summary>
        private void CreateSpawnDropUnits(int dropIndex, int assignment, int volume)
        {
            int head = -1;
            int tail = -1;
            for (int member = 0; member < volume; member++)
            {
                int typeIndex = SelectSpawnLiquidType(assignment);
                if (typeIndex < 0)
                {
                    throw new System.InvalidOperationException(
                        "Cannot spawn simulated liquid because neither container has a liquid ID.");
                }
                int unit = AllocateLiquidUnit();
                AppendComponentToUnit(unit, typeIndex, 1f);
                AppendUnit(ref head, ref tail, unit);
            }
            dropUnitHeads[dropIndex] = head;
            dropUnitTails[dropIndex] = tail;
            dropColors[dropIndex] = GetColorForUnits(head);
        }

        /// <summary>
        /// Picks a type with probability proportional to its weight in the chosen zone. The binary
        /// search finds the first prefix strictly greater than target: with prefixes 3 and 8,
        /// target 2.9 gives type 0 and 3.0 gives type 1, and a type with zero weight repeats the
        /// previous prefix, so it is never picked.
        /// </summary>
        private int SelectSpawnLiquidType(int assignment)
        {
            // The zone is the drop's container when that container has weight, otherwise 2, the
            // combined zone; assignment 0 always uses the combined zone.
            int zone = assignment is 1 or 2 && spawnWeightTotals[assignment - 1] > 0f
                ? assignment - 1 : 2;
            float totalWeight = spawnWeightTotals[zone];
            if (totalWeight <= 0f)
            {
                return -1;
            }
            float target = NextRandom() * totalWeight;
            int baseIndex = zone * liquidTypeCapacity;
            int low = 0;
            int high = liquidTypeCount;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (spawnWeightPrefixes[baseIndex + middle] <= target)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            // The clamp covers a target that rounds up to the total, which would otherwise land
            // one past the last type.
            return Mathf.Min(low, liquidTypeCount - 1);
        }

        /// <summary>
        /// Pops the free-list head and clears its links and component chain; throws when the pool
        /// is empty.
        /// </summary>
        private int AllocateLiquidUnit()
        {
            if (freeUnitHead < 0)
            {
                throw new System.InvalidOperationException("The simulated liquid-unit pool is exhausted.");
            }
            int unit = freeUnitHead;
            freeUnitHead = unitNext[unit];
            unitNext[unit] = -1;
            unitComponentHeads[unit] = -1;
            unitComponentTails[unit] = -1;
            return unit;
        }

        /// <summary>
        /// Pops a component, sets its type and amount, and appends it at the unit's tail so
        /// components keep insertion order; throws when the pool is empty.
        /// </summary>
        private void AppendComponentToUnit(int unit, int typeIndex, float amount)
        {
            if (freeComponentHead < 0)
            {
                throw new System.InvalidOperationException("The simulated liquid-component pool is exhausted.");
            }
            int component = freeComponentHead;
            freeComponentHead = componentNext[component];
            componentTypeIndices[component] = typeIndex;
            componentAmounts[component] = amount;
            componentNext[component] = -1;
            if (unitComponentHeads[unit] < 0)
            {
                unitComponentHeads[unit] = component;
            }
            else
            {
                componentNext[unitComponentTails[unit]] = component;
            }
            unitComponentTails[unit] = component;
        }

        /// <summary>
        /// Appends a unit to the list described by head and tail, which the caller holds in locals
        /// until it stores them in the drop arrays.
        /// </summary>
        private void AppendUnit(ref int head, ref int tail, int unit)
        {
            if (head < 0)
            {
                head = unit;
            }
            else
            {
                unitNext[tail] = unit;
            }
            tail = unit;
        }

        /// <summary>
        /// Amount-weighted average over every component of the drop, alpha included. Example: 0.5
        /// of type colored (1, 0, 0, 1) plus 0.5 of type colored (0, 0, 1, 1) gives (0.5, 0, 0.5,
        /// 1). A drop with no liquid gets the fixed fallback blue.
        /// </summary>
        private Vector4 GetColorForUnits(int head)
        {
            Vector4 weightedColor = Vector4.zero;
            float totalAmount = 0f;
            int unit = head;
            while (unit >= 0)
            {
                int component = unitComponentHeads[unit];
                while (component >= 0)
                {
                    float amount = componentAmounts[component];
                    weightedColor += liquidTypeColors[componentTypeIndices[component]] * amount;
                    totalAmount += amount;
                    component = componentNext[component];
                }
                unit = unitNext[unit];
            }
            return totalAmount > 0f
                ? new Vector4(
                    weightedColor.x / totalAmount,
                    weightedColor.y / totalAmount,
                    weightedColor.z / totalAmount,
                    weightedColor.w / totalAmount)
                : new Vector4(0.16f, 0.5f, 0.95f, 1f);
        }

        /// <summary>
        /// Alpha is 1 for ids the transparency catalog does not know.
        /// </summary>
        private static float GetLiquidAlpha(string liquidId)
        {
            return LiquidTransparencyCatalog.TryGetAlpha(liquidId, out float alpha)
                ? alpha
                : 1f;
        }

        /// <summary>
        /// Returns every unit and component of the drop to the front of their free lists, then
        /// marks the drop empty; compacting the slot is left to the caller.
        /// </summary>
        private void ReleaseDropLiquidUnits(int dropIndex)
        {
            int unit = dropUnitHeads[dropIndex];
            while (unit >= 0)
            {
                int nextUnit = unitNext[unit];
                int component = unitComponentHeads[unit];
                while (component >= 0)
                {
                    int nextComponent = componentNext[component];
                    componentNext[component] = freeComponentHead;
                    freeComponentHead = component;
                    component = nextComponent;
                }
                unitNext[unit] = freeUnitHead;
                freeUnitHead = unit;
                unit = nextUnit;
            }
            dropUnitHeads[dropIndex] = -1;
            dropUnitTails[dropIndex] = -1;
        }

        /// <summary>
        /// Clamps to 4 to 16 and ignores changes within 0.001. Otherwise recomputes the pair
        /// collision distance (a diameter), the velocity contact distance, the spatial grid and
        /// each container's largest-aggregate padding, then marks graphics dirty. Example: radius
        /// 9.5 gives collision distance 19 and, with the default 0.5 margin, velocity contact
        /// distance 19.5.
        /// </summary>
        internal void SetDropRadius(float radius)
        {
            radius = Mathf.Clamp(radius, 4f, 16f);
            if (Mathf.Abs(dropRadius - radius) <= 0.001f)
            {
                return;
            }

            dropRadius = radius;
            dropCollisionDistance = dropRadius * 2f;
            dropCollisionDistanceSquared = dropCollisionDistance * dropCollisionDistance;
            float velocityContactDistance = dropCollisionDistance + velocityContactMargin;
            velocityContactDistanceSquared = velocityContactDistance * velocityContactDistance;
            // Cell size follows the diameter, so the grid is rebuilt at the new size.
            RebuildSpatialGrid();
            // Null only during the constructor's first call.
            if (containers != null)
            {
                foreach (ContainerShape container in containers)
                {
                    container.SetMaximumDropRadius(dropRadius * 6.3245554f);
                    container.RefreshBoundaries();
                }
            }
            graphicsDirty = true;
        }

        /// <summary>
        /// Affects only later seeding and spawn lattices; existing drops keep their positions.
        /// </summary>
        internal void SetInitialPacking(float packing)
        {
            initialPacking = Mathf.Clamp(
                packing,
                MinimumPackingTenths / 100f,
                MaximumPackingTenths / 100f);
            graphicsDirty = true;
        }

        /// <summary>
        /// Allocates fresh arrays sized to the screen bounds; cells one diameter wide put any two
        /// overlapping singles in the same or neighboring cells. Example: an 800-unit-wide screen
        /// with radius 9.5 gives cell size 19 and ceil(800 / 19) = 43 columns.
        /// </summary>
        private void RebuildSpatialGrid()
        {
            cellSize = dropRadius * 2f;
            gridColumns = Mathf.Max(
                1, Mathf.CeilToInt((maximumScreenX - minimumScreenX) / cellSize));
            gridRows = Mathf.Max(
                1, Mathf.CeilToInt((maximumScreenY - minimumScreenY) / cellSize));
            int cellCount = gridColumns * gridRows;
            cellCounts = new int[cellCount];
            cellActiveDropCounts = new int[cellCount];
            cellOffsets = new int[cellCount + 1];
            cellWriteOffsets = new int[cellCount];
            cellSafeWriteOffsets = new int[cellCount];
            cellParticleIndices = new int[MaximumDrops];
            activeCells = new int[cellCount];
            activeCellCount = 0;
        }

        /// <summary>
        /// Clamped to 2 to 6 and read at the start of each ResolveDropCollisions.
        /// </summary>
        internal void SetDropCollisionPasses(int passes)
        {
            dropCollisionPasses = Mathf.Clamp(
                passes,
                MinimumDropCollisionPasses,
                MaximumDropCollisionPasses);
        }

        /// <summary>
        /// Percent clamped to 25 to 100 and stored as a fraction, so 50 halves each overlap
        /// correction.
        /// </summary>
        internal void SetCollisionCorrectionPercent(int percent)
        {
            collisionCorrectionStrength = Mathf.Clamp(
                percent,
                MinimumCollisionCorrectionPercent,
                MaximumCollisionCorrectionPercent) / 100f;
        }

        /// <summary>
        /// Tenths clamped to 0 to 20, giving a margin of 0 to 2 units; the contact distance is
        /// recomputed from the current collision distance. Example: 5 tenths with radius 9.5 gives
        /// 19.5, stored squared as 380.25.
        /// </summary>
        internal void SetVelocityContactMarginTenths(int tenths)
        {
            float margin = Mathf.Clamp(
                tenths,
                MinimumVelocityContactMarginTenths,
                MaximumVelocityContactMarginTenths) / 10f;
            velocityContactMargin = margin;
            float contactDistance = dropCollisionDistance + margin;
            velocityContactDistanceSquared = contactDistance * contactDistance;
        }

        /// <summary>
        /// Freezing clears owed time and every velocity, so unfreezing resumes from rest;
        /// unfreezing only clears the spawn accumulator.
        /// </summary>
        internal void SetSimulationFrozen(bool frozen)
        {
            simulationFrozen = frozen;
            spawnAccumulator = 0f;
            if (frozen)
            {
                simulationTime = 0f;
                System.Array.Clear(velocities, 0, velocities.Length);
            }
        }

        /// <summary>
        /// Surface mode needs the shared surface material; without it the flag stays false and
        /// individual drop graphics show instead, and afterwards exactly one of the two renderers
        /// is enabled.
        /// </summary>
        internal void SetSurfaceShaderEnabled(bool enabled)
        {
            surfaceShaderEnabled = enabled && LiquidShaderAssets.SurfaceMaterial;
            graphicsDirty = true;
            surfaceGraphic.enabled = surfaceShaderEnabled;
            foreach (LiquidDropGraphic graphic in individualDropGraphics)
            {
                graphic.enabled = !surfaceShaderEnabled;
            }
        }

        internal void SetColorTransitionSharpness(float sharpness)
        {
            surfaceGraphic.SetColorTransitionSharpness(sharpness);
        }

        /// <summary>
        /// Counts units by assignment, not geometry, so drops just outside the outline that are
        /// still assigned are included, unlike GetContainerLiquidAmount.
        /// </summary>
        internal int GetContainerDropCount(int containerIndex)
        {
            if ((uint)containerIndex >= (uint)containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(containerIndex));
            }
            byte assignment = (byte)(containerIndex + 1);
            int dropCount = 0;
            for (int index = 0; index < count; index++)
            {
                if (containerAssignments[index] == assignment)
                {
                    dropCount += dropVolumes[index];
                }
            }
            return dropCount;
        }

        /// <summary>
        /// Returns the value captured at the end of construction.
        /// </summary>
        internal int GetInitialContainerDropCount(int containerIndex)
        {
            if ((uint)containerIndex >= (uint)initialContainerDropCounts.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(containerIndex));
            }
            return initialContainerDropCounts[containerIndex];
        }

        /// <summary>
        /// True when either container's outline contains the point.
        /// </summary>
        internal bool IsInsideContainer(Vector2 point)
        {
            foreach (ContainerShape container in containers)
            {
                if (container.Contains(point))
                {
                    return true;
                }
            }
            return false;
        }

        internal bool ContainsContainer(int containerIndex, Vector2 point)
        {
            if ((uint)containerIndex >= (uint)containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(containerIndex));
            }
            return containers[containerIndex].Contains(point);
        }

        /// <summary>
        /// Stores the piston's local height for EnforceContainerAssignments; because NaN is
        /// rejected here, this setter cannot return an entry to the no-piston state.
        /// </summary>
        internal void SetSyringePistonPosition(int containerIndex, float localY)
        {
            if ((uint)containerIndex >= (uint)containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(containerIndex));
            }
            if (float.IsNaN(localY) || float.IsInfinity(localY))
            {
                throw new System.ArgumentOutOfRangeException(nameof(localY));
            }

            syringePistonLocalY[containerIndex] = localY;
        }

        /// <summary>
        /// Linear scan over drops assigned to the container, comparing squared distances; a
        /// negative or NaN distance throws.
        /// </summary>
        internal bool HasContainerDropNear(
            int containerIndex,
            Vector2 point,
            float maximumDistance)
        {
            if ((uint)containerIndex >= (uint)containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(containerIndex));
            }
            if (maximumDistance < 0f || float.IsNaN(maximumDistance))
            {
                throw new System.ArgumentOutOfRangeException(nameof(maximumDistance));
            }
            float maximumDistanceSquared = maximumDistance * maximumDistance;
            byte assignment = (byte)(containerIndex + 1);
            for (int drop = 0; drop < count; drop++)
            {
                if (containerAssignments[drop] == assignment
                    && (positions[drop] - point).sqrMagnitude <= maximumDistanceSquared)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the nearest drop of the source (index -1 selects unassigned drops) whose volume
        /// fits maximumVolume and whose center lies within maximumSourceDistance of sourcePoint.
        /// Destination -1 releases it unassigned at destinationPoint; otherwise it goes to a free
        /// spot near destinationPoint unless forceDestination is set. Returns the moved volume, or
        /// 0 when nothing qualifies, the indices match, or no free spot exists.
        /// </summary>
        internal int TryTransferNearestDrop(
            int sourceContainerIndex, int destinationContainerIndex,
            Vector2 sourcePoint, float maximumSourceDistance,
            Vector2 destinationPoint, int maximumVolume,
            Vector2 outsideVelocity, bool forceDestination = false)
        {
            if (sourceContainerIndex < -1 || sourceContainerIndex >= containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(sourceContainerIndex));
            }
            if (destinationContainerIndex < -1 || destinationContainerIndex >= containers.Length)
            {
                throw new System.ArgumentOutOfRangeException(nameof(destinationContainerIndex));
            }
            if (sourceContainerIndex == destinationContainerIndex || maximumVolume <= 0
                || maximumSourceDistance < 0f || float.IsNaN(maximumSourceDistance))
            {
                return 0;
            }

            byte sourceAssignment = (byte)(sourceContainerIndex + 1);
            float maximumSourceDistanceSquared = maximumSourceDistance * maximumSourceDistance;
            float nearestDistanceSquared = float.PositiveInfinity;
            int nearestIndex = -1;
            for (int index = 0; index < count; index++)
            {
                if (containerAssignments[index] != sourceAssignment
                    || dropVolumes[index] > maximumVolume)
                {
                    continue;
                }
                float distanceSquared = (positions[index] - sourcePoint).sqrMagnitude;
                // The strict comparison keeps the lowest slot among equally near drops.
                if (distanceSquared > maximumSourceDistanceSquared
                    || distanceSquared >= nearestDistanceSquared)
                {
                    continue;
                }
                nearestDistanceSquared = distanceSquared;
                nearestIndex = index;
            }
            if (nearestIndex < 0)
            {
                return 0;
            }

            Vector2 transferredPosition = destinationPoint;
            byte assignment = (byte)(destinationContainerIndex + 1);
            if (destinationContainerIndex >= 0)
            {
                // Forced moves skip the free-spot search, so the drop lands exactly at
                // destinationPoint whatever is there.
                if (!forceDestination)
                {
                    float radius = GetDropRadius(nearestIndex);
                    if (!TryFindTransferPosition(
                        destinationContainerIndex, destinationPoint, radius,
                        nearestIndex, out transferredPosition))
                    {
                        return 0;
                    }
                }
            }
            else
            {
                assignment = 0;
            }

            // Resets motion state at the landing spot: previous position and swap path collapse
            // onto it, velocity becomes outsideVelocity, merge delay is cleared and the size zone
            // is re-evaluated there.
            positions[nearestIndex] = transferredPosition;
            previousPositions[nearestIndex] = transferredPosition;
            velocities[nearestIndex] = outsideVelocity;
            fastOutsideDrops[nearestIndex] = false;
            containerAssignments[nearestIndex] = assignment;
            dropSizeZoneAssignments[nearestIndex] =
                destinationContainerIndex >= 0
                    && containers[destinationContainerIndex].IsPastSizeZone(transferredPosition)
                    ? assignment : (byte)0;
            densitySwapPaths[nearestIndex] = new Vector4(
                transferredPosition.x, transferredPosition.y,
                transferredPosition.x, transferredPosition.y);
            mergeDelayRemaining[nearestIndex] = 0f;
            graphicsDirty = true;
            return dropVolumes[nearestIndex];
        }

        /// <summary>
        /// Accepts the requested point if it is inside with radius clearance from every wall and
        /// free of other drops; otherwise tries 16 rings of 12 points at 30-degree steps, ring
        /// spacing max(1, 0.75 * radius), taking the first that passes. Example: radius 9.5 gives
        /// spacing 7.125, so the farthest ring is 114 units out.
        /// </summary>
        private bool TryFindTransferPosition(
            int containerIndex, Vector2 requestedPosition,
            float radius, int excludedDrop, out Vector2 position)
        {
            ContainerShape container = containers[containerIndex];
            PointClassification requestedClassification = container.Classify(requestedPosition);
            if (requestedClassification.IsInside
                && requestedClassification.DistanceSquared >= radius * radius
                && IsPositionEmpty(requestedPosition, radius, excludedDrop))
            {
                position = requestedPosition;
                return true;
            }

            float step = Mathf.Max(1f, radius * 0.75f);
            for (int ring = 1; ring <= 16; ring++)
            {
                float distance = ring * step;
                for (int sample = 0; sample < 12; sample++)
                {
                    float angle = sample * Mathf.PI / 6f;
                    Vector2 candidate = requestedPosition
                        + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                    PointClassification classification = container.Classify(candidate);
                    if (!classification.IsInside
                        || classification.DistanceSquared < radius * radius
                        || !IsPositionEmpty(candidate, radius, excludedDrop))
                    {
                        continue;
                    }
                    position = candidate;
                    return true;
                }
            }

            position = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Shifts every drop assigned to the container whose Transform matches by the translation
        /// scaled per axis by movementInfluence clamped to 0 to 1; influence 1 carries drops fully
        /// with the container, 0 leaves them behind. Does nothing while frozen or when the scaled
        /// move is negligible.
        /// </summary>
        internal void TranslateContainerDrops(
            RectTransform transform,
            Vector2 translation,
            Vector2 movementInfluence)
        {
            if (simulationFrozen)
            {
                return;
            }

            translation = Vector2.Scale(translation, new Vector2(
                Mathf.Clamp01(movementInfluence.x),
                Mathf.Clamp01(movementInfluence.y)));
            if (translation.sqrMagnitude <= Mathf.Epsilon)
            {
                return;
            }

            for (int containerIndex = 0; containerIndex < containers.Length; containerIndex++)
            {
                if (containers[containerIndex].Transform != transform)
                {
                    continue;
                }

                byte assignment = (byte)(containerIndex + 1);
                for (int index = 0; index < count; index++)
                {
                    if (containerAssignments[index] != assignment)
                    {
                        continue;
                    }
                    positions[index] += translation;
                    previousPositions[index] += translation;
                    // A swap in progress keeps its visual start moving with the container and
                    // re-targets its end to the drop's new position.
                    if (densitySwapProgress[index] >= 0f)
                    {
                        Vector4 path = densitySwapPaths[index];
                        path.x += translation.x;
                        path.y += translation.y;
                        path.z = positions[index].x;
                        path.w = positions[index].y;
                        densitySwapPaths[index] = path;
                    }
                }
                graphicsDirty = true;
                // Only the first container using this transform is shifted.
                break;
            }
        }

        /// <summary>
        /// Applies the container's rigid motion from the previous pose to the current one to its
        /// assigned drops, blended per axis by movementInfluence; angles are in degrees about the
        /// given container positions. Does nothing while frozen.
        /// </summary>
        internal void ApplyContainerPoseChange(
            RectTransform transform,
            Vector2 previousPosition,
            float previousAngle,
            Vector2 currentPosition,
            float currentAngle,
            Vector2 movementInfluence)
        {
            if (simulationFrozen)
            {
                return;
            }

            float previousRadians = previousAngle * Mathf.Deg2Rad;
            float previousCosine = Mathf.Cos(previousRadians);
            float previousSine = Mathf.Sin(previousRadians);
            float currentRadians = currentAngle * Mathf.Deg2Rad;
            float currentCosine = Mathf.Cos(currentRadians);
            float currentSine = Mathf.Sin(currentRadians);
            Vector2 influence = new Vector2(
                Mathf.Clamp01(movementInfluence.x), Mathf.Clamp01(movementInfluence.y));

            for (int containerIndex = 0; containerIndex < containers.Length; containerIndex++)
            {
                if (containers[containerIndex].Transform != transform)
                {
                    continue;
                }
                byte assignment = (byte)(containerIndex + 1);
                for (int index = 0; index < count; index++)
                {
                    if (containerAssignments[index] != assignment)
                    {
                        continue;
                    }
                    // Rotates by minus the previous angle into the container's frame, then by the
                    // current angle back out. Example: turning from 0 to 90 degrees with unchanged
                    // positions maps relative offset (10, 0) to (0, 10).
                    Vector2 relative = positions[index] - previousPosition;
                    Vector2 unrotated = new Vector2(
                        relative.x * previousCosine + relative.y * previousSine,
                        -relative.x * previousSine + relative.y * previousCosine);
                    Vector2 rotated = new Vector2(
                        unrotated.x * currentCosine - unrotated.y * currentSine,
                        unrotated.x * currentSine + unrotated.y * currentCosine);
                    Vector2 rigidTarget = currentPosition + rotated;
                    // Influence (1, 1) moves the drop all the way to its rigid target; (0.5, 0)
                    // closes half of the x gap and none of the y gap.
                    Vector2 correction = Vector2.Scale(
                        rigidTarget - positions[index], influence);
                    positions[index] += correction;
                    previousPositions[index] += correction;
                    if (densitySwapProgress[index] >= 0f)
                    {
                        Vector4 path = densitySwapPaths[index];
                        Vector2 target = new Vector2(path.x, path.y);
                        Vector2 pathRelative = target - previousPosition;
                        Vector2 pathUnrotated = new Vector2(
                            pathRelative.x * previousCosine + pathRelative.y * previousSine,
                            -pathRelative.x * previousSine + pathRelative.y * previousCosine);
                        Vector2 pathRotated = new Vector2(
                            pathUnrotated.x * currentCosine - pathUnrotated.y * currentSine,
                            pathUnrotated.x * currentSine + pathUnrotated.y * currentCosine);
                        Vector2 rotatedTarget = currentPosition + pathRotated;
                        target += Vector2.Scale(
                            rotatedTarget - target, influence);
                        path.x = target.x;
                        path.y = target.y;
                        path.z = positions[index].x;
                        path.w = positions[index].y;
                        densitySwapPaths[index] = path;
                    }
                }
                graphicsDirty = true;
                break;
            }
        }

        /// <summary>
        /// Per-frame entry: clamps deltaTime to 0 to 0.1 s, spawns at spawnPosition while spawn is
        /// true, runs up to three fixed steps from accumulated time, resets interval diagnostics
        /// each second and redraws when something changed. While frozen it only redraws pending
        /// changes.
        /// </summary>
        internal void Tick(float deltaTime, bool spawn, Vector2 spawnPosition)
        {
            deltaTime = Mathf.Clamp(deltaTime, 0f, 0.1f);
            if (simulationFrozen)
            {
                spawnAccumulator = 0f;
                simulationTime = 0f;
                if (graphicsDirty)
                {
                    UpdateGraphics();
                    graphicsDirty = false;
                }
                return;
            }
            // The ramp grows with unfrozen frame time until it reaches 2 s.
            velocityRampElapsed = Mathf.Min(
                VelocityRampDuration,
                velocityRampElapsed + deltaTime);
            long spawnProfileStart = SimulationProfiler.Begin();
            if (spawn)
            {
                // Example: at 1000 spawns per second a 0.016 s frame owes 16 spawns; a 0.0105 s
                // frame owes 10.5, makes 10 and carries 0.5.
                spawnAccumulator += deltaTime * SpawnRate;
                int spawnTarget = Mathf.FloorToInt(spawnAccumulator);
                // Limited by free unit capacity; one Spawn call may add several units, and Spawn
                // itself stops once capacity is full.
                int spawnCount = Mathf.Min(spawnTarget, MaximumDrops - totalLiquidUnits);
                spawnAccumulator -= spawnCount;
                for (int spawned = 0; spawned < spawnCount; spawned++)
                {
                    Spawn(spawnPosition);
                }
            }
            else
            {
                spawnAccumulator = 0f;
            }
            SimulationProfiler.End(SimulationProfileStage.Spawning, spawnProfileStart);
            // When full, owed spawns are discarded instead of piling up.
            if (totalLiquidUnits >= MaximumDrops)
            {
                spawnAccumulator = 0f;
            }

            const int maximumFixedSteps = 3;
            // Capping accumulated time just above 0.1 s means at most three fixed steps are owed,
            // so on slow frames simulated time falls behind real time. Example: 0.05 s pending
            // runs one step and keeps about 0.0167 s.
            simulationTime = Mathf.Min(
                simulationTime + deltaTime,
                0.10000001f);
            int steppedIterations;
            for (steppedIterations = 0;
                simulationTime >= FixedStep && steppedIterations < maximumFixedSteps;
                steppedIterations++)
            {
                Step(FixedStep);
                simulationTime -= FixedStep;
            }
            if (topSeededDropId != 0 && DebugLog.IsFileEnabled)
            {
                for (int drop = 0; drop < count; drop++)
                {
                    if (dropIds[drop] == topSeededDropId)
                    {
                        Vector2 position = positions[drop];
                        break;
                    }
                }
            }

            // Once per second the profiler reports and the per-interval offscreen, merge and split
            // counters restart; the remainder carries so intervals stay aligned.
            diagnosticTimer += deltaTime;
            if (diagnosticTimer >= 1f)
            {
                CountParticleUnits(
                    out int diagnosticSingleParticles,
                    out int diagnosticAggregateParticles,
                    out int diagnosticInvalidVolumeParticles);
                SimulationProfiler.Report(count);
                offscreenDeletedThisInterval = 0;
                offscreenUnitsDeletedThisInterval = 0;
                offscreenSamplesThisInterval = 0;
                mergedAggregatesThisInterval = 0;
                splitAggregatesThisInterval = 0;
                largestSplitBatchThisInterval = 0;
                diagnosticTimer %= 1f;
            }

            if (graphicsDirty)
            {
                long renderingProfileStart = SimulationProfiler.Begin();
                UpdateGraphics();
                SimulationProfiler.End(
                    SimulationProfileStage.RenderScheduling,
                    renderingProfileStart);
                graphicsDirty = false;
            }
        }

        // Fills the outline's bounding box row by row; alternate rows
        // are shifted sideways.
        private void SeedContainer(ContainerShape container, int amount)
        {
            // Nothing is seeded for zero units or an outline with fewer than three points.
            if (amount <= 0)
            {
                return;
            }

            Vector2[] outline = container.Outline;
            if (outline.Length < 3)
            {
                return;
            }

            // Bounding box, in root space, of the transformed outline; rows are laid across it
            // from the lowest y upward.
            Vector2 minimum = container.ToRootPoint(outline[0]);
            Vector2 maximum = minimum;
            foreach (Vector2 point in outline)
            {
                Vector2 rootPoint = container.ToRootPoint(point);
                minimum = Vector2.Min(minimum, rootPoint);
                maximum = Vector2.Max(maximum, rootPoint);
            }
            // The container must be one of the two held here, because its index selects the
            // profile and the assignment.
            int containerIndex = System.Array.IndexOf(containers, container);
            if (containerIndex < 0)
            {
                throw new System.InvalidOperationException(
                    "Cannot seed liquid into an unknown container.");
            }

            int spawned = 0;
            int remainingAmount = amount;
            // Every seeded drop uses the container's aggregate size except possibly the last,
            // which takes what remains.
            int containerDropSize = GetContainerDropSize(containerIndex + 1);
            int row = 0;
            for (float y = minimum.y; y <= maximum.y && remainingAmount > 0
                && count < MaximumDrops; row++)
            {
                // Pitch is the aggregate radius; columns step pitch times packing, rows step that
                // times 0.8660254, and odd rows shift one pitch. Example: radius 9.5, size 1 and
                // packing 1.75 give pitch 9.5, column step 16.625 and row step about 14.4.
                float pitch = dropRadius * Mathf.Sqrt(containerDropSize);
                float rowOffset = (row & 1) == 0 ? 0f : pitch;
                for (float x = minimum.x + pitch + rowOffset;
                    x <= maximum.x - pitch && remainingAmount > 0
                    && count < MaximumDrops; x += pitch * initialPacking)
                {
                    Vector2 position = new Vector2(x, y);
                    int volume = Mathf.Min(containerDropSize, remainingAmount);
                    float footprintRadius = dropRadius * Mathf.Sqrt(volume);
                    PointClassification classification =
                        container.Classify(position);
                    // A spot is used only if inside and at least the drop's footprint radius from
                    // every wall; rejected spots are skipped, so a narrow outline can leave part
                    // of the amount unseeded.
                    if (!classification.IsInside
                        || classification.DistanceSquared
                            < footprintRadius * footprintRadius)
                    {
                        continue;
                    }
                    AddDrop(position, Vector2.zero,
                        (byte)(containerIndex + 1), volume, true);
                    spawned += volume;
                    remainingAmount -= volume;
                }
                y += dropRadius * Mathf.Sqrt(containerDropSize)
                    * initialPacking * 0.8660254f;
            }

            // Only the first container that placed anything sets this.
            if (topSeededDropId == 0 && spawned > 0)
            {
                topSeededDropId = nextDropId - 1;
            }
        }

        /// <summary>
        /// Rounds ml to whole units; non-positive or non-finite input gives 0 and large amounts cap
        /// at MaximumDrops. Example: 12.5 gives 12, since Mathf.RoundToInt rounds halves to even.
        /// </summary>
        private static int GetInitialDropCount(float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f)
            {
                return 0;
            }
            return amount >= MaximumDrops ? MaximumDrops : Mathf.RoundToInt(amount);
        }

        /// <summary>
        /// Creates one drop at or near position: inside a container it has that container's
        /// aggregate size, outside it is a single. Initial velocity is random within plus or minus
        /// 24 horizontally and 12 vertically. Does nothing when full or when no liquid type exists.
        /// </summary>
        private void Spawn(Vector2 position)
        {
            if (totalLiquidUnits >= MaximumDrops || liquidTypeCount == 0)
            {
                return;
            }

            // Assignment uses the single-drop radius, so the padded-rectangle shortcut applies.
            byte assignment = GetContainerAssignment(position, dropRadius);
            int dropSize = assignment > 0
                ? GetContainerDropSize(assignment) : 1;
            // Shrinks the final aggregate to the free capacity.
            dropSize = Mathf.Min(dropSize, MaximumDrops - totalLiquidUnits);
            float aggregateRadius = dropRadius * Mathf.Sqrt(dropSize);
            Vector2 spawnPosition = FindNearestEmptySpawnPosition(
                position, aggregateRadius);

            AddDrop(
                spawnPosition,
                new Vector2(
                    (NextRandom() * 2f - 1f) * 24f,
                    (NextRandom() * 2f - 1f) * 12f),
                assignment,
                dropSize);
        }

        /// <summary>
        /// Snaps to the spawn lattice, then tries up to 12 hexagonal rings of offsets scaled by
        /// half the packing, returning the first clear point, and falls back to the snapped point
        /// even when occupied. IsPositionEmpty rejects points outside every container, so a
        /// candidate outside both containers is never taken.
        /// </summary>
        private Vector2 FindNearestEmptySpawnPosition(Vector2 position, float aggregateRadius)
        {
            Vector2 lattice = SnapToHexagonalDropPosition(position);
            if (IsPositionEmpty(lattice, aggregateRadius, -1))
            {
                return lattice;
            }

            const int maximumRing = 12;
            for (int ring = 1; ring <= maximumRing; ring++)
            {
                // The first member of ring k is 1 + 6 * (1 + ... + (k - 1)): ring 1 starts at 1,
                // ring 2 at 7, ring 3 at 19.
                int first = 1;
                for (int previous = 1; previous < ring; previous++)
                {
                    first += previous * 6;
                }
                for (int member = first; member < first + ring * 6; member++)
                {
                    Vector2 point = lattice
                        + GetSplitDropOffset(member) * (initialPacking * 0.5f);
                    if (IsPositionEmpty(point, aggregateRadius, -1))
                    {
                        return point;
                    }
                }
            }
            return lattice;
        }

        /// <summary>
        /// Rounds to the nearest point of a lattice with column pitch radius * packing, row pitch
        /// that times 0.8660254 and odd rows shifted half a column. Example: radius 10 and packing
        /// 2 give pitches 20 and about 17.32, so (25, 18) snaps to row 1 and, after the 10-unit
        /// shift, column 1, giving (30, 17.32).
        /// </summary>
        private Vector2 SnapToHexagonalDropPosition(Vector2 position)
        {
            float columnPitch = dropRadius * initialPacking;
            float rowPitch = dropRadius * initialPacking * 0.8660254f;
            int row = Mathf.RoundToInt(position.y / rowPitch);
            // Abs makes negative odd rows shift the same way as positive ones.
            float rowOffset = (Mathf.Abs(row) & 1) == 0 ? 0f : columnPitch * 0.5f;
            int column = Mathf.RoundToInt((position.x - rowOffset) / columnPitch);
            return new Vector2(
                column * columnPitch + rowOffset,
                row * rowPitch);
        }

        /// <summary>
        /// Axial hex offset of a member on a given ring: starts at (ring, 0) and walks the six
        /// sides in order, spending at most ring of the member's steps per side, then converts with
        /// x spacing of one diameter.
        /// </summary>
        private Vector2 GetHexRingOffset(int member, int ring)
        {
            int axialX = ring;
            int axialY = 0;
            int remaining = member;
            for (int side = 0; side < 6 && remaining >= 0; side++)
            {
                int steps = Mathf.Min(remaining, ring);
                MoveAlongHexRingSide(side, steps, ref axialX, ref axialY);
                remaining -= steps;
            }
            return new Vector2(
                (axialX + axialY * 0.5f) * dropRadius * 2f,
                axialY * dropRadius * 1.7320508f);
        }

        /// <summary>
        /// Six axial moves, one per hexagon side, each applied steps times.
        /// </summary>
        private static void MoveAlongHexRingSide(
            int side, int steps, ref int axialX, ref int axialY)
        {
            switch (side)
            {
                case 0:
                    axialX -= steps;
                    axialY += steps;
                    break;
                case 1:
                    axialX -= steps;
                    break;
                case 2:
                    axialY -= steps;
                    break;
                case 3:
                    axialX += steps;
                    axialY -= steps;
                    break;
                case 4:
                    axialX += steps;
                    break;
                default:
                    axialY += steps;
                    break;
            }
        }

        /// <summary>
        /// True only at a point inside some container with at least radius clearance from its walls
        /// and no overlap with any drop except excludedIndex, each drop measured with its own
        /// radius. The first qualifying container decides, and every drop is checked, not only
        /// those in that container.
        /// </summary>
        private bool IsPositionEmpty(Vector2 position, float radius, int excludedIndex)
        {
            foreach (ContainerShape container in containers)
            {
                PointClassification classification = container.Classify(position);
                if (!classification.IsInside
                    || classification.DistanceSquared < radius * radius)
                {
                    continue;
                }
                for (int index = 0; index < count; index++)
                {
                    if (index == excludedIndex)
                    {
                        continue;
                    }
                    float separation = radius + GetDropRadius(index);
                    if ((positions[index] - position).sqrMagnitude
                        < separation * separation)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Single-unit convenience; assignment 0 means it is derived from position.
        /// </summary>
        private void AddDrop(Vector2 position, Vector2 velocity, byte containerAssignment = 0)
        {
            AddDrop(position, velocity, containerAssignment, 1);
        }

        /// <summary>
        /// Appends a drop at slot count. Volume is clamped to 1 to 40 and trimmed to free capacity;
        /// an assignment of 0 is replaced by GetContainerAssignment, so a drop added inside a
        /// container's area cannot be forced unassigned here. Seeded drops draw liquid from the
        /// container's profile, others from spawn weights.
        /// </summary>
        private void AddDrop(
            Vector2 position,
            Vector2 velocity,
            byte containerAssignment,
            int volume,
            bool seedFromProfile = false)
        {
            if (count >= MaximumDrops)
            {
                return;
            }
            volume = Mathf.Clamp(volume, 1, MaximumDropVolume);
            if (totalLiquidUnits + volume > MaximumDrops)
            {
                volume = MaximumDrops - totalLiquidUnits;
                if (volume <= 0)
                {
                    return;
                }
            }

            positions[count] = position;
            previousPositions[count] = position;
            velocities[count] = velocity;
            fastOutsideDrops[count] = false;
            dropIds[count] = nextDropId++;
            dropVolumes[count] = (byte)volume;
            byte assignment = containerAssignment == 0
                ? GetContainerAssignment(position, dropRadius)
                : containerAssignment;
            containerAssignments[count] = assignment;
            dropSizeZoneAssignments[count] = assignment > 0
                && containers[assignment - 1].IsPastSizeZone(position)
                ? assignment : (byte)0;
            // Seeding always passes an explicit container, so assignment - 1 is a valid container
            // index here.
            if (seedFromProfile)
            {
                CreateInitialDropUnits(count, assignment - 1, volume);
            }
            else
            {
                CreateSpawnDropUnits(count, assignment, volume);
            }
            densitySwapPaths[count] = new Vector4(position.x, position.y, position.x, position.y);
            densitySwapProgress[count] = -1f;
            // A single landing already past the merge line waits out the merge delay before it can
            // merge.
            mergeDelayRemaining[count] = volume == 1 && assignment > 0
                && containers[assignment - 1].IsPastMergeSizeZone(position)
                    ? MergeDelaySeconds : 0f;
            count++;
            totalLiquidUnits += volume;
            graphicsDirty = true;
        }

        /// <summary>
        /// One fixed step: refresh container geometry, classify outside drops, integrate gravity
        /// under the start-up ramp, resolve collisions and assignments when any drop is off the
        /// fast path, rebuild velocities from position change, apply velocity constraints and
        /// density swaps, then remove drops that left the screen.
        /// </summary>
        private void Step(float deltaTime)
        {
            long profileStart = SimulationProfiler.Begin();
            RefreshContainerGeometry();
            // Lerp from 0 to 1 equals the clamped ratio itself; at 0.5 s it is 0.25.
            float velocityRampRatio = Mathf.Lerp(
                0f,
                1f,
                Mathf.Clamp01(velocityRampElapsed / VelocityRampDuration));
            UpdateOutsideDropFastPath(deltaTime, velocityRampRatio);
            for (int index = 0; index < count; index++)
            {
                // Saved before integration; collision passes move only positions, so the velocity
                // rebuilt below includes their corrections.
                previousPositions[index] = positions[index];
                mergeDelayRemaining[index] = Mathf.Max(
                    0f, mergeDelayRemaining[index] - deltaTime);
                // Swap progress advances here; at 1 the drop returns to idle and the active count
                // falls.
                if (activeDensitySwapCount > 0 && densitySwapProgress[index] >= 0f)
                {
                    float progress = Mathf.Min(
                        1f,
                        densitySwapProgress[index] + deltaTime / DensitySwapDuration);
                    densitySwapProgress[index] = progress;
                    if (progress >= 1f)
                    {
                        densitySwapProgress[index] = -1f;
                        activeDensitySwapCount--;
                        if (DebugLog.IsFileEnabled)
                        {
                            densitySwapCompletedSinceDiagnostic++;
                        }
                    }
                }
                // Example: one 1/30 s step adds -420 * 2 / 30 = -28 to vertical velocity before
                // the ramp scaling.
                velocities[index].y -= Gravity * GravityMultiplier * deltaTime;
                // The ramp scales the whole velocity every step, damping motion during the first 2
                // s; at ratio 0 drops stand still apart from collisions.
                velocities[index] *= velocityRampRatio;
                positions[index] += velocities[index] * deltaTime;
            }
            SimulationProfiler.End(
                SimulationProfileStage.GeometryRefreshAndIntegration,
                profileStart);
            if (activeDropCount > 0)
            {
                ResolveDropCollisions();
            }

            profileStart = SimulationProfiler.Begin();
            for (int index = 0; index < count; index++)
            {
                // Position-based velocity: a collision push of 1 unit in one 1/30 s step becomes
                // 30 units per second.
                velocities[index] = (positions[index] - previousPositions[index]) / deltaTime;
            }
            SimulationProfiler.End(
                SimulationProfileStage.VelocityReconstruction,
                profileStart);
            // With every drop on the fast path the collision and velocity passes are skipped, but
            // an unassigned aggregate is still split here.
            if (activeDropCount > 0)
            {
                profileStart = SimulationProfiler.Begin();
                ResolveDropVelocities();
                SimulationProfiler.End(
                    SimulationProfileStage.VelocityConstraints,
                    profileStart);
            }
            else if (hasUnassignedAggregate)
            {
                NormalizeDropSizes();
            }
            profileStart = SimulationProfiler.Begin();
            // Removal runs last, after every pass has used the current slot order.
            RemoveOffscreenDrops();
            SimulationProfiler.End(
                SimulationProfileStage.OffscreenCleanup,
                profileStart);
            UpdateDensitySwapDiagnostics(deltaTime);
            graphicsDirty = true;
        }

        private void RefreshContainerGeometry()
        {
            foreach (ContainerShape container in containers)
            {
                container.RefreshBoundaries();
            }
        }

        /// <summary>
        /// Decides per drop whether it can skip collisions and assignment checks this step;
        /// assigned drops never do. The predicted destination uses the same gravity and ramp as
        /// Step's integration.
        /// </summary>
        private void UpdateOutsideDropFastPath(
            float deltaTime,
            float velocityRampRatio)
        {
            activeDropCount = 0;
            hasUnassignedAggregate = false;
            for (int index = 0; index < count; index++)
            {
                fastOutsideDrops[index] = false;
                if (containerAssignments[index] != 0)
                {
                    activeDropCount++;
                    continue;
                }
                if (dropVolumes[index] > 1)
                {
                    hasUnassignedAggregate = true;
                }

                // An unassigned drop takes the fast path only when its swept
                // bounds for this step stay clear of every container and it
                // moves away from each container's center.
                Vector2 position = positions[index];
                float radius = GetDropRadius(index);
                Vector2 velocity = velocities[index];
                velocity.y -= Gravity * GravityMultiplier * deltaTime;
                velocity *= velocityRampRatio;
                Vector2 destination = position + velocity * deltaTime;
                // Padding is the drop's own radius plus one extra single-drop radius.
                float containerPadding = radius + dropRadius
                    * OutsideDropExtraBoundsPadding;
                bool proven = true;
                foreach (ContainerShape container in containers)
                {
                    // A dot product at or below 0 means the move is not away from that container's
                    // center.
                    if (container.SweptBoundsOverlap(
                        position, destination, containerPadding)
                        || Vector2.Dot(
                            position - container.Center,
                            destination - position) <= 0f)
                    {
                        proven = false;
                        break;
                    }
                }
                fastOutsideDrops[index] = proven;
                if (!proven)
                {
                    activeDropCount++;
                }
            }
        }

        /// <summary>
        /// Deletes drops beyond the screen bounds by more than their radius that are inside neither
        /// container, releasing their liquid and moving the last drop into the slot; the index is
        /// not advanced after a removal, so the moved drop is checked too.
        /// </summary>
        private void RemoveOffscreenDrops()
        {
            int index = 0;
            while (index < count)
            {
                Vector2 position = positions[index];
                if (!IsOutsideScreen(position, GetDropRadius(index)) || IsInsideContainer(position))
                {
                    index++;
                    continue;
                }

                byte dropVolume = dropVolumes[index];
                if (DebugLog.IsFileEnabled)
                {
                    offscreenDeletedThisInterval++;
                    offscreenUnitsDeletedThisInterval += dropVolume;
                    if (offscreenSamplesThisInterval < 3)
                    {
                        offscreenSamplesThisInterval++;
                    }
                }
                // count is decremented before the copy, so count now names the last live slot.
                totalLiquidUnits -= dropVolume;
                count--;
                ReleaseDropLiquidUnits(index);
                if (index != count)
                {
                    positions[index] = positions[count];
                    previousPositions[index] = previousPositions[count];
                    velocities[index] = velocities[count];
                    dropIds[index] = dropIds[count];
                    dropVolumes[index] = dropVolumes[count];
                    containerAssignments[index] = containerAssignments[count];
                    dropSizeZoneAssignments[index] = dropSizeZoneAssignments[count];
                    dropColors[index] = dropColors[count];
                    densitySwapProgress[index] = densitySwapProgress[count];
                    if (activeDensitySwapCount > 0)
                    {
                        densitySwapPaths[index] = densitySwapPaths[count];
                    }
                    dropUnitHeads[index] = dropUnitHeads[count];
                    dropUnitTails[index] = dropUnitTails[count];
                    mergeDelayRemaining[index] = mergeDelayRemaining[count];
                    fastOutsideDrops[index] = fastOutsideDrops[count];
                }
                offscreenDeleted++;
            }
        }

        /// <summary>
        /// Tallies units and drops by volume class; volume 0 counts as invalid.
        /// </summary>
        private int CountParticleUnits(
            out int singleParticles,
            out int aggregateParticles,
            out int invalidVolumeParticles)
        {
            int units = 0;
            singleParticles = 0;
            aggregateParticles = 0;
            invalidVolumeParticles = 0;
            for (int drop = 0; drop < count; drop++)
            {
                byte volume = dropVolumes[drop];
                units += volume;
                if (volume == 1)
                {
                    singleParticles++;
                }
                else if (volume > 1)
                {
                    aggregateParticles++;
                }
                else
                {
                    invalidVolumeParticles++;
                }
            }
            return units;
        }

        /// <summary>
        /// Outside when beyond the screen rectangle by more than the radius on any side.
        /// </summary>
        private bool IsOutsideScreen(Vector2 position, float radius)
        {
            return position.x < minimumScreenX - radius ||
                   position.x > maximumScreenX + radius ||
                   position.y < minimumScreenY - radius ||
                   position.y > maximumScreenY + radius;
        }

        /// <summary>
        /// The first container that claims the point wins, so container 0 has priority where
        /// outlines overlap; drops no larger than a single try the padded-rectangle test first.
        /// </summary>
        private byte GetContainerAssignment(Vector2 position, float radius)
        {
            // The padded-rectangle fast path is only used for drops no
            // larger than a single drop; exact geometry decides otherwise.
            for (int index = 0; index < containers.Length; index++)
            {
                if ((radius <= dropRadius
                        && containers[index].IsInsidePaddedRectangle(position))
                    || containers[index].Contains(position))
                {
                    return (byte)(index + 1);
                }
            }

            return 0;
        }

        /// <summary>
        /// For every drop not on the fast path: clamps below a syringe piston, tracks split and
        /// merge zone crossings, flags opening transitions, reassigns drops at openings, then
        /// pushes each drop to its assigned side of every container's walls while removing inward
        /// velocity. Position, velocity, assignment and size zone are written back at the end.
        /// </summary>
        private void EnforceContainerAssignments()
        {
            for (int index = 0; index < count; index++)
            {
                if (fastOutsideDrops[index])
                {
                    continue;
                }

                Vector2 position = positions[index];
                float radius = GetDropRadius(index);
                Vector2 previousPosition = previousPositions[index];
                Vector2 velocity = velocities[index];
                byte assignment = containerAssignments[index];
                byte sizeZoneAssignment = dropSizeZoneAssignments[index];
                // The piston limit is applied first, so the crossing checks below see the clamped
                // position.
                if (assignment > 0 && assignment <= containers.Length
                    && !float.IsNaN(syringePistonLocalY[assignment - 1]))
                {
                    ContainerShape assignedContainer = containers[assignment - 1];
                    if (assignedContainer.TryConstrainBelowPiston(
                        position, syringePistonLocalY[assignment - 1], radius,
                        out Vector2 pistonConstrained))
                    {
                        position = pistonConstrained;
                    }
                }
                bool expectedOpeningTransition = false;
                // The assigned container is checked first; when both containers' zones are crossed
                // in one step, the other container's result is applied last and stands.
                int preferredContainer = assignment > 0 && assignment <= containers.Length
                    ? assignment - 1 : 0;
                for (int offset = 0; offset < containers.Length; offset++)
                {
                    int containerIndex = (preferredContainer + offset)
                        % containers.Length;
                    ContainerShape container = containers[containerIndex];
                    // Entering a size zone claims it; leaving clears it only if the drop held that
                    // zone.
                    if (container.CrossesSizeZone(previousPosition, position,
                        out bool enteredZone))
                    {
                        byte zoneAssignment = (byte)(containerIndex + 1);
                        if (enteredZone)
                        {
                            sizeZoneAssignment = zoneAssignment;
                        }
                        else if (sizeZoneAssignment == zoneAssignment)
                        {
                            sizeZoneAssignment = 0;
                        }
                    }
                    // Entering the merge zone starts the merge delay; leaving cancels it.
                    if (container.CrossesMergeSizeZone(previousPosition, position,
                        out bool enteredMergeZone))
                    {
                        if (enteredMergeZone)
                        {
                            mergeDelayRemaining[index] = MergeDelaySeconds;
                        }
                        else
                        {
                            mergeDelayRemaining[index] = 0f;
                        }
                    }
                    // A transition is a step that crosses the opening line or has either endpoint
                    // within radius of the opening segment.
                    openingTransitions[containerIndex] =
                        container.CrossesOpening(previousPosition, position)
                        || container.IsNearOpening(previousPosition, radius)
                        || container.IsNearOpening(position, radius);
                    expectedOpeningTransition |= openingTransitions[containerIndex];
                }
                bool assignedOpeningTransition = assignment > 0
                    && assignment <= containers.Length
                    && openingTransitions[assignment - 1];
                // Reassignment happens only at openings: an unassigned drop near any opening, or
                // an assigned drop near its own container's opening, takes whatever container now
                // claims its position, possibly none.
                if ((assignment == 0 && expectedOpeningTransition)
                    || assignedOpeningTransition)
                {
                    assignment = GetContainerAssignment(position, radius);
                }
                for (int containerIndex = 0; containerIndex < containers.Length; containerIndex++)
                {
                    ContainerShape container = containers[containerIndex];
                    // No side enforcement against a container whose opening this drop is crossing,
                    // so drops can pass through it.
                    if (openingTransitions[containerIndex])
                    {
                        continue;
                    }
                    bool shouldBeInside = assignment == containerIndex + 1;
                    // Shortcut: a small assigned drop inside the padded rectangle is far enough
                    // from every wall to need nothing.
                    if (shouldBeInside && radius <= dropRadius
                        && container.IsInsidePaddedRectangle(position))
                    {
                        continue;
                    }
                    // Drops that should be outside skip containers whose bounds they are not near.
                    if (!shouldBeInside && !container.IsNear(position, radius))
                    {
                        continue;
                    }
                    PointClassification classification =
                        container.Classify(position);
                    // Near either end of the rim the drop is left uncorrected.
                    if (container.IsNearOpenRimEndpoint(classification, radius))
                    {
                        continue;
                    }
                    // On the wrong side the drop jumps to the closest clear point on the correct
                    // side; if none is found it stays where it is this pass.
                    if (classification.IsInside != shouldBeInside)
                    {
                        if (container.TryGetPositionOnSide(
                            position, shouldBeInside, radius, out Vector2 sideCorrection))
                        {
                            Vector2 sideNormal = (sideCorrection - position).normalized;
                            position = sideCorrection;
                            velocity = RemoveInwardBoundaryVelocity(velocity, sideNormal);
                            assignmentCorrections++;
                        }
                        continue;
                    }
                    // On the right side and a full radius from the wall, nothing is needed.
                    if (classification.DistanceSquared >= radius * radius)
                    {
                        continue;
                    }
                    Vector2 normal = container.GetSideNormal(
                        position, classification, shouldBeInside);
                    float distance = Mathf.Sqrt(classification.DistanceSquared);
                    // Pushes out to radius plus 0.01 from the wall. Example: radius 9.5 at
                    // distance 6 moves 3.51 along the normal.
                    position += normal * (radius - distance + 0.01f);
                    velocity = RemoveInwardBoundaryVelocity(velocity, normal);
                    assignmentCorrections++;
                }

                positions[index] = position;
                velocities[index] = velocity;
                containerAssignments[index] = assignment;
                dropSizeZoneAssignments[index] = sizeZoneAssignment;
            }
        }

        /// <summary>
        /// Removes only the part of velocity pointing into the wall, then damps by 0.5%; velocity
        /// leaving the wall is untouched. Example: (3, -10) against normal (0, 1) becomes (3, 0) *
        /// 0.995 = (2.985, 0).
        /// </summary>
        private static Vector2 RemoveInwardBoundaryVelocity(Vector2 velocity, Vector2 normal)
        {
            float inwardSpeed = Vector2.Dot(velocity, normal);
            if (inwardSpeed < 0f)
            {
                velocity -= inwardSpeed * normal;
                velocity *= 0.995f;
            }
            return velocity;
        }

        /// <summary>
        /// Counting sort of drops into cells: within each cell non-fast drops come first and fast
        /// drops after, so cellOffsets[c] up to cellOffsets[c] + cellActiveDropCounts[c] is the
        /// active block. ReorderParticlesByCell then moves the drops so slot numbers equal sorted
        /// positions, which every pair loop relies on.
        /// </summary>
        private void BuildSpatialGrid()
        {
            System.Array.Clear(cellCounts, 0, cellCounts.Length);
            System.Array.Clear(cellActiveDropCounts, 0, cellActiveDropCounts.Length);
            for (int index = 0; index < count; index++)
            {
                int cell = GetCell(positions[index]);
                cellCounts[cell]++;
                if (!fastOutsideDrops[index])
                {
                    cellActiveDropCounts[cell]++;
                }
            }

            int runningOffset = 0;
            activeCellCount = 0;
            for (int cell = 0; cell < cellCounts.Length; cell++)
            {
                cellOffsets[cell] = runningOffset;
                cellWriteOffsets[cell] = runningOffset;
                // Fast drops write after the active block. Example: a cell at offset 10 holding 3
                // drops, 1 of them fast, puts the two active drops at 10 and 11 and the fast one
                // at 12.
                cellSafeWriteOffsets[cell] = runningOffset + cellActiveDropCounts[cell];
                if (cellCounts[cell] > 0)
                {
                    activeCells[activeCellCount++] = cell;
                }
                runningOffset += cellCounts[cell];
            }
            cellOffsets[cellCounts.Length] = runningOffset;

            for (int index = 0; index < count; index++)
            {
                int cell = GetCell(positions[index]);
                if (fastOutsideDrops[index])
                {
                    cellParticleIndices[cellSafeWriteOffsets[cell]++] = index;
                }
                else
                {
                    cellParticleIndices[cellWriteOffsets[cell]++] = index;
                }
            }
            ReorderParticlesByCell();
        }

        /// <summary>
        /// Finds where a completed merge lands: the first pending drop's position that is clear for
        /// the full aggregate radius, else their average, else up to 16 hexagonal rings of
        /// one-diameter offsets around the average, else the average even if blocked.
        /// </summary>
        private Vector2 FindNearestEmptyAggregatePosition(
            int[] pendingIndices, int pendingCount,
            byte containerAssignment, int targetVolume)
        {
            float aggregateRadius = dropRadius * Mathf.Sqrt(targetVolume);
            ContainerShape container = containers[containerAssignment - 1];
            Vector2 average = Vector2.zero;
            for (int offset = 0; offset < pendingCount; offset++)
            {
                Vector2 pendingPosition = positions[pendingIndices[offset]];
                average += pendingPosition;
            }
            // Max avoids dividing by zero; the only caller passes a full merge group.
            average /= Mathf.Max(1, pendingCount);
            for (int offset = 0; offset < pendingCount; offset++)
            {
                Vector2 pendingPosition = positions[pendingIndices[offset]];
                if (IsAggregatePositionEmpty(
                    pendingPosition, aggregateRadius,
                    container, pendingIndices, pendingCount))
                {
                    return pendingPosition;
                }
            }
            if (IsAggregatePositionEmpty(
                average, aggregateRadius, container,
                pendingIndices, pendingCount))
            {
                return average;
            }

            for (int ring = 1; ring <= 16; ring++)
            {
                int first = 1;
                for (int previous = 1; previous < ring; previous++)
                {
                    first += previous * 6;
                }
                for (int member = first; member < first + ring * 6; member++)
                {
                    Vector2 candidate = average + GetSplitDropOffset(member);
                    if (IsAggregatePositionEmpty(
                        candidate, aggregateRadius, container,
                        pendingIndices, pendingCount))
                    {
                        return candidate;
                    }
                }
            }
            return average;
        }

        /// <summary>
        /// Like IsPositionEmpty, but tests one known container and ignores the drops being merged,
        /// since they are replaced by the aggregate.
        /// </summary>
        private bool IsAggregatePositionEmpty(
            Vector2 position,
            float radius,
            ContainerShape container,
            int[] pendingIndices,
            int pendingCount)
        {
            PointClassification classification = container.Classify(position);
            if (!classification.IsInside
                || classification.DistanceSquared < radius * radius)
            {
                return false;
            }
            for (int index = 0; index < count; index++)
            {
                bool pendingMerge = false;
                for (int pending = 0; pending < pendingCount; pending++)
                {
                    if (pendingIndices[pending] == index)
                    {
                        pendingMerge = true;
                        break;
                    }
                }
                if (pendingMerge)
                {
                    continue;
                }
                float separation = radius + GetDropRadius(index);
                if ((positions[index] - position).sqrMagnitude
                    < separation * separation)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when it rewrote the drop arrays. The target volume comes from the size
        /// zone: zone 0, outside every size zone, wants singles, and zone z wants
        /// GetContainerDropSize(z).
        /// </summary>
        private bool NormalizeDropSizes()
        {
            // Normal play leaves every drop at its assigned size.
            // Avoid rewriting the particle arrays during that common
            // case; splitting and merging still run here when necessary.
            bool needsNormalization = false;
            // Check pass: a rewrite is needed if a single-size zone holds an aggregate, a drop
            // still in merge delay is an aggregate, an aggregate exceeds its target, or enough
            // singles clear of the delay exist to form one aggregate.
            for (int zone = 0; zone <= containers.Length && !needsNormalization; zone++)
            {
                int assignedSize = zone == 0 ? 1 : GetContainerDropSize(zone);
                int singleCount = 0;
                for (int index = 0; index < count; index++)
                {
                    if (dropSizeZoneAssignments[index] != zone)
                    {
                        continue;
                    }
                    byte volume = dropVolumes[index];
                    if (assignedSize == 1)
                    {
                        if (volume != 1)
                        {
                            needsNormalization = true;
                            break;
                        }
                        continue;
                    }
                    if (mergeDelayRemaining[index] > 0f)
                    {
                        if (volume > 1)
                        {
                            needsNormalization = true;
                            break;
                        }
                        continue;
                    }

                    if (volume != assignedSize)
                    {
                        if (volume == 1)
                        {
                            singleCount++;
                        }
                        else if (volume > assignedSize)
                        {
                            needsNormalization = true;
                            break;
                        }
                    }
                }
                // Example: target 4 with four singles clear of the merge delay triggers the
                // rewrite.
                if (singleCount >= assignedSize)
                {
                    needsNormalization = true;
                }
            }
            if (!needsNormalization)
            {
                return false;
            }

            // Rewrite pass into the back buffers, zone by zone, so output groups zone 0 drops
            // first, then zone 1, then zone 2.
            int sourceCount = count;
            int outputCount = 0;
            for (int zone = 0; zone <= containers.Length; zone++)
            {
                int assignedSize = zone == 0 ? 1 : GetContainerDropSize(zone);
                if (zone == 0)
                {
                    // Zone 0: singles copy across unchanged, aggregates split into singles.
                    for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
                    {
                        if (dropSizeZoneAssignments[sourceIndex] != 0)
                        {
                            continue;
                        }
                        if (dropVolumes[sourceIndex] == 1)
                        {
                            CopyNormalizedDrop(sourceIndex, outputCount++);
                        }
                        else
                        {
                            WriteSplitDrops(sourceIndex, 0, ref outputCount);
                        }
                    }
                    continue;
                }

                int pendingMergeCount = 0;
                for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
                {
                    if (dropSizeZoneAssignments[sourceIndex] != zone)
                    {
                        continue;
                    }

                    // Drops mid-swap are copied unchanged whatever their volume.
                    if (activeDensitySwapCount > 0 && densitySwapProgress[sourceIndex] >= 0f)
                    {
                        CopyNormalizedDrop(sourceIndex, outputCount++);
                        continue;
                    }

                    // Kept unchanged: drops at target size, smaller aggregates, and singles still
                    // waiting out the merge delay.
                    if (dropVolumes[sourceIndex] == assignedSize
                        && mergeDelayRemaining[sourceIndex] <= 0f)
                    {
                        CopyNormalizedDrop(sourceIndex, outputCount++);
                        continue;
                    }
                    if (dropVolumes[sourceIndex] > 1
                        && dropVolumes[sourceIndex] < assignedSize
                        && mergeDelayRemaining[sourceIndex] <= 0f)
                    {
                        CopyNormalizedDrop(sourceIndex, outputCount++);
                        continue;
                    }
                    if (dropVolumes[sourceIndex] == 1 && mergeDelayRemaining[sourceIndex] > 0f)
                    {
                        CopyNormalizedDrop(sourceIndex, outputCount++);
                        continue;
                    }

                    // Ready singles past the merge line collect until exactly target-many exist.
                    // Example: target 4 with five ready singles merges the first four and copies
                    // the fifth after the zone.
                    if (dropVolumes[sourceIndex] == 1 && assignedSize > 1
                        && mergeDelayRemaining[sourceIndex] <= 0f
                        && containers[zone - 1].IsPastMergeSizeZone(positions[sourceIndex]))
                    {
                        pendingMergeIndices[pendingMergeCount++] = sourceIndex;
                        if (pendingMergeCount == assignedSize)
                        {
                            int first = pendingMergeIndices[0];
                            Vector2 mergedPosition = FindNearestEmptyAggregatePosition(
                                pendingMergeIndices, pendingMergeCount,
                                (byte)zone, assignedSize);
                            // The merged drop takes the first member's container assignment and
                            // velocity and starts with no merge delay.
                            WriteNormalizedDrop(
                                outputCount++, assignedSize, containerAssignments[first],
                                (byte)zone, 0f, mergedPosition, mergedPosition,
                                velocities[first]);
                            MergePendingDropUnits(outputCount - 1, pendingMergeCount);
                            pendingMergeCount = 0;
                        }
                        continue;
                    }

                    // Everything else splits into singles: aggregates above the target, aggregates
                    // still in merge delay, and ready singles short of the merge line, which come
                    // out as new drops with fresh ids.
                    WriteSplitDrops(sourceIndex, (byte)zone, ref outputCount);
                }

                // Leftover singles too few for a merge are copied unchanged.
                for (int pending = 0; pending < pendingMergeCount; pending++)
                {
                    CopyNormalizedDrop(pendingMergeIndices[pending], outputCount++);
                }
            }
            count = outputCount;
            if (DebugLog.IsFileEnabled)
            {
                // Net fewer drops means merges happened, more means splits.
                int aggregateChange = sourceCount - outputCount;
                if (aggregateChange > 0)
                {
                    mergedAggregatesThisInterval += aggregateChange;
                }
                else if (aggregateChange < 0)
                {
                    int splitUnits = -aggregateChange;
                    splitAggregatesThisInterval += splitUnits;
                    largestSplitBatchThisInterval = Mathf.Max(
                        largestSplitBatchThisInterval, splitUnits);
                }
            }

            // Back buffers become live; swap paths swap only while a swap is active, matching how
            // CopyNormalizedDrop copies them.
            SwapBuffers(ref positions, ref reorderedPositions);
            SwapBuffers(ref previousPositions, ref reorderedPreviousPositions);
            SwapBuffers(ref velocities, ref reorderedVelocities);
            SwapBuffers(ref mergeDelayRemaining, ref reorderedMergeDelayRemaining);
            SwapBuffers(ref dropIds, ref reorderedDropIds);
            SwapBuffers(ref dropVolumes, ref reorderedDropVolumes);
            SwapBuffers(ref containerAssignments, ref reorderedContainerAssignments);
            SwapBuffers(ref dropSizeZoneAssignments, ref reorderedDropSizeZoneAssignments);
            SwapBuffers(ref dropColors, ref reorderedDropColors);
            SwapBuffers(ref densitySwapProgress, ref reorderedDensitySwapProgress);
            if (activeDensitySwapCount > 0)
            {
                SwapBuffers(
                    ref densitySwapPaths, ref reorderedDensitySwapPaths);
            }
            SwapBuffers(ref dropUnitHeads, ref reorderedDropUnitHeads);
            SwapBuffers(ref dropUnitTails, ref reorderedDropUnitTails);
            SwapBuffers(ref fastOutsideDrops, ref reorderedFastOutsideDrops);
            graphicsDirty = true;
            return true;
        }

        /// <summary>
        /// Turns an aggregate into volume single drops laid on the hexagonal offsets of
        /// GetSplitDropOffset, center first and then ring 1, each inheriting the source's offset
        /// position, velocity, assignment and merge delay and taking exactly one of its units.
        /// Throws if the unit list is shorter or longer than the volume.
        /// </summary>
        private void WriteSplitDrops(int source, byte sizeZoneAssignment, ref int outputCount)
        {
            int unit = dropUnitHeads[source];
            for (int member = 0; member < dropVolumes[source]; member++)
            {
                if (unit < 0)
                {
                    throw new System.InvalidOperationException(
                        "A merged liquid drop lost one of its constituent units.");
                }
                int nextUnit = unitNext[unit];
                // Detaches the unit so each new single owns a one-unit list.
                unitNext[unit] = -1;
                Vector2 offset = GetSplitDropOffset(member);
                WriteNormalizedDrop(
                    outputCount++, 1, containerAssignments[source], sizeZoneAssignment,
                    mergeDelayRemaining[source], positions[source] + offset,
                    previousPositions[source] + offset, velocities[source]);
                int output = outputCount - 1;
                reorderedDropUnitHeads[output] = unit;
                reorderedDropUnitTails[output] = unit;
                reorderedDropColors[output] = GetColorForUnits(unit);
                unit = nextUnit;
            }
            if (unit >= 0)
            {
                throw new System.InvalidOperationException(
                    "A merged liquid drop has more constituent units than its volume.");
            }
        }

        /// <summary>
        /// Copies one drop's full state, including its unit list references, into the back buffer;
        /// the drop keeps its id.
        /// </summary>
        private void CopyNormalizedDrop(int source, int destination)
        {
            reorderedPositions[destination] = positions[source];
            reorderedPreviousPositions[destination] = previousPositions[source];
            reorderedVelocities[destination] = velocities[source];
            reorderedMergeDelayRemaining[destination] = mergeDelayRemaining[source];
            reorderedDropIds[destination] = dropIds[source];
            reorderedDropVolumes[destination] = dropVolumes[source];
            reorderedContainerAssignments[destination] = containerAssignments[source];
            reorderedDropSizeZoneAssignments[destination] = dropSizeZoneAssignments[source];
            reorderedDropColors[destination] = dropColors[source];
            reorderedDensitySwapProgress[destination] = densitySwapProgress[source];
            if (activeDensitySwapCount > 0)
            {
                reorderedDensitySwapPaths[destination] = densitySwapPaths[source];
            }
            reorderedDropUnitHeads[destination] = dropUnitHeads[source];
            reorderedDropUnitTails[destination] = dropUnitTails[source];
            reorderedFastOutsideDrops[destination] = fastOutsideDrops[source];
        }

        /// <summary>
        /// Concatenates the one-unit lists of the pending singles, in pending order, into one list
        /// for the merged drop at destination and recolors it; throws if any member is not exactly
        /// one unit.
        /// </summary>
        private void MergePendingDropUnits(int destination, int pendingCount)
        {
            int first = pendingMergeIndices[0];
            int head = dropUnitHeads[first];
            int tail = dropUnitTails[first];
            // The first member's tail must end its list, or the merge would also pull in units of
            // another drop.
            if (unitNext[tail] >= 0)
            {
                throw new System.InvalidOperationException(
                    "A single liquid drop contains more than one constituent unit.");
            }
            for (int pending = 1; pending < pendingCount; pending++)
            {
                int source = pendingMergeIndices[pending];
                int sourceHead = dropUnitHeads[source];
                int sourceTail = dropUnitTails[source];
                if (sourceHead < 0 || sourceHead != sourceTail
                    || unitNext[sourceTail] >= 0)
                {
                    throw new System.InvalidOperationException(
                        "A single liquid drop has invalid constituent-unit data.");
                }
                unitNext[tail] = sourceHead;
                tail = sourceTail;
            }
            reorderedDropUnitHeads[destination] = head;
            reorderedDropUnitTails[destination] = tail;
            reorderedDropColors[destination] = GetColorForUnits(head);
        }

        /// <summary>
        /// Hexagonal spiral offsets: member 0 is the center and ring k holds 6k members starting at
        /// 1 + 3k(k - 1). Example: member 1 is axial (1, 0), offset (2r, 0); member 2 walks side 0
        /// one step to axial (0, 1), offset (r, 1.7320508r); member 7 opens ring 2 at (4r, 0).
        /// </summary>
        private Vector2 GetSplitDropOffset(int member)
        {
            if (member == 0)
            {
                return Vector2.zero;
            }
            int ring = 1;
            int firstIndexForRing = 1;
            while (member >= firstIndexForRing + ring * 6)
            {
                firstIndexForRing += ring * 6;
                ring++;
            }

            int remaining = member - firstIndexForRing;
            int side = remaining / ring;
            int steps = remaining % ring;
            // Start at ring * (+X) and walk the hexagonal ring side by side.
            int axialX = ring;
            int axialY = 0;
            for (int fromStart = 0; fromStart < side; fromStart++)
            {
                MoveAlongSplitRingSide(
                    fromStart, ring, ref axialX, ref axialY);
            }
            MoveAlongSplitRingSide(side, steps, ref axialX, ref axialY);
            return new Vector2(
                (axialX + axialY * 0.5f) * dropRadius * 2f,
                axialY * dropRadius * 1.7320508f);
        }

        /// <summary>
        /// Same six axial moves as MoveAlongHexRingSide.
        /// </summary>
        private static void MoveAlongSplitRingSide(
            int side, int steps, ref int axialX, ref int axialY)
        {
            switch (side)
            {
                case 0:
                    axialX -= steps;
                    axialY += steps;
                    break;
                case 1:
                    axialX -= steps;
                    break;
                case 2:
                    axialY -= steps;
                    break;
                case 3:
                    axialX += steps;
                    axialY -= steps;
                    break;
                case 4:
                    axialX += steps;
                    break;
                default:
                    axialY += steps;
                    break;
            }
        }

        /// <summary>
        /// assignment is 1-based; 0 would index out of range.
        /// </summary>
        private int GetContainerDropSize(int assignment)
        {
            return containerDropSizes[assignment - 1];
        }

        /// <summary>
        /// One unit per drop below 500 ml, plus one per further full 500 ml, capped at 40. Example:
        /// 0 and 499 give 1, 500 gives 2, 1200 gives 3, 19500 or more gives 40. Negative or
        /// non-finite capacity throws.
        /// </summary>
        private static int GetDropSizeForCapacity(float capacity)
        {
            if (float.IsNaN(capacity) || float.IsInfinity(capacity) || capacity < 0f)
            {
                throw new System.ArgumentOutOfRangeException(nameof(capacity));
            }
            return Mathf.Clamp(
                Mathf.FloorToInt(capacity / MillilitersPerDropTier) + 1,
                1,
                MaximumDropVolume);
        }

        /// <summary>
        /// Writes a fresh drop into the back buffer with a new id, idle swap state and an empty
        /// unit list; callers attach units and set its color.
        /// </summary>
        private void WriteNormalizedDrop(
            int index, int volume, byte containerAssignment, byte sizeZoneAssignment,
            float mergeDelay, Vector2 position, Vector2 previousPosition, Vector2 velocity)
        {
            reorderedPositions[index] = position;
            reorderedPreviousPositions[index] = previousPosition;
            reorderedVelocities[index] = velocity;
            reorderedMergeDelayRemaining[index] = mergeDelay;
            reorderedDropIds[index] = nextDropId++;
            reorderedDropVolumes[index] = (byte)volume;
            reorderedContainerAssignments[index] = containerAssignment;
            reorderedDropSizeZoneAssignments[index] = sizeZoneAssignment;
            reorderedDensitySwapPaths[index] = new Vector4(
                position.x, position.y, position.x, position.y);
            reorderedDensitySwapProgress[index] = -1f;
            reorderedDropUnitHeads[index] = -1;
            reorderedDropUnitTails[index] = -1;
            reorderedFastOutsideDrops[index] = false;
        }

        /// <summary>
        /// Radius grows with the square root of volume, so an aggregate covers the area of its
        /// units: volume 4 has twice the single radius. Max guards volume 0.
        /// </summary>
        private float GetDropRadius(int index)
        {
            return dropRadius * Mathf.Sqrt(Mathf.Max(1, dropVolumes[index]));
        }

        /// <summary>
        /// Gathers every field through the permutation in cellParticleIndices and swaps buffers, so
        /// afterwards slot i holds the i-th sorted drop.
        /// </summary>
        private void ReorderParticlesByCell()
        {
            for (int sorted = 0; sorted < count; sorted++)
            {
                int source = cellParticleIndices[sorted];
                reorderedPositions[sorted] = positions[source];
                reorderedPreviousPositions[sorted] = previousPositions[source];
                reorderedVelocities[sorted] = velocities[source];
                reorderedMergeDelayRemaining[sorted] = mergeDelayRemaining[source];
                reorderedDropIds[sorted] = dropIds[source];
                reorderedDropVolumes[sorted] = dropVolumes[source];
                reorderedContainerAssignments[sorted] = containerAssignments[source];
                reorderedDropSizeZoneAssignments[sorted] = dropSizeZoneAssignments[source];
                reorderedDropColors[sorted] = dropColors[source];
                reorderedDensitySwapProgress[sorted] = densitySwapProgress[source];
                if (activeDensitySwapCount > 0)
                {
                    reorderedDensitySwapPaths[sorted] = densitySwapPaths[source];
                }
                reorderedDropUnitHeads[sorted] = dropUnitHeads[source];
                reorderedDropUnitTails[sorted] = dropUnitTails[source];
                reorderedFastOutsideDrops[sorted] = fastOutsideDrops[source];
            }

            SwapBuffers(ref positions, ref reorderedPositions);
            SwapBuffers(ref previousPositions, ref reorderedPreviousPositions);
            SwapBuffers(ref velocities, ref reorderedVelocities);
            SwapBuffers(ref mergeDelayRemaining, ref reorderedMergeDelayRemaining);
            SwapBuffers(ref dropIds, ref reorderedDropIds);
            SwapBuffers(ref dropVolumes, ref reorderedDropVolumes);
            SwapBuffers(ref containerAssignments, ref reorderedContainerAssignments);
            SwapBuffers(ref dropSizeZoneAssignments, ref reorderedDropSizeZoneAssignments);
            SwapBuffers(ref dropColors, ref reorderedDropColors);
            SwapBuffers(ref densitySwapProgress, ref reorderedDensitySwapProgress);
            if (activeDensitySwapCount > 0)
            {
                SwapBuffers(
                    ref densitySwapPaths, ref reorderedDensitySwapPaths);
            }
            SwapBuffers(ref dropUnitHeads, ref reorderedDropUnitHeads);
            SwapBuffers(ref dropUnitTails, ref reorderedDropUnitTails);
            SwapBuffers(ref fastOutsideDrops, ref reorderedFastOutsideDrops);
        }

        // Swaps references instead of copying arrays so buffers can
        // be reused without reallocation each frame.
        private static void SwapBuffers<T>(ref T[] current, ref T[] reordered)
        {
            T[] previous = current;
            current = reordered;
            reordered = previous;
        }

        /// <summary>
        /// Rebuilds the grid because the final collision pass may have moved or normalized drops,
        /// applies velocity-only pair constraints, then tries density swaps with the same grid,
        /// which the velocity pass leaves valid because it moves nothing.
        /// </summary>
        private void ResolveDropVelocities()
        {
            BuildSpatialGrid();
            ResolveSpatialGridPairs(true);
            TryStartDensitySwaps();
        }

        /// <summary>
        /// Scans up to 96 drops round-robin for a slow, idle, assigned drop inside its container
        /// with a denser equal-volume neighbor above it, starting at most 2 swap pairs. Each pair's
        /// positions are exchanged at once with velocities zeroed, while the renderer animates both
        /// from their old spots over one second.
        /// </summary>
        private void TryStartDensitySwaps()
        {
            if (count == 0)
            {
                return;
            }

            bool collectDiagnostics = DebugLog.IsFileEnabled;
            if (collectDiagnostics)
            {
                densitySwapScansSinceDiagnostic++;
            }

            // count may have shrunk since the last call.
            densitySwapScanCursor %= count;
            int candidateCount = Mathf.Min(count, DensitySwapCandidateBudget);
            float maximumSwapSpeedSquared =
                DensitySwapMaximumSpeed * DensitySwapMaximumSpeed;
            int startedPairCount = 0;
            for (int step = 0; step < candidateCount; step++)
            {
                if (collectDiagnostics)
                {
                    densitySwapCandidatesSinceDiagnostic++;
                }

                int dropIndex = densitySwapScanCursor++;
                if (densitySwapScanCursor >= count)
                {
                    densitySwapScanCursor = 0;
                }
                if (densitySwapProgress[dropIndex] >= 0f
                    || containerAssignments[dropIndex] == 0
                    || containerAssignments[dropIndex] > containers.Length)
                {
                    if (collectDiagnostics)
                    {
                        densitySwapUnqualifiedSinceDiagnostic++;
                    }
                    continue;
                }
                // Drops faster than 8 units per second are skipped.
                if (velocities[dropIndex].sqrMagnitude > maximumSwapSpeedSquared)
                {
                    if (collectDiagnostics)
                    {
                        densitySwapTooFastSinceDiagnostic++;
                    }
                    continue;
                }

                int containerIndex = containerAssignments[dropIndex] - 1;
                Vector2 position = positions[dropIndex];
                if (!containers[containerIndex].Contains(position))
                {
                    if (collectDiagnostics)
                    {
                        densitySwapOutsideContainerSinceDiagnostic++;
                    }
                    continue;
                }
                if (collectDiagnostics)
                {
                    densitySwapEligibleSinceDiagnostic++;
                }
                float dropDensity = GetDensityForDrop(dropIndex);
                if (!TryFindHigherDensityDrop(
                    dropIndex, containerIndex, dropDensity,
                    out int higherDensityDrop))
                {
                    if (collectDiagnostics)
                    {
                        densitySwapNoHigherDensitySinceDiagnostic++;
                    }
                    continue;
                }

                Vector2 lowerPosition = positions[dropIndex];
                Vector2 higherPosition = positions[higherDensityDrop];
                // Each path starts at the drop's old position and ends at its new one.
                densitySwapPaths[dropIndex] = new Vector4(
                    lowerPosition.x, lowerPosition.y, higherPosition.x, higherPosition.y);
                densitySwapPaths[higherDensityDrop] = new Vector4(
                    higherPosition.x, higherPosition.y, lowerPosition.x, lowerPosition.y);
                densitySwapProgress[dropIndex] = 0f;
                densitySwapProgress[higherDensityDrop] = 0f;
                pendingDensitySwapFirstDrops[startedPairCount] = dropIndex;
                pendingDensitySwapSecondDrops[startedPairCount] = higherDensityDrop;
                startedPairCount++;
                if (startedPairCount >= MaximumDensitySwapPairsPerFrame)
                {
                    break;
                }
            }

            for (int pair = 0; pair < startedPairCount; pair++)
            {
                int lowerDrop = pendingDensitySwapFirstDrops[pair];
                int higherDrop = pendingDensitySwapSecondDrops[pair];
                Vector2 lowerPosition = positions[lowerDrop];
                Vector2 higherPosition = positions[higherDrop];
                positions[lowerDrop] = higherPosition;
                positions[higherDrop] = lowerPosition;
                previousPositions[lowerDrop] = higherPosition;
                previousPositions[higherDrop] = lowerPosition;
                velocities[lowerDrop] = Vector2.zero;
                velocities[higherDrop] = Vector2.zero;
                // Both drops of the pair become active swaps.
                activeDensitySwapCount += 2;
                if (collectDiagnostics)
                {
                    densitySwapStartedSinceDiagnostic++;
                }
            }
        }

        /// <summary>
        /// Restarts the swap diagnostic counters once per second while file logging is on.
        /// </summary>
        private void UpdateDensitySwapDiagnostics(float deltaTime)
        {
            if (!DebugLog.IsFileEnabled)
            {
                return;
            }

            densitySwapDiagnosticsTimer += deltaTime;
            if (densitySwapDiagnosticsTimer < 1f)
            {
                return;
            }
            densitySwapDiagnosticsTimer %= 1f;
            densitySwapScansSinceDiagnostic = 0;
            densitySwapCandidatesSinceDiagnostic = 0;
            densitySwapUnqualifiedSinceDiagnostic = 0;
            densitySwapEligibleSinceDiagnostic = 0;
            densitySwapOutsideContainerSinceDiagnostic = 0;
            densitySwapTooFastSinceDiagnostic = 0;
            densitySwapNoHigherDensitySinceDiagnostic = 0;
            densitySwapStartedSinceDiagnostic = 0;
            densitySwapCompletedSinceDiagnostic = 0;
        }

        /// <summary>
        /// Searches cells within ringCount of the drop for candidates in the same container with
        /// equal volume, idle and slow, lying within 0.85 radius of one of three spots above it at
        /// (0, 2r), (-r, 1.7320508r) or (r, 1.7320508r); the densest that beats the drop's density
        /// by more than 0.005 wins. Example: r 9.5 gives spots (0, 19), (-9.5, 16.45), (9.5, 16.45)
        /// with tolerance 8.075.
        /// </summary>
        private bool TryFindHigherDensityDrop(
            int drop, int containerIndex, float dropDensity,
            out int higherDensityDrop)
        {
            higherDensityDrop = -1;
            float radius = GetDropRadius(drop);
            // Example: radius 9.5 with 19-unit cells gives ceil(1.7) + 1 = 3 cells each way.
            int ringCount = Mathf.CeilToInt(radius * 3.4f / cellSize) + 1;
            int originCell = GetCell(positions[drop]);
            int originColumn = originCell % gridColumns;
            int originRow = originCell / gridColumns;
            byte assignment = (byte)(containerIndex + 1);
            float bestDensity = dropDensity + DensitySwapComparisonTolerance;
            float separationRadius = radius * 0.85f;
            float separationRadiusSquared = separationRadius * separationRadius;
            Vector2 unitEast = new Vector2(0f, radius * 2f);
            Vector2 unitNorthEast = new Vector2(-radius, radius * 1.7320508f);
            Vector2 unitNorthWest = new Vector2(radius, radius * 1.7320508f);
            int firstRow = Mathf.Max(0, originRow - ringCount);
            int lastRow = Mathf.Min(gridRows - 1, originRow + ringCount);
            int firstColumn = Mathf.Max(0, originColumn - ringCount);
            int lastColumn = Mathf.Min(gridColumns - 1, originColumn + ringCount);
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    int cell = row * gridColumns + column;
                    int activeEnd = cellOffsets[cell] + cellActiveDropCounts[cell];
                    // Only each cell's active block is scanned; fast drops are unassigned and
                    // could never qualify.
                    for (int other = cellOffsets[cell]; other < activeEnd; other++)
                    {
                        if (other == drop || containerAssignments[other] != assignment)
                        {
                            continue;
                        }
                        if (dropVolumes[other] != dropVolumes[drop]
                            || densitySwapProgress[other] >= 0f
                            || velocities[other].sqrMagnitude
                            > DensitySwapMaximumSpeed * DensitySwapMaximumSpeed)
                        {
                            continue;
                        }
                        // Only neighbors sitting directly above the drop
                        // are swap candidates.
                        Vector2 separation = positions[other] - positions[drop];
                        if ((separation - unitEast).sqrMagnitude > separationRadiusSquared
                            && (separation - unitNorthEast).sqrMagnitude
                                > separationRadiusSquared
                            && (separation - unitNorthWest).sqrMagnitude
                                > separationRadiusSquared)
                        {
                            continue;
                        }
                        float otherDensity = GetDensityForDrop(other);
                        if (otherDensity > bestDensity)
                        {
                            bestDensity = otherDensity;
                            higherDensityDrop = other;
                        }
                    }
                }
            }
            return higherDensityDrop >= 0;
        }

        /// <summary>
        /// Amount-weighted mean density of all components; 1 for an empty drop.
        /// </summary>
        private float GetDensityForDrop(int drop)
        {
            float densityWeightedAmount = 0f;
            float totalAmount = 0f;
            int unit = dropUnitHeads[drop];
            while (unit >= 0)
            {
                int component = unitComponentHeads[unit];
                while (component >= 0)
                {
                    float amount = componentAmounts[component];
                    densityWeightedAmount += liquidTypeDensities[
                        componentTypeIndices[component]] * amount;
                    totalAmount += amount;
                    component = componentNext[component];
                }
                unit = unitNext[unit];
            }
            return totalAmount > 0f ? densityWeightedAmount / totalAmount : 1f;
        }

        /// <summary>
        /// Each pass rebuilds the grid because the previous pass moved drops. Assignment
        /// enforcement runs on the first and last pass only, and size normalization only after the
        /// last, so its output order is what ResolveDropVelocities regrids.
        /// </summary>
        private void ResolveDropCollisions()
        {
            for (int pass = 0; pass < dropCollisionPasses; pass++)
            {
                long profileStart = SimulationProfiler.Begin();
                BuildSpatialGrid();
                SimulationProfiler.End(SimulationProfileStage.SpatialGrid, profileStart);

                profileStart = SimulationProfiler.Begin();
                ResolveDropCollisionPass();
                SimulationProfiler.End(
                    SimulationProfileStage.DropCollisions, profileStart);

                if (pass == 0 || pass == dropCollisionPasses - 1)
                {
                    profileStart = SimulationProfiler.Begin();
                    EnforceContainerAssignments();
                    if (pass == dropCollisionPasses - 1)
                    {
                        NormalizeDropSizes();
                    }
                    SimulationProfiler.End(
                        SimulationProfileStage.AssignmentChecks, profileStart);
                }
            }
        }

        private void ResolveDropCollisionPass()
        {
            ResolveSpatialGridPairs(false);
        }

        /// <summary>
        /// Visits each non-empty cell with itself and four neighbors, column + 1 and the three
        /// cells of row + 1, which covers every adjacent cell pair once; a pair is skipped unless
        /// both cells hold non-fast drops. Aggregates are resolved afterwards because the cell
        /// pairs only handle singles.
        /// </summary>
        private void ResolveSpatialGridPairs(bool velocityOnly)
        {
            for (int activeIndex = 0; activeIndex < activeCellCount; activeIndex++)
            {
                int cell = activeCells[activeIndex];
                int column = cell % gridColumns;
                int row = cell / gridColumns;

                if (cellActiveDropCounts[cell] > 0 && cellCounts[cell] > 1)
                {
                    ResolveCellPair(cell, cell, velocityOnly);
                }
                if (column + 1 < gridColumns && cellCounts[cell + 1] > 0
                    && cellActiveDropCounts[cell] > 0
                    && cellActiveDropCounts[cell + 1] > 0)
                {
                    ResolveCellPair(cell, cell + 1, velocityOnly);
                }
                if (row + 1 < gridRows)
                {
                    int belowLeft = cell + gridColumns - 1;
                    if (column > 0 && cellCounts[belowLeft] > 0
                        && cellActiveDropCounts[cell] > 0
                        && cellActiveDropCounts[belowLeft] > 0)
                    {
                        ResolveCellPair(cell, belowLeft, velocityOnly);
                    }
                    int below = cell + gridColumns;
                    if (cellCounts[below] > 0
                        && cellActiveDropCounts[cell] > 0
                        && cellActiveDropCounts[below] > 0)
                    {
                        ResolveCellPair(cell, below, velocityOnly);
                    }
                    int belowRight = cell + gridColumns + 1;
                    if (column + 1 < gridColumns && cellCounts[belowRight] > 0
                        && cellActiveDropCounts[cell] > 0
                        && cellActiveDropCounts[belowRight] > 0)
                    {
                        ResolveCellPair(cell, belowRight, velocityOnly);
                    }
                }
            }

            ResolveLargeDropPairs(velocityOnly);
        }

        /// <summary>
        /// Resolves each non-fast aggregate against active drops within its radius plus the largest
        /// radius present, plus the contact margin in velocity mode, found by scanning a square of
        /// cells. Aggregate pairs resolve once, from the lower slot; aggregate and single pairs
        /// resolve from the aggregate's side.
        /// </summary>
        private void ResolveLargeDropPairs(bool velocityOnly)
        {
            float maximumRadius = dropRadius;
            for (int index = 0; index < count; index++)
            {
                if (!fastOutsideDrops[index])
                {
                    maximumRadius = Mathf.Max(maximumRadius, GetDropRadius(index));
                }
            }
            for (int large = 0; large < count; large++)
            {
                if (fastOutsideDrops[large] || dropVolumes[large] <= 1)
                {
                    continue;
                }
                // Example: an aggregate of volume 4 (radius 19) with largest radius 19 and 19-unit
                // cells scans 2 cells each way.
                int cellSpan = Mathf.CeilToInt((GetDropRadius(large) + maximumRadius
                    + (velocityOnly ? velocityContactMargin : 0f)) / cellSize);
                int origin = GetCell(positions[large]);
                int originColumn = origin % gridColumns;
                int originRow = origin / gridColumns;
                for (int row = Mathf.Max(0, originRow - cellSpan);
                    row <= Mathf.Min(gridRows - 1, originRow + cellSpan); row++)
                {
                    for (int column = Mathf.Max(0, originColumn - cellSpan);
                        column <= Mathf.Min(gridColumns - 1, originColumn + cellSpan); column++)
                    {
                        int cell = row * gridColumns + column;
                        if (cellActiveDropCounts[cell] == 0)
                        {
                            continue;
                        }
                        int cellEnd = cellOffsets[cell] + cellActiveDropCounts[cell];
                        for (int member = cellOffsets[cell]; member < cellEnd; member++)
                        {
                            int other = member;
                            if (fastOutsideDrops[other] || other == large)
                            {
                                continue;
                            }
                            if (dropVolumes[other] > 1 && other < large)
                            {
                                continue;
                            }
                            if (velocityOnly)
                            {
                                ResolveVariableSizePairVelocity(large, other);
                            }
                            else
                            {
                                ResolveVariableSizePair(large, other);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After reordering, slot numbers equal cell offsets, so pairs come straight from each
        /// cell's active block; a cell paired with itself uses the upper triangle so each pair
        /// appears once.
        /// </summary>
        private void ResolveCellPair(int firstCell, int secondCell, bool velocityOnly)
        {
            if (firstCell == secondCell)
            {
                for (int outer = cellOffsets[firstCell];
                    outer < cellOffsets[firstCell] + cellActiveDropCounts[firstCell];
                    outer++)
                {
                    int first = outer;
                    for (int inner = outer + 1;
                        inner < cellOffsets[firstCell] + cellActiveDropCounts[firstCell];
                        inner++)
                    {
                        ResolvePairForPass(first, inner, velocityOnly);
                    }
                }
                return;
            }

            for (int firstOffset = cellOffsets[firstCell];
                firstOffset < cellOffsets[firstCell] + cellActiveDropCounts[firstCell];
                firstOffset++)
            {
                int first = firstOffset;
                for (int secondOffset = cellOffsets[secondCell];
                    secondOffset < cellOffsets[secondCell]
                    + cellActiveDropCounts[secondCell];
                    secondOffset++)
                {
                    ResolvePairForPass(first, secondOffset, velocityOnly);
                }
            }
        }

        /// <summary>
        /// Only singles off the fast path are resolved here; aggregates go through
        /// ResolveLargeDropPairs.
        /// </summary>
        private void ResolvePairForPass(int first, int second, bool velocityOnly)
        {
            if (fastOutsideDrops[first] || fastOutsideDrops[second]
                || dropVolumes[first] > 1 || dropVolumes[second] > 1)
            {
                return;
            }
            if (velocityOnly)
            {
                ResolvePairVelocity(first, second);
            }
            else
            {
                ResolvePair(first, second);
            }
        }

        /// <summary>
        /// Pushes two overlapping singles apart along their center line, each by half the corrected
        /// overlap. Example: collision distance 19, distance 15 and strength 1 move each drop 2,
        /// ending exactly touching; strength 0.5 moves each 1. The per-axis test rejects far pairs
        /// before the multiply.
        /// </summary>
        private void ResolvePair(int first, int second)
        {
            Vector2 firstPosition = positions[first];
            Vector2 secondPosition = positions[second];
            float deltaX = secondPosition.x - firstPosition.x;
            float deltaY = secondPosition.y - firstPosition.y;
            if (Mathf.Abs(deltaX) >= dropCollisionDistance
                || Mathf.Abs(deltaY) >= dropCollisionDistance)
            {
                return;
            }
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared >= dropCollisionDistanceSquared)
            {
                return;
            }
            float distance = Mathf.Sqrt(distanceSquared);
            Vector2 separation = new Vector2(deltaX, deltaY);
            // Coincident drops separate along +x.
            Vector2 normal = distance > 0.0001f
                ? separation / distance
                : new Vector2(1f, 0f);
            float overlap = (dropCollisionDistance - distance)
                * collisionCorrectionStrength * 0.5f;
            positions[first] = firstPosition - normal * overlap;
            positions[second] = secondPosition + normal * overlap;
        }

        /// <summary>
        /// Cancels the closing part of relative velocity along the normal, split equally and with
        /// no bounce; separating pairs are untouched. Example: velocities (5, 0) and (-5, 0) on
        /// normal (1, 0) have closing speed -10 and both end at 0.
        /// </summary>
        private void ResolvePairVelocity(int first, int second)
        {
            Vector2 firstPosition = positions[first];
            Vector2 secondPosition = positions[second];
            float deltaX = secondPosition.x - firstPosition.x;
            float deltaY = secondPosition.y - firstPosition.y;
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared > velocityContactDistanceSquared)
            {
                return;
            }
            float distance = Mathf.Sqrt(distanceSquared);
            Vector2 separation = new Vector2(deltaX, deltaY);
            Vector2 normal = distance > 0.0001f
                ? separation / distance
                : new Vector2(1f, 0f);
            float closingSpeed = Vector2.Dot(
                velocities[second] - velocities[first], normal);
            if (closingSpeed >= 0f)
            {
                return;
            }
            float change = -closingSpeed * 0.5f;
            velocities[first] -= normal * change;
            velocities[second] += normal * change;
        }

        /// <summary>
        /// Like ResolvePair with the radius sum as contact distance, but each drop moves in inverse
        /// proportion to its volume. Example: volumes 4 and 1 with corrected overlap 5 move the
        /// aggregate 1 and the single 4.
        /// </summary>
        private void ResolveVariableSizePair(int first, int second)
        {
            Vector2 separation = positions[second] - positions[first];
            float distanceSquared = separation.sqrMagnitude;
            float collisionDistance = GetDropRadius(first) + GetDropRadius(second);
            float collisionDistanceSquared = collisionDistance * collisionDistance;
            if (distanceSquared >= collisionDistanceSquared)
            {
                return;
            }
            float distance = Mathf.Sqrt(distanceSquared);
            Vector2 normal = distance > 0.0001f
                ? separation / distance
                : new Vector2(1f, 0f);
            float overlap = (collisionDistance - distance)
                * collisionCorrectionStrength;
            byte firstVolume = dropVolumes[first];
            byte secondVolume = dropVolumes[second];
            int totalVolume = firstVolume + secondVolume;
            // Mass-proportional separation keeps large aggregates
            // visibly stable while remaining within exact overlap.
            positions[first] -= normal * (overlap * secondVolume / totalVolume);
            positions[second] += normal * (overlap * firstVolume / totalVolume);
        }

        /// <summary>
        /// Volume-weighted inelastic impulse that cancels the closing speed along the normal, each
        /// velocity changing inversely to its volume. Example: volumes 4 and 1 closing at -10 give
        /// impulse 10 / (0.25 + 1) = 8, so changes of 2 and 8 leave zero closing speed.
        /// </summary>
        private void ResolveVariableSizePairVelocity(int first, int second)
        {
            Vector2 separation = positions[second] - positions[first];
            float distanceSquared = separation.sqrMagnitude;
            float collisionDistance = GetDropRadius(first) + GetDropRadius(second)
                + velocityContactMargin;
            float collisionDistanceSquared = collisionDistance * collisionDistance;
            if (distanceSquared > collisionDistanceSquared)
            {
                return;
            }
            float distance = Mathf.Sqrt(distanceSquared);
            Vector2 normal = distance > 0.0001f
                ? separation / distance
                : new Vector2(1f, 0f);
            float closingSpeed = Vector2.Dot(
                velocities[second] - velocities[first], normal);
            if (closingSpeed >= 0f)
            {
                return;
            }
            byte firstVolume = dropVolumes[first];
            byte secondVolume = dropVolumes[second];
            float impulse = -closingSpeed
                / (1f / firstVolume + 1f / secondVolume);
            velocities[first] -= normal * (impulse / firstVolume);
            velocities[second] += normal * (impulse / secondVolume);
        }

        /// <summary>
        /// Clamps out-of-range positions into edge cells, so offscreen drops still land in a valid
        /// cell.
        /// </summary>
        private int GetCell(Vector2 position)
        {
            int column = Mathf.Clamp(
                Mathf.FloorToInt((position.x - minimumScreenX) / cellSize),
                0, gridColumns - 1);
            int row = Mathf.Clamp(
                Mathf.FloorToInt((position.y - minimumScreenY) / cellSize),
                0, gridRows - 1);
            return row * gridColumns + column;
        }

        /// <summary>
        /// Sizes the density texture at half a pixel per root unit, clamped to 128 to 1024 per
        /// side, so a 1920-wide screen gives 960. Uses compute rendering only when the shader,
        /// compute support and random-write ARGB32 textures are present and both render textures
        /// create; otherwise CPU textures. Then builds the surface graphic and ceil(20000 / 4096) =
        /// 5 hidden drop graphics covering the screen.
        /// </summary>
        private void CreateGraphics()
        {
            float screenWidth = maximumScreenX - minimumScreenX;
            float screenHeight = maximumScreenY - minimumScreenY;
            densityTextureWidth = Mathf.Clamp(
                Mathf.CeilToInt(screenWidth * DensityTexturePixelsPerUnit),
                128,
                MaximumDensityTextureDimension);
            densityTextureHeight = Mathf.Clamp(
                Mathf.CeilToInt(screenHeight * DensityTexturePixelsPerUnit),
                128,
                MaximumDensityTextureDimension);
            densityComputePixelCount = densityTextureWidth * densityTextureHeight;
            densityComputeShader = LiquidShaderAssets.DensityComputeShader;
            useComputeRendering = densityComputeShader
                && SystemInfo.supportsComputeShaders
                && SystemInfo.SupportsRandomWriteOnRenderTextureFormat(
                    RenderTextureFormat.ARGB32);
            if (densityComputeShader && !useComputeRendering)
            {
                Debug.LogWarning("[RealisticLiquidTransfer] This device cannot run the liquid compute renderer; the CPU liquid renderer will be used.");
            }
            if (useComputeRendering)
            {
                densityRenderTexture = new RenderTexture(
                    densityTextureWidth,
                    densityTextureHeight,
                    0,
                    RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear)
                {
                    name = "LiquidDensity",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    enableRandomWrite = true,
                    useMipMap = false,
                    autoGenerateMips = false
                };
                // On failure the compute path is abandoned before the color texture is tried.
                if (!densityRenderTexture.Create())
                {
                    Debug.LogWarning("[RealisticLiquidTransfer] Could not create the compute density texture; falling back to the CPU liquid renderer.");
                    Object.Destroy(densityRenderTexture);
                    densityRenderTexture = null;
                    useComputeRendering = false;
                }
                if (useComputeRendering)
                {
                    densityColorRenderTexture = new RenderTexture(
                        densityTextureWidth,
                        densityTextureHeight,
                        0,
                        RenderTextureFormat.ARGB32,
                        RenderTextureReadWrite.Linear)
                    {
                        name = "LiquidColor",
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        enableRandomWrite = true,
                        useMipMap = false,
                        autoGenerateMips = false
                    };
                    // Both render textures are destroyed, so the CPU path starts with none.
                    if (!densityColorRenderTexture.Create())
                    {
                        Debug.LogWarning("[RealisticLiquidTransfer] Could not create the compute liquid color texture; falling back to the CPU liquid renderer.");
                        Object.Destroy(densityRenderTexture);
                        densityRenderTexture = null;
                        Object.Destroy(densityColorRenderTexture);
                        densityColorRenderTexture = null;
                        useComputeRendering = false;
                    }
                }
            }
            if (useComputeRendering)
            {
                InitializeComputeRendering();
            }
            else
            {
                InitializeCpuRendering();
            }

            GameObject surfaceObject = new GameObject(
                "LiquidSurface", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(LiquidSurfaceGraphic));
            surfaceGraphic = surfaceObject.GetComponent<LiquidSurfaceGraphic>();
            RectTransform surface = surfaceGraphic.rectTransform;
            surface.SetParent(root, false);
            surface.anchorMin = new Vector2(0.5f, 0.5f);
            surface.anchorMax = new Vector2(0.5f, 0.5f);
            surface.pivot = new Vector2(0.5f, 0.5f);
            surface.sizeDelta = new Vector2(screenWidth, screenHeight);
            surface.anchoredPosition = new Vector2(
                (minimumScreenX + maximumScreenX) * 0.5f,
                (minimumScreenY + maximumScreenY) * 0.5f);
            surfaceGraphic.color = new Color(0.16f, 0.5f, 0.95f, 1f);
            surfaceGraphic.SetDensityTexture(
                useComputeRendering ? densityRenderTexture : densityTexture);
            surfaceGraphic.SetLiquidColorTexture(
                useComputeRendering ? densityColorRenderTexture : densityColorTexture);
            // densityUploadTexture is still null here; EnsureDensityUploadTexture hands the real
            // one over when it first creates it.
            surfaceGraphic.SetDensityUploadTexture(densityUploadTexture);
            if (useComputeRendering)
            {
                surfaceGraphic.SetComputeBuffers(densityAccumulationBuffer,
                    computeDropDataBuffer, computeDropRadiusBuffer,
                    computeDropColorBuffer, computeDropOpacityBuffer,
                    computeDropSwapPathBuffer, colorAccumulationBuffer);
            }
            if (LiquidShaderAssets.SurfaceMaterial)
            {
                surfaceGraphic.SetSurfaceMaterial(new Material(LiquidShaderAssets.SurfaceMaterial));
            }
            surfaceGraphic.raycastTarget = false;
            // The drop graphics created below also call SetAsFirstSibling, so they end up before
            // the surface in sibling order.
            surface.SetAsFirstSibling();

            int graphicCount = Mathf.CeilToInt((float)MaximumDrops / DropsPerGraphic);
            Vector2 center = new Vector2(
                (minimumScreenX + maximumScreenX) * 0.5f,
                (minimumScreenY + maximumScreenY) * 0.5f);
            for (int graphicIndex = 0; graphicIndex < graphicCount; graphicIndex++)
            {
                GameObject objectInstance = new GameObject(
                    $"IndividualDrops{graphicIndex}", typeof(RectTransform),
                    typeof(CanvasRenderer), typeof(LiquidDropGraphic));
                LiquidDropGraphic graphic = objectInstance.GetComponent<LiquidDropGraphic>();
                RectTransform rectTransform = graphic.rectTransform;
                rectTransform.SetParent(root, false);
                rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                rectTransform.pivot = new Vector2(0.5f, 0.5f);
                rectTransform.sizeDelta = new Vector2(screenWidth, screenHeight);
                rectTransform.anchoredPosition = center;
                graphic.color = new Color(0.16f, 0.5f, 0.95f, 1f);
                graphic.raycastTarget = false;
                graphic.enabled = false;
                rectTransform.SetAsFirstSibling();
                individualDropGraphics.Add(graphic);
            }
        }

        /// <summary>
        /// Density pixels clear to zero threshold, 128 in green and blue (near the midpoint of the
        /// velocity encoding) and zero alpha.
        /// </summary>
        private void InitializeCpuRendering()
        {
            densityPixels = new Color32[densityComputePixelCount];
            densityVelocityFields = new Vector3[densityPixels.Length];
            densityWeightedColors = new Vector4[densityPixels.Length];
            densityColorPixels = new Color32[densityPixels.Length];
            activeDensityPixelIndices = new int[densityPixels.Length];
            for (int pixel = 0; pixel < densityPixels.Length; pixel++)
            {
                densityPixels[pixel] = new Color32(0, 128, 128, 0);
                densityColorPixels[pixel] = new Color32(41, 128, 243, 255);
            }
            densityTexture = new Texture2D(
                densityTextureWidth,
                densityTextureHeight,
                TextureFormat.RGBA32,
                false,
                true)
            {
                name = "LiquidDensity",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // Partial uploads need CopyTexture support; without it every upload sends the whole
            // texture.
            supportsPartialTextureCopy = SystemInfo.copyTextureSupport != CopyTextureSupport.None;
            densityTexture.SetPixels32(densityPixels);
            densityTexture.Apply(false, false);
            densityColorTexture = new Texture2D(
                densityTextureWidth,
                densityTextureHeight,
                TextureFormat.RGBA32,
                false,
                true)
            {
                name = "LiquidColor",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            densityColorTexture.SetPixels32(densityColorPixels);
            densityColorTexture.Apply(false, false);
        }

        /// <summary>
        /// Looks up the three kernels, allocates per-pixel accumulation buffers and per-drop
        /// buffers sized to MaximumDrops, binds them by shader property name, and sets constants
        /// mapping root coordinates to texels.
        /// </summary>
        private void InitializeComputeRendering()
        {
            clearAccumulationKernel = densityComputeShader.FindKernel("ClearAccumulation");
            rasterizeDropsKernel = densityComputeShader.FindKernel("RasterizeDrops");
            resolveDensityKernel = densityComputeShader.FindKernel("ResolveDensity");
            densityAccumulationBuffer = new ComputeBuffer(
                densityComputePixelCount,
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vector4)),
                ComputeBufferType.Structured);
            colorAccumulationBuffer = new ComputeBuffer(
                densityComputePixelCount,
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vector4)),
                ComputeBufferType.Structured);
            computeDropDataBuffer = new ComputeBuffer(
                MaximumDrops,
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vector4)),
                ComputeBufferType.Structured);
            computeDropRadiusBuffer = new ComputeBuffer(
                MaximumDrops,
                sizeof(float),
                ComputeBufferType.Structured);
            computeDropColorBuffer = new ComputeBuffer(
                MaximumDrops,
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vector4)),
                ComputeBufferType.Structured);
            computeDropOpacityBuffer = new ComputeBuffer(
                MaximumDrops,
                sizeof(float),
                ComputeBufferType.Structured);
            computeDropSwapPathBuffer = new ComputeBuffer(
                MaximumDrops,
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vector4)),
                ComputeBufferType.Structured);
            computeDropData = new Vector4[MaximumDrops];
            computeDropRadii = new float[MaximumDrops];
            computeDropColors = new Vector4[MaximumDrops];
            computeDropOpacities = new float[MaximumDrops];
            densityComputeShader.SetBuffer(
                clearAccumulationKernel, "_Accumulation", densityAccumulationBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_Accumulation", densityAccumulationBuffer);
            densityComputeShader.SetBuffer(
                clearAccumulationKernel, "_ColorAccumulation", colorAccumulationBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_ColorAccumulation", colorAccumulationBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_DropData", computeDropDataBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_DropRadii", computeDropRadiusBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_DropColors", computeDropColorBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_DropOpacities", computeDropOpacityBuffer);
            densityComputeShader.SetBuffer(
                rasterizeDropsKernel, "_DropSwapPaths", computeDropSwapPathBuffer);
            densityComputeShader.SetBuffer(
                resolveDensityKernel, "_Accumulation", densityAccumulationBuffer);
            densityComputeShader.SetBuffer(
                resolveDensityKernel, "_ColorAccumulation", colorAccumulationBuffer);
            densityComputeShader.SetTexture(
                resolveDensityKernel, "_DensityOutput", densityRenderTexture);
            densityComputeShader.SetTexture(
                resolveDensityKernel, "_ColorOutput", densityColorRenderTexture);
            densityComputeShader.SetInt("_TextureWidth", densityTextureWidth);
            densityComputeShader.SetInt("_TextureHeight", densityTextureHeight);
            densityComputeShader.SetInt("_PixelCount", densityComputePixelCount);
            densityComputeShader.SetVector("_ScreenBounds", new Vector4(
                minimumScreenX,
                minimumScreenY,
                maximumScreenX - minimumScreenX,
                maximumScreenY - minimumScreenY));
            // Maps root units to texel indices across the full width: minimum x lands on texel 0
            // and maximum x on the last texel.
            densityComputeShader.SetFloat(
                "_XScale",
                (densityTextureWidth - 1) / (maximumScreenX - minimumScreenX));
            densityComputeShader.SetFloat(
                "_YScale",
                (densityTextureHeight - 1) / (maximumScreenY - minimumScreenY));
            densityComputeShader.SetFloat(
                "_DensityContribution", DensityContribution);
            densityComputeShader.SetFloat(
                "_TailSpeedForMaximumLength", TailSpeedForMaximumLength);
        }

        /// <summary>
        /// CPU density path, used when the surface shader is on without compute: clears only the
        /// pixels touched last time, splats every drop as a velocity-stretched ellipse plus a
        /// capsule along an active swap path, accumulates a saturating threshold, velocity and
        /// color per pixel, then encodes velocity and color and uploads only the box of changed
        /// pixels.
        /// </summary>
        private void UpdateGraphics()
        {
            if (!surfaceShaderEnabled)
            {
                UpdateIndividualDropGraphics();
                return;
            }
            if (useComputeRendering)
            {
                UpdateComputeGraphics();
                return;
            }

            // The dirty box starts inverted so the first included pixel defines it.
            int dirtyMinimumX = densityTextureWidth;
            int dirtyMinimumY = densityTextureHeight;
            int dirtyMaximumX = -1;
            int dirtyMaximumY = -1;
            for (int pixelOffset = 0;
                pixelOffset < activeDensityPixelCount;
                pixelOffset++)
            {
                int pixel = activeDensityPixelIndices[pixelOffset];
                densityPixels[pixel] = new Color32(0, 128, 128, 0);
                densityVelocityFields[pixel] = Vector3.zero;
                densityWeightedColors[pixel] = Vector4.zero;
                densityColorPixels[pixel] = new Color32(41, 128, 243, 255);
                IncludeDensityPixel(
                    pixel, ref dirtyMinimumX, ref dirtyMinimumY,
                    ref dirtyMaximumX, ref dirtyMaximumY);
            }
            // The active list empties after those pixels are reset; this frame's splats rebuild
            // it.
            activeDensityPixelCount = 0;

            float xScale = (densityTextureWidth - 1) / (maximumScreenX - minimumScreenX);
            float yScale = (densityTextureHeight - 1) / (maximumScreenY - minimumScreenY);
            float inverseXScale = 1f / xScale;
            float inverseYScale = 1f / yScale;
            for (int index = 0; index < count; index++)
            {
                Vector2 visualPosition = GetDensitySwapVisualPosition(index);
                bool swapping = densitySwapProgress[index] >= 0f;
                Vector4 swapPath = densitySwapPaths[index];
                // While swapping, the capsule runs from the path start to the drop's current
                // visual position.
                Vector2 sourcePosition = swapping
                    ? new Vector2(swapPath.x, swapPath.y) : visualPosition;
                Vector2 movementDirection =
                    visualPosition - sourcePosition;
                float movementLengthSquared = movementDirection.sqrMagnitude;
                float radius = GetDropRadius(index);
                float lateralRadius = radius * 2.2f;
                float lateralRadiusSquared = lateralRadius * lateralRadius;
                float inverseLateralRadiusSquared = 1f / lateralRadiusSquared;
                Vector2 velocity = velocities[index];
                float speed = velocity.magnitude;
                bool hasVelocity = speed > 0.001f;
                Vector2 direction = hasVelocity ? velocity / speed : Vector2.zero;
                // The tail grows with speed up to 2.5 radii at 600 units per second. Example:
                // radius 9.5 at speed 300 gives 11.875.
                float tailLength = hasVelocity
                    ? radius * 2.5f * Mathf.Clamp01(speed / TailSpeedForMaximumLength) : 0f;
                int centerX = Mathf.RoundToInt((visualPosition.x - minimumScreenX) * xScale);
                int centerY = Mathf.RoundToInt((visualPosition.y - minimumScreenY) * yScale);
                float xExtent = (lateralRadius + tailLength) * xScale;
                float yExtent = (lateralRadius + tailLength) * yScale;
                // The ellipse's long radius is the lateral radius plus half the tail, and adding
                // tailLength / 2 to downstream centers it half a tail behind the drop.
                float tailRadius = lateralRadius + tailLength * 0.5f;
                float inverseTailRadiusSquared = 1f / (tailRadius * tailRadius);
                int firstX = Mathf.Max(0, Mathf.FloorToInt(centerX - xExtent));
                int lastX = Mathf.Min(
                    densityTextureWidth - 1, Mathf.CeilToInt(centerX + xExtent));
                int firstY = Mathf.Max(0, Mathf.FloorToInt(centerY - yExtent));
                int lastY = Mathf.Min(
                    densityTextureHeight - 1, Mathf.CeilToInt(centerY + yExtent));
                // The box grows to cover the swap path's start point.
                if (swapping)
                {
                    float sourceXCenter =
                        (sourcePosition.x - minimumScreenX) * xScale;
                    float sourceYCenter =
                        (sourcePosition.y - minimumScreenY) * yScale;
                    float sourceXExtent = lateralRadius * xScale;
                    float sourceYExtent = lateralRadius * yScale;
                    firstX = Mathf.Min(firstX,
                        Mathf.Max(0, Mathf.FloorToInt(sourceXCenter - sourceXExtent)));
                    lastX = Mathf.Max(lastX,
                        Mathf.Min(densityTextureWidth - 1,
                            Mathf.CeilToInt(sourceXCenter + sourceXExtent)));
                    firstY = Mathf.Min(firstY,
                        Mathf.Max(0, Mathf.FloorToInt(sourceYCenter - sourceYExtent)));
                    lastY = Mathf.Max(lastY,
                        Mathf.Min(densityTextureHeight - 1,
                            Mathf.CeilToInt(sourceYCenter + sourceYExtent)));
                }

                for (int y = firstY; y <= lastY; y++)
                {
                    float offsetY = (y - centerY) * inverseYScale;
                    int row = y * densityTextureWidth;
                    for (int x = firstX; x <= lastX; x++)
                    {
                        float offsetX = (x - centerX) * inverseXScale;
                        float downstream = offsetX * direction.x + offsetY * direction.y
                            + tailLength * 0.5f;
                        float crossStream = -offsetX * direction.y + offsetY * direction.x;

                        // Values below 1 lie inside; contribution falls off as (1 - value)
                        // squared. Example: value 0.75 gives 1.2 * 0.0625 = 0.075, about 19 in the
                        // threshold byte.
                        float ellipseValue = hasVelocity
                            ? downstream * downstream * inverseTailRadiusSquared
                                + crossStream * crossStream * inverseLateralRadiusSquared
                            : (offsetX * offsetX + offsetY * offsetY)
                                * inverseLateralRadiusSquared;
                        float contribution = 0f;
                        if (ellipseValue < 1f)
                        {
                            float remaining = 1f - ellipseValue;
                            contribution = DensityContribution * remaining * remaining;
                        }
                        // Where the swap capsule and the ellipse overlap, the larger contribution
                        // is kept.
                        if (swapping && movementLengthSquared > 0.0001f)
                        {
                            Vector2 worldPoint = visualPosition
                                + new Vector2(offsetX, offsetY);
                            float projection = Mathf.Clamp01(
                                Vector2.Dot(
                                    worldPoint - sourcePosition, movementDirection)
                                / movementLengthSquared);
                            Vector2 swapCenter = sourcePosition
                                + movementDirection * projection;
                            Vector2 swapOffset = worldPoint - swapCenter;
                            float swapValue = swapOffset.sqrMagnitude
                                * inverseLateralRadiusSquared;
                            if (swapValue < 1f)
                            {
                                float swapRemaining = 1f - swapValue;
                                contribution = Mathf.Max(
                                    contribution,
                                    DensityContribution * swapRemaining * swapRemaining);
                            }
                        }
                        if (contribution <= 0f)
                        {
                            continue;
                        }
                        int pixel = row + x;
                        Vector3 field = densityVelocityFields[pixel];
                        // Contributions are positive, so a zero density sum marks a pixel's first
                        // touch this frame; it then joins the active list and dirty box exactly
                        // once.
                        if (field.x <= 0f)
                        {
                            activeDensityPixelIndices[activeDensityPixelCount++] = pixel;
                            IncludeDensityPixel(
                                pixel, ref dirtyMinimumX, ref dirtyMinimumY,
                                ref dirtyMaximumX, ref dirtyMaximumY);
                        }
                        // The threshold channel sums rounded contributions and saturates at 255.
                        int threshold = densityPixels[pixel].r;
                        int thresholdContribution = Mathf.RoundToInt(contribution * 255f);
                        int accumulatedThreshold = Mathf.Min(255, threshold + thresholdContribution);
                        densityPixels[pixel].r = (byte)accumulatedThreshold;
                        field.x += contribution;
                        field.y += velocity.x * contribution;
                        field.z += velocity.y * contribution;
                        densityVelocityFields[pixel] = field;
                        Vector4 weightedColor = densityWeightedColors[pixel];
                        weightedColor.x += dropColors[index].x * contribution;
                        weightedColor.y += dropColors[index].y * contribution;
                        weightedColor.z += dropColors[index].z * contribution;
                        weightedColor.w += contribution;
                        densityWeightedColors[pixel] = weightedColor;
                    }
                }
            }

            // Resolve pass: velocity is density-weighted and mapped from plus or minus 800 to 0 to
            // 255. Example: an averaged velocity of 400 encodes as 0.75 * 255 = 191.25, stored as
            // 191.
            for (int activeOffset = 0;
                activeOffset < activeDensityPixelCount;
                activeOffset++)
            {
                int pixel = activeDensityPixelIndices[activeOffset];
                // The green and blue channels hold a fixed-range velocity field.
                float density = densityVelocityFields[pixel].x;
                float normalizedVelocityX = Mathf.Clamp(
                    densityVelocityFields[pixel].y / density / MaximumEncodedVelocity,
                    -1f, 1f);
                float normalizedVelocityY = Mathf.Clamp(
                    densityVelocityFields[pixel].z / density / MaximumEncodedVelocity,
                    -1f, 1f);
                densityPixels[pixel].g = (byte)Mathf.RoundToInt(
                    (normalizedVelocityX * 0.5f + 0.5f) * 255f);
                densityPixels[pixel].b = (byte)Mathf.RoundToInt(
                    (normalizedVelocityY * 0.5f + 0.5f) * 255f);
                densityPixels[pixel].a = 255;
                Vector4 weightedColor = densityWeightedColors[pixel];
                if (weightedColor.w > 0.0001f)
                {
                    densityColorPixels[pixel] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(weightedColor.x / weightedColor.w) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(weightedColor.y / weightedColor.w) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(weightedColor.z / weightedColor.w) * 255f),
                        255);
                }
            }
            // Skipped when no pixel changed this frame or the previous one.
            if (dirtyMaximumX >= dirtyMinimumX && dirtyMaximumY >= dirtyMinimumY)
            {
                UploadDensityRegion(
                    dirtyMinimumX, dirtyMinimumY, dirtyMaximumX, dirtyMaximumY);
                UploadLiquidColorRegion(
                    dirtyMinimumX, dirtyMinimumY, dirtyMaximumX, dirtyMaximumY);
            }
        }

        /// <summary>
        /// Compute path: packs each drop's position and velocity, radius, color and opacity, stores
        /// swap progress in color alpha (1 when idle), uploads swap paths only for swapping drops,
        /// then dispatches clear, rasterize with one group per drop, and resolve in 8 by 8 pixel
        /// tiles. Example: 960 by 540 texels gives 2025 clear groups and 120 by 68 resolve groups.
        /// </summary>
        private void UpdateComputeGraphics()
        {
            for (int dropIndex = 0; dropIndex < count; dropIndex++)
            {
                Vector2 position = positions[dropIndex];
                Vector2 velocity = velocities[dropIndex];
                computeDropData[dropIndex] = new Vector4(
                    position.x, position.y, velocity.x, velocity.y);
                computeDropRadii[dropIndex] = GetDropRadius(dropIndex);
                computeDropColors[dropIndex] = dropColors[dropIndex];
                computeDropOpacities[dropIndex] = dropColors[dropIndex].w;
                if (densitySwapProgress[dropIndex] >= 0f)
                {
                    computeDropColors[dropIndex].w = densitySwapProgress[dropIndex];
                    // Keeps the path end at the drop's current position, in the CPU array as well.
                    densitySwapPaths[dropIndex].z = position.x;
                    densitySwapPaths[dropIndex].w = position.y;
                    computeDropSwapPathBuffer.SetData(
                        densitySwapPaths, dropIndex, dropIndex, 1);
                }
                else
                {
                    computeDropColors[dropIndex].w = 1f;
                }
            }
            if (count > 0)
            {
                computeDropDataBuffer.SetData(computeDropData, 0, 0, count);
                computeDropRadiusBuffer.SetData(computeDropRadii, 0, 0, count);
                computeDropColorBuffer.SetData(computeDropColors, 0, 0, count);
                computeDropOpacityBuffer.SetData(computeDropOpacities, 0, 0, count);
            }
            densityComputeShader.SetInt("_DropCount", count);
            densityComputeShader.Dispatch(
                clearAccumulationKernel,
                (densityComputePixelCount + 255) / 256, 1, 1);
            if (count > 0)
            {
                densityComputeShader.Dispatch(rasterizeDropsKernel, count, 1, 1);
            }
            densityComputeShader.Dispatch(
                resolveDensityKernel,
                (densityTextureWidth + 7) / 8,
                (densityTextureHeight + 7) / 8,
                1);
        }

        /// <summary>
        /// Smoothstep from the path start to the drop's current position. Example: progress 0.25
        /// gives 0.15625 of the way and 0.5 gives half.
        /// </summary>
        private Vector2 GetDensitySwapVisualPosition(int drop)
        {
            Vector2 targetPosition = positions[drop];
            float progress = densitySwapProgress[drop];
            if (progress < 0f)
            {
                return targetPosition;
            }

            Vector4 path = densitySwapPaths[drop];
            float smoothProgress = progress * progress * (3f - 2f * progress);
            return Vector2.Lerp(
                new Vector2(path.x, path.y), targetPosition, smoothProgress);
        }

        /// <summary>
        /// Widens the dirty box to include a pixel given by its row-major index.
        /// </summary>
        private void IncludeDensityPixel(
            int pixelIndex, ref int minimumX, ref int minimumY,
            ref int maximumX, ref int maximumY)
        {
            int x = pixelIndex % densityTextureWidth;
            int y = pixelIndex / densityTextureWidth;
            minimumX = Mathf.Min(minimumX, x);
            minimumY = Mathf.Min(minimumY, y);
            maximumX = Mathf.Max(maximumX, x);
            maximumY = Mathf.Max(maximumY, y);
        }

        /// <summary>
        /// Uploads the whole texture when partial copy is unsupported or the box covers it;
        /// otherwise copies the box row by row into the upload texture, uploads that and GPU-copies
        /// it into place. Once the upload texture has grown to at least the full pixel count, full
        /// uploads are used instead.
        /// </summary>
        private void UploadDensityRegion(
            int minimumX, int minimumY, int maximumX, int maximumY)
        {
            int regionWidth = maximumX - minimumX + 1;
            int regionHeight = maximumY - minimumY + 1;
            int pixelCount = densityTextureWidth * densityTextureHeight;
            if (!supportsPartialTextureCopy || regionWidth * regionHeight >= pixelCount)
            {
                densityTexture.SetPixels32(densityPixels);
                densityTexture.Apply(false, false);
                return;
            }

            EnsureDensityUploadTexture(regionWidth, regionHeight);
            if (densityUploadPixels.Length >= pixelCount)
            {
                densityTexture.SetPixels32(densityPixels);
                densityTexture.Apply(false, false);
                return;
            }
            for (int row = 0; row < regionHeight; row++)
            {
                System.Array.Copy(
                    densityPixels,
                    (minimumY + row) * densityTextureWidth + minimumX,
                    densityUploadPixels,
                    row * densityUploadTextureWidth,
                    regionWidth);
            }
            densityUploadTexture.SetPixels32(densityUploadPixels);
            densityUploadTexture.Apply(false, false);
            Graphics.CopyTexture(
                densityUploadTexture, 0, 0, 0, 0, regionWidth, regionHeight,
                densityTexture, 0, 0, minimumX, minimumY);
        }

        /// <summary>
        /// Same region upload applied to the color texture.
        /// </summary>
        private void UploadLiquidColorRegion(
            int minimumX, int minimumY, int maximumX, int maximumY)
        {
            UploadColorTextureRegion(
                densityColorTexture,
                densityColorPixels,
                minimumX,
                minimumY,
                maximumX,
                maximumY);
        }

        private void UploadColorTextureRegion(
            Texture2D texture,
            Color32[] pixels,
            int minimumX,
            int minimumY,
            int maximumX,
            int maximumY)
        {
            int regionWidth = maximumX - minimumX + 1;
            int regionHeight = maximumY - minimumY + 1;
            int pixelCount = densityTextureWidth * densityTextureHeight;
            if (!supportsPartialTextureCopy || regionWidth * regionHeight >= pixelCount)
            {
                texture.SetPixels32(pixels);
                texture.Apply(false, false);
                return;
            }

            EnsureDensityUploadTexture(regionWidth, regionHeight);
            if (densityUploadPixels.Length >= pixelCount)
            {
                texture.SetPixels32(pixels);
                texture.Apply(false, false);
                return;
            }
            for (int row = 0; row < regionHeight; row++)
            {
                System.Array.Copy(
                    pixels,
                    (minimumY + row) * densityTextureWidth + minimumX,
                    densityUploadPixels,
                    row * densityUploadTextureWidth,
                    regionWidth);
            }
            densityUploadTexture.SetPixels32(densityUploadPixels);
            densityUploadTexture.Apply(false, false);
            Graphics.CopyTexture(
                densityUploadTexture, 0, 0, 0, 0, regionWidth, regionHeight,
                texture, 0, 0, minimumX, minimumY);
        }

        /// <summary>
        /// Grow-only: keeps the larger of the old and requested size on each axis, replaces the
        /// texture and its pixel array, and hands the new texture to the surface graphic.
        /// </summary>
        private void EnsureDensityUploadTexture(int width, int height)
        {
            if (densityUploadTextureWidth >= width && densityUploadTextureHeight >= height)
            {
                return;
            }

            densityUploadTextureWidth = Mathf.Max(densityUploadTextureWidth, width);
            densityUploadTextureHeight = Mathf.Max(densityUploadTextureHeight, height);
            densityUploadPixels = new Color32[densityUploadTextureWidth * densityUploadTextureHeight];
            if (densityUploadTexture)
            {
                Object.Destroy(densityUploadTexture);
            }
            densityUploadTexture = new Texture2D(
                densityUploadTextureWidth,
                densityUploadTextureHeight,
                TextureFormat.RGBA32,
                false,
                true)
            {
                name = "LiquidDensityUpload",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            surfaceGraphic.SetDensityUploadTexture(densityUploadTexture);
        }

        /// <summary>
        /// Gives each graphic its 4096-slot slice of the live arrays; graphics past the last drop
        /// get 0 drops. Drops are drawn at 0.88 of the single radius.
        /// </summary>
        private void UpdateIndividualDropGraphics()
        {
            Vector2 screenCenter = new Vector2(
                (minimumScreenX + maximumScreenX) * 0.5f,
                (minimumScreenY + maximumScreenY) * 0.5f);
            for (int graphicIndex = 0;
                graphicIndex < individualDropGraphics.Count;
                graphicIndex++)
            {
                int firstDrop = graphicIndex * DropsPerGraphic;
                int dropCount = Mathf.Clamp(
                    count - firstDrop, 0, DropsPerGraphic);
                individualDropGraphics[graphicIndex].SetDrops(
                    positions, dropVolumes, dropColors, densitySwapPaths,
                    densitySwapProgress, firstDrop, dropCount,
                    dropRadius * 0.88f, screenCenter);
            }
        }

        /// <summary>
        /// Xorshift32 with shifts 13, 17 and 5, so a nonzero state never becomes zero; returns the
        /// low 24 bits divided by 2^24, a value in [0, 1).
        /// </summary>
        private float NextRandom()
        {
            randomState ^= randomState << 13;
            randomState ^= randomState >> 17;
            randomState ^= randomState << 5;
            return (randomState & 0x00ffffff) / 16777216f;
        }

        /// <summary>
        /// Spacing of distance-field samples, in container-local units.
        /// </summary>
        private const float DistanceFieldCellSize = 8f;
        /// <summary>
        /// Margin added around the outline's box before sampling, so points somewhat outside the
        /// outline still sample the field.
        /// </summary>
        private const float DistanceFieldPadding = 64f;

        /// <summary>
        /// One container in root space: outline points whose last-to-first segment is the open rim,
        /// optional interior walls, a signed distance field in local space for cheap far queries
        /// and a bounding-box tree of segments for exact ones. RefreshBoundaries must run after the
        /// container moves; until then every root-space result reflects the old pose.
        /// </summary>
        private sealed class ContainerShape
        {
            private readonly RectTransform root;
            private readonly RectTransform transform;
            /// <summary>
            /// Polylines; any with two or more points are collision segments, and those with three
            /// or more are also holes for containment.
            /// </summary>
            private readonly Vector2[][] interiorWalls;
            /// <summary>
            /// Root-space segments: the outerBoundaryCount outline segments first, excluding the
            /// rim, then wall segments; rebuilt by RefreshBoundaries.
            /// </summary>
            private readonly BoundarySegment[] boundaries;
            /// <summary>
            /// Tree nodes in preorder, so every child index exceeds its parent's, which
            /// RefitBoundaryTree depends on.
            /// </summary>
            private readonly BoundaryNode[] boundaryNodes;
            private readonly int[] boundaryOrder;
            /// <summary>
            /// Explicit stack for ClassifyExact, as long as the node array.
            /// </summary>
            private readonly int[] boundaryQueryStack;
            /// <summary>
            /// +1 for a counter-clockwise outline (positive shoelace sum), -1 otherwise; orients
            /// segment normals toward the interior.
            /// </summary>
            private readonly float interiorOrientation;
            /// <summary>
            /// Local point found inside the outline when possible, used when no side correction
            /// works.
            /// </summary>
            private readonly Vector2 interiorFallback;
            /// <summary>
            /// Root-to-local matrix cached by RefreshBoundaries for ToLocalPoint.
            /// </summary>
            private Matrix4x4 rootToContainerMatrix;
            /// <summary>
            /// Largest clear interior rectangle in local space, recomputed only when its padding
            /// changes.
            /// </summary>
            private Rect paddedInteriorRectangle;
            /// <summary>
            /// Largest drop radius used for the padded rectangle and for Classify's switch to exact
            /// geometry; the simulation overwrites it with its largest aggregate radius.
            /// </summary>
            private float maximumDropRadius = 55.919662f;
            /// <summary>
            /// -1 forces the first RefreshBoundaries to compute the rectangle.
            /// </summary>
            private float paddedInteriorRectanglePadding = -1f;
            private Vector2 openingStart;
            private Vector2 openingEnd;
            private Vector2 openingSegment;
            private float openingLengthSquared;
            private readonly float splitSizeZoneDepth;
            private readonly float mergeSizeZoneDepth;
            private Vector2 sizeZoneStart;
            private Vector2 sizeZoneEnd;
            private Vector2 sizeZoneSegment;
            private float sizeZoneLengthSquared;
            private Vector2 mergeSizeZoneStart;
            private Vector2 mergeSizeZoneEnd;
            private Vector2 mergeSizeZoneSegment;
            private float mergeSizeZoneLengthSquared;
            private readonly Vector2 distanceFieldMinimum;
            private readonly int distanceFieldColumns;
            private readonly int distanceFieldRows;
            private readonly float[] signedDistanceField;
            private readonly Vector2[] distanceFieldGradients;
            private int boundaryNodeCount;
            private readonly int outerBoundaryCount;
            /// <summary>
            /// Smaller of the two local-to-root axis scales, used to convert distances between the
            /// spaces.
            /// </summary>
            private float rootUnitsPerLocalUnit = 1f;

            /// <summary>
            /// Builds everything independent of pose: zone depths, segment and tree storage,
            /// orientation, the distance field and the fallback point; then takes the current pose
            /// with RefreshBoundaries and builds the tree, which needs the segments that call
            /// fills.
            /// </summary>
            internal ContainerShape(
                RectTransform root, RectTransform transform,
                Vector2[] outline, Vector2[][] interiorWalls)
            {
                this.root = root;
                this.transform = transform;
                Outline = outline ?? System.Array.Empty<Vector2>();
                this.interiorWalls = interiorWalls
                    ?? System.Array.Empty<Vector2[]>();
                // Segments between consecutive outline points; the closing last-to-first segment
                // is the opening and is not a wall.
                outerBoundaryCount = Mathf.Max(0, Outline.Length - 1);
                float minimumOutlineY = Outline.Length > 0 ? Outline[0].y : 0f;
                float maximumOutlineY = minimumOutlineY;
                foreach (Vector2 point in Outline)
                {
                    minimumOutlineY = Mathf.Min(minimumOutlineY, point.y);
                    maximumOutlineY = Mathf.Max(maximumOutlineY, point.y);
                }
                // Size-zone lines sit 5% (split) and 7% (merge) of the outline's height below the
                // rim points in local space; a height of 200 gives depths 10 and 14.
                splitSizeZoneDepth = (maximumOutlineY - minimumOutlineY) * 0.05f;
                mergeSizeZoneDepth = (maximumOutlineY - minimumOutlineY) * 0.07f;
                int wallBoundaryCount = outerBoundaryCount;
                foreach (Vector2[] wall in this.interiorWalls)
                {
                    if (wall != null && wall.Length > 1)
                    {
                        wallBoundaryCount += wall.Length - 1;
                    }
                }
                boundaries = new BoundarySegment[wallBoundaryCount];
                // A binary tree with n leaves has 2n - 1 nodes.
                boundaryNodes = new BoundaryNode[
                    Mathf.Max(0, boundaries.Length * 2 - 1)];
                boundaryOrder = new int[boundaries.Length];
                boundaryQueryStack = new int[boundaryNodes.Length];
                // Shoelace sum over the closed outline.
                float orientationSum = 0f;
                for (int index = 0; index < Outline.Length; index++)
                {
                    Vector2 current = Outline[index];
                    Vector2 next = Outline[(index + 1) % Outline.Length];
                    orientationSum += current.x * next.y - next.x * current.y;
                }
                interiorOrientation = orientationSum >= 0f ? 1f : -1f;
                if (Outline.Length >= 3)
                {
                    Vector2 minimum = Outline[0];
                    Vector2 maximum = minimum;
                    foreach (Vector2 point in Outline)
                    {
                        minimum = Vector2.Min(minimum, point);
                        maximum = Vector2.Max(maximum, point);
                    }
                    // Example: a 200 by 300 outline box padded by 64 on each side spans 328 by
                    // 428, giving 42 by 55 samples at 8-unit spacing.
                    distanceFieldMinimum = minimum
                        - Vector2.one * DistanceFieldPadding;
                    Vector2 fieldExtent = maximum - minimum
                        + Vector2.one * (DistanceFieldPadding * 2f);
                    distanceFieldColumns = Mathf.CeilToInt(
                        fieldExtent.x / DistanceFieldCellSize) + 1;
                    distanceFieldRows = Mathf.CeilToInt(
                        fieldExtent.y / DistanceFieldCellSize) + 1;
                    signedDistanceField = new float[
                        distanceFieldColumns * distanceFieldRows];
                    distanceFieldGradients = new Vector2[
                        signedDistanceField.Length];
                    BuildDistanceField();
                }
                else
                {
                    distanceFieldMinimum = Vector2.zero;
                    distanceFieldColumns = 0;
                    distanceFieldRows = 0;
                    signedDistanceField = System.Array.Empty<float>();
                    distanceFieldGradients = System.Array.Empty<Vector2>();
                }
                interiorFallback = FindInteriorFallback();
                RefreshBoundaries();
                BuildBoundaryTree();
            }

            internal Vector2[] Outline { get; }
            internal RectTransform Transform => transform;
            internal Vector2 Minimum { get; private set; }
            internal Vector2 Maximum { get; private set; }
            internal Vector2 Center { get; private set; }

            internal Vector2 ToRootPoint(Vector2 localPoint)
            {
                return root.InverseTransformPoint(transform.TransformPoint(localPoint));
            }

            internal void SetMaximumDropRadius(float radius)
            {
                maximumDropRadius = radius;
            }

            /// <summary>
            /// Recomputes all root-space geometry from the container's current transform: matrix,
            /// center, scale, opening and zone lines, segments, bounds and tree boxes. The padded
            /// rectangle is redone only when its local padding changes by more than 0.01.
            /// </summary>
            internal void RefreshBoundaries()
            {
                rootToContainerMatrix =
                    transform.worldToLocalMatrix * root.localToWorldMatrix;
                Center = ToRootPoint(Vector2.zero);
                if (Outline.Length == 0)
                {
                    return;
                }

                Vector2 origin = ToRootPoint(Vector2.zero);
                float xUnit = (ToRootPoint(Vector2.right) - origin).magnitude;
                float yUnit = (ToRootPoint(Vector2.up) - origin).magnitude;
                // The 0.0001 floor keeps later divisions finite for a degenerate transform.
                rootUnitsPerLocalUnit = Mathf.Max(
                    Mathf.Min(xUnit, yUnit), 0.0001f);
                // Largest drop radius plus 0.01, converted to local units. Example: radius 60 at
                // scale 2 gives 30.005.
                float fieldDirectPadding =
                    (maximumDropRadius + 0.01f) / rootUnitsPerLocalUnit;
                if (Mathf.Abs(fieldDirectPadding - paddedInteriorRectanglePadding)
                    > 0.01f)
                {
                    paddedInteriorRectangle = FindLargestPaddedInteriorRectangle(
                        fieldDirectPadding);
                    paddedInteriorRectanglePadding = fieldDirectPadding;
                }

                Minimum = ToRootPoint(Outline[0]);
                Maximum = Minimum;
                openingStart = Minimum;
                openingEnd = ToRootPoint(Outline[Outline.Length - 1]);
                openingSegment = openingEnd - openingStart;
                openingLengthSquared = openingSegment.sqrMagnitude;
                // Zone lines are the rim shifted straight down in local space, so they tilt with
                // the container.
                sizeZoneStart = ToRootPoint(Outline[0] + Vector2.down * splitSizeZoneDepth);
                sizeZoneEnd = ToRootPoint(Outline[Outline.Length - 1]
                    + Vector2.down * splitSizeZoneDepth);
                sizeZoneSegment = sizeZoneEnd - sizeZoneStart;
                sizeZoneLengthSquared = sizeZoneSegment.sqrMagnitude;
                mergeSizeZoneStart = ToRootPoint(Outline[0] + Vector2.down * mergeSizeZoneDepth);
                mergeSizeZoneEnd = ToRootPoint(Outline[Outline.Length - 1]
                    + Vector2.down * mergeSizeZoneDepth);
                mergeSizeZoneSegment = mergeSizeZoneEnd - mergeSizeZoneStart;
                mergeSizeZoneLengthSquared = mergeSizeZoneSegment.sqrMagnitude;

                int boundaryIndex = 0;
                for (int index = 0; index < outerBoundaryCount; index++)
                {
                    Vector2 start = ToRootPoint(Outline[index]);
                    Vector2 end = ToRootPoint(Outline[index + 1]);
                    Minimum = Vector2.Min(Minimum, start);
                    Maximum = Vector2.Max(Maximum, start);
                    boundaries[boundaryIndex++] =
                        new BoundarySegment(start, end, interiorOrientation);
                }
                foreach (Vector2[] wall in interiorWalls)
                {
                    if (wall == null || wall.Length < 2)
                    {
                        continue;
                    }
                    float wallOrientationSum = 0f;
                    for (int index = 0; index < wall.Length - 1; index++)
                    {
                        wallOrientationSum += wall[index].x * wall[index + 1].y
                            - wall[index + 1].x * wall[index].y;
                    }
                    // Walls use the opposite sign rule from the outline when choosing their
                    // interior side.
                    float wallOrientation = wallOrientationSum >= 0f ? -1f : 1f;
                    for (int index = 0; index < wall.Length - 1; index++)
                    {
                        Vector2 start = ToRootPoint(wall[index]);
                        Vector2 end = ToRootPoint(wall[index + 1]);
                        Minimum = Vector2.Min(Minimum, start);
                        Maximum = Vector2.Max(Maximum, start);
                        boundaries[boundaryIndex++] =
                            new BoundarySegment(start, end, wallOrientation);
                    }
                }
                Vector2 lastPoint = ToRootPoint(Outline[Outline.Length - 1]);
                Minimum = Vector2.Min(Minimum, lastPoint);
                Maximum = Vector2.Max(Maximum, lastPoint);
                // Zero only during construction, before BuildBoundaryTree has run.
                if (boundaryNodeCount > 0)
                {
                    RefitBoundaryTree();
                }
            }

            /// <summary>
            /// Box overlap between the segment from start to end and the container's bounds grown
            /// by padding.
            /// </summary>
            internal bool SweptBoundsOverlap(
                Vector2 start, Vector2 end, float padding)
            {
                Vector2 minimum = Vector2.Min(start, end);
                Vector2 maximum = Vector2.Max(start, end);
                return minimum.x <= Maximum.x + padding
                    && maximum.x >= Minimum.x - padding
                    && minimum.y <= Maximum.y + padding
                    && maximum.y >= Minimum.y - padding;
            }

            /// <summary>
            /// False when no rectangle was found; otherwise an axis-aligned test in local space.
            /// </summary>
            internal bool IsInsidePaddedRectangle(Vector2 rootPoint)
            {
                if (paddedInteriorRectangle.width <= 0f
                    || paddedInteriorRectangle.height <= 0f)
                {
                    return false;
                }
                Vector2 point = ToLocalPoint(rootPoint);
                return point.x >= paddedInteriorRectangle.xMin
                    && point.x <= paddedInteriorRectangle.xMax
                    && point.y >= paddedInteriorRectangle.yMin
                    && point.y <= paddedInteriorRectangle.yMax;
            }

            /// <summary>
            /// Marks each field sample clear when its signed distance and its distance to the rim
            /// chord both reach padding plus 0.70710678 of a cell, then finds the largest all-clear
            /// rectangle with the histogram-and-stack method row by row. Example: padding 10
            /// requires 15.657. Samples are treated as cell centers, hence the half-cell offsets.
            /// </summary>
            private Rect FindLargestPaddedInteriorRectangle(float padding)
            {
                // Largest rectangle of distance-field cells that are safely
                // inside; anything uncertain is left to exact geometry.
                if (distanceFieldColumns < 2 || distanceFieldRows < 2)
                {
                    return default;
                }
                float safeDistance = padding + DistanceFieldCellSize * 0.70710678f;
                float safeDistanceSquared = safeDistance * safeDistance;
                Vector2 firstPoint = Outline[0];
                Vector2 chord = Outline[Outline.Length - 1] - firstPoint;
                float chordLengthSquared = chord.sqrMagnitude;

                int[] heights = new int[distanceFieldColumns];
                int[] stack = new int[distanceFieldColumns];
                long largestArea = 0L;
                Rect largest = default;
                for (int row = 0; row < distanceFieldRows; row++)
                {
                    int rowOffset = row * distanceFieldColumns;
                    for (int column = 0; column < distanceFieldColumns; column++)
                    {
                        // A cell is safe only if it clears both the outline
                        // and the opening chord by the required distance.
                        Vector2 fieldCorner = distanceFieldMinimum
                            + new Vector2(column * DistanceFieldCellSize,
                                row * DistanceFieldCellSize);
                        bool safeCell = signedDistanceField[
                            rowOffset + column] >= safeDistance;
                        if (safeCell && chordLengthSquared > Mathf.Epsilon)
                        {
                            float projection = Mathf.Clamp01(
                                Vector2.Dot(fieldCorner - firstPoint, chord)
                                    / chordLengthSquared);
                            Vector2 nearestChordPoint = firstPoint
                                + chord * projection;
                            safeCell = (fieldCorner - nearestChordPoint)
                                .sqrMagnitude >= safeDistanceSquared;
                        }
                        // Column heights count consecutive clear rows ending at this row.
                        heights[column] = safeCell
                            ? heights[column] + 1 : 0;
                    }

                    int stackCount = 0;
                    // The extra column with height 0 empties the stack at the end of each row.
                    for (int column = 0; column <= distanceFieldColumns; column++)
                    {
                        int height = column == distanceFieldColumns
                            ? 0 : heights[column];
                        while (stackCount > 0
                            && heights[stack[stackCount - 1]] > height)
                        {
                            int rectangleHeight = heights[stack[--stackCount]];
                            int left = stackCount > 0
                                ? stack[stackCount - 1] + 1 : 0;
                            int width = column - left;
                            long area = (long)rectangleHeight * width;
                            if (area <= largestArea)
                            {
                                continue;
                            }
                            int top = row - rectangleHeight + 1;
                            largestArea = area;
                            largest = Rect.MinMaxRect(
                                distanceFieldMinimum.x
                                    + (left - 0.5f) * DistanceFieldCellSize,
                                distanceFieldMinimum.y
                                    + (top - 0.5f) * DistanceFieldCellSize,
                                distanceFieldMinimum.x
                                    + (column - 0.5f) * DistanceFieldCellSize,
                                distanceFieldMinimum.y
                                    + (row + 0.5f) * DistanceFieldCellSize);
                        }
                        if (column < distanceFieldColumns)
                        {
                            stack[stackCount++] = column;
                        }
                    }
                }
                return largest;
            }

            /// <summary>
            /// Box test of the root-space bounds grown by margin.
            /// </summary>
            internal bool IsNear(Vector2 point, float margin)
            {
                return point.x >= Minimum.x - margin
                    && point.x <= Maximum.x + margin
                    && point.y >= Minimum.y - margin
                    && point.y <= Maximum.y + margin;
            }

            internal bool CrossesOpening(Vector2 start, Vector2 end)
            {
                if (Outline.Length < 2)
                {
                    return false;
                }

                // The opening is the final polygon edge; a crossing is a
                // change of side relative to its line.
                float startSide = Cross(openingSegment, start - openingStart);
                float endSide = Cross(openingSegment, end - openingStart);
                // Uses the whole infinite line, not just the segment; starting on the line and
                // ending across counts, while starting across and ending on the line does not.
                return (startSide <= 0f && endSide > 0f)
                    || (startSide >= 0f && endSide < 0f);
            }

            /// <summary>
            /// Distance from the point to the opening segment, via a clamped projection, within
            /// margin.
            /// </summary>
            internal bool IsNearOpening(Vector2 point, float margin)
            {
                if (Outline.Length < 2 || openingLengthSquared <= Mathf.Epsilon)
                {
                    return false;
                }
                float projection = Mathf.Clamp01(
                    Vector2.Dot(point - openingStart, openingSegment) / openingLengthSquared);
                Vector2 nearest = openingStart + openingSegment * projection;
                return (point - nearest).sqrMagnitude <= margin * margin;
            }

            /// <summary>
            /// The opening runs from the first to the last outline point, opposite to the outline's
            /// closing edge, so multiplying by -interiorOrientation makes positive mean the
            /// interior side; true on or past the line.
            /// </summary>
            internal bool IsPastSizeZone(Vector2 point)
            {
                return sizeZoneLengthSquared > Mathf.Epsilon
                    && Cross(sizeZoneSegment, point - sizeZoneStart)
                        * -interiorOrientation >= 0f;
            }

            internal bool IsPastMergeSizeZone(Vector2 point)
            {
                return mergeSizeZoneLengthSquared > Mathf.Epsilon
                    && Cross(mergeSizeZoneSegment, point - mergeSizeZoneStart)
                        * -interiorOrientation >= 0f;
            }

            /// <summary>
            /// Segment intersection: the move and the zone line must meet within both segments, and
            /// parallel moves never count; entering is true when the end lies deeper on the
            /// interior side than the start.
            /// </summary>
            internal bool CrossesSizeZone(
                Vector2 start, Vector2 end, out bool entering)
            {
                entering = false;
                if (sizeZoneLengthSquared <= Mathf.Epsilon)
                {
                    return false;
                }
                Vector2 movement = end - start;
                float denominator = Cross(movement, sizeZoneSegment);
                if (Mathf.Abs(denominator) <= Mathf.Epsilon)
                {
                    return false;
                }
                Vector2 offset = sizeZoneStart - start;
                float movementPosition = Cross(offset, sizeZoneSegment) / denominator;
                float zonePosition = Cross(offset, movement) / denominator;
                if (movementPosition < 0f || movementPosition > 1f
                    || zonePosition < 0f || zonePosition > 1f)
                {
                    return false;
                }
                float startDepth = Cross(
                    sizeZoneSegment, start - sizeZoneStart) * -interiorOrientation;
                float endDepth = Cross(
                    sizeZoneSegment, end - sizeZoneStart) * -interiorOrientation;
                entering = endDepth > startDepth;
                return true;
            }

            /// <summary>
            /// Same test against the merge line.
            /// </summary>
            internal bool CrossesMergeSizeZone(
                Vector2 start, Vector2 end, out bool entering)
            {
                entering = false;
                if (mergeSizeZoneLengthSquared <= Mathf.Epsilon)
                {
                    return false;
                }
                Vector2 movement = end - start;
                float denominator = Cross(movement, mergeSizeZoneSegment);
                if (Mathf.Abs(denominator) <= Mathf.Epsilon)
                {
                    return false;
                }
                Vector2 offset = mergeSizeZoneStart - start;
                float movementPosition = Cross(offset, mergeSizeZoneSegment) / denominator;
                float zonePosition = Cross(offset, movement) / denominator;
                if (movementPosition < 0f || movementPosition > 1f
                    || zonePosition < 0f || zonePosition > 1f)
                {
                    return false;
                }
                float startDepth = Cross(
                    mergeSizeZoneSegment, start - mergeSizeZoneStart) * -interiorOrientation;
                float endDepth = Cross(
                    mergeSizeZoneSegment, end - mergeSizeZoneStart) * -interiorOrientation;
                entering = endDepth > startDepth;
                return true;
            }

            private static float Cross(Vector2 first, Vector2 second)
            {
                return first.x * second.y - first.y * second.x;
            }

            /// <summary>
            /// Uses the field when the point is farther from any wall than the largest drop radius
            /// plus one cell; nearer points, points outside the field and a collapsed nearest point
            /// go to ClassifyExact, while a flat gradient returns the point itself with an up
            /// normal. Field results carry BoundaryIndex -1 and a nearest point estimated by
            /// stepping back along the gradient.
            /// </summary>
            internal PointClassification Classify(Vector2 point)
            {
                Vector2 localPoint = ToLocalPoint(point);
                if (!TrySampleDistanceField(
                    localPoint, out float fieldSignedDistance,
                    out Vector2 fieldNormal))
                {
                    return ClassifyExact(point);
                }

                bool isInside = fieldSignedDistance >= 0f;
                float localDistance = Mathf.Abs(fieldSignedDistance);
                float rootDistance = localDistance * rootUnitsPerLocalUnit;
                // Example: largest radius 60 at scale 1 sends anything closer than 68 units to
                // exact geometry.
                if (rootDistance < maximumDropRadius + DistanceFieldCellSize * rootUnitsPerLocalUnit)
                {
                    return ClassifyExact(point);
                }
                if (fieldNormal.sqrMagnitude <= 0.0001f)
                {
                    return new PointClassification(
                        isInside, point, Vector2.up,
                        rootDistance * rootDistance, -1);
                }
                Vector2 interiorNormal = fieldNormal.normalized;
                Vector2 localNearest = localPoint - interiorNormal * fieldSignedDistance;
                Vector2 rootNearest = ToRootPoint(localNearest);
                Vector2 offset = point - rootNearest;
                float distanceSquared = offset.sqrMagnitude;
                if (distanceSquared <= 0.000001f)
                {
                    return ClassifyExact(point);
                }
                // The normal points from the nearest wall point toward the point when inside and
                // away from it when outside, matching the interior direction.
                Vector2 interiorOffset = offset.normalized
                    * (isInside ? 1f : -1f);
                return new PointClassification(
                    isInside, rootNearest, interiorOffset, distanceSquared,
                    -1);
            }

            /// <summary>
            /// Containment comes from the polygon test, the nearest boundary from tree descent that
            /// prunes boxes farther than the best distance and visits the nearer child first. Equal
            /// distances keep the lower segment index, so results do not depend on visit order;
            /// DistanceSquared stays infinite when there are no segments.
            /// </summary>
            private PointClassification ClassifyExact(Vector2 point)
            {
                bool isInside = Contains(point);
                float nearestDistance = float.PositiveInfinity;
                Vector2 nearestPoint = Vector2.zero;
                Vector2 interiorNormal = Vector2.up;

                int nearestBoundaryIndex = -1;

                if (boundaryNodeCount > 0)
                {
                    int queryCount = 0;
                    boundaryQueryStack[queryCount++] = 0;
                    while (queryCount > 0)
                    {
                        int nodeIndex = boundaryQueryStack[--queryCount];
                        BoundaryNode node = boundaryNodes[nodeIndex];
                        if (IsOutsideNearestRange(point, node, nearestDistance))
                        {
                            continue;
                        }
                        if (node.BoundaryIndex >= 0)
                        {
                            int boundaryIndex = node.BoundaryIndex;
                            BoundarySegment boundary = boundaries[boundaryIndex];
                            float lengthSquared = boundary.LengthSquared;
                            if (lengthSquared <= Mathf.Epsilon)
                            {
                                continue;
                            }
                            float projection = Mathf.Clamp01(Vector2.Dot(
                                point - boundary.Start,
                                boundary.Segment) / lengthSquared);
                            Vector2 boundaryPoint =
                                boundary.Start + boundary.Segment * projection;
                            float distanceSquared =
                                (point - boundaryPoint).sqrMagnitude;
                            if (distanceSquared < nearestDistance
                                || (distanceSquared == nearestDistance
                                    && boundaryIndex < nearestBoundaryIndex))
                            {
                                nearestDistance = distanceSquared;
                                nearestPoint = boundaryPoint;
                                interiorNormal = boundary.InteriorNormal;
                                nearestBoundaryIndex = boundaryIndex;
                            }
                            continue;
                        }

                        int firstChild = node.LeftChild;
                        int secondChild = node.RightChild;
                        float firstDistance = GetBoundaryBoundsDistanceSquared(
                            point, boundaryNodes[firstChild]);
                        float secondDistance = GetBoundaryBoundsDistanceSquared(
                            point, boundaryNodes[secondChild]);
                        if (firstDistance > secondDistance)
                        {
                            boundaryQueryStack[queryCount++] = firstChild;
                            boundaryQueryStack[queryCount++] = secondChild;
                        }
                        else
                        {
                            boundaryQueryStack[queryCount++] = secondChild;
                            boundaryQueryStack[queryCount++] = firstChild;
                        }
                    }
                }
                return new PointClassification(
                    isInside, nearestPoint, interiorNormal, nearestDistance,
                    nearestBoundaryIndex);
            }

            /// <summary>
            /// True when the nearest segment is the first or last outline segment and the nearest
            /// point lies within margin of that rim end; needs an exact classification, since field
            /// results have index -1.
            /// </summary>
            internal bool IsNearOpenRimEndpoint(
                PointClassification classification, float margin)
            {
                if (outerBoundaryCount == 0 || classification.BoundaryIndex < 0)
                {
                    return false;
                }
                if (classification.BoundaryIndex == 0
                    && (classification.NearestPoint - openingStart).sqrMagnitude
                        <= margin * margin)
                {
                    return true;
                }
                return classification.BoundaryIndex == outerBoundaryCount - 1
                    && (classification.NearestPoint - openingEnd).sqrMagnitude
                        <= margin * margin;
            }

            /// <summary>
            /// Bilinear sample of distance and gradient at a local point; false outside the last
            /// full cell of the grid, so the four corner indices stay in range.
            /// </summary>
            private bool TrySampleDistanceField(
                Vector2 point,
                out float signedDistance,
                out Vector2 gradient)
            {
                float fieldX = (point.x - distanceFieldMinimum.x)
                    / DistanceFieldCellSize;
                float fieldY = (point.y - distanceFieldMinimum.y)
                    / DistanceFieldCellSize;
                if (fieldX < 0f || fieldY < 0f
                    || fieldX >= distanceFieldColumns - 1
                    || fieldY >= distanceFieldRows - 1)
                {
                    signedDistance = 0f;
                    gradient = Vector2.zero;
                    return false;
                }

                int column = Mathf.FloorToInt(fieldX);
                int row = Mathf.FloorToInt(fieldY);
                float columnBlend = fieldX - column;
                float rowBlend = fieldY - row;
                int bottomLeft = row * distanceFieldColumns + column;
                int bottomRight = bottomLeft + 1;
                int topLeft = bottomLeft + distanceFieldColumns;
                int topRight = topLeft + 1;
                float bottom = Mathf.Lerp(
                    signedDistanceField[bottomLeft],
                    signedDistanceField[bottomRight],
                    columnBlend);
                float top = Mathf.Lerp(
                    signedDistanceField[topLeft],
                    signedDistanceField[topRight],
                    columnBlend);
                signedDistance = Mathf.Lerp(bottom, top, rowBlend);
                Vector2 gradientBottom = Vector2.Lerp(
                    distanceFieldGradients[bottomLeft],
                    distanceFieldGradients[bottomRight],
                    columnBlend);
                Vector2 gradientTop = Vector2.Lerp(
                    distanceFieldGradients[topLeft],
                    distanceFieldGradients[topRight],
                    columnBlend);
                gradient = Vector2.Lerp(gradientBottom, gradientTop, rowBlend);
                return true;
            }

            /// <summary>
            /// For each sample, the distance to the nearest outline segment or wall segment,
            /// positive when ContainsLocal says inside; then normalized central-difference
            /// gradients. Cost is samples times segments.
            /// </summary>
            private void BuildDistanceField()
            {
                for (int row = 0; row < distanceFieldRows; row++)
                {
                    for (int column = 0; column < distanceFieldColumns; column++)
                    {
                        Vector2 local = distanceFieldMinimum + new Vector2(
                            column * DistanceFieldCellSize,
                            row * DistanceFieldCellSize);
                        bool isInside = ContainsLocal(local);
                        float nearestDistanceSquared = float.PositiveInfinity;
                        // previous starts at the last point, so index 0 pairs it with the first
                        // point, the rim segment, which is skipped.
                        for (int index = 0, previous = Outline.Length - 1;
                            index < Outline.Length; index++)
                        {
                            Vector2 start = Outline[previous];
                            Vector2 end = Outline[index];
                            if (index != 0)
                            {
                                Vector2 segment = end - start;
                                float lengthSquared = segment.sqrMagnitude;
                                if (lengthSquared > Mathf.Epsilon)
                                {
                                    float projection = Mathf.Clamp01(Vector2.Dot(
                                        local - start, segment) / lengthSquared);
                                    Vector2 nearest = start + segment * projection;
                                    nearestDistanceSquared = Mathf.Min(
                                        nearestDistanceSquared,
                                        (local - nearest).sqrMagnitude);
                                }
                            }
                            previous = index;
                        }
                        foreach (Vector2[] wall in interiorWalls)
                        {
                            if (wall == null || wall.Length < 2)
                            {
                                continue;
                            }
                            for (int index = 0; index < wall.Length - 1; index++)
                            {
                                Vector2 start = wall[index];
                                Vector2 end = wall[index + 1];
                                Vector2 segment = end - start;
                                float lengthSquared = segment.sqrMagnitude;
                                if (lengthSquared <= Mathf.Epsilon)
                                {
                                    continue;
                                }
                                float projection = Mathf.Clamp01(Vector2.Dot(
                                    local - start, segment) / lengthSquared);
                                Vector2 nearest = start + segment * projection;
                                nearestDistanceSquared = Mathf.Min(
                                    nearestDistanceSquared,
                                    (local - nearest).sqrMagnitude);
                            }
                        }
                        int fieldIndex = row * distanceFieldColumns + column;
                        float nearestDistance = Mathf.Sqrt(nearestDistanceSquared);
                        signedDistanceField[fieldIndex] = isInside
                            ? nearestDistance : -nearestDistance;
                    }
                }

                // Central differences, one-sided at the field edges.
                for (int row = 0; row < distanceFieldRows; row++)
                {
                    int previousRow = Mathf.Max(0, row - 1);
                    int nextRow = Mathf.Min(distanceFieldRows - 1, row + 1);
                    for (int column = 0; column < distanceFieldColumns; column++)
                    {
                        int previousColumn = Mathf.Max(0, column - 1);
                        int nextColumn = Mathf.Min(distanceFieldColumns - 1, column + 1);
                        float xSpan = (nextColumn - previousColumn)
                            * DistanceFieldCellSize;
                        float ySpan = (nextRow - previousRow)
                            * DistanceFieldCellSize;
                        float x = (signedDistanceField[row * distanceFieldColumns + nextColumn]
                            - signedDistanceField[row * distanceFieldColumns + previousColumn])
                            / xSpan;
                        float y = (signedDistanceField[nextRow * distanceFieldColumns + column]
                            - signedDistanceField[previousRow * distanceFieldColumns + column])
                            / ySpan;
                        Vector2 fieldGradient = new Vector2(x, y);
                        distanceFieldGradients[row * distanceFieldColumns + column] =
                            fieldGradient.sqrMagnitude > Mathf.Epsilon
                                ? fieldGradient.normalized
                                : Vector2.zero;
                    }
                }
            }

            /// <summary>
            /// Unit direction for pushing a point off a wall toward the requested side: from the
            /// nearest point to the point, replaced by the interior normal or its negation when it
            /// points the wrong way or the point sits on the wall.
            /// </summary>
            internal Vector2 GetSideNormal(
                Vector2 point,
                PointClassification classification,
                bool shouldBeInside)
            {
                Vector2 fromBoundary = point - classification.NearestPoint;
                if (fromBoundary.sqrMagnitude <= Mathf.Epsilon)
                {
                    fromBoundary = classification.InteriorNormal
                        * (shouldBeInside ? 1f : -1f);
                }
                else
                {
                    fromBoundary.Normalize();
                    // Keep the correction pointing toward the requested side.
                    float towardInteriorDot = Vector2.Dot(
                        fromBoundary, classification.InteriorNormal);
                    if (shouldBeInside && towardInteriorDot < 0f)
                    {
                        fromBoundary = classification.InteriorNormal;
                    }
                    else if (!shouldBeInside && towardInteriorDot > 0f)
                    {
                        fromBoundary = -classification.InteriorNormal;
                    }
                }
                return fromBoundary;
            }

            /// <summary>
            /// Tries clearances radius + 0.02, 0.75r, 0.5r and 0.1 in turn; for each, projects the
            /// point onto every segment, steps off by the clearance along the requested side's
            /// normal and keeps candidates that really lie on that side. The nearest candidate of
            /// the first clearance with any hit wins. Example: radius 9.5 tries 9.52, 7.125, 4.75
            /// and 0.1. Inside requests fall back to the interior point.
            /// </summary>
            internal bool TryGetPositionOnSide(
                Vector2 point, bool shouldBeInside, float radius,
                out Vector2 corrected)
            {
                float bestDistanceSquared = float.PositiveInfinity;
                Vector2 bestPoint = Vector2.zero;
                bool found = false;
                float[] clearances = {
                    radius + 0.02f,
                    radius * 0.75f,
                    radius * 0.5f,
                    0.1f};
                for (int pass = 0; pass < clearances.Length; pass++)
                {
                    float clearance = clearances[pass];
                    foreach (BoundarySegment boundary in boundaries)
                    {
                        Vector2 segment = boundary.Segment;
                        float lengthSquared = boundary.LengthSquared;
                        if (lengthSquared <= Mathf.Epsilon)
                        {
                            continue;
                        }
                        float projection = Mathf.Clamp01(Vector2.Dot(
                            point - boundary.Start, segment) / lengthSquared);
                        Vector2 boundaryPoint =
                            boundary.Start + segment * projection;
                        Vector2 normal = shouldBeInside
                            ? boundary.InteriorNormal : -boundary.InteriorNormal;
                        Vector2 candidate = boundaryPoint + normal * clearance;
                        if (Contains(candidate) != shouldBeInside)
                        {
                            continue;
                        }
                        float candidateDistanceSquared =
                            (candidate - point).sqrMagnitude;
                        if (candidateDistanceSquared < bestDistanceSquared)
                        {
                            bestDistanceSquared = candidateDistanceSquared;
                            bestPoint = candidate;
                            found = true;
                        }
                    }
                    if (found)
                    {
                        corrected = bestPoint;
                        return true;
                    }
                }
                if (shouldBeInside)
                {
                    corrected = ToRootPoint(interiorFallback);
                    return Contains(corrected);
                }
                corrected = Vector2.zero;
                return false;
            }

            /// <summary>
            /// Built once; later poses only refit boxes, since segments keep their order and count.
            /// </summary>
            private void BuildBoundaryTree()
            {
                if (boundaries.Length == 0)
                {
                    return;
                }

                for (int index = 0; index < boundaryOrder.Length; index++)
                {
                    boundaryOrder[index] = index;
                }
                boundaryNodeCount = 0;
                BuildBoundaryTreeNode(0, boundaryOrder.Length);
                RefitBoundaryTree();
            }

            /// <summary>
            /// Recursive preorder split at the median after sorting centers along the axis of wider
            /// spread; leaves hold one segment.
            /// </summary>
            private int BuildBoundaryTreeNode(int first, int count)
            {
                int nodeIndex = boundaryNodeCount++;
                if (count == 1)
                {
                    boundaryNodes[nodeIndex] = new BoundaryNode(-1, -1, boundaryOrder[first]);
                    return nodeIndex;
                }

                Vector2 centerMinimum = boundaries[boundaryOrder[first]].Center;
                Vector2 centerMaximum = centerMinimum;
                for (int index = first + 1; index < first + count; index++)
                {
                    Vector2 center = boundaries[boundaryOrder[index]].Center;
                    centerMinimum = Vector2.Min(centerMinimum, center);
                    centerMaximum = Vector2.Max(centerMaximum, center);
                }
                bool sortByX = centerMaximum.x - centerMinimum.x
                    >= centerMaximum.y - centerMinimum.y;
                SortBoundaryOrder(first, count, sortByX);
                int leftCount = count / 2;
                int leftChild = BuildBoundaryTreeNode(first, leftCount);
                int rightChild = BuildBoundaryTreeNode(first + leftCount,
                    count - leftCount);
                boundaryNodes[nodeIndex] = new BoundaryNode(
                    leftChild, rightChild, -1);
                return nodeIndex;
            }

            /// <summary>
            /// Insertion sort of a slice by center coordinate with ties broken by segment index, so
            /// the build is deterministic.
            /// </summary>
            private void SortBoundaryOrder(int first, int count, bool sortByX)
            {
                for (int index = first + 1, end = first + count;
                    index < end; index++)
                {
                    int boundaryIndex = boundaryOrder[index];
                    Vector2 center = boundaries[boundaryIndex].Center;
                    float key = sortByX ? center.x : center.y;
                    int member = index;
                    while (member > first)
                    {
                        int previousBoundary = boundaryOrder[member - 1];
                        Vector2 previousCenter =
                            boundaries[previousBoundary].Center;
                        float previousKey = sortByX
                            ? previousCenter.x : previousCenter.y;
                        if (previousKey < key || (previousKey == key
                            && previousBoundary < boundaryIndex))
                        {
                            break;
                        }
                        boundaryOrder[member] = previousBoundary;
                        member--;
                    }
                    boundaryOrder[member] = boundaryIndex;
                }
            }

            /// <summary>
            /// A backward walk works because children always have higher indices than parents.
            /// </summary>
            private void RefitBoundaryTree()
            {
                for (int nodeIndex = boundaryNodeCount - 1; nodeIndex >= 0; nodeIndex--)
                {
                    BoundaryNode node = boundaryNodes[nodeIndex];
                    if (node.BoundaryIndex >= 0)
                    {
                        BoundarySegment boundary = boundaries[node.BoundaryIndex];
                        node.Minimum = Vector2.Min(boundary.Start, boundary.End);
                        node.Maximum = Vector2.Max(boundary.Start, boundary.End);
                    }
                    else
                    {
                        BoundaryNode left = boundaryNodes[node.LeftChild];
                        BoundaryNode right = boundaryNodes[node.RightChild];
                        node.Minimum = Vector2.Min(left.Minimum, right.Minimum);
                        node.Maximum = Vector2.Max(left.Maximum, right.Maximum);
                    }
                    boundaryNodes[nodeIndex] = node;
                }
            }

            /// <summary>
            /// Pruning test with slack: each axis gap shrinks by max(0.001, 1e-6 of the largest
            /// coordinate magnitude), keeping nodes just past the best distance. Example:
            /// coordinates near 2000 give slack 0.002. Nothing is pruned until a first candidate
            /// exists.
            /// </summary>
            private static bool IsOutsideNearestRange(
                Vector2 point,
                BoundaryNode node,
                float nearestDistanceSquared)
            {
                if (float.IsPositiveInfinity(nearestDistanceSquared))
                {
                    return false;
                }
                float coordinateScale = Mathf.Max(
                    0.001f,
                    Mathf.Max(
                        Mathf.Max(Mathf.Abs(point.x), Mathf.Abs(point.y)),
                        Mathf.Max(
                            Mathf.Max(Mathf.Abs(node.Minimum.x),
                                Mathf.Abs(node.Minimum.y)),
                            Mathf.Max(Mathf.Abs(node.Maximum.x),
                                Mathf.Abs(node.Maximum.y)))) * 0.000001f);
                float deltaX = point.x < node.Minimum.x
                    ? Mathf.Max(0f, node.Minimum.x - point.x - coordinateScale)
                    : point.x > node.Maximum.x
                        ? Mathf.Max(0f, point.x - node.Maximum.x - coordinateScale)
                        : 0f;
                float deltaY = point.y < node.Minimum.y
                    ? Mathf.Max(0f, node.Minimum.y - point.y - coordinateScale)
                    : point.y > node.Maximum.y
                        ? Mathf.Max(0f, point.y - node.Maximum.y - coordinateScale)
                        : 0f;
                float distanceSquared = deltaX * deltaX + deltaY * deltaY;
                return distanceSquared > nearestDistanceSquared;
            }

            /// <summary>
            /// Exact squared distance from the point to the box, 0 inside; orders child visits.
            /// </summary>
            private static float GetBoundaryBoundsDistanceSquared(
                Vector2 point, BoundaryNode node)
            {
                float deltaX = point.x < node.Minimum.x ? node.Minimum.x - point.x
                    : point.x > node.Maximum.x ? point.x - node.Maximum.x : 0f;
                float deltaY = point.y < node.Minimum.y ? node.Minimum.y - point.y
                    : point.y > node.Maximum.y ? point.y - node.Maximum.y : 0f;
                return deltaX * deltaX + deltaY * deltaY;
            }

            /// <summary>
            /// Caps local y at the piston height minus the radius in local units and maps back;
            /// returns false when the point is already below. Example: piston 100, radius 9.5 and
            /// scale 2 give a cap of 95.25.
            /// </summary>
            internal bool TryConstrainBelowPiston(
                Vector2 rootPoint, float pistonLocalY, float radius,
                out Vector2 correctedPoint)
            {
                Vector2 localPoint = ToLocalPoint(rootPoint);
                float maximumLocalY = pistonLocalY
                    - radius / rootUnitsPerLocalUnit;
                if (localPoint.y <= maximumLocalY)
                {
                    correctedPoint = rootPoint;
                    return false;
                }

                // The piston is a rigid interior boundary; the limit is
                // applied in local container space.
                localPoint.y = maximumLocalY;
                correctedPoint = ToRootPoint(localPoint);
                return true;
            }

            internal bool Contains(Vector2 rootPoint)
            {
                if (Outline.Length < 3)
                {
                    return false;
                }
                return ContainsLocal(ToLocalPoint(rootPoint));
            }

            /// <summary>
            /// Uses the matrix from the last RefreshBoundaries.
            /// </summary>
            private Vector2 ToLocalPoint(Vector2 rootPoint)
            {
                Vector3 local = rootToContainerMatrix.MultiplyPoint3x4(
                    new Vector3(rootPoint.x, rootPoint.y, 0f));
                return new Vector2(local.x, local.y);
            }

            /// <summary>
            /// Local fallback point: the vertex average if inside, else the first inside center of
            /// a 24 by 24 grid over the outline box scanned row by row, else the vertex average
            /// anyway.
            /// </summary>
            private Vector2 FindInteriorFallback()
            {
                if (Outline.Length == 0)
                {
                    return Vector2.zero;
                }

                Vector2 centroid = Vector2.zero;
                foreach (Vector2 point in Outline)
                {
                    centroid += point;
                }
                centroid /= Outline.Length;
                if (ContainsLocal(centroid))
                {
                    return centroid;
                }

                Vector2 minimum = Outline[0];
                Vector2 maximum = minimum;
                foreach (Vector2 point in Outline)
                {
                    minimum = Vector2.Min(minimum, point);
                    maximum = Vector2.Max(maximum, point);
                }
                const int sampleCount = 24;
                for (int y = 0; y < sampleCount; y++)
                {
                    for (int x = 0; x < sampleCount; x++)
                    {
                        float sampleX = Mathf.Lerp(minimum.x, maximum.x,
                            (x + 0.5f) / sampleCount);
                        float sampleY = Mathf.Lerp(minimum.y, maximum.y,
                            (y + 0.5f) / sampleCount);
                        Vector2 sample = new Vector2(sampleX, sampleY);
                        if (ContainsLocal(sample))
                        {
                            return sample;
                        }
                    }
                }
                return centroid;
            }

            private bool ContainsLocal(Vector2 point)
            {
                if (!IsInsidePolygon(point, Outline))
                {
                    return false;
                }
                // Interior walls with three or more points are holes.
                foreach (Vector2[] wall in interiorWalls)
                {
                    if (wall != null && wall.Length >= 3
                        && IsInsidePolygon(point, wall))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Even-odd ray cast toward +x; an edge only counts when it spans the point's y, so the
            /// division never has a zero denominator.
            /// </summary>
            private static bool IsInsidePolygon(Vector2 point, Vector2[] outline)
            {
                bool inside = false;
                for (int current = 0, previous = outline.Length - 1;
                    current < outline.Length; current++)
                {
                    Vector2 a = outline[current];
                    Vector2 b = outline[previous];
                    bool spans = (a.y > point.y) != (b.y > point.y);
                    if (spans && point.x < (b.x - a.x) * (point.y - a.y)
                        / (b.y - a.y) + a.x)
                    {
                        inside = !inside;
                    }
                    previous = current;
                }
                return inside;
            }
        }

        /// <summary>
        /// Result of a containment and nearest-boundary query in root space.
        /// </summary>
        private readonly struct PointClassification
        {
            internal PointClassification(
                bool isInside, Vector2 nearestPoint, Vector2 interiorNormal,
                float distanceSquared, int boundaryIndex)
            {
                IsInside = isInside;
                NearestPoint = nearestPoint;
                InteriorNormal = interiorNormal;
                DistanceSquared = distanceSquared;
                BoundaryIndex = boundaryIndex;
            }

            internal bool IsInside { get; }
            internal Vector2 NearestPoint { get; }
            internal Vector2 InteriorNormal { get; }
            /// <summary>
            /// Squared distance to NearestPoint; infinite when the container has no segments.
            /// </summary>
            internal float DistanceSquared { get; }
            /// <summary>
            /// Segment index from exact queries, -1 from field queries.
            /// </summary>
            internal int BoundaryIndex { get; }
        }

        /// <summary>
        /// Root-space segment with cached direction, squared length, midpoint and unit normal
        /// toward the interior.
        /// </summary>
        private readonly struct BoundarySegment
        {
            internal readonly Vector2 Start;
            internal readonly Vector2 End;
            internal readonly Vector2 Segment;
            internal readonly Vector2 Center;
            internal readonly float LengthSquared;
            internal readonly Vector2 InteriorNormal;

            internal BoundarySegment(
                Vector2 start, Vector2 end, float interiorOrientation)
            {
                Start = start;
                End = end;
                Segment = end - start;
                LengthSquared = Segment.sqrMagnitude;
                Center = (start + end) * 0.5f;
                // Left perpendicular flipped by orientation; a zero-length segment gets a zero
                // normal.
                InteriorNormal =
                    new Vector2(-Segment.y, Segment.x).normalized
                    * interiorOrientation;
            }
        }

        /// <summary>
        /// A leaf when BoundaryIndex &gt;= 0 with children -1, internal otherwise; Minimum and
        /// Maximum are filled by RefitBoundaryTree.
        /// </summary>
        private struct BoundaryNode
        {
            internal int LeftChild;
            internal int RightChild;
            internal int BoundaryIndex;
            internal Vector2 Minimum;
            internal Vector2 Maximum;

            internal BoundaryNode(
                int leftChild, int rightChild, int boundaryIndex)
            {
                LeftChild = leftChild;
                RightChild = rightChild;
                BoundaryIndex = boundaryIndex;
                Minimum = Vector2.zero;
                Maximum = Vector2.zero;
            }
        }
    }
}
