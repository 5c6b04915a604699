/*
 * Runs a minigame that pours liquid between two containers and writes the outcome back to the
 * game's liquid containers. Start builds the container images, the optional funnel and syringe
 * plungers, scales and lays them out, then passes their shapes to a LiquidSimulation. Update turns
 * mouse input into dragging, rotating, funnel moves or plunger moves, sweeps each move in small
 * collision-checked steps, ticks the simulation and drives fill, splash and impact sounds. Index 0
 * means the receiving container and index 1 the source, both in the simulation and in the
 * per-liquid buffers. CommitTransfer, called after Start, turns the simulated per-liquid changes
 * into target amounts and either applies them locally or sends them to the multiplayer host, at
 * most once per instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Snapshots each container's sprite, capacity, amount and composition at construction. The
    /// simulation starts from that snapshot, and the live game containers are read again only at
    /// commit, unless the route is a multiplayer client, which keeps using the snapshot.
    /// </summary>
    internal sealed class LiquidTransferMinigame : Minigame
    {
        /// <summary>
        /// Hand cursor size factor relative to its original size; Start also multiplies it by
        /// fitScale, so the hand shrinks along with the layout.
        /// </summary>
        private const float HandScale = 0.85f;
        /// <summary>
        /// Live game containers. sourceGameContainer is null in drain-only mode, and CommitTransfer
        /// checks both again before it applies anything locally.
        /// </summary>
        private readonly WaterContainerItem receivingGameContainer;
        private readonly WaterContainerItem sourceGameContainer;
        /// <summary>
        /// Snapshot fields: "first" belongs to the receiving container (index 0) and "second" to
        /// the source (index 1). Drain-only mode copies the first sprite and capacity into the
        /// second slots and gives them zero amount.
        /// </summary>
        private readonly string firstOriginalContainerSpriteName;
        private readonly string secondOriginalContainerSpriteName;
        private readonly float firstOriginalContainerCapacity;
        private readonly float secondOriginalContainerCapacity;
        private readonly float firstOriginalContainerAmount;
        private readonly float secondOriginalContainerAmount;
        private readonly LiquidProfileEntry[] firstOriginalLiquidComposition;
        private readonly LiquidProfileEntry[] secondOriginalLiquidComposition;
        /// <summary>
        /// One zero entry per game stack slot, sized from the stack count when the minigame opens.
        /// ApplyLiquidTargets reuses the list as its per-stack drain amounts and throws if the
        /// stack count has changed since then.
        /// </summary>
        private readonly List<float> receivingDrainPlan;
        private readonly List<float> sourceDrainPlan;
        private readonly bool drainOnly;
        /// <summary>
        /// Multiplayer identity captured at construction when running as a client. It stays zero on
        /// other routes or when capture fails, and it goes to TryCreateChange at commit time.
        /// </summary>
        private readonly ushort receivingSyncId;
        private readonly byte receivingSyncVersion;
        private readonly ushort sourceSyncId;
        private readonly byte sourceSyncVersion;
        private Image handImage;
        private Image funnelDragSurface;
        private Image leftFunnelSide;
        private Image rightFunnelSide;
        private Image[] funnelDebugLines;
        private Text controlsText;
        private Text fastDropCollisionStatusLabel;
        /// <summary>
        /// Pool of up to MaximumSplashAudioSources slots, created lazily by
        /// OnHighSpeedDropCollision. Only indices below maximumConcurrentSplashSounds are filled
        /// there.
        /// </summary>
        private AudioSource[] splashAudioSources;
        private RectTransform screenRoot;
        private RectTransform overlayRoot;
        private LiquidSimulation liquidSimulation;
        private HandAlphaGradient handAlphaGradient;
        /// <summary>
        /// Hand size and aspect flag from before Start changed them; RestoreHand puts both back.
        /// </summary>
        private Vector2 originalHandSize;
        private bool originalPreserveAspect;
        private ContainerVisual receivingContainer;
        private ContainerVisual sourceContainer;
        private AudioSource impactAudioSource;
        private AudioSource fillAudioSource;
        private AudioLowPassFilter fillAudioLowPassFilter;
        private AudioClip fillAudioClip;
        private bool warnedMissingSplashAudio;
        private ContainerMaterial receivingContainerMaterial;
        private ContainerMaterial sourceContainerMaterial;
        private float minimumFillAudioSpeed = 0f;
        /// <summary>
        /// Latches after an impact sound so a resting or grinding contact plays only once. Cleared
        /// only when the moving object is at least ContainerSeparatedGap away from the other
        /// container (or from the funnel, for funnelImpactContact).
        /// </summary>
        private bool containerImpactContact;
        private bool funnelImpactContact;
        /// <summary>
        /// Container being dragged with the left button, plus the offset from the scaled pointer to
        /// its position at grab time, so the grab point stays under the pointer.
        /// </summary>
        private RectTransform heldContainer;
        private ContainerVisual heldVisual;
        private Vector2 heldOffset;
        /// <summary>
        /// Inflow events from the last FillAudioWindowDuration seconds, oldest first.
        /// fillRateWindowAmounts holds their running sum per container, which is inflow per second
        /// because the window is one second long.
        /// </summary>
        private readonly List<FillRateSample> fillRateSamples = new List<FillRateSample>();
        private readonly float[] fillRateWindowAmounts = new float[2];
        /// <summary>
        /// Cumulative inflow per container as reported by the simulation at the end of the previous
        /// frame; UpdateFillAudio takes the difference against it.
        /// </summary>
        private readonly float[] lastContainerInflowTotals = new float[2];
        private readonly float[] currentContainerInflowTotals = new float[2];
        private readonly float[] currentContainerLiquidAmounts = new float[2];
        /// <summary>
        /// The drawn funnel center is funnelBaseCenter + funnelPositionOffset in screenRoot space.
        /// The base is set once from the receiving container's opening, the offset is the user's
        /// drag, and funnelPointerOffset is the center-minus-pointer gap taken when the grab
        /// starts.
        /// </summary>
        private bool draggingFunnel;
        private bool funnelPositionInitialized;
        private Vector2 funnelPositionOffset;
        private Vector2 funnelPointerOffset;
        private Vector2 funnelBaseCenter;
        /// <summary>
        /// funnelOpeningWidth is the receiving opening's width in screenRoot units and sets the
        /// visible gap between the funnel sides. funnelFitWidth is the receiver's scaled width,
        /// which FunnelGeometry uses to size the sides.
        /// </summary>
        private float funnelOpeningWidth;
        private float funnelFitWidth;
        private float funnelSpriteScale;
        /// <summary>
        /// Syringe plunger state for each container. Each slot is null unless that container's
        /// sprite is a syringe, and activeSyringe is the one currently held by its handle.
        /// </summary>
        private SyringeVisual receivingSyringe;
        private SyringeVisual sourceSyringe;
        private SyringeVisual activeSyringe;
        /// <summary>
        /// Handle Y minus pointer Y in syringe-local units, taken when the handle is grabbed, so
        /// the handle keeps its grab offset instead of jumping to the pointer.
        /// </summary>
        private float syringeHandlePointerOffset;
        /// <summary>
        /// Tuning values start at their defaults and are replaced by clamped PlayerPrefs values in
        /// Start.
        /// </summary>
        private float containerImpactThreshold = DefaultContainerImpactThreshold;
        private float containerImpactPitchVariation = DefaultContainerImpactPitchVariation;
        private float containerImpactWeakVolumeMultiplier = ContainerImpactAudioCatalog.DefaultWeakVolumeMultiplier;
        private float containerImpactStrongVolumeMultiplier = ContainerImpactAudioCatalog.DefaultStrongVolumeMultiplier;
        private float containerImpactStrongMinimumVolume = ContainerImpactAudioCatalog.DefaultStrongMinimumVolume;
        private float containerImpactFullVolumeVelocity = ContainerImpactAudioCatalog.DefaultFullVolumeVelocity;
        private float containerImpactMasterVolumeMultiplier = ContainerImpactAudioCatalog.DefaultMasterVolumeMultiplier;
        private float maximumFillAudioSpeed = DefaultMaximumFillAudioSpeed;
        private float fillAudioVolumeMultiplier = 1f;
        private float fillAudioSpeedAtFull = DefaultFillAudioSpeedAtFull;
        private float fillAudioLowPassCutoffAtFull = DefaultFillAudioLowPassCutoffAtFull;
        private float fastDropCollisionChance = DefaultFastDropCollisionChance;
        private float fastDropCollisionSpeedThreshold = DefaultFastDropCollisionSpeed;
        private int maximumConcurrentSplashSounds = DefaultConcurrentSplashSounds;
        private float funnelGapMultiplier = 1f;
        /// <summary>
        /// Rotation state. rotationAngle accumulates without wrapping, rotationPivotPosition is the
        /// fixed pivot in screenRoot space, rotationLastPointerAngle is the pointer's angle around
        /// the pivot last frame, and rotationVerticalSector is floor(angle / 180), used to flip the
        /// pivot side.
        /// </summary>
        private ContainerVisual activeRotationContainer;
        private bool rotatingWithRightMouse;
        private float rotationAngle;
        private Vector2 rotationStartPointer;
        private Vector2 rotationStartCenter;
        private Vector2 rotationPivotPosition;
        private float rotationLastPointerAngle;
        private int rotationVerticalSector;
        private bool rotationTrackingStarted;
        /// <summary>
        /// Set once a commit succeeds; later CommitTransfer calls return without doing anything.
        /// </summary>
        private bool transferCommitted;
        private bool warnedMissingSimulation;
        private readonly bool hasFunnel;
        /// <summary>
        /// Eight points forming four wall segments (pairs 0-1, 2-3, 4-5, 6-7) in screenRoot space.
        /// FunnelGeometry.WriteWallPoints fills them, and the same array is given to the simulation
        /// and to the collision checks.
        /// </summary>
        private Vector2[] funnelWallPoints;
        private bool warnedMissingFunnelOpening;
        /// <summary>
        /// Uniform scale applied to screenRoot so the layout fits the minigame screen. Hand
        /// positions are divided by it to get screenRoot coordinates.
        /// </summary>
        private float fitScale;
        /// <summary>
        /// Per-liquid buffers of length 2 × LiquidTypeBufferLength. Receiving liquids start at
        /// offset 0 and source liquids at offset LiquidTypeBufferLength. targetLiquidAmounts holds
        /// the final game amounts that CommitTransfer builds.
        /// </summary>
        private float[] initialSimulatedLiquidAmounts;
        private float[] finalSimulatedLiquidAmounts;
        private float[] targetLiquidAmounts;
        private float[] unreturnedLiquidByType;
        /// <summary>
        /// Static, so every instance shares it, and it keeps the last positive capacity seen for
        /// the reference sprite. ApplyAreaScale scales containers relative to this capacity.
        /// </summary>
        private static float referenceCapacity = ReferenceCapacity;

        /// <summary>
        /// Range for the strong-impact velocity threshold, in screen units per second, read from
        /// PlayerPrefs.
        /// </summary>
        private const float MinimumContainerImpactThreshold = 1f;
        private const float MaximumContainerImpactThreshold = 1500f;
        private const float DefaultContainerImpactThreshold = 900f;
        private const string ContainerImpactThresholdPref = "realliquidtransfer.containerimpactthreshold";
        private const string ContainerImpactWeakVolumeMultiplierPref = "realliquidtransfer.containerimpactweakvolumemultiplier";
        private const string ContainerImpactStrongVolumeMultiplierPref = "realliquidtransfer.containerimpactstrongvolumemultiplier";
        private const string ContainerImpactStrongMinimumVolumePref = "realliquidtransfer.containerimpactstrongminimumvolume";
        private const string ContainerImpactFullVolumeVelocityPref = "realliquidtransfer.containerimpactfullvolumevelocity";
        private const string ContainerImpactMasterVolumeMultiplierPref = "realliquidtransfer.containerimpactmastervolumemultiplier";
        private const string ContainerImpactPitchVariationPref = "realliquidtransfer.containerimpactpitchvariation";
        private const float DefaultContainerImpactPitchVariation = 10f;
        /// <summary>
        /// Range for the fill rate (inflow amount per second in the window) that maps the fill loop
        /// from silent to full volume.
        /// </summary>
        private const float MinimumFillAudioSpeed = 0f;
        private const float MaximumFillAudioSpeed = 1000f;
        private const float DefaultMaximumFillAudioSpeed = 100f;
        /// <summary>
        /// Length in seconds of the sliding window that turns per-frame inflow into a per-second
        /// rate.
        /// </summary>
        private const float FillAudioWindowDuration = 1f;
        /// <summary>
        /// The fill loop fades out linearly between 95% and 100% full, while its pitch and low-pass
        /// effects ramp over the whole range from empty to full.
        /// </summary>
        private const float FillAudioFadeStartFillPercent = 0.95f;
        private const float FillAudioEffectStartFillPercent = 0f;
        private const string FillAudioAddress = "Liquid.DrippingLoop";
        private const string MinimumFillAudioSpeedPref = "realliquidtransfer.minimumfillaudiospeed";
        private const string MaximumFillAudioSpeedPref = "realliquidtransfer.maximumfillaudiospeed";
        private const string FillAudioVolumeMultiplierPref = "realliquidtransfer.fillaudiovolumemultiplier";
        private const string FillAudioSpeedAtFullPref = "realliquidtransfer.fillaudiospeedatfull";
        private const string FillAudioLowPassCutoffAtFullPref = "realliquidtransfer.fillaudiolowpasscutoffatfull";
        private const string FastDropCollisionChancePref = "realliquidtransfer.fastdropcollisionchance";
        private const string MaximumConcurrentSplashSoundsPref = "realliquidtransfer.maximumconcurrentsplashsounds";
        private const string FastDropCollisionSpeedThresholdPref = "realliquidtransfer.fastdropcollisionspeedthreshold";
        private const int MinimumConcurrentSplashSounds = 1;
        private const int MaximumConcurrentSplashSounds = 16;
        private const float MinimumFastDropCollisionSpeed = 0f;
        private const float MaximumFastDropCollisionSpeed = 3000f;
        private const float DefaultFastDropCollisionSpeed = 700f;
        private const float DefaultFastDropCollisionChance = 0.01f;
        private const float DefaultFillAudioSpeedAtFull = 0.5f;
        private const float MinimumFillAudioSpeedAtFull = 0.1f;
        private const float MaximumFillAudioSpeedAtFull = 1f;
        private const float DefaultFillAudioLowPassCutoff = 22000f;
        private const float DefaultFillAudioLowPassCutoffAtFull = 1200f;
        private const float MinimumFillAudioLowPassCutoff = 10f;
        private const float MaximumFillAudioLowPassCutoff = 22000f;
        private const int DefaultConcurrentSplashSounds = 1;
        /// <summary>
        /// Splash clips are addressed as the prefix followed by a number from 1 to
        /// SplashAudioClipCount.
        /// </summary>
        private const int SplashAudioClipCount = 8;
        private const string SplashAudioAddressPrefix = "Liquid.Splash";
        /// <summary>
        /// Size of the splash source pool; it matches the largest allowed concurrency.
        /// </summary>
        private const int MaximumSplashAudioSources = 16;
        private const float RotationMovementInfluence = 1f;
        private const float TranslationHorizontalInfluence = 1f;
        private const float TranslationVerticalInfluence = 1f;
        /// <summary>
        /// Moves and rotations are split into sub-steps of at most this many screenRoot units (or
        /// degrees), so a fast drag cannot step across a thin wall in one jump.
        /// </summary>
        private const float CollisionStep = 2f;
        /// <summary>
        /// Degrees past a multiple of 180 before the rotation pivot flips sides; the same margin
        /// decides whether a container counts as upright.
        /// </summary>
        private const float PivotSwitchHysteresis = 2f;
        /// <summary>
        /// Distance used to decide that two shapes have separated, which allows another impact
        /// sound to play.
        /// </summary>
        private const float ContainerSeparatedGap = 50f;
        /// <summary>
        /// Syringe limits: the free plunger speed in local units per second, the ejection volume
        /// per second, the intake volume per second, the intake plunger rate per second of
        /// capacity, and the launch speed of ejected drops.
        /// </summary>
        private const float SyringeFreePistonSpeed = 420f;
        private const float SyringeVolumeTransferRate = 24f;
        private const float SyringeIntakeVolumeTransferRate = 25.2f;
        private const float SyringeIntakePistonRate = 20.16f;
        private const float SyringeEjectionSpeed = 1000f;
        private const float SyringeIntakeSourceDistanceMultiplier = 4f;
        /// <summary>
        /// Syringes get 1.2 times the default sprite scale of 4 in CreateContainer.
        /// </summary>
        private const float SyringeContainerScaleMultiplier = 1.2f;
        private const string ReferenceSpriteName = "coffee";
        private const float ReferenceCapacity = 250f;
        private const bool SimulationFrozen = false;
        /// <summary>
        /// Funnel collision half-thickness; it is multiplied by funnelSpriteScale before use.
        /// </summary>
        private const float FunnelOpeningCollisionThreshold = 1f;
        private const float FunnelCollisionThickness = 0.75f;
        /// <summary>
        /// Extra margin around the plunger handle rect when hit-testing a click.
        /// </summary>
        private const float SyringeHandleHitPadding = 8f;
        /// <summary>
        /// Divided by the syringe's Y scale to get a local offset. The offset places the drain
        /// point above the barrel bottom and keeps intake placement below the handle.
        /// </summary>
        private const float HolderCollisionLength = 8.841675f;

        /// <summary>
        /// One frame's inflow into one container, stamped with unscaled time so the window ignores
        /// time scale.
        /// </summary>
        private readonly struct FillRateSample
        {
            internal FillRateSample(int containerIndex, float time, float amount)
            {
                ContainerIndex = containerIndex;
                Time = time;
                Amount = amount;
            }

            internal int ContainerIndex { get; }
            internal float Time { get; }
            internal float Amount { get; }
        }

        /// <summary>
        /// Two-container constructor. It stores both snapshots, replaces null compositions with
        /// empty arrays and sizes drain plans from the live stacks. A "coffee" sprite with positive
        /// capacity on either side updates the shared referenceCapacity, and the source wins when
        /// both match.
        /// </summary>
        internal LiquidTransferMinigame(
            WaterContainerItem receivingGameContainer,
            string firstOriginalContainerSpriteName,
            float firstOriginalContainerCapacity,
            float firstOriginalContainerAmount,
            LiquidProfileEntry[] firstOriginalLiquidComposition,
            WaterContainerItem sourceGameContainer,
            string secondOriginalContainerSpriteName,
            float secondOriginalContainerCapacity,
            float secondOriginalContainerAmount,
            LiquidProfileEntry[] secondOriginalLiquidComposition,
            bool hasFunnel = false)
        {
            this.receivingGameContainer = receivingGameContainer;
            this.sourceGameContainer = sourceGameContainer;
            this.hasFunnel = hasFunnel;
            this.receivingDrainPlan = CreateDrainPlan(receivingGameContainer);
            this.sourceDrainPlan = CreateDrainPlan(sourceGameContainer);
            this.firstOriginalContainerSpriteName = firstOriginalContainerSpriteName;
            this.firstOriginalContainerCapacity = firstOriginalContainerCapacity;
            this.firstOriginalContainerAmount = firstOriginalContainerAmount;
            this.firstOriginalLiquidComposition = firstOriginalLiquidComposition ?? Array.Empty<LiquidProfileEntry>();
            this.secondOriginalContainerSpriteName = secondOriginalContainerSpriteName;
            this.secondOriginalContainerCapacity = secondOriginalContainerCapacity;
            this.secondOriginalContainerAmount = secondOriginalContainerAmount;
            this.secondOriginalLiquidComposition = secondOriginalLiquidComposition ?? Array.Empty<LiquidProfileEntry>();
            // Client identities are captured here, when the minigame opens, so the versions sent
            // at commit are the ones seen at that moment.
            if (MultiplayerTransferBridge.GetRoute() == TransferCommitRoute.Client)
            {
                if (MultiplayerTransferBridge.TryCaptureClientSyncIdentity(receivingGameContainer, out ushort persistentId, out byte version))
                {
                    receivingSyncId = persistentId;
                    receivingSyncVersion = version;
                }
                if (MultiplayerTransferBridge.TryCaptureClientSyncIdentity(sourceGameContainer, out ushort sourcePersistentId, out byte sourceVersion))
                {
                    sourceSyncId = sourcePersistentId;
                    sourceSyncVersion = sourceVersion;
                }
            }
            if (string.Equals(firstOriginalContainerSpriteName, ReferenceSpriteName, StringComparison.OrdinalIgnoreCase)
                && firstOriginalContainerCapacity > 0f)
            {
                referenceCapacity = firstOriginalContainerCapacity;
            }
            if (string.Equals(secondOriginalContainerSpriteName, ReferenceSpriteName, StringComparison.OrdinalIgnoreCase)
                && secondOriginalContainerCapacity > 0f)
            {
                referenceCapacity = secondOriginalContainerCapacity;
            }
        }

        /// <summary>
        /// Drain-only constructor. The source slot gets the same sprite and capacity but zero
        /// amount and no liquids; Start hides it, and CommitTransfer skips it.
        /// </summary>
        internal LiquidTransferMinigame(
            WaterContainerItem container,
            string originalContainerSpriteName,
            float originalContainerCapacity,
            float originalContainerAmount,
            LiquidProfileEntry[] originalLiquidComposition)
        {
            this.receivingGameContainer = container;
            this.sourceGameContainer = null;
            this.receivingDrainPlan = CreateDrainPlan(container);
            this.sourceDrainPlan = CreateDrainPlan(null);
            this.firstOriginalContainerSpriteName = originalContainerSpriteName;
            this.secondOriginalContainerSpriteName = originalContainerSpriteName;
            this.firstOriginalContainerCapacity = originalContainerCapacity;
            this.secondOriginalContainerCapacity = originalContainerCapacity;
            this.firstOriginalContainerAmount = originalContainerAmount;
            this.secondOriginalContainerAmount = 0f;
            this.firstOriginalLiquidComposition = originalLiquidComposition ?? Array.Empty<LiquidProfileEntry>();
            this.secondOriginalLiquidComposition = Array.Empty<LiquidProfileEntry>();
            this.drainOnly = true;
            if (MultiplayerTransferBridge.GetRoute() == TransferCommitRoute.Client
                && MultiplayerTransferBridge.TryCaptureClientSyncIdentity(
                    receivingGameContainer, out ushort persistentId, out byte version))
            {
                receivingSyncId = persistentId;
                receivingSyncVersion = version;
            }
            if (string.Equals(originalContainerSpriteName, ReferenceSpriteName, StringComparison.OrdinalIgnoreCase)
                && originalContainerCapacity > 0f)
            {
                referenceCapacity = originalContainerCapacity;
            }
        }

        public override Minigame.HandSpriteType HandType()
        {
            return Minigame.HandSpriteType.Circle;
        }

        /// <summary>
        /// Tilts the hand in proportion to its X position, for example 0.02 × 250 = 5 when
        /// handPos.x is 250.
        /// </summary>
        public override float HandRotOffset()
        {
            return Minigame.game.handPos.x * 0.02f;
        }

        public override string GuideLocaleString()
        {
            return string.Empty;
        }

        public override bool NeedsItem()
        {
            return false;
        }

        public override bool CanExit()
        {
            return false;
        }

        /// <summary>
        /// Builds everything in a fixed order. Audio and settings come first, then the containers
        /// sized by area, their layout, the funnel, the fit scale and the simulation, which needs
        /// the final transforms and funnel walls. Syringe handles follow because they write into
        /// the simulation, and the enlarged hand comes last.
        /// </summary>
        public override void Start()
        {
            MinigameBase game = Minigame.game;
            screenRoot = new GameObject(
                "RealisticLiquidTransferScreen",
                typeof(RectTransform)).GetComponent<RectTransform>();
            screenRoot.SetParent(game.minigameScreen, false);
            screenRoot.anchorMin = new Vector2(0.5f, 0.5f);
            screenRoot.anchorMax = new Vector2(0.5f, 0.5f);
            screenRoot.pivot = new Vector2(0.5f, 0.5f);
            // The root is centred and given the full screen size. Sibling index 0 puts it behind
            // the screen's other children.
            screenRoot.sizeDelta = game.minigameScreen.rect.size;
            screenRoot.SetSiblingIndex(0);
            game.spawnedMiniGame = screenRoot;
            impactAudioSource = screenRoot.gameObject.AddComponent<AudioSource>();
            impactAudioSource.playOnAwake = false;
            impactAudioSource.loop = false;
            impactAudioSource.spatialBlend = 0f;
            impactAudioSource.volume = 1f;
            impactAudioSource.dopplerLevel = 0f;
            // Only the array is allocated here; OnHighSpeedDropCollision creates the sources on
            // demand.
            splashAudioSources = new AudioSource[MaximumSplashAudioSources];
            GameObject fillAudioObject = new GameObject("LiquidFillAudioSource");
            fillAudioObject.transform.SetParent(screenRoot, false);
            fillAudioSource = fillAudioObject.AddComponent<AudioSource>();
            fillAudioSource.playOnAwake = false;
            fillAudioSource.loop = true;
            fillAudioSource.spatialBlend = 0f;
            fillAudioSource.volume = 0f;
            fillAudioSource.dopplerLevel = 0f;
            fillAudioLowPassFilter = fillAudioObject.AddComponent<AudioLowPassFilter>();
            // The filter starts fully open at 22000 Hz, and UpdateFillAudio lowers it as the
            // active container fills.
            fillAudioLowPassFilter.cutoffFrequency = DefaultFillAudioLowPassCutoff;
            if (LiquidShaderAssets.TryGetAudioClip(FillAudioAddress, out fillAudioClip))
            {
                fillAudioSource.clip = fillAudioClip;
            }
            else
            {
                Debug.LogWarning("[RealisticLiquidTransfer] Fill loop audio 'Liquid.DrippingLoop' is missing from the asset bundle.");
            }
            // Materials choose which impact sounds TryPlayContainerImpact plays for each
            // container.
            receivingContainerMaterial = ContainerMaterialCatalog.GetMaterial(receivingGameContainer);
            sourceContainerMaterial = ContainerMaterialCatalog.GetMaterial(sourceGameContainer);
            // Each tuning value is read with its default and clamped, so a stored threshold of
            // 2000 becomes 1500.
            containerImpactThreshold = Mathf.Clamp(
                PlayerPrefs.GetFloat(
                    ContainerImpactThresholdPref,
                    DefaultContainerImpactThreshold),
                MinimumContainerImpactThreshold,
                MaximumContainerImpactThreshold);
            containerImpactPitchVariation = Mathf.Clamp(
                PlayerPrefs.GetFloat(
                    ContainerImpactPitchVariationPref,
                    DefaultContainerImpactPitchVariation),
                0f,
                ContainerSeparatedGap);
            containerImpactWeakVolumeMultiplier = Mathf.Clamp(
                PlayerPrefs.GetFloat(ContainerImpactWeakVolumeMultiplierPref, ContainerImpactAudioCatalog.DefaultWeakVolumeMultiplier),
                0f,
                2f);
            containerImpactStrongVolumeMultiplier = Mathf.Clamp(
                PlayerPrefs.GetFloat(ContainerImpactStrongVolumeMultiplierPref, ContainerImpactAudioCatalog.DefaultStrongVolumeMultiplier),
                0f,
                2f);
            containerImpactStrongMinimumVolume = Mathf.Clamp01(
                PlayerPrefs.GetFloat(ContainerImpactStrongMinimumVolumePref, ContainerImpactAudioCatalog.DefaultStrongMinimumVolume));
            // The full-volume velocity is kept above the strong threshold: a threshold of 900
            // forces it to at least 901.
            containerImpactFullVolumeVelocity = Mathf.Clamp(
                PlayerPrefs.GetFloat(ContainerImpactFullVolumeVelocityPref, ContainerImpactAudioCatalog.DefaultFullVolumeVelocity),
                containerImpactThreshold + 1f,
                ContainerImpactAudioCatalog.MaximumFullVolumeVelocity);
            containerImpactMasterVolumeMultiplier = Mathf.Clamp(
                PlayerPrefs.GetFloat(ContainerImpactMasterVolumeMultiplierPref, ContainerImpactAudioCatalog.DefaultMasterVolumeMultiplier),
                0f,
                2f);
            // Minimum and maximum fill speeds are kept at least 1 apart, so the InverseLerp in
            // GetFillAudioVolume always has a non-empty range.
            minimumFillAudioSpeed = Mathf.Clamp(
                PlayerPrefs.GetFloat(MinimumFillAudioSpeedPref,
                    MinimumFillAudioSpeed),
                MinimumFillAudioSpeed,
                MaximumFillAudioSpeed - 1f);
            maximumFillAudioSpeed = Mathf.Clamp(
                PlayerPrefs.GetFloat(
                    MaximumFillAudioSpeedPref,
                    DefaultMaximumFillAudioSpeed),
                minimumFillAudioSpeed + 1f,
                MaximumFillAudioSpeed);
            fillAudioVolumeMultiplier = Mathf.Clamp(
                PlayerPrefs.GetFloat(FillAudioVolumeMultiplierPref, 1f),
                0f,
                2f);
            fillAudioSpeedAtFull = Mathf.Clamp(
                PlayerPrefs.GetFloat(FillAudioSpeedAtFullPref, DefaultFillAudioSpeedAtFull),
                MinimumFillAudioSpeedAtFull,
                MaximumFillAudioSpeedAtFull);
            fillAudioLowPassCutoffAtFull = Mathf.Clamp(
                PlayerPrefs.GetFloat(
                    FillAudioLowPassCutoffAtFullPref,
                    DefaultFillAudioLowPassCutoffAtFull),
                MinimumFillAudioLowPassCutoff,
                MaximumFillAudioLowPassCutoff);
            fastDropCollisionChance = Mathf.Clamp01(PlayerPrefs.GetFloat(
                FastDropCollisionChancePref,
                DefaultFastDropCollisionChance));
            maximumConcurrentSplashSounds = Mathf.Clamp(
                PlayerPrefs.GetInt(
                    MaximumConcurrentSplashSoundsPref,
                    DefaultConcurrentSplashSounds),
                MinimumConcurrentSplashSounds,
                MaximumConcurrentSplashSounds);
            fastDropCollisionSpeedThreshold = Mathf.Clamp(
                PlayerPrefs.GetFloat(
                    FastDropCollisionSpeedThresholdPref,
                    DefaultFastDropCollisionSpeed),
                MinimumFastDropCollisionSpeed,
                MaximumFastDropCollisionSpeed);
            overlayRoot = CreateOverlayRoot(game.minigameScreen);
            controlsText = CreateControlsText(overlayRoot);
            // Syringe text is set after the drain-only text and replaces it when either sprite is
            // a syringe.
            if (drainOnly)
            {
                controlsText.text = "Drag the container to pour | Right-click and drag to rotate | Esc: finish";
            }
            if (IsSyringeSprite(firstOriginalContainerSpriteName) || IsSyringeSprite(secondOriginalContainerSpriteName))
            {
                controlsText.text = "Drag the syringe plunger up to draw liquid and down to inject through the needle | Esc: finish";
            }
            // Both containers start at the origin, unrotated, with the default sprite scale; area
            // scaling and layout follow.
            receivingContainer = CreateContainer(
                screenRoot,
                "ReceivingContainer",
                ModSprites.GetContainer(
                    firstOriginalContainerSpriteName,
                    firstOriginalContainerCapacity),
                Vector2.zero,
                0f,
                IsSyringeSprite(firstOriginalContainerSpriteName));
            sourceContainer = CreateContainer(
                screenRoot,
                "SourceContainer",
                ModSprites.GetContainer(
                    secondOriginalContainerSpriteName,
                    secondOriginalContainerCapacity),
                Vector2.zero,
                0f,
                IsSyringeSprite(secondOriginalContainerSpriteName));
            // The reference area is the coffee sprite's enclosed area. Non-syringe containers are
            // rescaled so that area tracks capacity relative to referenceCapacity, while syringes
            // keep the fixed scale from CreateContainer.
            double referenceArea = EstimateSpriteArea(ModSprites.GetContainer(ReferenceSpriteName));
            if (!receivingContainer.IsSyringe)
            {
                ApplyAreaScale(receivingContainer, firstOriginalContainerCapacity, referenceArea, firstOriginalContainerSpriteName);
            }
            if (!sourceContainer.IsSyringe)
            {
                ApplyAreaScale(sourceContainer, secondOriginalContainerCapacity, referenceArea, secondOriginalContainerSpriteName);
            }
            if (drainOnly)
            {
                // Drain-only: the receiving container is placed so its opening sits on
                // screenRoot's origin. The unused source is parked far away and deactivated, but
                // it still exists for the simulation and the collision checks.
                receivingContainer.Transform.anchoredPosition = -LiquidContainerLayout.TransformOpeningPoint(
                    receivingContainer.Transform,
                    receivingContainer.OpeningCenterPoint);
                sourceContainer.Transform.anchoredPosition = Vector2.one * 100000f;
                sourceContainer.Transform.gameObject.SetActive(false);
            }
            else
            {
                LiquidContainerLayout.PositionContainersSideBySide(
                    receivingContainer.Transform,
                    receivingContainer.OpeningCenterPoint,
                    sourceContainer.Transform,
                    sourceContainer.OpeningCenterPoint);
            }

            // The hand's size and aspect are saved before they are changed at the end of Start.
            handImage = game.handTransform.GetComponent<Image>();
            originalHandSize = handImage.rectTransform.sizeDelta;
            originalPreserveAspect = handImage.preserveAspect;
            // Funnel visuals are built before the fit so its drag surface can be included in the
            // fit bounds.
            if (hasFunnel)
            {
                CreateFunnelVisuals();
                UpdateFunnelGeometry();
            }
            if (drainOnly)
            {
                fitScale = LiquidContainerLayout.GetFitScale(
                    game.minigameScreen,
                    screenRoot,
                    new[] { receivingContainer.Transform });
            }
            else if (hasFunnel)
            {
                fitScale = LiquidContainerLayout.GetFitScale(
                    game.minigameScreen,
                    screenRoot,
                    new[] { receivingContainer.Transform, sourceContainer.Transform, funnelDragSurface.rectTransform });
            }
            else
            {
                fitScale = LiquidContainerLayout.GetFitScale(
                    game.minigameScreen,
                    screenRoot,
                    new[] { receivingContainer.Transform, sourceContainer.Transform });
            }
            // The screen scale is applied after the fit is measured, and funnel geometry is
            // recomputed once the scale is set.
            screenRoot.localScale = Vector3.one * fitScale;
            if (hasFunnel)
            {
                UpdateFunnelGeometry();
            }
            // Receiving shape and amounts go in slot 0 and the source in slot 1. funnelWallPoints
            // is null when there is no funnel.
            liquidSimulation = new LiquidSimulation(
                screenRoot,
                receivingContainer.Transform,
                receivingContainer.OutlinePoints,
                receivingContainer.InteriorWalls,
                firstOriginalContainerCapacity,
                sourceContainer.Transform,
                sourceContainer.OutlinePoints,
                sourceContainer.InteriorWalls,
                secondOriginalContainerCapacity,
                firstOriginalContainerAmount,
                secondOriginalContainerAmount,
                firstOriginalLiquidComposition,
                secondOriginalLiquidComposition,
                1.85f,
                false,
                funnelWallPoints,
                FunnelOpeningCollisionThreshold,
                FunnelOpeningCollisionThreshold);
            liquidSimulation.SetHighSpeedCollisionThreshold(fastDropCollisionSpeedThreshold);
            liquidSimulation.HighSpeedDropCollisionDetected += OnHighSpeedDropCollision;
            // Funnel sides are moved to the end of the sibling list so they draw above everything
            // created under screenRoot before them.
            if (leftFunnelSide != null)
            {
                leftFunnelSide.transform.SetAsLastSibling();
                rightFunnelSide.transform.SetAsLastSibling();
            }
            // Two liquid blocks, one per container, each LiquidTypeBufferLength long.
            int stride = liquidSimulation.LiquidTypeBufferLength * 2;
            initialSimulatedLiquidAmounts = new float[stride];
            finalSimulatedLiquidAmounts = new float[stride];
            targetLiquidAmounts = new float[stride];
            if (receivingContainer.IsSyringe)
            {
                receivingSyringe = CreateSyringeVisual(
                    receivingContainer,
                    0,
                    firstOriginalContainerCapacity);
            }
            if (sourceContainer.IsSyringe)
            {
                sourceSyringe = CreateSyringeVisual(
                    sourceContainer,
                    1,
                    secondOriginalContainerCapacity);
            }
            // Must run after the simulation exists, because it sets piston positions in it.
            InitializeSyringeHandlePositions();
            liquidSimulation.ConfigureForMinigame(SimulationFrozen);
            // Seeds the previous inflow totals, so the first Update does not count inflow from
            // before the first tick as new.
            liquidSimulation.GetContainerInflowTotals(lastContainerInflowTotals);
            handImage.preserveAspect = true;
            // For example, a 64-unit hand at fitScale 0.5 becomes 64 × 0.85 × 0.5 = 27.2 units.
            handImage.rectTransform.sizeDelta = originalHandSize * (HandScale * fitScale);
            handAlphaGradient = handImage.gameObject.AddComponent<HandAlphaGradient>();
        }

        /// <summary>
        /// Stretches over the whole parent with zero offsets and is made the last sibling, so the
        /// text draws on top of the minigame.
        /// </summary>
        private static RectTransform CreateOverlayRoot(RectTransform parent)
        {
            RectTransform overlay = new GameObject(
                "RealisticLiquidTransferOverlay",
                typeof(RectTransform)).GetComponent<RectTransform>();
            overlay.SetParent(parent, false);
            overlay.anchorMin = Vector2.zero;
            overlay.anchorMax = Vector2.one;
            overlay.pivot = new Vector2(0.5f, 0.5f);
            overlay.anchoredPosition = Vector2.zero;
            overlay.sizeDelta = Vector2.zero;
            overlay.SetAsLastSibling();
            return overlay;
        }

        /// <summary>
        /// Bottom-centred label 20 units up, as wide as the parent minus 80. It ignores raycasts so
        /// clicks pass through to the containers.
        /// </summary>
        private static Text CreateControlsText(RectTransform parent)
        {
            GameObject gameObject = new GameObject(
                "LiquidTransferControls",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Text));
            Text text = gameObject.GetComponent<Text>();
            RectTransform rectTransform = text.rectTransform;
            rectTransform.SetParent(parent, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0f);
            rectTransform.anchorMax = new Vector2(0.5f, 0f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = new Vector2(0f, 20f);
            rectTransform.sizeDelta = new Vector2(parent.rect.width - 80f, 32f);
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 16;
            text.alignment = TextAnchor.MiddleCenter;
            text.text = "Drag containers and funnel to pour | Right-click and drag to rotate | Esc: finish";
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Runs each frame. A new left click clears all grabs and picks one target, in priority
        /// order funnel, syringe body, syringe handle, container; a right click starts rotation.
        /// Then at most one of rotate, funnel move, plunger move or container drag runs, followed
        /// by syringe intake, the simulation tick and fill audio.
        /// </summary>
        public override void Update(List<RaycastResult> uiCasts)
        {
            if (liquidSimulation == null)
            {
                LogMissingSimulation();
                return;
            }
            MinigameBase game = Minigame.game;
            // Pointer in screenRoot coordinates, which all hit tests and moves use.
            Vector2 pointerPosition = game.handPos / fitScale;
            if (game.handStartedClicking)
            {
                heldContainer = null;
                heldVisual = null;
                activeSyringe = null;
                activeRotationContainer = null;
                rotatingWithRightMouse = false;
                if (GetFunnelUnderPointer(uiCasts, pointerPosition))
                {
                    StartDraggingFunnel(pointerPosition);
                }
                else
                {
                    draggingFunnel = false;
                    // A syringe body is tested before its handle, so a click on the barrel drags
                    // the syringe instead of the plunger.
                    ContainerVisual draggedContainer = GetSyringeBodyUnderPointer(pointerPosition);
                    if (draggedContainer != null)
                    {
                        StartDragging(draggedContainer, game.handPos);
                    }
                    else
                    {
                        activeSyringe = GetSyringeHandleUnderPointer(pointerPosition);
                        if (activeSyringe != null)
                        {
                            Vector2 pointerLocal = ToContainerLocalPoint(
                                activeSyringe.Container,
                                pointerPosition);
                            // Handle offset taken at grab, so UpdateSyringePlunger keeps the same
                            // gap between pointer and handle.
                            syringeHandlePointerOffset =
                                activeSyringe.HandleTransform.anchoredPosition.y
                                - pointerLocal.y;
                        }
                        else
                        {
                            // General containers are tried last, and GetContainerUnderPointer
                            // skips syringes.
                            draggedContainer = GetContainerUnderPointer(uiCasts);
                        }
                        if (draggedContainer != null)
                        {
                            StartDragging(draggedContainer, game.handPos);
                        }
                    }
                }
            }
            // A right click cancels any left drag, and the flag stops a left release from ending
            // the rotation.
            if (Input.GetMouseButtonDown(1))
            {
                ContainerVisual rotatedContainer = GetSyringeBodyUnderPointer(pointerPosition)
                    ?? GetContainerUnderPointer(uiCasts);
                if (rotatedContainer != null)
                {
                    heldContainer = null;
                    heldVisual = null;
                    StartRotating(rotatedContainer, game.handPos);
                    rotatingWithRightMouse = true;
                }
            }
            if (Input.GetMouseButtonUp(1) && rotatingWithRightMouse)
            {
                activeRotationContainer = null;
                rotatingWithRightMouse = false;
            }
            // A left release ends every grab unless the rotation is right-mouse driven. It also
            // drops any ejection and intake credit on the held syringe.
            if (game.handStoppedClicking && !rotatingWithRightMouse)
            {
                heldContainer = null;
                heldVisual = null;
                draggingFunnel = false;
                if (activeSyringe != null)
                {
                    activeSyringe.EjectionVolumeCredit = 0f;
                    activeSyringe.IntakeVolumeCredit = 0f;
                }
                activeSyringe = null;
                activeRotationContainer = null;
            }
            // Only one action runs per frame, with rotation first, then funnel, plunger, and
            // container drag.
            if (activeRotationContainer != null && rotatingWithRightMouse && Input.GetMouseButton(1))
            {
                RotateContainer(game.handPos);
            }
            else if (draggingFunnel && game.handClicking)
            {
                MoveFunnel(pointerPosition + funnelPointerOffset - funnelBaseCenter);
            }
            else if (activeSyringe != null && game.handClicking)
            {
                UpdateSyringePlunger(activeSyringe, pointerPosition);
            }
            else if (heldContainer && game.handClicking)
            {
                // The target is computed by assigning it to the transform, reading it back and
                // restoring the old position. MoveContainer then sweeps from the old position so a
                // collision stops the container early.
                Vector2 current = heldContainer.anchoredPosition;
                heldContainer.anchoredPosition =
                    game.handPos / fitScale + heldOffset;
                Vector2 target = heldContainer.anchoredPosition;
                heldContainer.anchoredPosition = current;
                MoveContainer(heldVisual, target);
            }
            // Intake queues are served every frame, so requests queued by raising the plunger keep
            // drawing liquid after the mouse is released.
            UpdateSyringeIntakeQueues();
            if (hasFunnel)
            {
                UpdateFunnelGeometry();
            }
            // Uses unscaled time so the simulation runs even while the game's time scale is zero.
            liquidSimulation.Tick(Time.unscaledDeltaTime, SimulationFrozen, pointerPosition);
            liquidSimulation.GetContainerLiquidAmounts(currentContainerLiquidAmounts);
            liquidSimulation.GetContainerInflowTotals(currentContainerInflowTotals);
            // Inflow is read after the tick and copied into the previous totals only after
            // UpdateFillAudio, which needs both the old and new values.
            UpdateFillAudio(Time.unscaledTime, currentContainerInflowTotals);
            Array.Copy(currentContainerInflowTotals, lastContainerInflowTotals, currentContainerInflowTotals.Length);
        }

        /// <summary>
        /// Turns per-frame inflow into a one-second sliding total per container and sets the loop's
        /// volume, pitch and low-pass cutoff from the louder container. For example, 30 units
        /// arriving over the last second with limits 0 and 100 gives a window of 30 and a base
        /// volume of 0.3.
        /// </summary>
        private void UpdateFillAudio(float currentTime, float[] inflowTotals)
        {
            int containerIndex;
            for (containerIndex = 0; containerIndex < currentContainerLiquidAmounts.Length; containerIndex++)
            {
                float amount = inflowTotals[containerIndex] - lastContainerInflowTotals[containerIndex];
                // Inflow below 0.001 per frame is ignored as simulation noise.
                if (amount > 0.001f)
                {
                    fillRateSamples.Add(new FillRateSample(containerIndex, currentTime, amount));
                    fillRateWindowAmounts[containerIndex] += amount;
                }
            }
            float cutoffTime = currentTime - FillAudioWindowDuration;
            // Samples are appended in time order, so expired ones are always at the front.
            while (fillRateSamples.Count > 0 && fillRateSamples[0].Time < cutoffTime)
            {
                FillRateSample expired = fillRateSamples[0];
                fillRateWindowAmounts[expired.ContainerIndex] -= expired.Amount;
                fillRateSamples.RemoveAt(0);
            }
            // Subtracting expired samples can leave tiny negative sums from float error; they are
            // clamped to zero.
            for (int index = 0; index < fillRateWindowAmounts.Length; index++)
            {
                fillRateWindowAmounts[index] = Mathf.Max(0f, fillRateWindowAmounts[index]);
            }
            // Without a clip or source, only the window bookkeeping runs.
            if (fillAudioSource == null || fillAudioClip == null)
            {
                return;
            }
            float targetVolume = Mathf.Max(
                GetFillAudioVolume(0),
                GetFillAudioVolume(1));
            fillAudioSource.volume = targetVolume;
            if (targetVolume > 0f)
            {
                if (!fillAudioSource.isPlaying)
                {
                    fillAudioSource.Play();
                }
                // Pitch and cutoff follow the fill level. At effect progress 0.5 with speedAtFull
                // 0.5, pitch is 0.75 and the cutoff is halfway from 22000 to the full-level
                // cutoff.
                float effectProgress = GetFillAudioEffectProgress();
                fillAudioSource.pitch = Mathf.Lerp(
                    1f,
                    fillAudioSpeedAtFull,
                    effectProgress);
                fillAudioLowPassFilter.cutoffFrequency = Mathf.Lerp(
                    DefaultFillAudioLowPassCutoff,
                    fillAudioLowPassCutoffAtFull,
                    effectProgress);
            }
            else if (fillAudioSource.isPlaying)
            {
                // When the loop stops, pitch and cutoff are reset so the next start begins
                // unfiltered.
                fillAudioSource.Stop();
                fillAudioSource.pitch = 1f;
                fillAudioLowPassFilter.cutoffFrequency =
                    DefaultFillAudioLowPassCutoff;
            }
        }

        /// <summary>
        /// Handles the simulation's high-speed drop event. It applies a random chance, takes the
        /// first idle or unused slot within the concurrency limit, and plays a random splash clip
        /// with volume scaled by speed.
        /// </summary>
        private void OnHighSpeedDropCollision(float speed)
        {
            // A chance of 0 never plays, a chance of 1 or more always plays, and otherwise the
            // splash needs Random.value below the chance; 0.01 passes about once in 100 events.
            if (fastDropCollisionChance <= 0f
                || (fastDropCollisionChance < 1f
                    && UnityEngine.Random.value >= fastDropCollisionChance))
            {
                return;
            }

            AudioSource freeAudioSource = null;
            // When every allowed slot is busy, this splash is skipped rather than cutting off one
            // that is playing.
            for (int index = 0; index < maximumConcurrentSplashSounds; index++)
            {
                AudioSource candidate = splashAudioSources[index];
                if (candidate == null || !candidate.isPlaying)
                {
                    if (candidate == null)
                    {
                        GameObject audioObject = new GameObject(
                            $"LiquidSplashAudioSource{index + 1}");
                        audioObject.transform.SetParent(screenRoot, false);
                        candidate = audioObject.AddComponent<AudioSource>();
                        candidate.playOnAwake = false;
                        candidate.loop = false;
                        candidate.spatialBlend = 0f;
                        candidate.dopplerLevel = 0f;
                        splashAudioSources[index] = candidate;
                    }
                    freeAudioSource = candidate;
                    break;
                }
            }
            if (freeAudioSource == null)
            {
                return;
            }
            // The int overload of Random.Range excludes its maximum, so clipNumber runs from 1 to
            // 8.
            int clipNumber = UnityEngine.Random.Range(1, SplashAudioClipCount + 1);
            string clipAddress = $"{SplashAudioAddressPrefix}{clipNumber}";
            if (!LiquidShaderAssets.TryGetAudioClip(
                    clipAddress,
                    out AudioClip clip))
            {
                // A missing clip is reported only once per minigame.
                if (!warnedMissingSplashAudio)
                {
                    warnedMissingSplashAudio = true;
                    Debug.LogWarning($"[RealisticLiquidTransfer] Splash audio '{clipAddress}' is missing from the asset bundle.");
                }
                return;
            }
            // Speed maps to volume against twice the threshold. With a threshold of 700, a drop at
            // 1050 plays at 1050 / 1400 = 0.75.
            float maximumSpeed = fastDropCollisionSpeedThreshold > 0f
                ? fastDropCollisionSpeedThreshold * 2f
                : MaximumFastDropCollisionSpeed;
            float volume = Mathf.Clamp01(speed / maximumSpeed);
            freeAudioSource.clip = clip;
            freeAudioSource.volume = volume;
            freeAudioSource.Play();
        }

        /// <summary>
        /// Stops any splash sources at indices at or above the current concurrency limit.
        /// </summary>
        private void StopExcessSplashSounds()
        {
            if (splashAudioSources == null)
            {
                return;
            }
            for (int index = maximumConcurrentSplashSounds;
                index < splashAudioSources.Length;
                index++)
            {
                if (splashAudioSources[index] != null)
                {
                    splashAudioSources[index].Stop();
                }
            }
        }

        /// <summary>
        /// Picks the container whose fill volume is strictly loudest, so index 0 wins a tie, and
        /// returns its fill fraction clamped to 0..1. For example, 120 of 250 gives 0.48. Returns 0
        /// when neither container is audible.
        /// </summary>
        private float GetFillAudioEffectProgress()
        {
            int activeContainerIndex = -1;
            float strongestVolume = 0f;
            for (int index = 0; index < fillRateWindowAmounts.Length; index++)
            {
                float volume = GetFillAudioVolume(index);
                if (volume <= strongestVolume)
                {
                    continue;
                }
                activeContainerIndex = index;
                strongestVolume = volume;
            }
            if (activeContainerIndex < 0)
            {
                return 0f;
            }
            float capacity = activeContainerIndex == 0
                ? firstOriginalContainerCapacity
                : secondOriginalContainerCapacity;
            float currentFillAmount = capacity <= 0f
                ? 0f
                : currentContainerLiquidAmounts[activeContainerIndex] / capacity;
            return Mathf.InverseLerp(
                FillAudioEffectStartFillPercent,
                1f,
                currentFillAmount
            );
        }

        /// <summary>
        /// Volume is the windowed rate mapped between the minimum and maximum speed, times the
        /// multiplier, then faded near full. With a rate of 50, limits 0 and 100, and a container
        /// 97% full, this gives 0.5 × (1 − 0.4) = 0.3.
        /// </summary>
        private float GetFillAudioVolume(int containerIndex)
        {
            // A rate at or below the minimum, or a mini barrel, is silent.
            if (fillRateWindowAmounts[containerIndex] <= minimumFillAudioSpeed
                || IsMiniBarrelContainer(containerIndex))
            {
                return 0f;
            }
            float capacity = containerIndex == 0
                ? firstOriginalContainerCapacity
                : secondOriginalContainerCapacity;
            if (capacity <= 0f)
            {
                return 0f;
            }
            float fillPercent = Mathf.Clamp01(
                currentContainerLiquidAmounts[containerIndex] / capacity
            );
            float fadeInMultiplier = 1f - Mathf.InverseLerp(
                FillAudioFadeStartFillPercent,
                1f,
                fillPercent
            );
            // Keeps the range at least 1 wide even if the fields were set out of order.
            float maximumSpeed = Mathf.Max(
                maximumFillAudioSpeed,
                minimumFillAudioSpeed + 1f
            );
            float baseVolume = Mathf.InverseLerp(
                minimumFillAudioSpeed,
                maximumSpeed,
                fillRateWindowAmounts[containerIndex]
            );
            return Mathf.Clamp01(baseVolume * fillAudioVolumeMultiplier)
                * fadeInMultiplier;
        }

        /// <summary>
        /// Matches the game item's id case-insensitively; a missing container or item counts as not
        /// a mini barrel.
        /// </summary>
        private bool IsMiniBarrelContainer(int containerIndex)
        {
            WaterContainerItem container = containerIndex == 0
                ? receivingGameContainer
                : sourceGameContainer;
            return container != null
                && container.TryGetComponent(out Item item)
                && string.Equals(item.id, "minibarrel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the nearly invisible drag surface, two side images from the same funnel sprite,
        /// and four debug lines. funnelFitWidth is the receiving container's width at its current
        /// scale, taken before screen fitting.
        /// </summary>
        private void CreateFunnelVisuals()
        {
            Sprite sprite = FunnelItem.TransferSprite;
            funnelFitWidth = receivingContainer.Transform.rect.width * Mathf.Abs(receivingContainer.Transform.localScale.x);
            funnelDragSurface = CreateFunnelDragSurface();
            leftFunnelSide = CreateFunnelSide("FunnelLeftSide", sprite);
            rightFunnelSide = CreateFunnelSide("FunnelRightSide", sprite);
            funnelWallPoints = new Vector2[FunnelGeometry.WallPointCount];
            funnelDebugLines = new Image[4];
            for (int index = 0; index < funnelDebugLines.Length; index++)
            {
                funnelDebugLines[index] = CreateFunnelDebugLine(index);
            }
        }

        /// <summary>
        /// Each side starts at the sprite's native size. It accepts raycasts so a click on it
        /// counts in GetFunnelUnderPointer.
        /// </summary>
        private Image CreateFunnelSide(string name, Sprite sprite)
        {
            Image image = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
            RectTransform rectTransform = image.rectTransform;
            rectTransform.SetParent(screenRoot, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = sprite.rect.size;
            image.sprite = sprite;
            image.preserveAspect = false;
            image.raycastTarget = true;
            return image;
        }

        /// <summary>
        /// Alpha 0.01 keeps the surface practically invisible while it still receives raycasts. As
        /// the first sibling it sits behind the containers.
        /// </summary>
        private Image CreateFunnelDragSurface()
        {
            Image image = new GameObject("FunnelDragSurface", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
            RectTransform rectTransform = image.rectTransform;
            rectTransform.SetParent(screenRoot, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            image.color = new Color(0f, 0f, 0f, 0.01f);
            image.raycastTarget = true;
            rectTransform.SetAsFirstSibling();
            return image;
        }

        /// <summary>
        /// A blue 1×2 placeholder that ignores raycasts; UpdateFunnelDebugLines resizes and rotates
        /// it onto one wall segment.
        /// </summary>
        private Image CreateFunnelDebugLine(int index)
        {
            Image line = new GameObject(
                $"FunnelHitboxDebug{index}",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image)).GetComponent<Image>();
            RectTransform rectTransform = line.rectTransform;
            rectTransform.SetParent(screenRoot, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = new Vector2(1f, 2f);
            line.color = Color.blue;
            line.raycastTarget = false;
            return line;
        }

        /// <summary>
        /// On the first call, derives the funnel's base center and opening width from the receiving
        /// container's opening, positions the sides, moves the base to
        /// FunnelGeometry.GetInitialCenter and positions them again. Every call then rewrites the
        /// wall points and syncs the debug lines and drag surface, so it must run after any change
        /// to funnelPositionOffset.
        /// </summary>
        private void UpdateFunnelGeometry()
        {
            bool wasUninitialized = !funnelPositionInitialized;
            if (!receivingContainer.HasOpening && !warnedMissingFunnelOpening)
            {
                warnedMissingFunnelOpening = true;
            }
            if (!funnelPositionInitialized)
            {
                // Without a detected opening, the fallback is the top centre of the rect, spanning
                // 0.375 of the width to each side, which is 75% in total.
                Vector2 receiverCenter = receivingContainer.HasOpening
                    ? receivingContainer.OpeningCenterPoint
                    : new Vector2(0f, receivingContainer.Transform.rect.height * 0.5f);
                Vector2 leftTop = receivingContainer.HasOpening
                    ? receivingContainer.LeftOpeningPoint
                    : receiverCenter - new Vector2(receivingContainer.Transform.rect.width * 0.375f, 0f);
                Vector2 rightTop = receivingContainer.HasOpening
                    ? receivingContainer.RightOpeningPoint
                    : receiverCenter + new Vector2(receivingContainer.Transform.rect.width * 0.375f, 0f);
                // Opening points go through world space into screenRoot space, so the container's
                // scale and rotation are included.
                Vector3 worldCenter = receivingContainer.Transform.TransformPoint(receiverCenter);
                Vector3 worldLeft = receivingContainer.Transform.TransformPoint(leftTop);
                Vector3 worldRight = receivingContainer.Transform.TransformPoint(rightTop);
                funnelBaseCenter = screenRoot.InverseTransformPoint(worldCenter);
                funnelOpeningWidth = Vector2.Distance(
                    screenRoot.InverseTransformPoint(worldLeft),
                    screenRoot.InverseTransformPoint(worldRight));
                funnelPositionOffset = Vector2.zero;
                funnelPositionInitialized = true;
            }
            // The sides are spaced at 84% of the opening width; an opening of 100 gives a visible
            // gap of 84 when the multiplier is 1.
            float visibleGap = funnelOpeningWidth * 0.84f * funnelGapMultiplier;
            funnelSpriteScale = FunnelGeometry.PositionSides(
                leftFunnelSide.rectTransform,
                rightFunnelSide.rectTransform,
                FunnelItem.TransferSprite.rect.size,
                funnelBaseCenter + funnelPositionOffset,
                funnelFitWidth,
                visibleGap);
            // After the first placement gives the sprite scale, the initial center is recomputed
            // with that scale and the sides are placed again.
            if (wasUninitialized)
            {
                funnelBaseCenter = FunnelGeometry.GetInitialCenter(
                    screenRoot,
                    receivingContainer.Transform,
                    FunnelItem.TransferSprite.rect.size,
                    funnelSpriteScale,
                    visibleGap,
                    40f);
                funnelSpriteScale = FunnelGeometry.PositionSides(
                    leftFunnelSide.rectTransform,
                    rightFunnelSide.rectTransform,
                    FunnelItem.TransferSprite.rect.size,
                    funnelBaseCenter,
                    funnelFitWidth,
                    visibleGap);
            }
            FunnelGeometry.WriteWallPoints(
                screenRoot,
                leftFunnelSide.rectTransform,
                rightFunnelSide.rectTransform,
                FunnelItem.TransferSprite.rect.size,
                funnelWallPoints);
            UpdateFunnelDebugLines();
            UpdateFunnelDragSurface();
        }

        /// <summary>
        /// The drag surface sits between the two sides and spans their center distance plus one
        /// scaled sprite width, so it covers both sides and the gap.
        /// </summary>
        private void UpdateFunnelDragSurface()
        {
            Vector2 leftPosition = leftFunnelSide.rectTransform.anchoredPosition;
            Vector2 rightPosition = rightFunnelSide.rectTransform.anchoredPosition;
            funnelDragSurface.rectTransform.anchoredPosition =
                (leftPosition + rightPosition) * 0.5f;
            funnelDragSurface.rectTransform.sizeDelta = new Vector2(
                Mathf.Abs(rightPosition.x - leftPosition.x)
                + FunnelItem.TransferSprite.rect.width * funnelSpriteScale,
                FunnelItem.TransferSprite.rect.height * funnelSpriteScale);
        }

        /// <summary>
        /// Each debug line sits at its segment's midpoint, is as long as the segment, is rotated to
        /// the segment's angle, and is as thick as the full collision width (twice the
        /// half-thickness).
        /// </summary>
        private void UpdateFunnelDebugLines()
        {
            for (int index = 0; index < funnelDebugLines.Length; index++)
            {
                Vector2 firstPoint = funnelWallPoints[index * 2];
                Vector2 secondPoint = funnelWallPoints[index * 2 + 1];
                Vector2 delta = secondPoint - firstPoint;
                RectTransform rectTransform = funnelDebugLines[index].rectTransform;
                rectTransform.anchoredPosition = (firstPoint + secondPoint) * 0.5f;
                rectTransform.sizeDelta = new Vector2(
                    delta.magnitude,
                    FunnelCollisionThickness * funnelSpriteScale * 2f);
                rectTransform.localRotation = Quaternion.Euler(
                    0f,
                    0f,
                    Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Adds the plunger handle as a child of the syringe, with a bottom-centre pivot at the
        /// fluid bottom. It ignores raycasts; IsPointerOnSyringeHandle does the hit testing.
        /// </summary>
        private SyringeVisual CreateSyringeVisual(
            ContainerVisual container,
            int containerIndex,
            float capacity)
        {
            Sprite handleSprite = ModSprites.GetContainer("syringehandle");
            Image handleImage = new GameObject(
                "SyringeHandle",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image)).GetComponent<Image>();
            RectTransform handleTransform = handleImage.rectTransform;
            handleTransform.SetParent(container.Transform, false);
            handleTransform.anchorMin = new Vector2(0.5f, 0.5f);
            handleTransform.anchorMax = new Vector2(0.5f, 0.5f);
            handleTransform.pivot = new Vector2(0.5f, 0f);
            handleTransform.anchoredPosition = new Vector2(
                0f,
                container.Geometry.FluidBottom.y);
            handleTransform.sizeDelta = handleSprite.rect.size;
            handleImage.sprite = handleSprite;
            handleImage.preserveAspect = false;
            handleImage.raycastTarget = false;
            handleTransform.SetAsLastSibling();
            return new SyringeVisual(
                container,
                containerIndex,
                capacity,
                handleTransform);
        }

        private void InitializeSyringeHandlePositions()
        {
            InitializeSyringeHandlePosition(
                receivingSyringe,
                firstOriginalContainerAmount);
            InitializeSyringeHandlePosition(
                sourceSyringe,
                secondOriginalContainerAmount);
        }

        /// <summary>
        /// Places the handle at the starting fill level and seeds LastRequestedAmount, so the first
        /// drag measures change from here. With capacity 10 and amount 4, the handle sits 40% of
        /// the way from FluidBottom to FluidTop.
        /// </summary>
        private void InitializeSyringeHandlePosition(
            SyringeVisual syringe,
            float amount)
        {
            if (syringe == null)
            {
                return;
            }

            amount = Mathf.Clamp(amount, 0f, syringe.Capacity);
            syringe.LastRequestedAmount = amount;
            float fillPercent = syringe.Capacity <= 0f
                ? 0f
                : Mathf.Clamp01(amount / syringe.Capacity);
            syringe.HandleTransform.anchoredPosition = new Vector2(
                0f,
                Mathf.Lerp(
                    syringe.Container.Geometry.FluidBottom.y,
                    syringe.Container.Geometry.FluidTop.y,
                    fillPercent));
            liquidSimulation.SetSyringePistonPosition(
                syringe.ContainerIndex,
                syringe.HandleTransform.anchoredPosition.y);
        }

        private SyringeVisual GetSyringeHandleUnderPointer(Vector2 pointerPosition)
        {
            if (IsPointerOnSyringeHandle(receivingSyringe, pointerPosition))
            {
                return receivingSyringe;
            }
            return IsPointerOnSyringeHandle(sourceSyringe, pointerPosition)
                ? sourceSyringe
                : null;
        }

        /// <summary>
        /// Hit-tests the handle in syringe-local space. Only points above the top of the body
        /// hitbox count, so the barrel and the handle never compete for one click.
        /// </summary>
        private bool IsPointerOnSyringeHandle(
            SyringeVisual syringe,
            Vector2 pointerPosition)
        {
            if (syringe == null)
            {
                return false;
            }
            Vector2 pointerLocal = ToContainerLocalPoint(
                syringe.Container,
                pointerPosition);
            if (pointerLocal.y <= syringe.Container.Geometry.BodyHitbox.yMax)
            {
                return false;
            }
            // The handle rect is relative to its pivot, so the point is first shifted by the
            // handle's anchored position, and the rect is then widened by SyringeHandleHitPadding
            // on every side.
            Vector2 handlePoint = pointerLocal
                - syringe.HandleTransform.anchoredPosition;
            Rect hitbox = syringe.HandleTransform.rect;
            hitbox.xMin -= SyringeHandleHitPadding;
            hitbox.xMax += SyringeHandleHitPadding;
            hitbox.yMin -= SyringeHandleHitPadding;
            hitbox.yMax += SyringeHandleHitPadding;
            return hitbox.Contains(handlePoint);
        }

        /// <summary>
        /// Inverse of ToRootPoint: removes the position, then the rotation, then the per-axis
        /// scale. A container at (100,0) with scale 4 and no rotation maps the root point (140,20)
        /// to local (10,5).
        /// </summary>
        private Vector2 ToContainerLocalPoint(
            ContainerVisual container,
            Vector2 rootPoint)
        {
            Vector3 unrotatedOffset =
                Quaternion.Inverse(container.Transform.localRotation)
                * (rootPoint - container.Transform.anchoredPosition);
            Vector3 localScale = container.Transform.localScale;
            return new Vector2(
                unrotatedOffset.x / localScale.x,
                unrotatedOffset.y / localScale.y);
        }

        /// <summary>
        /// Applies local scale, then rotation, then position, which turns syringe-local points such
        /// as the needle tip into screenRoot coordinates.
        /// </summary>
        private Vector2 ToRootPoint(
            ContainerVisual container,
            Vector2 localPoint)
        {
            Vector3 rotatedOffset =
                container.Transform.localRotation
                * Vector3.Scale(localPoint, container.Transform.localScale);
            return container.Transform.anchoredPosition
                + new Vector2(rotatedOffset.x, rotatedOffset.y);
        }

        /// <summary>
        /// Moves the handle toward the pointer at a limited speed, passes the piston position to
        /// the simulation and turns the handle height into a requested amount. Raising queues
        /// intake for UpdateSyringeIntakeQueue, lowering cancels pending intake and ejects drops
        /// through the needle according to ejection credit, and reaching the bottom ejects
        /// everything that is left.
        /// </summary>
        private void UpdateSyringePlunger(
            SyringeVisual syringe,
            Vector2 pointerPosition)
        {
            SyringeGeometry geometry = syringe.Container.Geometry;
            float requestedY = Mathf.Clamp(
                ToContainerLocalPoint(syringe.Container, pointerPosition).y
                    + syringeHandlePointerOffset,
                geometry.FluidBottom.y,
                geometry.FluidTop.y);
            float currentHandleY = syringe.HandleTransform.anchoredPosition.y;
            // The other container receives ejected drops; drain-only mode has none, so -1 is used.
            int receivingContainerIndex = drainOnly
                ? -1
                : 1 - syringe.ContainerIndex;
            Vector2 needlePoint = ToRootPoint(
                syringe.Container,
                geometry.NeedlePoint);
            // Local offset above the fluid bottom for the drain point. At a Y scale of 4.8 it is
            // 8.841675 / 4.8 ≈ 1.84.
            float drainHalfGap = HolderCollisionLength
                / Mathf.Max(
                    Mathf.Abs(syringe.Container.Transform.localScale.y),
                    0.0001f);
            Vector2 drainPoint = ToRootPoint(
                syringe.Container,
                new Vector2(0f, geometry.FluidBottom.y + drainHalfGap));
            // Ejection credit only grows while the simulation has a drop within 17.68335 of the
            // drain point.
            bool hasLiquidAtBottom = liquidSimulation.HasContainerDropNear(
                syringe.ContainerIndex,
                drainPoint,
                17.68335f);
            // The frame time is clamped to 0..0.1 and then capped at 1/30, so a long frame cannot
            // move the plunger or grant credit in one large jump.
            float frameSeconds = Mathf.Min(
                Mathf.Clamp(Time.unscaledDeltaTime, 0f, MinimumFillAudioSpeedAtFull),
                1f / 30f);
            float nextHandleY;
            // Going down is limited to 24 units of capacity per second. The fluid span is 75 local
            // units, so a 10 ml syringe gives 7.5 × 24 = 180 units per second, which is 3 units in
            // a 1/60 s frame.
            if (requestedY < currentHandleY)
            {
                float pistonSpeed = SyringeFreePistonSpeed;
                if (syringe.Capacity > 0f)
                {
                    float fluidPixelsPerLocalMilliliter =
                        (geometry.FluidTop.y - geometry.FluidBottom.y)
                        / syringe.Capacity;
                    pistonSpeed = Mathf.Min(
                        pistonSpeed,
                        fluidPixelsPerLocalMilliliter
                            * SyringeVolumeTransferRate);
                }
                float pistonMovementLimit = pistonSpeed * frameSeconds;
                nextHandleY = Mathf.Max(
                    requestedY,
                    currentHandleY - pistonMovementLimit);
            }
            else if (requestedY > currentHandleY)
            {
                float pistonSpeed = SyringeFreePistonSpeed;
                if (syringe.Capacity > 0f)
                {
                    float fluidPixelsPerLocalMilliliter =
                        (geometry.FluidTop.y - geometry.FluidBottom.y)
                        / syringe.Capacity;
                    pistonSpeed = Mathf.Min(
                        pistonSpeed,
                        fluidPixelsPerLocalMilliliter
                            * SyringeIntakePistonRate);
                }
                float pistonMovementLimit = pistonSpeed * frameSeconds;
                nextHandleY = Mathf.Min(
                    requestedY,
                    currentHandleY + pistonMovementLimit);
            }
            else
            {
                nextHandleY = currentHandleY;
            }
            syringe.HandleTransform.anchoredPosition = new Vector2(0f, nextHandleY);
            liquidSimulation.SetSyringePistonPosition(
                syringe.ContainerIndex,
                nextHandleY);
            // A handle 60% of the way up a 10 ml syringe requests 6 ml.
            float requestedAmount = Mathf.InverseLerp(
                geometry.FluidBottom.y,
                geometry.FluidTop.y,
                nextHandleY) * syringe.Capacity;
            float requestedAmountChange = requestedAmount
                - syringe.LastRequestedAmount;
            syringe.LastRequestedAmount = requestedAmount;
            // A rise queues a new intake request; a fall cancels pending requests, newest first.
            if (requestedAmountChange > 0f)
            {
                syringe.IntakeRequests.Add(
                    new SyringeIntakeRequest(requestedAmountChange));
            }
            else if (requestedAmountChange < 0f)
            {
                CancelSyringeIntakeRequests(
                    syringe,
                    -requestedAmountChange);
            }
            // The difference is measured against the amount the simulation actually holds, so
            // drops still waiting to be drawn in or pushed out are part of it.
            float currentAmount = liquidSimulation.GetContainerLiquidAmount(
                syringe.ContainerIndex);
            float amountChange = requestedAmount - currentAmount;
            // Drops move as whole units. The 0.001 tolerance keeps 2.9995 from rounding down to 2.
            int whole = Mathf.FloorToInt(Mathf.Abs(amountChange) + 0.001f);
            // Ejected drops are launched along the syringe's local down direction, with rotation
            // and scale applied, in root space.
            Vector3 localDown = syringe.Container.Transform.localRotation
                * Vector3.Scale(Vector2.down, syringe.Container.Transform.localScale);
            Vector2 dropDirection = new Vector2(localDown.x, localDown.y).normalized;
            float syringeBottomY = geometry.FluidBottom.y;
            // At the bottom stop, credits and queued intake are cleared and drops are moved with
            // an unlimited search radius until none remain or the simulation moves none. The
            // destination is the other container when the needle tip lies inside its shape,
            // otherwise -1.
            if (nextHandleY <= syringeBottomY + 0.01f)
            {
                syringe.EjectionVolumeCredit = 0f;
                syringe.IntakeVolumeCredit = 0f;
                syringe.IntakeRequests.Clear();
                int ejectionSourceContainerIndex = receivingContainerIndex >= 0
                    && liquidSimulation.ContainsContainer(receivingContainerIndex, needlePoint)
                    ? receivingContainerIndex : -1;
                int bottomFallbackCount = liquidSimulation.GetContainerDropCount(
                    syringe.ContainerIndex);
                while (bottomFallbackCount > 0)
                {
                    int moved = liquidSimulation.TryTransferNearestDrop(
                        syringe.ContainerIndex,
                        ejectionSourceContainerIndex,
                        drainPoint,
                        float.PositiveInfinity,
                        needlePoint,
                        int.MaxValue,
                        dropDirection * SyringeEjectionSpeed,
                        ejectionSourceContainerIndex >= 0);
                    if (moved <= 0)
                    {
                        break;
                    }
                    bottomFallbackCount -= moved;
                }
                return;
            }
            // Lowering the plunger earns credit at 24 per second while liquid sits at the drain,
            // capped at capacity. Each frame ejects whole drops up to the smaller of the deficit
            // and the credit; at 1/60 s that is 0.4 credit per frame, about one drop every two or
            // three frames.
            if (amountChange < 0f)
            {
                syringe.IntakeVolumeCredit = 0f;
                if (hasLiquidAtBottom)
                {
                    syringe.EjectionVolumeCredit = Mathf.Min(
                        syringe.EjectionVolumeCredit
                            + SyringeVolumeTransferRate * frameSeconds,
                        syringe.Capacity);
                }
                int ejectionCount = Mathf.Min(
                    whole,
                    Mathf.FloorToInt(syringe.EjectionVolumeCredit + 0.001f));
                int ejectionSourceContainerIndex = receivingContainerIndex >= 0
                    && liquidSimulation.ContainsContainer(receivingContainerIndex, needlePoint)
                    ? receivingContainerIndex : -1;
                while (ejectionCount > 0)
                {
                    int moved = liquidSimulation.TryTransferNearestDrop(
                        syringe.ContainerIndex,
                        ejectionSourceContainerIndex,
                        drainPoint,
                        17.68335f,
                        needlePoint,
                        ejectionCount,
                        dropDirection * SyringeEjectionSpeed,
                        ejectionSourceContainerIndex >= 0);
                    if (moved <= 0)
                    {
                        break;
                    }
                    ejectionCount -= moved;
                    syringe.EjectionVolumeCredit = Mathf.Max(
                        0f,
                        syringe.EjectionVolumeCredit - moved);
                }
            }
            else
            {
                syringe.EjectionVolumeCredit = 0f;
            }
        }

        private void UpdateSyringeIntakeQueues()
        {
            float frameSeconds = Mathf.Min(
                Mathf.Clamp(Time.unscaledDeltaTime, 0f, MinimumFillAudioSpeedAtFull),
                1f / 30f);
            UpdateSyringeIntakeQueue(receivingSyringe, frameSeconds);
            UpdateSyringeIntakeQueue(sourceSyringe, frameSeconds);
        }

        /// <summary>
        /// Serves queued intake. The pending total is limited by the syringe's free capacity,
        /// credit grows at 25.2 per second, and whole drops are pulled from the other container
        /// near the needle tip into the barrel at its current fluid level. Each moved drop counts
        /// as one unit and is taken from the oldest request.
        /// </summary>
        private void UpdateSyringeIntakeQueue(
            SyringeVisual syringe,
            float movementDeltaTime)
        {
            if (syringe == null)
            {
                return;
            }
            List<SyringeIntakeRequest> requests = syringe.IntakeRequests;
            float remainingTotal = 0f;
            foreach (SyringeIntakeRequest request in requests)
            {
                remainingTotal += request.RemainingVolume;
            }
            SyringeGeometry geometry = syringe.Container.Geometry;
            // Drain-only mode has no other container, so -1 is passed as the drop source.
            int sourceContainerIndex = drainOnly
                ? -1
                : 1 - syringe.ContainerIndex;
            Vector2 needlePoint = ToRootPoint(
                syringe.Container,
                geometry.NeedlePoint);
            // Search radius around the needle tip for drops to draw in.
            const float needleEndpointTolerance = 35.3667f;
            float receiverAmount = liquidSimulation.GetContainerLiquidAmount(
                syringe.ContainerIndex);
            // A 10 ml syringe holding 7 has 3 free; with 5 pending, only 3 can be drawn.
            float freeReceiverCapacity = Mathf.Max(
                0f,
                syringe.Capacity - receiverAmount);
            float transferableVolume = Mathf.Min(
                remainingTotal,
                freeReceiverCapacity);
            int movedTotal = 0;
            if (remainingTotal <= 0f)
            {
                syringe.IntakeVolumeCredit = 0f;
            }
            else if (transferableVolume <= 0f)
            {
                syringe.IntakeVolumeCredit = 0f;
            }
            else
            {
                // At 1/60 s, credit grows by 0.42 per frame, so about one drop moves every two to
                // three frames, and the credit never exceeds what can still be drawn.
                syringe.IntakeVolumeCredit = Mathf.Min(
                    syringe.IntakeVolumeCredit
                        + SyringeIntakeVolumeTransferRate * movementDeltaTime,
                    transferableVolume);
                int remainingCount = Mathf.Min(
                    Mathf.FloorToInt(transferableVolume + 0.001f),
                    Mathf.FloorToInt(syringe.IntakeVolumeCredit + 0.001f));
                if (remainingCount > 0)
                {
                    // New drops are placed just above the current fluid level, but no higher than
                    // just below the handle, and clamped inside the barrel. The clamp keeps
                    // placement valid when the handle sits low.
                    float requiredHalfGap = HolderCollisionLength
                        / Mathf.Max(
                            Mathf.Abs(syringe.Container.Transform.localScale.y),
                            0.0001f);
                    float fullness = syringe.Capacity <= 0f
                        ? 0f
                        : Mathf.Clamp01(receiverAmount / syringe.Capacity);
                    float receiverFluidYInSyringe = Mathf.Lerp(
                        geometry.FluidBottom.y,
                        geometry.FluidTop.y,
                        fullness);
                    float handleBottomY = syringe.HandleTransform.anchoredPosition.y
                        - requiredHalfGap;
                    float effectiveReceiverLocalY = Mathf.Clamp(
                        Mathf.Min(
                            receiverFluidYInSyringe + requiredHalfGap,
                            handleBottomY),
                        geometry.FluidBottom.y + requiredHalfGap,
                        geometry.FluidTop.y - requiredHalfGap);
                    Vector2 needleFootprintCenter = ToRootPoint(
                        syringe.Container,
                        new Vector2(0f, effectiveReceiverLocalY));
                    while (remainingCount > 0)
                    {
                        int moved = liquidSimulation.TryTransferNearestDrop(
                            sourceContainerIndex,
                            syringe.ContainerIndex,
                            needlePoint,
                            needleEndpointTolerance,
                            needleFootprintCenter,
                            remainingCount,
                            Vector2.zero,
                            false);
                        if (moved <= 0)
                        {
                            break;
                        }
                        remainingCount -= moved;
                        movedTotal += moved;
                        remainingTotal = Mathf.Max(
                            0f,
                            remainingTotal - moved);
                        ConsumeSyringeIntakeRequests(syringe, moved);
                        syringe.IntakeVolumeCredit = Mathf.Max(
                            0f,
                            syringe.IntakeVolumeCredit - moved);
                    }
                }
            }
            syringe.DiagnosticLiquidTaken += movedTotal;
            if (DebugLog.IsFileEnabled && Time.unscaledTime >= syringe.NextDiagnosticLogTime)
            {
                syringe.DiagnosticLiquidTaken = 0f;
                syringe.NextDiagnosticLogTime = Time.unscaledTime + 0.25f;
            }
        }

        /// <summary>
        /// Removes volume from the newest requests first. With requests [2, 3] and 4 cancelled, the
        /// 3 is removed and the 2 drops to 1.
        /// </summary>
        private static void CancelSyringeIntakeRequests(
            SyringeVisual syringe,
            float volume)
        {
            var requests = syringe.IntakeRequests;
            for (int index = requests.Count - 1;
                    index >= 0 && volume > 0f;
                    index--)
            {
                SyringeIntakeRequest request = requests[index];
                float cancelled = Mathf.Min(request.RemainingVolume, volume);
                request.RemainingVolume -= cancelled;
                volume -= cancelled;
                if (request.RemainingVolume <= 0f)
                {
                    requests.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Takes moved volume from the oldest requests first and drops a request once less than
        /// 0.001 remains.
        /// </summary>
        private static void ConsumeSyringeIntakeRequests(
            SyringeVisual syringe,
            int volume)
        {
            List<SyringeIntakeRequest> requests = syringe.IntakeRequests;
            float remaining = volume;
            while (requests.Count > 0 && remaining > 0f)
            {
                SyringeIntakeRequest request = requests[0];
                float consumed = Mathf.Min(
                    request.RemainingVolume,
                    remaining);
                request.RemainingVolume -= consumed;
                remaining -= consumed;
                if (request.RemainingVolume <= 0.001f)
                {
                    requests.RemoveAt(0);
                }
            }
        }

        private static bool IsSyringeSprite(string spriteName)
        {
            return string.Equals(
                spriteName,
                "syringe",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the syringe shape from fixed pixel coordinates measured from the sprite's
        /// top-left corner. FromTop flips Y and subtracts the pivot, so with a sprite 150 high and
        /// pivot Y 75, FromTop(6,12) gives Y = 63. The fluid region, a wider wall outline, the
        /// opening across the top and the needle tip below the body are all pivot-relative local
        /// points.
        /// </summary>
        private static SyringeGeometry CreateSyringeGeometry(Sprite sprite)
        {
            Vector2 FromTop(float x, float y)
            {
                return new Vector2(
                    x - sprite.pivot.x,
                    sprite.rect.height - y - sprite.pivot.y);
            }
            Vector2 fluidTopLeft = FromTop(6f, 12f);
            Vector2 fluidTopRight = FromTop(24f, 12f);
            Vector2 fluidBottomRight = FromTop(24f, 87f);
            Vector2 fluidBottomLeft = FromTop(6f, 87f);
            // Both outlines repeat their first point to close the shape.
            Vector2[] fluidOutline = {
                fluidTopLeft,
                fluidTopRight,
                fluidBottomRight,
                fluidBottomLeft,
                fluidTopLeft
            };
            Vector2 wallTopLeft = FromTop(2f, 8f);
            Vector2 wallTopRight = FromTop(28f, 8f);
            Vector2 wallBottomRight = FromTop(26f, 87f);
            Vector2 wallBottomLeft = FromTop(4f, 87f);
            Vector2[] collisionOutline = {
                wallTopLeft,
                wallTopRight,
                wallBottomRight,
                wallBottomLeft,
                wallTopLeft
            };
            // The body hitbox spans the wall's top width and runs from the wall bottom to the wall
            // top; points above it belong to the handle area.
            Rect bodyHitbox = Rect.MinMaxRect(
                wallTopLeft.x,
                wallBottomLeft.y,
                wallTopRight.x,
                wallTopRight.y);
            return new SyringeGeometry(
                fluidOutline,
                collisionOutline,
                FromTop(15f, 9f),
                FromTop(3f, 9f),
                FromTop(27f, 9f),
                fluidBottomLeft.y,
                fluidTopLeft.y,
                bodyHitbox,
                FromTop(15f, 140f));
        }

        /// <summary>
        /// Replaces the default sprite scale with one that matches enclosed area to capacity,
        /// relative to the reference capacity and area. If TryGetAreaScaledScale reports failure,
        /// the scale from CreateContainer stays.
        /// </summary>
        private static void ApplyAreaScale(
            ContainerVisual container,
            float targetCapacity,
            double referenceArea,
            string originalSpriteName)
        {
            double actualArea = EstimateContainerArea(
                container.OutlinePoints,
                container.InteriorWalls);
            if (!LiquidContainerLayout.TryGetAreaScaledScale(
                targetCapacity,
                referenceCapacity,
                referenceArea,
                actualArea,
                out float scale))
            {
                return;
            }

            container.Transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Returns 0 for a missing sprite, a missing boundary, no opening, or an outline with fewer
        /// than 2 points.
        /// </summary>
        private static double EstimateSpriteArea(Sprite sprite)
        {
            if (sprite == null
                || !ModSprites.TryGetPrecomputedBoundary(sprite, out ContainerBoundaryData boundary)
                || !boundary.HasOpening
                || boundary.WallCenterlinePoints.Length < 2)
            {
                return 0d;
            }
            return EstimateContainerArea(
                boundary.WallCenterlinePoints,
                boundary.InteriorWalls);
        }

        /// <summary>
        /// Enclosed area minus the areas enclosed by interior walls, never below zero.
        /// </summary>
        private static double EstimateContainerArea(Vector2[] outline, Vector2[][] interiorWalls)
        {
            double area = EstimateOutlineArea(outline);
            foreach (Vector2[] wall in interiorWalls)
            {
                area -= EstimateOutlineArea(wall);
            }
            return Math.Max(0d, area);
        }

        /// <summary>
        /// Shoelace formula with wrap-around to the first point. The square
        /// (0,0),(10,0),(10,10),(0,10) sums to 200, giving 100. An outline that repeats its first
        /// point adds a zero term, and fewer than 3 points gives 0.
        /// </summary>
        private static double EstimateOutlineArea(Vector2[] outline)
        {
            if (outline.Length < 3)
            {
                return 0d;
            }
            double signedArea = 0d;
            for (int index = 0; index < outline.Length; index++)
            {
                Vector2 current = outline[index];
                Vector2 next = outline[(index + 1) % outline.Length];
                signedArea += current.x * (double)next.y - next.x * (double)current.y;
            }
            return Math.Abs(signedArea) * 0.5d;
        }

        /// <summary>
        /// A raycast hit on either side or the drag surface counts. Otherwise the pointer is tested
        /// geometrically against the drag surface rect, which also catches points that other UI
        /// elements cover.
        /// </summary>
        private bool GetFunnelUnderPointer(
            List<RaycastResult> uiCasts,
            Vector2 pointerPosition)
        {
            if (!hasFunnel)
            {
                return false;
            }
            foreach (RaycastResult cast in uiCasts)
            {
                if (cast.gameObject == leftFunnelSide.gameObject
                    || cast.gameObject == rightFunnelSide.gameObject
                    || cast.gameObject == funnelDragSurface.gameObject)
                {
                    return true;
                }
            }
            Vector3 local = funnelDragSurface.rectTransform.InverseTransformPoint(
                screenRoot.TransformPoint(pointerPosition));
            return funnelDragSurface.rectTransform.rect.Contains(local);
        }

        /// <summary>
        /// Stores the center-minus-pointer offset, so Update's pointer + offset − base gives the
        /// new position offset.
        /// </summary>
        private void StartDraggingFunnel(Vector2 pointerPosition)
        {
            draggingFunnel = true;
            Vector2 funnelCenter = funnelBaseCenter + funnelPositionOffset;
            funnelPointerOffset = funnelCenter - pointerPosition;
        }

        /// <summary>
        /// Sweeps the funnel in steps of at most CollisionStep and stops at the last step that
        /// touches no container. For a distance of 9 this makes 5 steps of 1.8; a hit at step 3
        /// puts the funnel back at step 2.
        /// </summary>
        private void MoveFunnel(Vector2 targetOffset)
        {
            Vector2 originalOffset = funnelPositionOffset;
            float distance = Vector2.Distance(originalOffset, targetOffset);
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / CollisionStep));
            for (int index = 1; index <= steps; index++)
            {
                funnelPositionOffset = Vector2.Lerp(
                    originalOffset,
                    targetOffset,
                    index / (float)steps);
                // Geometry must be rewritten after each step, because the overlap test reads
                // funnelWallPoints.
                UpdateFunnelGeometry();
                if (WouldFunnelOverlapContainer(receivingContainer)
                    || WouldFunnelOverlapContainer(sourceContainer))
                {
                    funnelPositionOffset = Vector2.Lerp(
                        originalOffset,
                        targetOffset,
                        (index - 1) / (float)steps);
                    UpdateFunnelGeometry();
                    return;
                }
            }
        }

        /// <summary>
        /// Tests the container's liquid outline against the funnel walls, thickened by the scaled
        /// half-thickness.
        /// </summary>
        private bool WouldFunnelOverlapContainer(ContainerVisual container)
        {
            RectTransform rectTransform = container.Transform;
            return ContainerShapeCollision.OverlapsPolylineSegments(
                container.OutlinePoints,
                rectTransform.anchoredPosition,
                rectTransform.localScale.x,
                rectTransform.localEulerAngles.z,
                funnelWallPoints,
                FunnelCollisionThickness * funnelSpriteScale);
        }

        /// <summary>
        /// A container counts only if the raycast hit its image and the simulation reports the
        /// pointer inside its shape, so clicks on transparent sprite areas outside the outline do
        /// not grab it. Syringes are skipped here because their body hitbox handles them.
        /// </summary>
        private ContainerVisual GetContainerUnderPointer(List<RaycastResult> uiCasts)
        {
            Vector2 pointer = Minigame.game.handPos / fitScale;
            foreach (RaycastResult cast in uiCasts)
            {
                if (cast.gameObject == receivingContainer.Transform.gameObject
                    && !receivingContainer.IsSyringe
                    && liquidSimulation.ContainsContainer(0, pointer))
                {
                    return receivingContainer;
                }
                if (cast.gameObject == sourceContainer.Transform.gameObject
                    && !sourceContainer.IsSyringe
                    && liquidSimulation.ContainsContainer(1, pointer))
                {
                    return sourceContainer;
                }
            }
            return null;
        }

        private ContainerVisual GetSyringeBodyUnderPointer(Vector2 pointerPosition)
        {
            if (IsPointerOnSyringeBody(receivingContainer, pointerPosition))
            {
                return receivingContainer;
            }
            return IsPointerOnSyringeBody(sourceContainer, pointerPosition)
                ? sourceContainer
                : null;
        }

        private bool IsPointerOnSyringeBody(
            ContainerVisual container,
            Vector2 pointerPosition)
        {
            // Tests the body hitbox in syringe-local space, so rotated and scaled syringes
            // hit-test correctly.
            return container.IsSyringe
                && container.Geometry.BodyHitbox.Contains(
                    ToContainerLocalPoint(container, pointerPosition));
        }

        /// <summary>
        /// Removes the overlay and hand gradient and restores the hand's size and aspect. Fields
        /// are nulled after destruction, so a second call only restores the hand values again.
        /// </summary>
        internal void RestoreHand()
        {
            if (overlayRoot != null)
            {
                GameObject overlayObject = overlayRoot.gameObject;
                overlayObject.SetActive(false);
                UnityEngine.Object.Destroy(overlayObject);
                overlayRoot = null;
            }
            if (handImage == null)
            {
                return;
            }
            // The gradient is disabled and the mesh marked dirty before Destroy, because Destroy
            // takes effect at the end of the frame; this way the hand redraws without the gradient
            // right away.
            if (handAlphaGradient != null)
            {
                handAlphaGradient.enabled = false;
                handImage.SetVerticesDirty();
                UnityEngine.Object.Destroy(handAlphaGradient);
                handAlphaGradient = null;
            }
            handImage.rectTransform.sizeDelta = originalHandSize;
            handImage.preserveAspect = originalPreserveAspect;
            handImage.SetVerticesDirty();
            Minigame.game.UpdateHandSprite(true);
        }

        /// <summary>
        /// Turns the simulation result into final per-liquid amounts and applies them. Each
        /// container's target is its starting liquids plus the simulated change. Overflow is then
        /// clamped or routed, and liquid lost outside the containers is optionally returned.
        /// Clients send the result to the host and other routes write the game stacks. Every check
        /// that throws runs before any container is changed.
        /// </summary>
        internal void CommitTransfer()
        {
            // Only the first successful commit has any effect.
            if (transferCommitted)
            {
                return;
            }
            if (liquidSimulation == null)
            {
                LogMissingSimulation();
                throw new InvalidOperationException("The liquid simulation did not initialize; the transfer was not applied.");
            }

            TransferCommitRoute route = MultiplayerTransferBridge.GetRoute();
            if (route == TransferCommitRoute.Unavailable)
            {
                throw new InvalidOperationException("The multiplayer liquid-transfer bridge is unavailable; the transfer was not applied.");
            }
            // Local application needs the live containers; a client only needs the snapshot and
            // the sync identity.
            if (route != TransferCommitRoute.Client
                && (receivingGameContainer == null
                    || (!drainOnly && sourceGameContainer == null)))
            {
                throw new InvalidOperationException(
                    receivingGameContainer == null
                        ? "The receiving game container became unavailable before commit."
                        : "The source game container became unavailable before commit.");
            }
            liquidSimulation.GetInitialSimulatedLiquidAmounts(initialSimulatedLiquidAmounts);
            liquidSimulation.GetFinalSimulatedLiquidAmounts(finalSimulatedLiquidAmounts);
            int liquidTypeCount = liquidSimulation.LiquidTypeCount;
            int liquidTypeBufferLength = liquidSimulation.LiquidTypeBufferLength;
            // Clients build targets from the snapshot taken at open time; other routes use the
            // live stacks and capacities.
            bool sourceFromOriginal = route == TransferCommitRoute.Client;
            BuildTargetLiquidAmounts(
                receivingGameContainer,
                firstOriginalLiquidComposition,
                firstOriginalContainerAmount,
                0,
                liquidTypeCount,
                liquidTypeBufferLength,
                sourceFromOriginal);
            if (!drainOnly)
            {
                BuildTargetLiquidAmounts(
                    sourceGameContainer,
                    secondOriginalLiquidComposition,
                    secondOriginalContainerAmount,
                    1,
                    liquidTypeCount,
                    liquidTypeBufferLength,
                    sourceFromOriginal);
            }
            // With the no-loss setting on in two-container mode, liquid that the simulation lost
            // is measured before overflow handling and returned afterwards.
            bool containLeakedLiquid = !drainOnly
                && NoLiquidLossSetting.IsEnabled;
            if (containLeakedLiquid)
            {
                CaptureUnreturnedLiquid(
                    liquidTypeCount,
                    liquidTypeBufferLength);
            }
            float receiverCapacity = sourceFromOriginal
                ? firstOriginalContainerCapacity
                : receivingGameContainer.Capacity;
            ValidateCapacity(receiverCapacity, "receiver capacity");
            float totalOverflow = 0f;
            float sourceCapacity = 0f;
            // Drain-only mode simply clamps the receiver to its capacity. With two containers,
            // overflow is first moved into the other container's free space.
            if (drainOnly)
            {
                totalOverflow = ClampLiquidAmountsToCapacity(
                    targetLiquidAmounts,
                    0,
                    liquidTypeCount,
                    receiverCapacity);
            }
            else
            {
                sourceCapacity = sourceFromOriginal
                    ? secondOriginalContainerCapacity
                    : sourceGameContainer.Capacity;
                ValidateCapacity(sourceCapacity, "source capacity");
                totalOverflow = RouteLiquidCapacityOverflow(
                    targetLiquidAmounts,
                    liquidTypeCount,
                    liquidTypeBufferLength,
                    receiverCapacity,
                    sourceCapacity);
            }
            if (containLeakedLiquid)
            {
                // totalOverflow is accumulated here, but nothing below reads it.
                totalOverflow += RedistributeUnreturnedLiquid(
                    liquidTypeCount,
                    liquidTypeBufferLength,
                    receiverCapacity,
                    sourceCapacity);
            }

            // The client sends the starting composition and the target composition for each
            // container under a fresh request id and does not change local stacks.
            if (route == TransferCommitRoute.Client)
            {
                var commitRequest = new LiquidTransferCommitRequest
                {
                    RequestId = Guid.NewGuid(),
                    DrainOnly = drainOnly,
                    NoLiquidLoss = containLeakedLiquid
                };
                if (!MultiplayerTransferBridge.TryCreateChange(
                        receivingGameContainer,
                        receivingSyncId,
                        receivingSyncVersion,
                        CreateInitialComposition(firstOriginalLiquidComposition),
                        CreateTargetComposition(0, liquidTypeCount),
                        out commitRequest.Receiver))
                {
                    throw new InvalidOperationException(
                        "Could not identify the receiving container in the multiplayer session; no transfer was applied.");
                }
                if (!drainOnly && !MultiplayerTransferBridge.TryCreateChange(
                        sourceGameContainer,
                        sourceSyncId,
                        sourceSyncVersion,
                        CreateInitialComposition(secondOriginalLiquidComposition),
                        CreateTargetComposition(liquidTypeBufferLength, liquidTypeCount),
                        out commitRequest.Source))
                {
                    throw new InvalidOperationException(
                        "Could not identify the source container in the multiplayer session; no transfer was applied.");
                }
                if (!MultiplayerTransferBridge.SendCommit(commitRequest))
                {
                    throw new InvalidOperationException(
                        "Could not send the liquid-transfer result to the multiplayer host.");
                }
                transferCommitted = true;
                return;
            }

            // Local and host routes write the targets directly, receiver first, then the source.
            ApplyLiquidTargets(
                receivingGameContainer,
                0,
                liquidTypeCount,
                liquidTypeBufferLength,
                receivingDrainPlan);
            if (!drainOnly)
            {
                ApplyLiquidTargets(
                    sourceGameContainer,
                    1,
                    liquidTypeCount,
                    liquidTypeBufferLength,
                    sourceDrainPlan);
            }
            transferCommitted = true;
        }

        private void LogMissingSimulation()
        {
            if (warnedMissingSimulation)
            {
                return;
            }
            warnedMissingSimulation = true;
        }

        /// <summary>
        /// Lists only liquids with a positive target, with ids looked up by simulation type index;
        /// offset selects the receiver (0) or source block.
        /// </summary>
        private List<LiquidAmount> CreateTargetComposition(int offset, int typeCount)
        {
            List<LiquidAmount> composition =
                new List<LiquidAmount>(typeCount);
            for (int index = 0; index < typeCount; index++)
            {
                float amount = targetLiquidAmounts[offset + index];
                if (amount > 0f)
                {
                    composition.Add(new LiquidAmount(
                        liquidSimulation.GetLiquidId(index),
                        amount));
                }
            }
            return composition;
        }

        /// <summary>
        /// Merges entries with the same id by ordinal comparison and skips blank ids and amounts
        /// that are not positive, so [water 5, water 3] becomes water 8.
        /// </summary>
        private static List<LiquidAmount> CreateInitialComposition(
            LiquidProfileEntry[] profile)
        {
            var amounts = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (LiquidProfileEntry entry in profile)
            {
                if (string.IsNullOrWhiteSpace(entry.LiquidId) || entry.Amount <= 0f)
                {
                    continue;
                }
                amounts.TryGetValue(entry.LiquidId, out float total);
                amounts[entry.LiquidId] = total + entry.Amount;
            }
            var composition = new List<LiquidAmount>(amounts.Count);
            foreach (KeyValuePair<string, float> entry in amounts)
            {
                composition.Add(new LiquidAmount(entry.Key, entry.Value));
            }
            return composition;
        }

        /// <summary>
        /// Liquid per type that is present at the start but missing from the targets. Starting with
        /// 200 water across both containers and targets of 150 and 30 leaves 20 unreturned; amounts
        /// at or below 0.001 are treated as zero.
        /// </summary>
        private void CaptureUnreturnedLiquid(
            int typeCount,
            int stride)
        {
            unreturnedLiquidByType = new float[typeCount];
            for (int index = 0; index < typeCount; index++)
            {
                float initialTotal =
                    initialSimulatedLiquidAmounts[index]
                    + initialSimulatedLiquidAmounts[stride + index];
                float retainedTotal =
                    targetLiquidAmounts[index]
                    + (drainOnly
                        ? 0f
                        : targetLiquidAmounts[stride + index]);
                float unreturned = Mathf.Max(
                    0f,
                    initialTotal - retainedTotal);
                unreturnedLiquidByType[index] = unreturned > 0.001f
                    ? unreturned
                    : 0f;
            }
        }

        /// <summary>
        /// Fills the source's free capacity first, then the receiver's, each time in proportion
        /// across types, and returns what does not fit. With 20 water and 10 milk unreturned and 15
        /// free in the source, the source gets 10 water and 5 milk, and the remaining 15 go to the
        /// receiver if it has space.
        /// </summary>
        private float RedistributeUnreturnedLiquid(
            int typeCount,
            int stride,
            float receiverCapacity,
            float sourceCapacity)
        {
            float receiverLimit = Mathf.Max(
                0f,
                receiverCapacity
                    - SumLiquidAmounts(targetLiquidAmounts, 0, typeCount));
            float sourceLimit = drainOnly
                ? 0f
                : Mathf.Max(
                    0f,
                    sourceCapacity
                        - SumLiquidAmounts(targetLiquidAmounts, stride, typeCount));
            float total = SumLiquidAmounts(
                unreturnedLiquidByType,
                0,
                typeCount);
            float sourceApplied = Mathf.Min(total, sourceLimit);
            if (sourceApplied > 0f && total > 0f)
            {
                float ratio = sourceApplied / total;
                for (int index = 0; index < typeCount; index++)
                {
                    float applied = unreturnedLiquidByType[index] * ratio;
                    targetLiquidAmounts[stride + index] += applied;
                    unreturnedLiquidByType[index] -= applied;
                }
            }

            total = SumLiquidAmounts(unreturnedLiquidByType, 0, typeCount);
            float receiverApplied = Mathf.Min(total, receiverLimit);
            if (receiverApplied > 0f && total > 0f)
            {
                float ratio = receiverApplied / total;
                for (int index = 0; index < typeCount; index++)
                {
                    float applied = unreturnedLiquidByType[index] * ratio;
                    targetLiquidAmounts[index] += applied;
                    unreturnedLiquidByType[index] -= applied;
                }
            }

            return SumLiquidAmounts(unreturnedLiquidByType, 0, typeCount);
        }

        /// <summary>
        /// Target per type equals the game's current amount plus the simulated change. With 100
        /// water in the game, 100 simulated at the start and 60 at the end, the target is 60. It
        /// throws when a target goes below −0.001, or when the stacks differ from the reported
        /// total by more than 0.01.
        /// </summary>
        private void BuildTargetLiquidAmounts(
            WaterContainerItem container,
            LiquidProfileEntry[] originalComposition,
            float originalAmount,
            int containerIndex,
            int typeCount,
            int stride,
            bool useOriginalSnapshot)
        {
            float finalProvidedTotal = useOriginalSnapshot
                ? originalAmount
                : container.CurrentTotal;
            // The total is validated before any per-type work; a negative, NaN or infinite total
            // throws.
            ValidateAmount(finalProvidedTotal, $"container {containerIndex + 1} amount");
            int offset = containerIndex * stride;
            float componentTotal = 0f;
            for (int index = 0; index < typeCount; index++)
            {
                string liquidId = liquidSimulation.GetLiquidId(index);
                float originalLiquid = useOriginalSnapshot
                    ? GetLiquidAmount(originalComposition, liquidId)
                    : GetLiquidAmount(container, liquidId);
                componentTotal += originalLiquid;
                float delta = finalSimulatedLiquidAmounts[offset + index]
                    - initialSimulatedLiquidAmounts[offset + index];
                float target = originalLiquid + delta;
                if (target < -0.001f)
                {
                    throw new InvalidOperationException(
                        $"The simulation tried to remove more liquid '{liquidId}' than container {containerIndex + 1} holds.");
                }
                targetLiquidAmounts[offset + index] = Mathf.Max(0f, target);
            }
            if (Mathf.Abs(componentTotal - finalProvidedTotal) > 0.01f)
            {
                throw new InvalidOperationException(
                    $"Container {containerIndex + 1} liquid stacks total {componentTotal:F3} ml, " +
                    $"but the game reports {finalProvidedTotal:F3} ml.");
            }

            float initialSimulatedTotal = SumLiquidAmounts(
                initialSimulatedLiquidAmounts,
                offset,
                typeCount);
            float finalSimulatedTotal = SumLiquidAmounts(
                finalSimulatedLiquidAmounts,
                offset,
                typeCount);
            // An empty simulated container is snapped to zero when draining, or when it started
            // with liquid and no-loss is off, which discards tiny leftover amounts.
            if (finalSimulatedTotal <= 0.001f
                && (drainOnly || (initialSimulatedTotal > 0.001f && !NoLiquidLossSetting.IsEnabled)))
            {
                Array.Clear(targetLiquidAmounts, offset, typeCount);
            }
        }

        /// <summary>
        /// Sums every stack with an exactly matching id, because one liquid can occupy several
        /// stacks.
        /// </summary>
        private float GetLiquidAmount(WaterContainerItem container, string liquidId)
        {
            float amount = 0f;
            foreach (LiquidStack stack in container.stack)
            {
                if (stack != null && string.Equals(stack.liquidId, liquidId, StringComparison.Ordinal))
                {
                    amount += stack.amount;
                }
            }
            return amount;
        }

        private static float GetLiquidAmount(LiquidProfileEntry[] composition, string liquidId)
        {
            float amount = 0f;
            foreach (LiquidProfileEntry entry in composition)
            {
                if (string.Equals(entry.LiquidId, liquidId, StringComparison.Ordinal))
                {
                    amount += entry.Amount;
                }
            }
            return amount;
        }

        /// <summary>
        /// Scales all types down by the same ratio so the total fits, and returns the amount
        /// removed: 300 in a 250 container keeps 5/6 of each type and returns 50.
        /// </summary>
        private float ClampLiquidAmountsToCapacity(
            float[] amounts,
            int offset,
            int typeCount,
            float capacity)
        {
            float remainingTotal = SumLiquidAmounts(amounts, offset, typeCount);
            float removed = Mathf.Max(0f, remainingTotal - capacity);
            RemoveLiquidProportionally(amounts, offset, typeCount, removed, remainingTotal);
            return removed;
        }

        /// <summary>
        /// Receiver overflow goes into the source's free space and the rest is removed; then the
        /// source's overflow goes into the receiver's free space the same way. A receiver at 300 of
        /// 250 with a source at 100 of 200 moves 50 across and removes nothing. Returns the total
        /// removed.
        /// </summary>
        private float RouteLiquidCapacityOverflow(
            float[] amounts,
            int typeCount,
            int stride,
            float receiverCapacity,
            float sourceCapacity)
        {
            float unreportedOverflow = 0f;
            float receiverTotal = SumLiquidAmounts(amounts, 0, typeCount);
            float receiverOverflow = Mathf.Max(
                0f,
                receiverTotal - receiverCapacity);
            if (receiverOverflow > 0f)
            {
                float sourceTotal = SumLiquidAmounts(
                    amounts,
                    stride,
                    typeCount);
                float movable = Mathf.Min(
                    receiverOverflow,
                    Mathf.Max(0f, sourceCapacity - sourceTotal));
                MoveLiquidProportionally(
                    amounts,
                    0,
                    stride,
                    typeCount,
                    movable,
                    receiverTotal);
                float removed = receiverOverflow - movable;
                RemoveLiquidProportionally(
                    amounts,
                    0,
                    typeCount,
                    removed,
                    receiverTotal - movable);
                unreportedOverflow += removed;
            }

            float sourceAmount = SumLiquidAmounts(amounts, stride, typeCount);
            float sourceOverflow = Mathf.Max(
                0f,
                sourceAmount - sourceCapacity);
            if (sourceOverflow > 0f)
            {
                float receiverAmount = SumLiquidAmounts(
                    amounts,
                    0,
                    typeCount);
                float movable = Mathf.Min(
                    sourceOverflow,
                    Mathf.Max(0f, receiverCapacity - receiverAmount));
                MoveLiquidProportionally(
                    amounts,
                    stride,
                    0,
                    typeCount,
                    movable,
                    sourceAmount);
                float removed = sourceOverflow - movable;
                RemoveLiquidProportionally(
                    amounts,
                    stride,
                    typeCount,
                    removed,
                    sourceAmount - movable);
                unreportedOverflow += removed;
            }
            return unreportedOverflow;
        }

        private static float SumLiquidAmounts(
            float[] amounts,
            int offset,
            int typeCount)
        {
            float total = 0f;
            for (int index = 0; index < typeCount; index++)
            {
                total += amounts[offset + index];
            }
            return total;
        }

        /// <summary>
        /// Moves the same fraction of every type from one block to the other. Moving 50 from a
        /// total of 200 shifts a quarter of each type; the ratio is capped at 1.
        /// </summary>
        private static void MoveLiquidProportionally(
            float[] amounts,
            int sourceOffset,
            int destinationOffset,
            int typeCount,
            float moved,
            float sourceTotal)
        {
            if (moved <= 0f || sourceTotal <= 0f)
            {
                return;
            }
            float ratio = Mathf.Min(1f, moved / sourceTotal);
            for (int index = 0; index < typeCount; index++)
            {
                float amount = amounts[sourceOffset + index] * ratio;
                amounts[sourceOffset + index] -= amount;
                amounts[destinationOffset + index] += amount;
            }
        }

        /// <summary>
        /// Multiplies every type by 1 − removed / total, clamped to 0..1, so the mix keeps its
        /// proportions.
        /// </summary>
        private static void RemoveLiquidProportionally(
            float[] amounts,
            int offset,
            int typeCount,
            float removed,
            float total)
        {
            if (removed <= 0f || total <= 0f)
            {
                return;
            }
            float remainingRatio = Mathf.Clamp01(1f - removed / total);
            for (int index = 0; index < typeCount; index++)
            {
                amounts[offset + index] *= remainingRatio;
            }
        }

        /// <summary>
        /// Writes targets into the game container in two phases: first drain each liquid's excess
        /// from its stacks in stack order, then add what is missing. With water stacks of 30 and 20
        /// and a water target of 10, 40 must go and the plan becomes [30, 10]. It throws if a stack
        /// cannot give enough or does not accept the full addition.
        /// </summary>
        private void ApplyLiquidTargets(
            WaterContainerItem container,
            int containerIndex,
            int typeCount,
            int stride,
            List<float> drainPlan)
        {
            int targetOffset = containerIndex * stride;
            // The plan's size came from construction, so a different stack count means the stacks
            // changed during the minigame.
            if (drainPlan.Count != container.stack.Count)
            {
                throw new InvalidOperationException(
                    $"Container {containerIndex + 1} stack changed while the minigame was active.");
            }
            for (int index = 0; index < drainPlan.Count; index++)
            {
                drainPlan[index] = 0f;
            }

            for (int type = 0; type < typeCount; type++)
            {
                string liquidId = liquidSimulation.GetLiquidId(type);
                float currentAmount = GetLiquidAmount(container, liquidId);
                float removeAmount = currentAmount - targetLiquidAmounts[targetOffset + type];
                if (removeAmount <= 0.001f)
                {
                    continue;
                }
                float remaining = removeAmount;
                for (int stackIndex = 0; stackIndex < container.stack.Count && remaining > 0.001f; stackIndex++)
                {
                    LiquidStack stack = container.stack[stackIndex];
                    if (stack == null || !string.Equals(stack.liquidId, liquidId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Earlier liquid types may already have claimed part of this stack in the
                    // plan, so only the rest is available.
                    float available = Mathf.Max(0f, stack.amount - drainPlan[stackIndex]);
                    float used = Mathf.Min(available, remaining);
                    drainPlan[stackIndex] += used;
                    remaining -= used;
                }
                if (remaining > 0.001f)
                {
                    throw new InvalidOperationException(
                        $"The container could not drain {removeAmount:F3} ml of liquid '{liquidId}'.");
                }
            }
            // Drain is called once, with the whole plan, and skipped when nothing needs removing.
            if (Sum(drainPlan) > 0.001f)
            {
                container.Drain(drainPlan);
            }
            for (int type = 0; type < typeCount; type++)
            {
                string liquidId = liquidSimulation.GetLiquidId(type);
                float currentAmount = GetLiquidAmount(container, liquidId);
                float addAmount = targetLiquidAmounts[targetOffset + type] - currentAmount;
                if (addAmount <= 0.001f)
                {
                    continue;
                }
                float added = container.AddLiquid(liquidId, addAmount);
                if (Mathf.Abs(added - addAmount) > 0.001f)
                {
                    throw new InvalidOperationException(
                        $"The container accepted {added:F3} of {addAmount:F3} ml of liquid '{liquidId}'.");
                }
            }
        }

        /// <summary>
        /// Zero-filled list with one entry per stack; an empty list when the container or its
        /// stacks are null.
        /// </summary>
        private static List<float> CreateDrainPlan(WaterContainerItem container)
        {
            List<float> plan = new List<float>(container != null && container.stack != null ? container.stack.Count : 0);
            if (container != null && container.stack != null)
            {
                for (int index = 0; index < container.stack.Count; index++)
                {
                    plan.Add(0f);
                }
            }
            return plan;
        }

        /// <summary>
        /// Drains by the composition the game calculates, or adds using the container's current
        /// mix, to reach targetAmount; differences within 0.001 are ignored.
        /// </summary>
        private static void ApplySingleContainerAmount(WaterContainerItem container, float targetAmount)
        {
            float currentAmount = container.CurrentTotal;
            float delta = targetAmount - currentAmount;
            if (delta < -0.001f)
            {
                DrainLiquid(container, -delta);
            }
            else if (delta > 0.001f)
            {
                AddLiquid(container, GetLiquidComposition(container), delta);
            }
        }

        /// <summary>
        /// Reaches both totals by moving liquid directly where one side gains and the other loses,
        /// then draining any excess and adding any shortfall. Going from receiver 100 and source
        /// 200 to 150 and 150 moves 50 directly. Added liquid uses the source's mix, or the
        /// receiver's when the source is empty.
        /// </summary>
        private static void ApplyLiquidAmounts(
            WaterContainerItem receiver,
            WaterContainerItem source,
            float targetReceiverAmount,
            float targetSourceAmount)
        {
            float receiverAmount = receiver.CurrentTotal;
            float sourceAmount = source.CurrentTotal;
            float receiverDelta = targetReceiverAmount - receiverAmount;
            float sourceDelta = targetSourceAmount - sourceAmount;
            float directTransfer = receiverDelta > 0f && sourceDelta < 0f
                ? Mathf.Min(receiverDelta, -sourceDelta)
                : 0f;
            float reverseTransfer = sourceDelta > 0f && receiverDelta < 0f
                ? Mathf.Min(sourceDelta, -receiverDelta)
                : 0f;
            float receiverAdd = Mathf.Max(0f, receiverDelta - directTransfer);
            float sourceAdd = Mathf.Max(0f, sourceDelta - reverseTransfer);
            List<LiquidPortion> sourceComposition = GetLiquidComposition(source);
            List<LiquidPortion> receiverComposition = GetLiquidComposition(receiver);
            List<LiquidPortion> composition = sourceComposition.Count > 0
                ? sourceComposition
                : receiverComposition;
            if (composition.Count == 0 && (receiverAdd > 0.001f || sourceAdd > 0.001f))
            {
                throw new InvalidOperationException(
                    "Cannot add simulated liquid because neither game container has a liquid type to use.");
            }

            if (directTransfer > 0.001f)
            {
                TransferLiquid(source, receiver, directTransfer);
            }
            if (reverseTransfer > 0.001f)
            {
                TransferLiquid(receiver, source, reverseTransfer);
            }
            float remainingExtraReceiver = receiver.CurrentTotal - targetReceiverAmount;
            if (remainingExtraReceiver > 0.001f)
            {
                DrainLiquid(receiver, remainingExtraReceiver);
            }
            float remainingExtraSource = source.CurrentTotal - targetSourceAmount;
            if (remainingExtraSource > 0.001f)
            {
                DrainLiquid(source, remainingExtraSource);
            }
            float remainingAddReceiver = targetReceiverAmount - receiver.CurrentTotal;
            if (remainingAddReceiver > 0.001f)
            {
                AddLiquid(receiver, composition, remainingAddReceiver);
            }
            float remainingAddSource = targetSourceAmount - source.CurrentTotal;
            if (remainingAddSource > 0.001f)
            {
                AddLiquid(source, composition, remainingAddSource);
            }
        }

        /// <summary>
        /// Skips null stacks, empty ids and amounts that are not positive or finite, so the result
        /// can serve directly as mix weights.
        /// </summary>
        private static List<LiquidPortion> GetLiquidComposition(WaterContainerItem container)
        {
            List<LiquidPortion> composition = new List<LiquidPortion>(container.stack.Count);
            foreach (LiquidStack stack in container.stack)
            {
                if (stack != null
                    && !string.IsNullOrEmpty(stack.liquidId)
                    && stack.amount > 0f
                    && !float.IsNaN(stack.amount)
                    && !float.IsInfinity(stack.amount))
                {
                    composition.Add(new LiquidPortion(stack.liquidId, stack.amount));
                }
            }
            return composition;
        }

        /// <summary>
        /// Liquid ids are recorded before Drain because the drain can change the stack list. The
        /// drain list must line up one-to-one with them, and each drained portion is added to the
        /// receiver under its original id.
        /// </summary>
        private static void TransferLiquid(WaterContainerItem donor, WaterContainerItem receiver, float amount)
        {
            List<string> donorLiquidIds = new List<string>(donor.stack.Count);
            foreach (LiquidStack stack in donor.stack)
            {
                donorLiquidIds.Add(stack != null ? stack.liquidId : null);
            }
            List<float> drain = donor.CalculateDrain(amount);
            if (drain.Count != donorLiquidIds.Count)
            {
                throw new InvalidOperationException("The game's liquid stack changed while calculating the transfer.");
            }
            float donorProvided = Sum(drain);
            donor.Drain(drain);
            for (int index = 0; index < drain.Count; index++)
            {
                float portion = drain[index];
                if (portion <= 0f)
                {
                    continue;
                }
                float received = receiver.AddLiquid(donorLiquidIds[index], portion);
                if (Mathf.Abs(received - portion) > 0.001f)
                {
                    throw new InvalidOperationException(
                        $"The receiver accepted {received:F3} of {portion:F3} ml of liquid '{donorLiquidIds[index]}'.");
                }
            }
            if (Mathf.Abs(donorProvided - amount) > 0.001f)
            {
                throw new InvalidOperationException(
                    $"The donor could provide {donorProvided:F3} of {amount:F3} ml for transfer.");
            }
        }

        /// <summary>
        /// Lets the game choose which stacks to drain, then throws if the amount actually removed
        /// differs from the request by more than 0.001.
        /// </summary>
        private static void DrainLiquid(WaterContainerItem container, float amount)
        {
            List<float> drain = container.CalculateDrain(amount);
            float removed = Sum(drain);
            container.Drain(drain);
            if (Mathf.Abs(removed - amount) > 0.001f)
            {
                throw new InvalidOperationException(
                    $"The container could drain {removed:F3} of {amount:F3} ml.");
            }
        }

        /// <summary>
        /// Splits the amount by mix weights, and the last liquid takes whatever remains, so
        /// rounding never loses volume. With water 3 and milk 1 and 8 to add, water gets 6 and milk
        /// gets 2. Throws if the container accepts less.
        /// </summary>
        private static void AddLiquid(
            WaterContainerItem container,
            List<LiquidPortion> composition,
            float amount)
        {
            float compositionTotal = 0f;
            foreach (LiquidPortion portion in composition)
            {
                compositionTotal += portion.Amount;
            }
            if (compositionTotal <= 0f)
            {
                throw new InvalidOperationException("The selected liquid composition is empty.");
            }
            float remaining = amount;
            for (int index = 0; index < composition.Count && remaining > 0.001f; index++)
            {
                float portion = index == composition.Count - 1
                    ? remaining
                    : amount * (composition[index].Amount / compositionTotal);
                portion = Mathf.Min(portion, remaining);
                float added = container.AddLiquid(composition[index].LiquidId, portion);
                remaining -= added;
            }
            if (remaining > 0.001f)
            {
                throw new InvalidOperationException(
                    $"The container could not accept {remaining:F3} ml of simulated liquid.");
            }
        }

        /// <summary>
        /// Clamps both amounts to at least zero and to their capacities, moves overflow into the
        /// other side's free space, and returns what does not fit. A receiver at 300 of 250 with a
        /// source at 190 of 200 moves 10 across and returns 40.
        /// </summary>
        private static float RouteCapacityOverflow(
            ref float receiverAmount,
            float receiverCapacity,
            ref float sourceAmount,
            float sourceCapacity)
        {
            receiverAmount = Mathf.Max(0f, receiverAmount);
            sourceAmount = Mathf.Max(0f, sourceAmount);
            float unreportedHeight = 0f;
            if (receiverAmount > receiverCapacity)
            {
                float overflow = receiverAmount - receiverCapacity;
                receiverAmount = receiverCapacity;
                float movable = Mathf.Min(
                    overflow,
                    Mathf.Max(0f, sourceCapacity - sourceAmount)
                );
                sourceAmount += movable;
                unreportedHeight += overflow - movable;
            }
            if (sourceAmount > sourceCapacity)
            {
                float overflow = sourceAmount - sourceCapacity;
                sourceAmount = sourceCapacity;
                float movable = Mathf.Min(
                    overflow,
                    Mathf.Max(0f, receiverCapacity - receiverAmount)
                );
                receiverAmount += movable;
                unreportedHeight += overflow - movable;
            }
            return unreportedHeight;
        }

        private static float Sum(List<float> amounts)
        {
            float total = 0f;
            foreach (float amount in amounts)
            {
                total += amount;
            }
            return total;
        }

        /// <summary>
        /// Zero is allowed; negative, NaN and infinite values throw.
        /// </summary>
        private static void ValidateAmount(float amount, string label)
        {
            if (amount < 0f || float.IsNaN(amount) || float.IsInfinity(amount))
            {
                throw new InvalidOperationException($"The game reported an invalid {label}: {amount}.");
            }
        }

        private static void ValidateCapacity(float capacity, string label)
        {
            if (capacity < 0f || float.IsNaN(capacity) || float.IsInfinity(capacity))
            {
                throw new InvalidOperationException($"The game reported an invalid {label}: {capacity}.");
            }
        }

        /// <summary>
        /// Creates a centred container image at its native sprite size and takes its shape from the
        /// precomputed boundary data, or from the fixed syringe geometry. Without a detected
        /// opening the outline stays empty.
        /// </summary>
        private static ContainerVisual CreateContainer(
            RectTransform parent,
            string name,
            Sprite sprite,
            Vector2 position,
            float rotation,
            bool isSyringe)
        {
            Image image = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image)).GetComponent<Image>();
            RectTransform rectTransform = image.rectTransform;
            rectTransform.SetParent(parent, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
            rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotation);
            // Default scale 4, or 4.8 for syringes; ApplyAreaScale may replace it for other
            // containers.
            float spriteScale = 4f * (isSyringe
                ? SyringeContainerScaleMultiplier
                : 1f);
            rectTransform.localScale = Vector3.one * spriteScale;
            image.sprite = sprite;
            image.preserveAspect = false;
            image.raycastTarget = true;

            bool hasOpening = ModSprites.TryGetPrecomputedBoundary(
                sprite,
                out ContainerBoundaryData boundary)
                && boundary.HasOpening;

            Vector2 openingCenter = hasOpening ? boundary.OpeningPosition : Vector2.zero;
            float openingWidth = hasOpening ? boundary.OpeningWidth : 0f;
            Vector2 leftOpening = Vector2.zero;
            Vector2 rightOpening = Vector2.zero;
            Vector2[] outline = Array.Empty<Vector2>();
            Vector2[][] interiorWalls = Array.Empty<Vector2[]>();
            Vector2[] collisionOutline = Array.Empty<Vector2>();
            SyringeGeometry geometry = isSyringe
                ? CreateSyringeGeometry(sprite)
                : default;
            // Syringes always have an opening, taken from their fixed geometry, and their wall
            // outline serves for collisions.
            if (isSyringe)
            {
                openingCenter = geometry.OpeningCenter;
                leftOpening = geometry.OpeningLeft;
                rightOpening = geometry.OpeningRight;
                openingWidth = Vector2.Distance(leftOpening, rightOpening);
                hasOpening = true;
                outline = geometry.FluidOutline;
                collisionOutline = geometry.CollisionOutline;
            }
            else if (hasOpening)
            {
                // Other containers get a horizontal opening centred on the boundary's opening
                // position. Interior walls and collision points are used only when the outline has
                // at least two points.
                leftOpening = openingCenter - new Vector2(openingWidth * 0.5f, 0f);
                rightOpening = openingCenter + new Vector2(openingWidth * 0.5f, 0f);
                outline = boundary.WallCenterlinePoints;
                if (outline.Length >= 2)
                {
                    interiorWalls = boundary.InteriorWalls;
                    collisionOutline = boundary.CollisionPoints;
                }
            }
            return new ContainerVisual(
                rectTransform,
                openingCenter,
                leftOpening,
                rightOpening,
                hasOpening,
                outline,
                interiorWalls,
                collisionOutline,
                isSyringe,
                geometry);
        }

        /// <summary>
        /// Stores the offset from the scaled pointer to the container, so dragging keeps the same
        /// grab point.
        /// </summary>
        private void StartDragging(ContainerVisual container, Vector2 handPosition)
        {
            heldVisual = container;
            heldContainer = container.Transform;
            heldOffset = container.Transform.anchoredPosition - handPosition / fitScale;
        }

        /// <summary>
        /// Syringes always rotate about the needle tip. Other containers resume pivot tracking on
        /// the side already chosen unless they are upright; in that case RotateContainer chooses a
        /// side from the first pointer movement.
        /// </summary>
        private void StartRotating(ContainerVisual container, Vector2 handPosition)
        {
            activeRotationContainer = container;
            rotationAngle = container.Transform.localEulerAngles.z;
            rotationStartPointer = handPosition / fitScale;
            rotationStartCenter = container.Transform.anchoredPosition;
            rotationTrackingStarted = false;
            // Sector is floor(angle / 180): 190 degrees gives sector 1, 350 gives 1, 10 gives 0.
            rotationVerticalSector = Mathf.FloorToInt(rotationAngle / 180f);
            if (container.IsSyringe)
            {
                Vector2 needlePoint = LiquidContainerLayout.TransformOpeningPoint(
                    container.Transform,
                    container.Geometry.NeedlePoint);
                rotationPivotPosition = container.Transform.anchoredPosition + needlePoint;
                Vector2 pointerVector = rotationStartPointer - rotationPivotPosition;
                rotationLastPointerAngle = Mathf.Atan2(
                    pointerVector.y,
                    pointerVector.x) * Mathf.Rad2Deg;
                rotationTrackingStarted = true;
            }
            else if (container.HasRotationPivot && !IsAtVerticalPosition(rotationAngle))
            {
                StartPivotTracking(rotationStartPointer);
            }
        }

        /// <summary>
        /// Rotates the held container about its pivot by the change in the pointer's angle around
        /// that pivot. The turn is split into collision-checked sub-steps, stops at the first
        /// overlap, and may flip the pivot to the other opening edge on each half-turn.
        /// </summary>
        private void RotateContainer(Vector2 handPosition)
        {
            Vector2 pointer = handPosition / fitScale;
            // The first real pointer movement picks the pivot side: clockwise motion (a negative
            // signed angle) pivots on the right edge, counterclockwise on the left.
            if (!rotationTrackingStarted)
            {
                Vector2 startVector = rotationStartPointer
                    - rotationStartCenter;
                Vector2 currentVector = pointer - rotationStartCenter;
                float startAngle = Vector2.SignedAngle(
                    startVector,
                    currentVector);
                if (Mathf.Abs(startAngle) < 0.1f)
                {
                    return;
                }
                activeRotationContainer.PivotIsRight = startAngle < 0f;
                activeRotationContainer.HasRotationPivot = true;
                // From upright, the sector is set so the pivot flips only after half a turn:
                // turning clockwise from 0 gives sector −1, with the flip at −182 degrees; turning
                // counterclockwise keeps sector 0, with the flip at 182.
                if (IsAtVerticalPosition(rotationAngle))
                {
                    int verticalPosition = Mathf.RoundToInt(rotationAngle / 180f);
                    rotationVerticalSector = startAngle < 0f
                        ? verticalPosition - 1
                        : verticalPosition;
                }
                StartPivotTracking(rotationStartPointer);
            }
            Vector2 pointerVector = pointer - rotationPivotPosition;
            // A pointer on top of the pivot has no defined angle, so the frame is skipped.
            if (pointerVector.sqrMagnitude < 0.01f)
            {
                return;
            }
            float currentPointerAngle = Mathf.Atan2(
                pointerVector.y,
                pointerVector.x) * Mathf.Rad2Deg;
            // DeltaAngle wraps into −180..180, so moving across the ±180 line counts as a small
            // step.
            float movement = Mathf.DeltaAngle(
                rotationLastPointerAngle,
                currentPointerAngle);
            rotationLastPointerAngle = currentPointerAngle;
            if (Mathf.Abs(movement) < 0.01f)
            {
                return;
            }
            // Sub-step count covers both the angle and the arc length at the farthest outline
            // point. A radius of 200 turning 3 degrees travels about 10.5 units, which gives 6
            // steps of 0.5 degrees instead of 2.
            ContainerVisual container = activeRotationContainer;
            Vector2 pivot = GetRotationPivotPoint(container);
            float rotationRadius = 0f;
            Vector2[] collisionOutline = container.IsSyringe
                ? container.CollisionOutlinePoints
                : container.OutlinePoints;
            foreach (Vector2 outlinePoint in collisionOutline)
            {
                rotationRadius = Mathf.Max(
                    rotationRadius,
                    Vector2.Distance(outlinePoint, pivot)
                    * container.Transform.localScale.x);
            }
            float collisionTravel = rotationRadius * Mathf.Abs(movement) * Mathf.Deg2Rad;
            int subsampleCount = Mathf.Max(
                Mathf.CeilToInt(Mathf.Abs(movement) / CollisionStep),
                Mathf.CeilToInt(collisionTravel / CollisionStep));
            float angleStep = movement / Mathf.Max(1, subsampleCount);
            Vector2 originalPosition = container.Transform.anchoredPosition;
            float originalAngle = container.Transform.localEulerAngles.z;
            bool stoppedByContainer = false;
            bool stoppedByFunnel = false;
            // Each step poses the container, checks for overlap, and on a hit restores the
            // previous pose and stops. A pivot switch also ends the loop, since later steps would
            // turn about the old pivot position.
            for (int step = 0; step < subsampleCount; step++)
            {
                float previousAngle = rotationAngle;
                float nextAngle = previousAngle + angleStep;
                ApplyRotationPose(container, nextAngle);
                if (WouldOverlap(container))
                {
                    stoppedByContainer = WouldOverlapOtherContainer(container);
                    stoppedByFunnel = WouldOverlapFunnel(container);
                    ApplyRotationPose(container, previousAngle);
                    break;
                }
                rotationAngle = nextAngle;
                if (TrySwitchRotationPivot(container, previousAngle, rotationAngle, pointer))
                {
                    break;
                }
            }
            // Impact speed is the requested arc length per second in screen units, so a fast flick
            // that is blocked early still counts as a hard hit.
            if (stoppedByContainer)
            {
                PlayContainerImpact(
                    container,
                    collisionTravel * fitScale / Mathf.Max(Time.unscaledDeltaTime, 0.001f));
            }
            if (stoppedByFunnel)
            {
                PlayFunnelImpact(
                    container,
                    collisionTravel * fitScale / Mathf.Max(Time.unscaledDeltaTime, 0.001f));
            }
            if (IsSeparated(container))
            {
                containerImpactContact = false;
            }
            if (IsSeparatedFromFunnel(container))
            {
                funnelImpactContact = false;
            }
            // The simulation receives the old and new pose, so drops inside follow the container's
            // motion.
            liquidSimulation.ApplyContainerPoseChange(
                container.Transform,
                originalPosition,
                originalAngle,
                container.Transform.anchoredPosition,
                container.Transform.localEulerAngles.z,
                Vector2.one * RotationMovementInfluence
            );
        }

        /// <summary>
        /// Sweeps the container toward the target in steps of at most CollisionStep and stops one
        /// step before the first overlap. Drops inside then move by the same displacement, and an
        /// impact sound may play.
        /// </summary>
        private void MoveContainer(ContainerVisual visual, Vector2 targetPosition)
        {
            RectTransform rectTransform = visual.Transform;
            Vector2 originalPosition = rectTransform.anchoredPosition;
            float distance = Vector2.Distance(originalPosition, targetPosition);
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / CollisionStep));
            bool stoppedByContainer = false;
            bool stoppedByFunnel = false;
            for (int step = 1; step <= steps; step++)
            {
                Vector2 position = Vector2.Lerp(
                    originalPosition,
                    targetPosition,
                    step / (float)steps
                );
                rectTransform.anchoredPosition = position;
                if (WouldOverlap(visual))
                {
                    stoppedByContainer = WouldOverlapOtherContainer(visual);
                    stoppedByFunnel = WouldOverlapFunnel(visual);
                    rectTransform.anchoredPosition = Vector2.Lerp(
                        originalPosition,
                        targetPosition,
                        (step - 1) / (float)steps
                    );
                    break;
                }
            }
            // Drops move by the displacement actually reached, not the requested one.
            liquidSimulation.TranslateContainerDrops(
                rectTransform,
                rectTransform.anchoredPosition - originalPosition,
                new Vector2(
                    TranslationHorizontalInfluence,
                    TranslationVerticalInfluence
                )
            );
            // Impact speed uses the requested distance per second at screen scale: 20 units in
            // 1/60 s at fitScale 1 is 1200, above the default strong threshold of 900.
            if (stoppedByContainer)
            {
                PlayContainerImpact(
                    visual,
                    distance * fitScale / Mathf.Max(Time.unscaledDeltaTime, 0.001f));
            }
            if (stoppedByFunnel)
            {
                PlayFunnelImpact(
                    visual,
                    distance * fitScale / Mathf.Max(Time.unscaledDeltaTime, 0.001f));
            }
            if (IsSeparated(visual))
            {
                containerImpactContact = false;
            }
            if (IsSeparatedFromFunnel(visual))
            {
                funnelImpactContact = false;
            }
        }

        /// <summary>
        /// Rotates to the given angle, then moves the container so its pivot point lands back on
        /// rotationPivotPosition, which keeps the pivot fixed in screenRoot space.
        /// </summary>
        private void ApplyRotationPose(ContainerVisual visual, float angle)
        {
            Vector2 pivot = GetRotationPivotPoint(visual);
            visual.Transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            visual.Transform.anchoredPosition = rotationPivotPosition
                - LiquidContainerLayout.TransformOpeningPoint(visual.Transform, pivot);
        }

        /// <summary>
        /// The needle tip for syringes; otherwise the right or left opening edge, as PivotIsRight
        /// says.
        /// </summary>
        private static Vector2 GetRotationPivotPoint(ContainerVisual visual)
        {
            return visual.IsSyringe
                ? visual.Geometry.NeedlePoint
                : visual.PivotIsRight
                    ? visual.RightOpeningPoint
                    : visual.LeftOpeningPoint;
        }

        private bool WouldOverlap(ContainerVisual moving)
        {
            return WouldOverlapOtherContainer(moving)
                || WouldOverlapFunnel(moving);
        }

        /// <summary>
        /// The container's liquid outline is tested against the thickened funnel walls, while
        /// container-to-container checks use the collision outlines.
        /// </summary>
        private bool WouldOverlapFunnel(ContainerVisual moving)
        {
            return hasFunnel
                && ContainerShapeCollision.OverlapsPolylineSegments(
                    moving.OutlinePoints,
                    moving.Transform.anchoredPosition,
                    moving.Transform.localScale.x,
                    moving.Transform.localEulerAngles.z,
                    funnelWallPoints,
                    FunnelCollisionThickness * funnelSpriteScale);
        }

        /// <summary>
        /// Separated means there is no overlap even with ContainerSeparatedGap added to the wall
        /// thickness; with no funnel the container always counts as separated.
        /// </summary>
        private bool IsSeparatedFromFunnel(ContainerVisual moving)
        {
            return !hasFunnel
                || !ContainerShapeCollision.OverlapsPolylineSegments(
                    moving.OutlinePoints,
                    moving.Transform.anchoredPosition,
                    moving.Transform.localScale.x,
                    moving.Transform.localEulerAngles.z,
                    funnelWallPoints,
                    FunnelCollisionThickness * funnelSpriteScale + ContainerSeparatedGap);
        }

        private bool WouldOverlapOtherContainer(ContainerVisual moving)
        {
            ContainerVisual other = moving == receivingContainer
                ? sourceContainer
                : receivingContainer;
            RectTransform movingTransform = moving.Transform;
            RectTransform otherTransform = other.Transform;
            return ContainerShapeCollision.Overlaps(
                moving.CollisionOutlinePoints,
                movingTransform.anchoredPosition,
                movingTransform.localScale.x,
                movingTransform.localEulerAngles.z,
                other.CollisionOutlinePoints,
                otherTransform.anchoredPosition,
                otherTransform.localScale.x,
                otherTransform.localEulerAngles.z);
        }

        /// <summary>
        /// Separated means the collision outlines are not within ContainerSeparatedGap of each
        /// other.
        /// </summary>
        private bool IsSeparated(ContainerVisual moving)
        {
            ContainerVisual other = moving == receivingContainer
                ? sourceContainer
                : receivingContainer;
            RectTransform movingTransform = moving.Transform;
            RectTransform otherTransform = other.Transform;
            return !ContainerShapeCollision.Near(
                moving.CollisionOutlinePoints,
                movingTransform.anchoredPosition,
                movingTransform.localScale.x,
                movingTransform.localEulerAngles.z,
                other.CollisionOutlinePoints,
                otherTransform.anchoredPosition,
                otherTransform.localScale.x,
                otherTransform.localEulerAngles.z,
                ContainerSeparatedGap);
        }

        /// <summary>
        /// Plays one impact per contact, from both containers' materials. A syringe's own sound is
        /// always the weak variant.
        /// </summary>
        private void PlayContainerImpact(ContainerVisual moving, float velocity)
        {
            if (containerImpactContact)
            {
                return;
            }
            ContainerVisual other = moving == receivingContainer
                ? sourceContainer
                : receivingContainer;
            ContainerMaterial movingMaterial = moving == receivingContainer
                ? receivingContainerMaterial
                : sourceContainerMaterial;
            ContainerMaterial otherMaterial = other == receivingContainer
                ? receivingContainerMaterial
                : sourceContainerMaterial;
            containerImpactContact = true;
            TryPlayContainerImpact(
                movingMaterial,
                otherMaterial,
                velocity,
                moving.IsSyringe);
            TryPlayContainerImpact(
                otherMaterial,
                movingMaterial,
                velocity,
                other.IsSyringe);
        }

        /// <summary>
        /// Same latch-and-play logic against the funnel, using the catalog's "funnel" material; the
        /// funnel's own sound is never forced weak.
        /// </summary>
        private void PlayFunnelImpact(ContainerVisual moving, float velocity)
        {
            if (funnelImpactContact)
            {
                return;
            }

            funnelImpactContact = true;
            ContainerMaterial movingMaterial = moving == receivingContainer
                ? receivingContainerMaterial
                : sourceContainerMaterial;
            ContainerMaterial funnelMaterial = ContainerMaterialCatalog.GetMaterial("funnel");
            TryPlayContainerImpact(
                movingMaterial,
                funnelMaterial,
                velocity,
                moving.IsSyringe);
            TryPlayContainerImpact(
                funnelMaterial,
                movingMaterial,
                velocity,
                false);
        }

        /// <summary>
        /// Plays nothing for a container without a material, and nothing for a non-cardboard
        /// material hitting cardboard, so cardboard impacts use only the cardboard sound.
        /// </summary>
        private void TryPlayContainerImpact(
            ContainerMaterial material,
            ContainerMaterial otherMaterial,
            float velocity,
            bool forceWeak)
        {
            if (material == ContainerMaterial.Unknown)
            {
                return;
            }
            if (otherMaterial == ContainerMaterial.Cardboard
                && material != ContainerMaterial.Cardboard)
            {
                return;
            }
            // strongImpact and the percentage are computed only for the log line; the catalog
            // decides the actual sound and volume.
            bool strongImpact = !forceWeak
                && velocity >= containerImpactThreshold;
            float effectiveVolumePercent = ContainerImpactAudioCatalog.GetVolume(
                    velocity,
                    containerImpactThreshold,
                    containerImpactWeakVolumeMultiplier,
                    containerImpactStrongVolumeMultiplier,
                    containerImpactStrongMinimumVolume,
                    containerImpactFullVolumeVelocity,
                    containerImpactMasterVolumeMultiplier) * DefaultMaximumFillAudioSpeed;
            Debug.Log(
                $"[RealisticLiquidTransfer] Container impact detected: material={material}, "
                + $"otherMaterial={otherMaterial}, impact force proxy={velocity:F1}px/s, "
                + $"strong threshold={containerImpactThreshold:F0}px/s, "
                + $"sound={(strongImpact ? "strong" : "weak")}, "
                + $"volume={effectiveVolumePercent:F0}%.");
            ContainerImpactAudioCatalog.TryPlay(
                material,
                velocity,
                containerImpactThreshold,
                containerImpactWeakVolumeMultiplier,
                containerImpactStrongVolumeMultiplier,
                containerImpactStrongMinimumVolume,
                containerImpactFullVolumeVelocity,
                containerImpactMasterVolumeMultiplier,
                containerImpactPitchVariation,
                forceWeak,
                impactAudioSource);
        }

        /// <summary>
        /// Fixes the pivot's position in screenRoot space and records the pointer's angle around
        /// it, so the next RotateContainer call measures movement from here.
        /// </summary>
        private void StartPivotTracking(Vector2 pointer)
        {
            ContainerVisual container = activeRotationContainer;
            Vector2 pivot = GetRotationPivotPoint(container);
            rotationPivotPosition = container.Transform.anchoredPosition
                + LiquidContainerLayout.TransformOpeningPoint(
                    container.Transform,
                    pivot);
            Vector2 pointerVector = pointer - rotationPivotPosition;
            rotationLastPointerAngle = Mathf.Atan2(
                pointerVector.y,
                pointerVector.x) * Mathf.Rad2Deg;
            rotationTrackingStarted = true;
        }

        /// <summary>
        /// Flips the pivot side when the accumulated angle passes a multiple of 180 by more than
        /// the hysteresis, then re-anchors the pivot and pointer angle. In sector 0, going from 181
        /// to 182.1 crosses 182, which moves to sector 1 and flips the pivot.
        /// </summary>
        private bool TrySwitchRotationPivot(
            ContainerVisual visual,
            float previousAngle,
            float currentAngle,
            Vector2 pointer)
        {
            if (visual.IsSyringe)
            {
                return false;
            }
            bool crossedBoundary = false;
            if (currentAngle > previousAngle)
            {
                float nextBoundary = (rotationVerticalSector + 1) * 180f;
                if (currentAngle >= nextBoundary + PivotSwitchHysteresis)
                {
                    rotationVerticalSector++;
                    crossedBoundary = true;
                }
            }
            else if (currentAngle < previousAngle)
            {
                float previousBoundary = rotationVerticalSector * 180f;
                if (currentAngle <= previousBoundary - PivotSwitchHysteresis)
                {
                    rotationVerticalSector--;
                    crossedBoundary = true;
                }
            }
            if (!crossedBoundary)
            {
                return false;
            }
            visual.PivotIsRight = !visual.PivotIsRight;
            Vector2 pivot = visual.PivotIsRight
                ? visual.RightOpeningPoint
                : visual.LeftOpeningPoint;
            rotationPivotPosition = visual.Transform.anchoredPosition
                + LiquidContainerLayout.TransformOpeningPoint(
                    visual.Transform,
                    pivot);
            Vector2 pointerVector = pointer - rotationPivotPosition;
            rotationLastPointerAngle = Mathf.Atan2(
                pointerVector.y,
                pointerVector.x) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// True within 2 degrees of a multiple of 180: 179 rounds to 180 and differs by 1, so it
        /// counts; 175 does not.
        /// </summary>
        private static bool IsAtVerticalPosition(float angle)
        {
            float verticalAngle = Mathf.Round(angle / 180f) * 180f;
            return Mathf.Abs(
                Mathf.DeltaAngle(angle, verticalAngle)) <= PivotSwitchHysteresis;
        }

        /// <summary>
        /// Points are in the container's unscaled local space. HasRotationPivot and PivotIsRight
        /// are the only mutable members and persist from one rotation to the next.
        /// </summary>
        private sealed class ContainerVisual
        {
            internal ContainerVisual(
                RectTransform transform,
                Vector2 openingCenterPoint,
                Vector2 leftOpeningPoint,
                Vector2 rightOpeningPoint,
                bool hasOpening,
                Vector2[] outlinePoints,
                Vector2[][] interiorWalls,
                Vector2[] collisionOutlinePoints,
                bool isSyringe,
                SyringeGeometry geometry)
            {
                Transform = transform;
                OpeningCenterPoint = openingCenterPoint;
                LeftOpeningPoint = leftOpeningPoint;
                RightOpeningPoint = rightOpeningPoint;
                HasOpening = hasOpening;
                OutlinePoints = outlinePoints;
                InteriorWalls = interiorWalls;
                CollisionOutlinePoints = collisionOutlinePoints;
                IsSyringe = isSyringe;
                Geometry = geometry;
            }

            internal RectTransform Transform { get; }
            internal Vector2 OpeningCenterPoint { get; }
            internal Vector2 LeftOpeningPoint { get; }
            internal Vector2 RightOpeningPoint { get; }
            internal bool HasOpening { get; }
            internal Vector2[] OutlinePoints { get; }
            internal Vector2[][] InteriorWalls { get; }
            internal Vector2[] CollisionOutlinePoints { get; }
            internal bool IsSyringe { get; }
            internal SyringeGeometry Geometry { get; }
            internal bool HasRotationPivot { get; set; }
            internal bool PivotIsRight { get; set; }
        }

        private readonly struct LiquidPortion
        {
            internal LiquidPortion(string liquidId, float amount)
            {
                LiquidId = liquidId;
                Amount = amount;
            }

            internal string LiquidId { get; }
            internal float Amount { get; }
        }

        /// <summary>
        /// Per-syringe state. The credits are fractional volumes earned over time before whole
        /// drops move, and LastRequestedAmount is the handle amount the next change is measured
        /// from.
        /// </summary>
        private sealed class SyringeVisual
        {
            internal SyringeVisual(
                ContainerVisual container,
                int containerIndex,
                float capacity,
                RectTransform handleTransform)
            {
                Container = container;
                ContainerIndex = containerIndex;
                Capacity = capacity;
                HandleTransform = handleTransform;
                IntakeRequests = new List<SyringeIntakeRequest>();
            }

            internal ContainerVisual Container { get; }
            internal int ContainerIndex { get; }
            internal float Capacity { get; }
            internal RectTransform HandleTransform { get; }
            internal float EjectionVolumeCredit { get; set; }
            internal float IntakeVolumeCredit { get; set; }
            internal float LastRequestedAmount { get; set; }
            internal List<SyringeIntakeRequest> IntakeRequests { get; }
            internal float DiagnosticLiquidTaken { get; set; }
            internal float NextDiagnosticLogTime { get; set; }
        }

        /// <summary>
        /// A class rather than a struct, so the cancel and consume methods can shrink a request in
        /// place through the list.
        /// </summary>
        private sealed class SyringeIntakeRequest
        {
            internal SyringeIntakeRequest(float remainingVolume)
            {
                RemainingVolume = remainingVolume;
            }

            internal float RemainingVolume { get; set; }
        }

        /// <summary>
        /// Fixed syringe shape in pivot-relative local points. FluidBottom and FluidTop carry only
        /// a Y value, with X at 0.
        /// </summary>
        private readonly struct SyringeGeometry
        {
            internal SyringeGeometry(
                Vector2[] fluidOutline,
                Vector2[] collisionOutline,
                Vector2 openingCenter,
                Vector2 openingLeft,
                Vector2 openingRight,
                float fluidBottomY,
                float fluidTopY,
                Rect bodyHitbox,
                Vector2 needlePoint)
            {
                FluidOutline = fluidOutline;
                CollisionOutline = collisionOutline;
                OpeningCenter = openingCenter;
                OpeningLeft = openingLeft;
                OpeningRight = openingRight;
                FluidBottom = new Vector2(0f, fluidBottomY);
                FluidTop = new Vector2(0f, fluidTopY);
                BodyHitbox = bodyHitbox;
                NeedlePoint = needlePoint;
            }

            internal Vector2[] FluidOutline { get; }
            internal Vector2[] CollisionOutline { get; }
            internal Vector2 OpeningCenter { get; }
            internal Vector2 OpeningLeft { get; }
            internal Vector2 OpeningRight { get; }
            internal Vector2 FluidBottom { get; }
            internal Vector2 FluidTop { get; }
            internal Rect BodyHitbox { get; }
            internal Vector2 NeedlePoint { get; }
        }
    }
}
