/*
 * Runs a drag-and-pour minigame. One or two game liquid containers appear as scaled UI sprites
 * over a drop-based LiquidSimulation, and the simulated result is then written back into the
 * game's containers. Start builds the sprites, scales each one by capacity against the reference
 * sprite's area, lays them out and fits the layout to the screen. Update turns left-button presses
 * into dragging or syringe plunger moves and right-button presses into rotation about an opening
 * corner; dragging and rotation advance in small collision-checked steps and then report the pose
 * change to the simulation. CommitTransfer adds each liquid type's simulated change to the game's
 * stack amounts, caps the results by capacity, then drains and adds stacks to match. Simulation
 * buffers use index 0 for the receiving container and 1 for the source, with container 1's types
 * starting at an offset of LiquidTypeBufferLength.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// The minigame keeps paired state for the receiving container (simulation index 0) and the
    /// source container (index 1). In drain-only mode the source slot still holds a hidden visual,
    /// so code that always reads both slots keeps working.
    /// </summary>
    internal sealed class LiquidTransferMinigame : Minigame
    {
        /// <summary>
        /// Start multiplies the hand sprite's saved size by this times fitScale, and RestoreHand
        /// puts the saved size back.
        /// </summary>
        private const float HandScale = 0.85f;
        /// <summary>
        /// Base localScale given to every container on creation. ApplyAreaScale multiplies it by
        /// the square root of a capacity-to-area ratio; syringes keep it unchanged.
        /// </summary>
        private const float ContainerScale = 4f;
        /// <summary>
        /// Horizontal space, in screen-root units before fitScale, left between the two containers
        /// by PositionContainersSideBySide.
        /// </summary>
        private const float ContainerGap = 40f;
        /// <summary>
        /// Subtracted from each half-extent of the screen in GetFitScale, so the fitted layout
        /// keeps this margin from the screen edge.
        /// </summary>
        private const float ScreenPadding = 40f;
        /// <summary>
        /// Largest sub-step size for collision checks. MoveContainer uses it as a distance per
        /// step, and RotateContainer uses it both as degrees per step and as arc length per step at
        /// the farthest outline point.
        /// </summary>
        private const float CollisionStep = 2f;
        /// <summary>
        /// Degrees past a multiple of 180 that the angle must reach before the rotation pivot flips
        /// sides; IsAtVerticalPosition uses the same value as its tolerance.
        /// </summary>
        private const float PivotSwitchHysteresis = 2f;
        /// <summary>
        /// Per-axis factors passed to the simulation with each pose change; with 1 on both axes the
        /// full movement is reported.
        /// </summary>
        private const float RotationMovementInfluence = 1f;
        private const float TranslationHorizontalInfluence = 1f;
        private const float TranslationVerticalInfluence = 1f;
        /// <summary>
        /// SmoothDamp time used while the plunger is pulled outward, so the handle eases toward the
        /// pointer instead of snapping to it.
        /// </summary>
        private const float SyringeHandleSmoothTime = 0.04f;
        /// <summary>
        /// Fastest inward plunger speed in container-local units per second; it is lowered when
        /// drops sit near the needle end of the barrel.
        /// </summary>
        private const float SyringeFreePistonSpeed = 420f;
        /// <summary>
        /// Millilitres per second that pushing the plunger may move out of the syringe. The same
        /// rate also caps inward piston speed so that barrel volume and ejected volume stay
        /// matched.
        /// </summary>
        private const float SyringeEjectionRate = 24f;
        /// <summary>
        /// Speed given to drops pushed out of the needle, applied along the needle's root-space
        /// direction.
        /// </summary>
        private const float SyringeEjectionSpeed = 1000f;
        /// <summary>
        /// Area scaling measures other sprites against this sprite's area, which is taken to hold
        /// referenceCapacity.
        /// </summary>
        private const string ReferenceSpriteName = "coffee";
        private const float ReferenceCapacity = 250f;
        private const bool SimulationFrozen = false;
        /// <summary>
        /// Static, so all instances share it. Any constructor whose sprite name matches the
        /// reference name overwrites it, and the value persists after that minigame ends.
        /// </summary>
        private static float referenceCapacity = ReferenceCapacity;
        private readonly WaterContainerItem receivingGameContainer;
        private readonly WaterContainerItem sourceGameContainer;
        /// <summary>
        /// The "original" sprite name, capacity, amount and composition feed sprite lookup, area
        /// scaling and the simulation's initial fill; the game containers are read again when the
        /// transfer is committed.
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
        /// One drain amount per stack slot, sized from the stack count at construction.
        /// ApplyLiquidTargets throws if the stack count has changed by commit time.
        /// </summary>
        private readonly List<float> receivingDrainPlan;
        private readonly List<float> sourceDrainPlan;
        /// <summary>
        /// Set only by the single-container constructor. It hides the second container and makes
        /// commit touch only the receiving game container.
        /// </summary>
        private readonly bool drainOnly;
        private Image handImage;
        private Text controlsText;
        private RectTransform screenRoot;
        private RectTransform overlayRoot;
        private LiquidSimulation liquidSimulation;
        private HandAlphaGradient handAlphaGradient;
        /// <summary>
        /// Saved in Start so RestoreHand can return the shared hand image to its prior size and
        /// aspect setting.
        /// </summary>
        private Vector2 originalHandSize;
        private bool originalPreserveAspect;
        private ContainerVisual receivingContainer;
        private ContainerVisual sourceContainer;
        /// <summary>
        /// Drag state. heldOffset is the container position minus the pointer, both in screen-root
        /// units, so the grab point stays under the pointer.
        /// </summary>
        private RectTransform heldContainer;
        private ContainerVisual heldVisual;
        private Vector2 heldOffset;
        /// <summary>
        /// Syringe visuals exist only for containers whose sprite name marks them as syringes.
        /// activeSyringe is the one whose handle the left button is dragging.
        /// </summary>
        private SyringeVisual receivingSyringe;
        private SyringeVisual sourceSyringe;
        private SyringeVisual activeSyringe;
        /// <summary>
        /// Gap between the handle's local y and the pointer's local y at grab time, so the handle
        /// keeps its offset instead of jumping to the pointer.
        /// </summary>
        private float syringeHandlePointerOffset;
        /// <summary>
        /// Rotation state. rotationAngle accumulates without wrapping, and the pivot position is a
        /// fixed screen-root point that ApplyRotationPose keeps in place.
        /// </summary>
        private ContainerVisual activeRotationContainer;
        private bool rotatingWithRightMouse;
        private float rotationAngle;
        private Vector2 rotationStartPointer;
        private Vector2 rotationStartCenter;
        private Vector2 rotationPivotPosition;
        private float rotationLastPointerAngle;
        /// <summary>
        /// Index of the 180-degree band the angle is in (floor of angle / 180). Leaving the band by
        /// more than the hysteresis flips the pivot to the other opening corner.
        /// </summary>
        private int rotationVerticalSector;
        /// <summary>
        /// False until the pivot corner and pointer reference angle have been chosen; rotation
        /// deltas are measured only after that.
        /// </summary>
        private bool rotationTrackingStarted;
        /// <summary>
        /// Set at the end of a CommitTransfer that finishes, so later calls return at once. A call
        /// that throws leaves it false.
        /// </summary>
        private bool transferCommitted;
        /// <summary>
        /// Uniform scale applied to screenRoot. Pointer positions are divided by it to get
        /// screen-root units.
        /// </summary>
        private float fitScale;
        /// <summary>
        /// Each array holds 2 * LiquidTypeBufferLength floats: container 0's types start at 0 and
        /// container 1's at LiquidTypeBufferLength.
        /// </summary>
        private float[] initialSimulatedLiquidAmounts;
        private float[] finalSimulatedLiquidAmounts;
        private float[] targetLiquidAmounts;
        private float[] unreturnedLiquidByType;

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
            LiquidProfileEntry[] secondOriginalLiquidComposition)
        {
            // Two-container mode: the first arguments describe the receiving container and the
            // second set describes the source.
            this.receivingGameContainer = receivingGameContainer;
            this.sourceGameContainer = sourceGameContainer;
            // Drain plans are sized now from the current stack counts; commit checks that these
            // counts have not changed.
            receivingDrainPlan = CreateDrainPlan(receivingGameContainer);
            sourceDrainPlan = CreateDrainPlan(sourceGameContainer);
            this.firstOriginalContainerSpriteName = firstOriginalContainerSpriteName;
            this.firstOriginalContainerCapacity = firstOriginalContainerCapacity;
            this.firstOriginalContainerAmount = firstOriginalContainerAmount;
            // A null composition becomes an empty array, so later code never has to check it for
            // null.
            this.firstOriginalLiquidComposition = firstOriginalLiquidComposition ?? Array.Empty<LiquidProfileEntry>();
            this.secondOriginalContainerSpriteName = secondOriginalContainerSpriteName;
            this.secondOriginalContainerCapacity = secondOriginalContainerCapacity;
            this.secondOriginalContainerAmount = secondOriginalContainerAmount;
            this.secondOriginalLiquidComposition = secondOriginalLiquidComposition ?? Array.Empty<LiquidProfileEntry>();
            // When both sprites match the reference name, the second check runs last, so the
            // source's capacity wins.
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
        /// Drain-only mode with one container. The second slot reuses the same sprite and capacity
        /// so a visual can still be built, but it starts empty and is hidden in Start.
        /// </summary>
        internal LiquidTransferMinigame(
            WaterContainerItem container,
            string originalContainerSpriteName,
            float originalContainerCapacity,
            float originalContainerAmount,
            LiquidProfileEntry[] originalLiquidComposition)
        {
            receivingGameContainer = container;
            sourceGameContainer = null;
            receivingDrainPlan = CreateDrainPlan(container);
            // A null container gives an empty drain plan; commit never applies it because
            // drainOnly is set.
            sourceDrainPlan = CreateDrainPlan(null);
            firstOriginalContainerSpriteName = originalContainerSpriteName;
            secondOriginalContainerSpriteName = originalContainerSpriteName;
            firstOriginalContainerCapacity = originalContainerCapacity;
            secondOriginalContainerCapacity = originalContainerCapacity;
            firstOriginalContainerAmount = originalContainerAmount;
            secondOriginalContainerAmount = 0f;
            firstOriginalLiquidComposition = originalLiquidComposition ?? Array.Empty<LiquidProfileEntry>();
            secondOriginalLiquidComposition = Array.Empty<LiquidProfileEntry>();
            drainOnly = true;
            if (string.Equals(originalContainerSpriteName, ReferenceSpriteName, StringComparison.OrdinalIgnoreCase)
                && originalContainerCapacity > 0f)
            {
                referenceCapacity = originalContainerCapacity;
            }
        }

        public override HandSpriteType HandType()
        {
            return HandSpriteType.Grab;
        }

        public override float HandRotOffset()
        {
            // The offset grows with horizontal hand position at 0.02 per unit, so handPos.x = 100
            // returns 2 and the hand is centred at 0.
            return game.handPos.x * 0.02f;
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
        /// Builds the scene in a fixed order. Containers are scaled and positioned first, fitScale
        /// is measured from that layout, the simulation is created from the final transforms, and
        /// syringe handles are placed from simulated amounts.
        /// </summary>
        public override void Start()
        {
            MinigameBase minigame = game;
            // The screen root sits at sibling index 0, so it draws behind the other children of
            // minigameScreen. The overlay is made last and draws above them.
            GameObject root = new GameObject("RealisticLiquidTransferScreen", typeof(RectTransform));
            screenRoot = root.GetComponent<RectTransform>();
            screenRoot.SetParent(minigame.minigameScreen, false);
            screenRoot.anchorMin = new Vector2(0.5f, 0.5f);
            screenRoot.anchorMax = new Vector2(0.5f, 0.5f);
            screenRoot.pivot = new Vector2(0.5f, 0.5f);
            screenRoot.sizeDelta = minigame.minigameScreen.rect.size;
            screenRoot.SetSiblingIndex(0);
            minigame.spawnedMiniGame = screenRoot;
            overlayRoot = CreateOverlayRoot(minigame.minigameScreen);
            controlsText = CreateControlsText(overlayRoot);

            // Both containers start at the origin with no rotation; area scaling and layout move
            // them afterwards.
            receivingContainer = CreateContainer(
                screenRoot,
                "ReceivingContainer",
                ModSprites.GetContainer(firstOriginalContainerSpriteName, firstOriginalContainerCapacity),
                Vector2.zero,
                0f,
                IsSyringeSprite(firstOriginalContainerSpriteName));
            sourceContainer = CreateContainer(
                screenRoot,
                "SourceContainer",
                ModSprites.GetContainer(secondOriginalContainerSpriteName, secondOriginalContainerCapacity),
                Vector2.zero,
                0f,
                IsSyringeSprite(secondOriginalContainerSpriteName));
            // Area of the reference sprite in its own pixel units. A result of 0 makes
            // ApplyAreaScale leave both containers at ContainerScale.
            double referenceArea = EstimateSpriteArea(ModSprites.GetContainer(ReferenceSpriteName));
            if (!receivingContainer.IsSyringe)
            {
                ApplyAreaScale(receivingContainer, firstOriginalContainerCapacity, referenceArea, firstOriginalContainerSpriteName);
            }

            if (!sourceContainer.IsSyringe)
            {
                ApplyAreaScale(sourceContainer, secondOriginalContainerCapacity, referenceArea, secondOriginalContainerSpriteName);
            }

            // Drain-only: the opening centre of the single container is placed on the screen-root
            // origin, and the unused visual is parked far away and deactivated.
            if (drainOnly)
            {
                receivingContainer.Transform.anchoredPosition = -TransformOpeningPoint(
                    receivingContainer.Transform,
                    receivingContainer.OpeningCenterPoint);
                sourceContainer.Transform.anchoredPosition = Vector2.one * 100000f;
                sourceContainer.Transform.gameObject.SetActive(false);
            }
            else
            {
                PositionContainersSideBySide(receivingContainer, sourceContainer);
            }

            handImage = minigame.handTransform.GetComponent<Image>();
            originalHandSize = handImage.rectTransform.sizeDelta;
            originalPreserveAspect = handImage.preserveAspect;
            // Measured after layout so the bounds include each container's scale and position;
            // drain-only mode leaves the hidden container out.
            fitScale = drainOnly
                ? GetFitScale(minigame.minigameScreen, screenRoot, receivingContainer)
                : GetFitScale(minigame.minigameScreen, screenRoot, receivingContainer, sourceContainer);
            screenRoot.localScale = Vector3.one * fitScale;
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
                1.85f);
            // Doubled so one flat array holds both containers' per-type amounts at offsets 0 and
            // LiquidTypeBufferLength.
            int stateLength = liquidSimulation.LiquidTypeBufferLength * 2;
            initialSimulatedLiquidAmounts = new float[stateLength];
            finalSimulatedLiquidAmounts = new float[stateLength];
            targetLiquidAmounts = new float[stateLength];
            // Handles are created after the simulation because UpdateSyringeHandlePositions reads
            // simulated amounts and sends piston positions back to it.
            if (receivingContainer.IsSyringe)
            {
                receivingSyringe = CreateSyringeVisual(receivingContainer, 0, firstOriginalContainerCapacity);
            }

            if (sourceContainer.IsSyringe)
            {
                sourceSyringe = CreateSyringeVisual(sourceContainer, 1, secondOriginalContainerCapacity);
            }

            UpdateSyringeHandlePositions();
            liquidSimulation.SetSurfaceShaderEnabled(true);
            liquidSimulation.SetColorTransitionSharpness(0f);
            liquidSimulation.SetSimulationFrozen(SimulationFrozen);
            liquidSimulation.SetDropCollisionPasses(6);
            liquidSimulation.SetCollisionCorrectionPercent(100);
            liquidSimulation.SetVelocityContactMarginTenths(5);
            handImage.preserveAspect = true;
            // The hand grows and shrinks with the fitted layout; preserveAspect keeps the sprite's
            // proportions at the new size.
            handImage.rectTransform.sizeDelta = originalHandSize * (HandScale * fitScale);
            handAlphaGradient = handImage.gameObject.AddComponent<HandAlphaGradient>();
        }

        /// <summary>
        /// Full-screen child of minigameScreen rather than of screenRoot, so its contents are not
        /// affected by fitScale. It is moved to the last sibling so it draws on top.
        /// </summary>
        private static RectTransform CreateOverlayRoot(RectTransform parent)
        {
            GameObject root = new GameObject("RealisticLiquidTransferOverlay", typeof(RectTransform));
            RectTransform transform = root.GetComponent<RectTransform>();
            transform.SetParent(parent, false);
            transform.anchorMin = Vector2.zero;
            transform.anchorMax = Vector2.one;
            transform.pivot = new Vector2(0.5f, 0.5f);
            transform.anchoredPosition = Vector2.zero;
            transform.sizeDelta = Vector2.zero;
            transform.SetAsLastSibling();
            return transform;
        }

        /// <summary>
        /// Anchored at bottom centre, 20 units up, with a width 80 less than the parent's.
        /// raycastTarget is off, so the label never appears in uiCasts and never blocks container
        /// hits.
        /// </summary>
        private static Text CreateControlsText(RectTransform parent)
        {
            GameObject gameObject = new GameObject("LiquidTransferControls", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            Text text = gameObject.GetComponent<Text>();
            RectTransform rect = text.rectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, 20f);
            rect.sizeDelta = new Vector2(parent.rect.width - 80f, 32f);
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 16;
            text.alignment = TextAnchor.MiddleCenter;
            text.text = "LMB to hold | RMB to rotate | ESC to finish";
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Handles one frame of input and then always ticks the simulation. Inside the if/else
        /// chain, only one of rotation, plunger drag or container drag acts per frame, in that
        /// priority.
        /// </summary>
        public override void Update(List<RaycastResult> uiCasts)
        {
            MinigameBase minigame = game;
            // Hand position converted to screen-root units; every hit test and local-point
            // conversion below uses this space.
            Vector2 pointer = minigame.handPos / fitScale;
            // A new left press clears all drag and rotation state, then picks a target. A syringe
            // body wins over a syringe handle, which wins over a non-syringe container hit by the
            // UI raycast.
            if (minigame.handStartedClicking)
            {
                heldContainer = null;
                heldVisual = null;
                activeSyringe = null;
                activeRotationContainer = null;
                rotatingWithRightMouse = false;

                ContainerVisual syringeBody = GetSyringeBodyUnderPointer(pointer);
                if (syringeBody != null)
                {
                    StartDragging(syringeBody, minigame.handPos);
                }
                else
                {
                    activeSyringe = GetSyringeHandleUnderPointer(pointer);
                    if (activeSyringe != null)
                    {
                        Vector2 localPointer = ToContainerLocalPoint(activeSyringe.Container, pointer);
                        // Storing the offset and zeroing the velocity lets the plunger start from
                        // rest at its current position.
                        syringeHandlePointerOffset = activeSyringe.HandleTransform.anchoredPosition.y - localPointer.y;
                        activeSyringe.HandleVelocity = 0f;
                    }
                    else
                    {
                        // Reached only when no handle was hit. When a handle is hit, syringeBody
                        // stays null and no drag starts.
                        syringeBody = GetContainerUnderPointer(uiCasts);
                    }

                    if (syringeBody != null)
                    {
                        StartDragging(syringeBody, minigame.handPos);
                    }
                }
            }

            // A right press on any container cancels a left-button drag and starts rotation.
            // activeSyringe is left as it is, but rotation outranks the plunger below.
            if (Input.GetMouseButtonDown(1))
            {
                ContainerVisual rotated = GetSyringeBodyUnderPointer(pointer) ?? GetContainerUnderPointer(uiCasts);
                if (rotated != null)
                {
                    heldContainer = null;
                    heldVisual = null;
                    StartRotating(rotated, minigame.handPos);
                    rotatingWithRightMouse = true;
                }
            }

            if (Input.GetMouseButtonUp(1) && rotatingWithRightMouse)
            {
                activeRotationContainer = null;
                rotatingWithRightMouse = false;
            }

            // Releasing the left button during a right-button rotation changes nothing; otherwise
            // it ends dragging and plunger use. It also clears the syringe's velocity and ejection
            // credit so the next push starts fresh.
            if (minigame.handStoppedClicking && !rotatingWithRightMouse)
            {
                heldContainer = null;
                heldVisual = null;
                if (activeSyringe != null)
                {
                    activeSyringe.HandleVelocity = 0f;
                    activeSyringe.EjectionVolumeCredit = 0f;
                }

                activeSyringe = null;
                activeRotationContainer = null;
            }

            if (activeRotationContainer != null && rotatingWithRightMouse && Input.GetMouseButton(1))
            {
                RotateContainer(minigame.handPos);
            }
            else if (activeSyringe != null && minigame.handClicking)
            {
                UpdateSyringePlunger(activeSyringe, pointer);
            }
            else if (heldContainer && minigame.handClicking)
            {
                // The target is found by writing and then restoring anchoredPosition, so
                // MoveContainer still starts from the unmoved position and can step toward the
                // target with collision checks.
                Vector2 previousAnchoredPosition = heldContainer.anchoredPosition;
                heldContainer.anchoredPosition = minigame.handPos / fitScale + heldOffset;
                Vector2 targetPosition = heldContainer.anchoredPosition;
                heldContainer.anchoredPosition = previousAnchoredPosition;
                MoveContainer(heldVisual, targetPosition);
            }

            // Unscaled time keeps the simulation running when game time is paused or slowed. The
            // pointer is passed in screen-root units.
            liquidSimulation.Tick(Time.unscaledDeltaTime, SimulationFrozen, pointer);
        }

        /// <summary>
        /// The handle becomes a child of the syringe, so it moves, rotates and scales with it. A
        /// bottom-centre pivot at FluidBottom.y marks an empty barrel, and raycastTarget is off so
        /// presses still reach the body sprite.
        /// </summary>
        private SyringeVisual CreateSyringeVisual(ContainerVisual container, int containerIndex, float capacity)
        {
            Sprite handleSprite = ModSprites.GetContainer("syringehandle");
            GameObject handleObject = new GameObject("SyringeHandle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Image handleImage = handleObject.GetComponent<Image>();
            RectTransform rect = handleImage.rectTransform;
            rect.SetParent(container.Transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, container.Geometry.FluidBottom.y);
            rect.sizeDelta = handleSprite.rect.size;
            handleImage.sprite = handleSprite;
            handleImage.preserveAspect = false;
            handleImage.raycastTarget = false;
            rect.SetAsLastSibling();
            return new SyringeVisual(container, containerIndex, capacity, rect);
        }

        private void UpdateSyringeHandlePositions()
        {
            UpdateSyringeHandlePosition(receivingSyringe);
            UpdateSyringeHandlePosition(sourceSyringe);
        }

        /// <summary>
        /// Sets a handle from the simulated fill fraction: 5 ml in a 10 ml syringe puts it halfway
        /// between FluidBottom.y and FluidTop.y. A zero capacity gives fraction 0.
        /// </summary>
        private void UpdateSyringeHandlePosition(SyringeVisual syringe)
        {
            if (syringe == null)
            {
                return;
            }

            // A handle the player is dragging is left alone so this cannot overwrite the drag.
            if (ReferenceEquals(syringe, activeSyringe) && game.handClicking)
            {
                return;
            }

            float amount = liquidSimulation.GetContainerLiquidAmount(syringe.ContainerIndex);
            float fraction = syringe.Capacity > 0f ? Mathf.Clamp01(amount / syringe.Capacity) : 0f;
            syringe.HandleTransform.anchoredPosition = new Vector2(
                0f,
                Mathf.Lerp(syringe.Container.Geometry.FluidBottom.y, syringe.Container.Geometry.FluidTop.y, fraction));
            syringe.HandleVelocity = 0f;
            // The simulation gets the same local y so its piston matches the drawn handle.
            liquidSimulation.SetSyringePistonPosition(syringe.ContainerIndex, syringe.HandleTransform.anchoredPosition.y);
        }

        private SyringeVisual GetSyringeHandleUnderPointer(Vector2 pointerPosition)
        {
            // The receiving syringe is tested first, so it wins if both handles contain the point.
            if (IsPointerOnSyringeHandle(receivingSyringe, pointerPosition))
            {
                return receivingSyringe;
            }

            return IsPointerOnSyringeHandle(sourceSyringe, pointerPosition) ? sourceSyringe : null;
        }

        private bool IsPointerOnSyringeHandle(SyringeVisual syringe, Vector2 pointerPosition)
        {
            if (syringe == null)
            {
                return false;
            }

            // Handle-relative point in the container's unscaled local units. Since the handle is
            // neither rotated nor scaled inside the container, its own rect can be used directly,
            // with an 8-unit grace margin on every side.
            Vector2 localPointer = ToContainerLocalPoint(syringe.Container, pointerPosition) - syringe.HandleTransform.anchoredPosition;
            Rect hitArea = syringe.HandleTransform.rect;
            hitArea.xMin -= 8f;
            hitArea.xMax += 8f;
            hitArea.yMin -= 8f;
            hitArea.yMax += 8f;
            return hitArea.Contains(localPointer);
        }

        /// <summary>
        /// Reverses ToRootPoint: removes the container's position, undoes its rotation, then
        /// divides by its per-axis scale. For a container at (100, 0) with no rotation and scale 4,
        /// root point (140, 20) gives local (10, 5).
        /// </summary>
        private Vector2 ToContainerLocalPoint(ContainerVisual container, Vector2 rootPoint)
        {
            Vector3 offset = Quaternion.Inverse(container.Transform.localRotation)
                * (Vector3)(rootPoint - container.Transform.anchoredPosition);
            Vector3 scale = container.Transform.localScale;
            return new Vector2(offset.x / scale.x, offset.y / scale.y);
        }

        /// <summary>
        /// Scales by the container's localScale, rotates by its localRotation, then adds its
        /// anchoredPosition, giving a screen-root point.
        /// </summary>
        private Vector2 ToRootPoint(ContainerVisual container, Vector2 localPoint)
        {
            Vector3 offset = container.Transform.localRotation * Vector3.Scale(localPoint, container.Transform.localScale);
            return container.Transform.anchoredPosition + new Vector2(offset.x, offset.y);
        }

        /// <summary>
        /// Moves the plunger toward the pointer and turns the change in barrel volume into whole
        /// drop transfers. Pushing inward empties the syringe into the partner container if the
        /// needle is inside it, or into free space (-1) if not. Pulling outward draws drops near
        /// the needle from the partner, or from index -1 in drain-only mode. A fully pushed plunger
        /// flushes every remaining drop.
        /// </summary>
        private void UpdateSyringePlunger(SyringeVisual syringe, Vector2 pointerPosition)
        {
            SyringeGeometry geometry = syringe.Container.Geometry;
            Vector2 localPointer = ToContainerLocalPoint(syringe.Container, pointerPosition);
            // Target handle height in container-local units, kept inside the barrel. The stored
            // grab offset is added so the handle keeps its position relative to the pointer.
            float target = Mathf.Clamp(
                localPointer.y + syringeHandlePointerOffset,
                geometry.FluidBottom.y,
                geometry.FluidTop.y);
            float current = syringe.HandleTransform.anchoredPosition.y;
            int partnerIndex = drainOnly ? -1 : 1 - syringe.ContainerIndex;
            Vector2 syringeNeedle = ToRootPoint(syringe.Container, geometry.NeedlePoint);
            // Fixed root-space radius divided by the container's y scale to get local units; at
            // scale 4 it is about 2.21 local units.
            float dropRadius = 8.841675f / Mathf.Max(
                Mathf.Abs(syringe.Container.Transform.localScale.y),
                0.0001f);
            // Scan point one radius above the barrel's lower fluid end, on the centre line,
            // converted to root space; drops are looked for around it.
            Vector2 scanNeedle = ToRootPoint(
                syringe.Container,
                new Vector2(0f, geometry.FluidBottom.y + dropRadius));
            // The simulation is asked whether a drop of this syringe's own container index lies
            // within a fixed radius of the scan point.
            bool partnerDropNearby = liquidSimulation.HasContainerDropNear(
                syringe.ContainerIndex,
                scanNeedle,
                17.68335f);
            // The frame time is capped at 0.1 s so a long frame cannot move the plunger or build
            // up ejection credit in one jump.
            float elapsed = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            float appliedHandlePosition;
            // Inward motion runs at constant speed with frame time capped at 1/30 s. With drops
            // near the needle, the speed is cut to the volume rate. A 71-unit barrel holding 10 ml
            // gives 71 * 24 / 10 = 170.4 units/s, below the 420 cap, so it sweeps the barrel in
            // about 0.42 s, which is 24 ml/s.
            if (target < current)
            {
                float timeStep = Mathf.Min(elapsed, 1f / 30f);
                float pistonSpeed = SyringeFreePistonSpeed;
                if (partnerDropNearby && syringe.Capacity > 0f)
                {
                    float fluidSpan = geometry.FluidTop.y - geometry.FluidBottom.y;
                    pistonSpeed = Mathf.Min(pistonSpeed, fluidSpan * SyringeEjectionRate / syringe.Capacity);
                }

                float maxMove = pistonSpeed * timeStep;
                appliedHandlePosition = Mathf.Max(target, current - maxMove);
                syringe.HandleVelocity = 0f;
            }
            else
            {
                float velocity = syringe.HandleVelocity;
                appliedHandlePosition = Mathf.SmoothDamp(
                    current,
                    target,
                    ref velocity,
                    SyringeHandleSmoothTime,
                    float.PositiveInfinity,
                    elapsed);
                syringe.HandleVelocity = velocity;
            }

            // Handle and simulation piston are updated before any transfer, so the transfer code
            // below works against the new barrel volume.
            syringe.HandleTransform.anchoredPosition = new Vector2(0f, appliedHandlePosition);
            liquidSimulation.SetSyringePistonPosition(syringe.ContainerIndex, appliedHandlePosition);
            // Volume the barrel should hold at this handle height. maxTransfer is the whole number
            // of units of difference, with 0.001 slack: a difference of 2.9995 becomes 3.
            float requestedAmount = Mathf.InverseLerp(geometry.FluidBottom.y, geometry.FluidTop.y, appliedHandlePosition)
                * syringe.Capacity;
            float currentAmount = liquidSimulation.GetContainerLiquidAmount(syringe.ContainerIndex);
            float transferAmount = requestedAmount - currentAmount;
            int maxTransfer = Mathf.FloorToInt(Mathf.Abs(transferAmount) + 0.001f);
            // Local down (toward the needle) is mapped through the container's rotation and scale
            // to give the direction ejected drops travel in root space.
            Vector3 localNeedleDirectionOffset = syringe.Container.Transform.localRotation
                * Vector3.Scale(Vector2.down, syringe.Container.Transform.localScale);
            Vector2 needleDirection = new Vector2(
                localNeedleDirectionOffset.x,
                localNeedleDirectionOffset.y).normalized;
            // Plunger fully in: the credit is cleared and drops are transferred one call at a
            // time, with unlimited radius and count, until the container has none left or a call
            // moves nothing.
            if (appliedHandlePosition <= geometry.FluidBottom.y + 0.01f)
            {
                syringe.EjectionVolumeCredit = 0f;
                int ejectDestination = partnerIndex >= 0 && liquidSimulation.ContainsContainer(partnerIndex, syringeNeedle)
                    ? partnerIndex
                    : -1;
                int dropCount = liquidSimulation.GetContainerDropCount(syringe.ContainerIndex);
                while (dropCount > 0)
                {
                    int transferred = liquidSimulation.TryTransferNearestDrop(
                        syringe.ContainerIndex,
                        ejectDestination,
                        scanNeedle,
                        float.PositiveInfinity,
                        syringeNeedle,
                        int.MaxValue,
                        needleDirection * SyringeEjectionSpeed,
                        ejectDestination >= 0);
                    if (transferred <= 0)
                    {
                        break;
                    }

                    dropCount -= transferred;
                }

                return;
            }

            // Partly pushed with volume to spare: credit grows at the ejection rate only while
            // drops sit by the needle. Each frame moves at most the whole units of credit: 0.05 s
            // adds 1.2, so one unit goes and 0.2 carries over.
            if (transferAmount < 0f)
            {
                if (partnerDropNearby)
                {
                    syringe.EjectionVolumeCredit = Mathf.Min(
                        syringe.EjectionVolumeCredit + SyringeEjectionRate * elapsed,
                        syringe.Capacity);
                }

                int volumeTransfer = Mathf.Min(
                    maxTransfer,
                    Mathf.FloorToInt(syringe.EjectionVolumeCredit + 0.001f));
                // The needle must lie inside the partner for drops to land in it; otherwise they
                // go to index -1 with the needle-direction velocity.
                int suctionDestination = partnerIndex >= 0 && liquidSimulation.ContainsContainer(partnerIndex, syringeNeedle)
                    ? partnerIndex
                    : -1;
                while (volumeTransfer > 0)
                {
                    int transferred = liquidSimulation.TryTransferNearestDrop(
                        syringe.ContainerIndex,
                        suctionDestination,
                        scanNeedle,
                        17.68335f,
                        syringeNeedle,
                        volumeTransfer,
                        needleDirection * SyringeEjectionSpeed,
                        suctionDestination >= 0);
                    if (transferred <= 0)
                    {
                        break;
                    }

                    volumeTransfer -= transferred;
                    syringe.EjectionVolumeCredit = Mathf.Max(
                        0f,
                        syringe.EjectionVolumeCredit - transferred);
                }

                return;
            }

            // Outward or holding still: ejection credit does not carry into the next push. Less
            // than one whole unit of missing volume moves nothing this frame.
            syringe.EjectionVolumeCredit = 0f;
            if (maxTransfer <= 0)
            {
                return;
            }

            // Drops are taken from the source index nearest the needle within a fixed contact
            // radius and placed at the barrel's lower fluid end with zero velocity.
            int injectSource = drainOnly ? -1 : partnerIndex;
            Vector2 injectFlowPoint = ToRootPoint(
                syringe.Container,
                new Vector2(0f, geometry.FluidBottom.y + dropRadius));
            float injectContactRadius = 26.525024f;
            while (maxTransfer > 0)
            {
                int transferred = liquidSimulation.TryTransferNearestDrop(
                    injectSource,
                    syringe.ContainerIndex,
                    syringeNeedle,
                    injectContactRadius,
                    injectFlowPoint,
                    maxTransfer,
                    Vector2.zero,
                    false);
                if (transferred <= 0)
                {
                    break;
                }

                maxTransfer -= transferred;
            }
        }

        /// <summary>
        /// Case-insensitive exact name match; this alone decides whether a container gets syringe
        /// geometry, a handle and syringe hit testing.
        /// </summary>
        private static bool IsSyringeSprite(string spriteName)
        {
            return string.Equals(spriteName, "syringe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds syringe shapes from fixed pixel positions on the syringe sprite, measured from
        /// its top edge. FromTop turns them into pivot-relative, y-up local points: with sprite
        /// height 160 and pivot (16, 80), FromTop(15, 9) is (-1, 71). A larger top-down y therefore
        /// gives a lower local y.
        /// </summary>
        private static SyringeGeometry CreateSyringeGeometry(Sprite sprite)
        {
            Vector2 FromTop(float x, float topDownY)
            {
                return new Vector2(x - sprite.pivot.x, sprite.rect.height - topDownY - sprite.pivot.y);
            }

            Vector2 barrelBottomLeft = FromTop(6f, 12f);
            Vector2 barrelBottomRight = FromTop(24f, 12f);
            Vector2 barrelTopRight = FromTop(24f, 83f);
            Vector2 barrelTopLeft = FromTop(6f, 83f);
            // Closed barrel loop (first point repeated), pixels 6 to 24 across and 12 to 83 down.
            // This is the fluid boundary handed to the simulation.
            Vector2[] fluidOutline = { barrelBottomLeft, barrelBottomRight, barrelTopRight, barrelTopLeft, barrelBottomLeft };
            Vector2 needleBottomLeft = FromTop(2f, 8f);
            Vector2 needleBottomRight = FromTop(28f, 8f);
            Vector2 needleTopRight = FromTop(26f, 87f);
            Vector2 needleTopLeft = FromTop(4f, 87f);
            // A slightly wider and taller closed shape, used for container-to-container collision
            // and rotation radius.
            Vector2[] collisionOutline = { needleBottomLeft, needleBottomRight, needleTopRight, needleTopLeft, needleBottomLeft };
            // Axis-aligned box around the collision shape; the lower local y (top-down 87) is the
            // minimum and the higher (top-down 8) the maximum.
            Rect bodyHitbox = Rect.MinMaxRect(
                needleBottomLeft.x,
                needleTopLeft.y,
                needleBottomRight.x,
                needleBottomRight.y);
            // Opening across pixels 3 to 27 at top-down 9. Fluid bottom is the barrel edge at
            // top-down 83 and fluid top the edge at top-down 12, so FluidBottom.y < FluidTop.y.
            // The needle point at top-down 140 is where syringes pivot.
            return new SyringeGeometry(
                fluidOutline,
                collisionOutline,
                FromTop(15f, 9f),
                FromTop(3f, 9f),
                FromTop(27f, 9f),
                barrelTopLeft.y,
                barrelBottomLeft.y,
                bodyHitbox,
                FromTop(15f, 140f));
        }

        /// <summary>
        /// Sets a uniform scale so that sprite area, compared with the reference sprite, matches
        /// capacity compared with referenceCapacity. Length scales with the square root of area:
        /// target 1000 with referenceCapacity 250 and equal areas gives ratio 4, length factor 2
        /// and scale 8. A zero or non-finite input or result leaves ContainerScale in place.
        /// </summary>
        private static void ApplyAreaScale(
            ContainerVisual container,
            float targetCapacity,
            double referenceArea,
            string originalSpriteName)
        {
            double containerArea = EstimateContainerArea(container.OutlinePoints, container.InteriorWalls);
            if (targetCapacity <= 0f || referenceArea <= 0.0 || containerArea <= 0.0)
            {
                return;
            }

            double capacityRatio = (targetCapacity / referenceCapacity) * (referenceArea / containerArea);
            if (capacityRatio <= 0.0 || double.IsNaN(capacityRatio) || double.IsInfinity(capacityRatio))
            {
                return;
            }

            float lengthScale = (float)Math.Sqrt(capacityRatio);
            container.Transform.localScale = Vector3.one * (ContainerScale * lengthScale);
        }

        /// <summary>
        /// Returns 0 when the sprite is missing or ModSprites finds no opening or outline. That 0
        /// makes ApplyAreaScale skip scaling.
        /// </summary>
        private static double EstimateSpriteArea(Sprite sprite)
        {
            if (!sprite || !ModSprites.TryFindOpening(sprite, out Vector2 openingCenter, out float openingWidth)
                || !ModSprites.TryFindOutline(sprite, openingCenter, openingWidth, out Vector2[] outline))
            {
                return 0.0;
            }

            return EstimateContainerArea(outline, ModSprites.FindInteriorWalls(sprite, openingCenter, openingWidth));
        }

        /// <summary>
        /// Outline area minus the area of each interior wall shape, floored at 0 so walls larger
        /// than the outline never give a negative area.
        /// </summary>
        private static double EstimateContainerArea(Vector2[] outline, Vector2[][] interiorWalls)
        {
            double area = EstimateOutlineArea(outline);
            foreach (Vector2[] wall in interiorWalls)
            {
                area -= EstimateOutlineArea(wall);
            }

            return Math.Max(0.0, area);
        }

        /// <summary>
        /// Shoelace formula with wrap-around, taken as an absolute value so winding direction does
        /// not matter. Square (0,0),(2,0),(2,2),(0,2) sums to 8, giving area 4. A repeated closing
        /// point adds a zero term.
        /// </summary>
        private static double EstimateOutlineArea(Vector2[] outline)
        {
            if (outline.Length < 3)
            {
                return 0.0;
            }

            double signedArea = 0.0;
            for (int index = 0; index < outline.Length; index++)
            {
                Vector2 current = outline[index];
                Vector2 next = outline[(index + 1) % outline.Length];
                signedArea += (double)current.x * next.y - (double)next.x * current.y;
            }

            return Math.Abs(signedArea) * 0.5;
        }

        /// <summary>
        /// A container counts as hit only if its image is among the UI raycast hits and the
        /// simulation also reports the pointer inside that container index. Syringes are skipped
        /// here because they use their body hitbox. The first match in raycast order is returned.
        /// </summary>
        private ContainerVisual GetContainerUnderPointer(List<RaycastResult> uiCasts)
        {
            Vector2 pointer = game.handPos / fitScale;
            foreach (RaycastResult raycastResult in uiCasts)
            {
                if (ReferenceEquals(raycastResult.gameObject, receivingContainer.Transform.gameObject)
                    && !receivingContainer.IsSyringe
                    && liquidSimulation.ContainsContainer(0, pointer))
                {
                    return receivingContainer;
                }

                if (ReferenceEquals(raycastResult.gameObject, sourceContainer.Transform.gameObject)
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

            return IsPointerOnSyringeBody(sourceContainer, pointerPosition) ? sourceContainer : null;
        }

        /// <summary>
        /// The pointer is tested against the body hitbox in unscaled local units, so the test
        /// follows the syringe's position, rotation and scale.
        /// </summary>
        private bool IsPointerOnSyringeBody(ContainerVisual container, Vector2 pointerPosition)
        {
            if (!container.IsSyringe)
            {
                return false;
            }

            Vector2 localPointer = ToContainerLocalPoint(container, pointerPosition);
            return container.Geometry.BodyHitbox.Contains(localPointer);
        }

        /// <summary>
        /// Removes the overlay and hand gradient and restores the hand's size and aspect. Fields
        /// are nulled and checked, so repeat calls skip the overlay and gradient steps. Nothing
        /// runs past the overlay step if the hand image no longer exists.
        /// </summary>
        internal void RestoreHand()
        {
            if (overlayRoot)
            {
                GameObject overlayObject = overlayRoot.gameObject;
                overlayObject.SetActive(false);
                UnityEngine.Object.Destroy(overlayObject);
                overlayRoot = null;
            }

            if (!handImage)
            {
                return;
            }

            // Unity's Destroy is deferred to the end of the frame, so the component is disabled
            // and the image marked dirty first; the rebuild then happens with it already inactive.
            if (handAlphaGradient)
            {
                handAlphaGradient.enabled = false;
                handImage.SetVerticesDirty();
                UnityEngine.Object.Destroy(handAlphaGradient);
                handAlphaGradient = null;
            }

            handImage.rectTransform.sizeDelta = originalHandSize;
            handImage.preserveAspect = originalPreserveAspect;
            handImage.SetVerticesDirty();
            // Passing true asks the game to reapply its hand sprite after the size and aspect are
            // restored.
            game.UpdateHandSprite(true);
        }

        /// <summary>
        /// Turns simulated per-type changes into game stack changes. The steps run in order: build
        /// targets, capture spilled liquid (no-loss mode only), resolve capacity overflow, return
        /// spilled liquid where room allows, then drain and add stacks. Any mismatch throws before
        /// transferCommitted is set.
        /// </summary>
        internal void CommitTransfer()
        {
            if (transferCommitted)
            {
                return;
            }

            // Unity's bool conversion treats destroyed objects as missing; drain-only mode needs
            // only the receiving container.
            if (!receivingGameContainer || (!drainOnly && !sourceGameContainer))
            {
                throw new InvalidOperationException("Cannot commit liquid simulation because a required game container is unavailable.");
            }

            // Both snapshots come from the simulation, indexed the same way as
            // targetLiquidAmounts.
            liquidSimulation.GetInitialSimulatedLiquidAmounts(initialSimulatedLiquidAmounts);
            liquidSimulation.GetFinalSimulatedLiquidAmounts(finalSimulatedLiquidAmounts);
            int typeCount = liquidSimulation.LiquidTypeCount;
            int stride = liquidSimulation.LiquidTypeBufferLength;
            BuildTargetLiquidAmounts(receivingGameContainer, 0, typeCount, stride);
            if (!drainOnly)
            {
                BuildTargetLiquidAmounts(sourceGameContainer, 1, typeCount, stride);
            }

            // Only two-container mode can return spilled liquid, because it needs a second
            // container's room to use first.
            bool preserveAllUnreturnedLiquid = !drainOnly && NoLiquidLossSetting.IsEnabled;
            if (preserveAllUnreturnedLiquid)
            {
                // Captured before overflow routing, so it measures only liquid the simulation lost
                // and not amounts that capacity limits remove.
                CaptureUnreturnedLiquid(typeCount, stride);
            }

            float receiverCapacity = receivingGameContainer.Capacity;
            // Zero capacity is allowed; negative, NaN or infinite values throw.
            ValidateCapacity(receiverCapacity, "receiver capacity");
            float lostAmount = 0f;
            float sourceCapacity = 0f;
            if (drainOnly)
            {
                // Drain-only mode has no second container to take overflow, so the excess is
                // removed across types in proportion.
                lostAmount = ClampLiquidAmountsToCapacity(targetLiquidAmounts, 0, typeCount, receiverCapacity);
            }
            else
            {
                sourceCapacity = sourceGameContainer.Capacity;
                ValidateCapacity(sourceCapacity, "source capacity");
                lostAmount = RouteLiquidCapacityOverflow(
                    targetLiquidAmounts,
                    typeCount,
                    stride,
                    receiverCapacity,
                    sourceCapacity);
            }

            if (preserveAllUnreturnedLiquid)
            {
                lostAmount += RedistributeUnreturnedLiquid(typeCount, stride, receiverCapacity, sourceCapacity);
            }

            // The receiving container is written first; if it throws, the source container is left
            // untouched.
            ApplyLiquidTargets(receivingGameContainer, 0, typeCount, stride, receivingDrainPlan);
            if (!drainOnly)
            {
                ApplyLiquidTargets(sourceGameContainer, 1, typeCount, stride, sourceDrainPlan);
            }

            transferCommitted = true;
        }

        /// <summary>
        /// Per type, compares the simulation's starting total in both containers with the combined
        /// targets. Starting with 100 ml and ending with targets 60 and 30 leaves 10 ml unreturned.
        /// Gaps of 0.001 or less count as zero.
        /// </summary>
        private void CaptureUnreturnedLiquid(int typeCount, int stride)
        {
            unreturnedLiquidByType = new float[typeCount];
            for (int type = 0; type < typeCount; type++)
            {
                float initialAmount = initialSimulatedLiquidAmounts[type] + initialSimulatedLiquidAmounts[stride + type];
                float finalAmount = targetLiquidAmounts[type] + (drainOnly ? 0f : targetLiquidAmounts[stride + type]);
                float missing = Mathf.Max(0f, initialAmount - finalAmount);
                unreturnedLiquidByType[type] = missing > 0.001f ? missing : 0f;
            }
        }

        /// <summary>
        /// Returns spilled liquid, source container first, then the receiver, each up to its free
        /// room and keeping the spilled mix. Types A 6 and B 4 with 5 ml of source room give a
        /// scale of 0.5: A 3 and B 2 go to the source. With 2 ml of receiver room, 1.2 and 0.8 go
        /// to the receiver. The 3 ml left over is returned.
        /// </summary>
        private float RedistributeUnreturnedLiquid(int typeCount, int stride, float receiverCapacity, float sourceCapacity)
        {
            // Room is measured before either move, from the targets that overflow routing has
            // already capped.
            float receiverRoom = Mathf.Max(0f, receiverCapacity - SumLiquidAmounts(targetLiquidAmounts, 0, typeCount));
            float sourceRoom = drainOnly
                ? 0f
                : Mathf.Max(0f, sourceCapacity - SumLiquidAmounts(targetLiquidAmounts, stride, typeCount));
            float remaining = SumLiquidAmounts(unreturnedLiquidByType, 0, typeCount);
            float sourceDestined = Mathf.Min(remaining, sourceRoom);
            if (sourceDestined > 0f && remaining > 0f)
            {
                float scale = sourceDestined / remaining;
                for (int type = 0; type < typeCount; type++)
                {
                    float moved = unreturnedLiquidByType[type] * scale;
                    targetLiquidAmounts[stride + type] += moved;
                    unreturnedLiquidByType[type] -= moved;
                }
            }

            remaining = SumLiquidAmounts(unreturnedLiquidByType, 0, typeCount);
            float receiverDestined = Mathf.Min(remaining, receiverRoom);
            if (receiverDestined > 0f && remaining > 0f)
            {
                float scale = receiverDestined / remaining;
                for (int type = 0; type < typeCount; type++)
                {
                    float moved = unreturnedLiquidByType[type] * scale;
                    targetLiquidAmounts[type] += moved;
                    unreturnedLiquidByType[type] -= moved;
                }
            }

            return SumLiquidAmounts(unreturnedLiquidByType, 0, typeCount);
        }

        /// <summary>
        /// Target per type = the game's current stack amount + (final - initial simulated amount).
        /// A game holding 80 ml of a type whose simulated amount went from 80 to 50 gets a target
        /// of 50. Results below -0.001 throw; smaller negatives are clamped to 0.
        /// </summary>
        private void BuildTargetLiquidAmounts(WaterContainerItem container, int containerIndex, int typeCount, int stride)
        {
            float finalTotal = container.CurrentTotal;
            ValidateAmount(finalTotal, string.Format("container {0} amount", containerIndex + 1));
            int offset = containerIndex * stride;
            float initialTotal = 0f;
            for (int type = 0; type < typeCount; type++)
            {
                string liquidId = liquidSimulation.GetLiquidId(type);
                float initialAmount = GetLiquidAmount(container, liquidId);
                initialTotal += initialAmount;
                float delta = finalSimulatedLiquidAmounts[offset + type] - initialSimulatedLiquidAmounts[offset + type];
                float adjusted = initialAmount + delta;
                if (adjusted < -0.001f)
                {
                    throw new InvalidOperationException(string.Format(
                        "The simulation tried to remove more liquid '{0}' than container {1} holds.",
                        liquidId,
                        containerIndex + 1));
                }

                targetLiquidAmounts[offset + type] = Mathf.Max(0f, adjusted);
            }

            // The per-type sums cover only the simulation's liquid types, so they must match
            // CurrentTotal within 0.01 ml; any larger gap throws.
            if (Mathf.Abs(initialTotal - finalTotal) > 0.01f)
            {
                throw new InvalidOperationException(string.Format(
                    "Container {0} liquid stacks total {1:F3} ml, ",
                    containerIndex + 1,
                    initialTotal)
                    + string.Format("but the game reports {0:F3} ml.", finalTotal));
            }
        }

        /// <summary>
        /// Adds every non-null stack whose id matches exactly (ordinal, case-sensitive); returns 0
        /// when none match.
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

        /// <summary>
        /// Brings one container's per-type amounts down to capacity, keeping proportions, and
        /// returns the removed total. A total of 120 with capacity 100 scales each type by 1 -
        /// 20/120 and returns 20.
        /// </summary>
        private float ClampLiquidAmountsToCapacity(float[] amounts, int offset, int typeCount, float capacity)
        {
            float total = SumLiquidAmounts(amounts, offset, typeCount);
            float removed = Mathf.Max(0f, total - capacity);
            RemoveLiquidProportionally(amounts, offset, typeCount, removed, total);
            return removed;
        }

        /// <summary>
        /// Receiver overflow first moves into the source's free room with the receiver's mix, and
        /// the rest is removed. Source overflow then moves back into any receiver room. Receiver
        /// 130/100 and source 40/50 move 10 to the source and remove 20, so 20 is lost.
        /// </summary>
        private float RouteLiquidCapacityOverflow(
            float[] amounts,
            int typeCount,
            int stride,
            float receiverCapacity,
            float sourceCapacity)
        {
            float lostAmount = 0f;
            float receiverTotal = SumLiquidAmounts(amounts, 0, typeCount);
            float receiverOverflow = Mathf.Max(0f, receiverTotal - receiverCapacity);
            if (receiverOverflow > 0f)
            {
                float sourceTotal = SumLiquidAmounts(amounts, stride, typeCount);
                float moved = Mathf.Min(receiverOverflow, Mathf.Max(0f, sourceCapacity - sourceTotal));
                MoveLiquidProportionally(amounts, 0, stride, typeCount, moved, receiverTotal);
                // The total passed in is the receiver's total after the move, so the fraction
                // removed is exact: 20 of 120 leaves 100.
                RemoveLiquidProportionally(amounts, 0, typeCount, receiverOverflow - moved, receiverTotal - moved);
                lostAmount += receiverOverflow - moved;
            }

            float sourceValueTotal = SumLiquidAmounts(amounts, stride, typeCount);
            float sourceOverflow = Mathf.Max(0f, sourceValueTotal - sourceCapacity);
            if (sourceOverflow > 0f)
            {
                float core = SumLiquidAmounts(amounts, 0, typeCount);
                float moved = Mathf.Min(sourceOverflow, Mathf.Max(0f, receiverCapacity - core));
                MoveLiquidProportionally(amounts, stride, 0, typeCount, moved, sourceValueTotal);
                RemoveLiquidProportionally(amounts, stride, typeCount, sourceOverflow - moved, sourceValueTotal - moved);
                lostAmount += sourceOverflow - moved;
            }

            return lostAmount;
        }

        /// <summary>
        /// Sums typeCount entries starting at offset; use offset 0 for container 0 and the stride
        /// for container 1.
        /// </summary>
        private static float SumLiquidAmounts(float[] amounts, int offset, int typeCount)
        {
            float sum = 0f;
            for (int type = 0; type < typeCount; type++)
            {
                sum += amounts[offset + type];
            }

            return sum;
        }

        /// <summary>
        /// Moves a share of every type from one offset to another, with the fraction capped at 1 so
        /// a source is never drawn below zero.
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

            float fraction = Mathf.Min(1f, moved / sourceTotal);
            for (int type = 0; type < typeCount; type++)
            {
                float amount = amounts[sourceOffset + type] * fraction;
                amounts[sourceOffset + type] -= amount;
                amounts[destinationOffset + type] += amount;
            }
        }

        /// <summary>
        /// Scales every type by 1 - removed / total, clamped to [0, 1]; a zero or negative removed
        /// amount or total leaves the amounts unchanged.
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

            float fraction = Mathf.Clamp01(1f - removed / total);
            for (int type = 0; type < typeCount; type++)
            {
                amounts[offset + type] *= fraction;
            }
        }

        /// <summary>
        /// Brings one game container to its targets in two passes. First every type with an excess
        /// gets a drain amount, taken from matching stacks in list order, and all of it is drained
        /// in one Drain call. Then each type still below its target has the shortfall added through
        /// AddLiquid. Draining first means amounts leave the container before new amounts arrive.
        /// </summary>
        private void ApplyLiquidTargets(WaterContainerItem container, int containerIndex, int typeCount, int stride, List<float> drainPlan)
        {
            int offset = containerIndex * stride;
            if (drainPlan.Count != container.stack.Count)
            {
                throw new InvalidOperationException(string.Format(
                    "Container {0} stack changed while the minigame was active.",
                    containerIndex + 1));
            }

            // The reused plan is zeroed first, so amounts from earlier use never leak into this
            // drain.
            for (int stackIndex = 0; stackIndex < drainPlan.Count; stackIndex++)
            {
                drainPlan[stackIndex] = 0f;
            }

            for (int type = 0; type < typeCount; type++)
            {
                string liquidId = liquidSimulation.GetLiquidId(type);
                float excess = GetLiquidAmount(container, liquidId) - targetLiquidAmounts[offset + type];
                if (excess <= 0.001f)
                {
                    continue;
                }

                float remainingToDrain = excess;
                for (int stackIndex = 0; stackIndex < container.stack.Count && remainingToDrain > 0.001f; stackIndex++)
                {
                    LiquidStack stack = container.stack[stackIndex];
                    if (stack == null || !string.Equals(stack.liquidId, liquidId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // A stack that appears under the same id more than once can give only what
                    // earlier passes have not already planned from it.
                    float available = Mathf.Max(0f, stack.amount - drainPlan[stackIndex]);
                    float taken = Mathf.Min(available, remainingToDrain);
                    drainPlan[stackIndex] += taken;
                    remainingToDrain -= taken;
                }

                // Throws when the matching stacks together cannot supply the excess, before
                // anything has been drained.
                if (remainingToDrain > 0.001f)
                {
                    throw new InvalidOperationException(string.Format(
                        "The container could not drain {0:F3} ml of liquid '{1}'.",
                        excess,
                        liquidId));
                }
            }

            if (Sum(drainPlan) > 0.001f)
            {
                container.Drain(drainPlan);
            }

            for (int type = 0; type < typeCount; type++)
            {
                string liquidId = liquidSimulation.GetLiquidId(type);
                float currentAmount = GetLiquidAmount(container, liquidId);
                float missing = targetLiquidAmounts[offset + type] - currentAmount;
                if (missing <= 0.001f)
                {
                    continue;
                }

                // Amounts are re-read after the drain, so only the true shortfall is added. Throws
                // if the container accepted a different amount.
                float added = container.AddLiquid(liquidId, missing);
                if (Mathf.Abs(added - missing) > 0.001f)
                {
                    throw new InvalidOperationException(string.Format(
                        "The container accepted {0:F3} of {1:F3} ml of liquid '{2}'.",
                        added,
                        missing,
                        liquidId));
                }
            }
        }

        /// <summary>
        /// One zero slot per current stack; a null container or stack list gives an empty plan.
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
        /// Changes a container's total to targetAmount: it drains the difference or adds it in the
        /// container's existing mix. Differences within 0.001 leave the container as it is.
        /// </summary>
        private static void ApplySingleContainerAmount(WaterContainerItem container, float targetAmount)
        {
            float totalAmount = container.CurrentTotal;
            float delta = targetAmount - totalAmount;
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
        /// Reaches target totals for both containers, with liquid moved directly between them
        /// wherever one gains and the other loses. Receiver 20→50 and source 80→50 give an exchange
        /// of 30, moved with its liquid ids. Any remaining change is drained or added, using the
        /// source's mix, or the receiver's if the source is empty. The mix is captured before any
        /// transfer.
        /// </summary>
        private static void ApplyLiquidAmounts(
            WaterContainerItem receiver,
            WaterContainerItem source,
            float targetReceiverAmount,
            float targetSourceAmount)
        {
            float initialReceiverTotal = receiver.CurrentTotal;
            float initialSourceTotal = source.CurrentTotal;
            float receiverDelta = targetReceiverAmount - initialReceiverTotal;
            float sourceDelta = targetSourceAmount - initialSourceTotal;
            float exchange = receiverDelta > 0f && sourceDelta < 0f
                ? Mathf.Min(receiverDelta, -sourceDelta)
                : 0f;
            float returnExchange = sourceDelta > 0f && receiverDelta < 0f
                ? Mathf.Min(sourceDelta, -receiverDelta)
                : 0f;
            float remainingReceiverDelta = Mathf.Max(0f, receiverDelta - exchange);
            float remainingSourceDelta = Mathf.Max(0f, sourceDelta - returnExchange);

            List<LiquidPortion> sourceComposition = GetLiquidComposition(source);
            List<LiquidPortion> receiverComposition = GetLiquidComposition(receiver);
            List<LiquidPortion> inflowComposition = sourceComposition.Count > 0 ? sourceComposition : receiverComposition;
            // Throws up front, before either container changes, when liquid must be created but
            // neither container has a usable liquid type.
            if (inflowComposition.Count == 0 && (remainingReceiverDelta > 0.001f || remainingSourceDelta > 0.001f))
            {
                throw new InvalidOperationException("Cannot add simulated liquid because neither game container has a liquid type to use.");
            }

            if (exchange > 0.001f)
            {
                TransferLiquid(source, receiver, exchange);
            }

            if (returnExchange > 0.001f)
            {
                TransferLiquid(receiver, source, returnExchange);
            }

            float receiverDrain = receiver.CurrentTotal - targetReceiverAmount;
            if (receiverDrain > 0.001f)
            {
                DrainLiquid(receiver, receiverDrain);
            }

            float sourceDrain = source.CurrentTotal - targetSourceAmount;
            if (sourceDrain > 0.001f)
            {
                DrainLiquid(source, sourceDrain);
            }

            float receiverAdd = targetReceiverAmount - receiver.CurrentTotal;
            if (receiverAdd > 0.001f)
            {
                AddLiquid(receiver, inflowComposition, receiverAdd);
            }

            float sourceAdd = targetSourceAmount - source.CurrentTotal;
            if (sourceAdd > 0.001f)
            {
                AddLiquid(source, inflowComposition, sourceAdd);
            }
        }

        /// <summary>
        /// Skips null stacks, empty ids, and amounts that are zero, negative, NaN or infinite;
        /// duplicate ids remain separate entries.
        /// </summary>
        private static List<LiquidPortion> GetLiquidComposition(WaterContainerItem container)
        {
            List<LiquidPortion> composition = new List<LiquidPortion>(container.stack.Count);
            foreach (LiquidStack stack in container.stack)
            {
                if (stack != null && !string.IsNullOrEmpty(stack.liquidId) && stack.amount > 0f
                    && !float.IsNaN(stack.amount) && !float.IsInfinity(stack.amount))
                {
                    composition.Add(new LiquidPortion(stack.liquidId, stack.amount));
                }
            }

            return composition;
        }

        /// <summary>
        /// Ids are recorded per stack index before draining, so each drained amount can be added to
        /// the receiver under the id of the stack it came from. The donor's drain plan must have
        /// one entry per recorded stack.
        /// </summary>
        private static void TransferLiquid(WaterContainerItem donor, WaterContainerItem receiver, float amount)
        {
            List<string> liquidIds = new List<string>(donor.stack.Count);
            foreach (LiquidStack stack in donor.stack)
            {
                liquidIds.Add(stack != null ? stack.liquidId : null);
            }

            List<float> drainPlan = donor.CalculateDrain(amount);
            if (drainPlan.Count != liquidIds.Count)
            {
                throw new InvalidOperationException("The game's liquid stack changed while calculating the transfer.");
            }

            float drained = Sum(drainPlan);
            donor.Drain(drainPlan);
            for (int index = 0; index < drainPlan.Count; index++)
            {
                float drainedAmount = drainPlan[index];
                if (drainedAmount <= 0f)
                {
                    continue;
                }

                float added = receiver.AddLiquid(liquidIds[index], drainedAmount);
                if (Mathf.Abs(added - drainedAmount) > 0.001f)
                {
                    throw new InvalidOperationException(string.Format(
                        "The receiver accepted {0:F3} of {1:F3} ml of liquid '{2}'.",
                        added,
                        drainedAmount,
                        liquidIds[index]));
                }
            }

            // This check runs after the drain and the adds, so a shortfall throws with the partial
            // transfer already applied.
            if (Mathf.Abs(drained - amount) > 0.001f)
            {
                throw new InvalidOperationException(string.Format(
                    "The donor could provide {0:F3} of {1:F3} ml for transfer.",
                    drained,
                    amount));
            }
        }

        /// <summary>
        /// Drains through the container's own drain plan; a shortfall throws after whatever was
        /// drained has already been removed.
        /// </summary>
        private static void DrainLiquid(WaterContainerItem container, float amount)
        {
            List<float> drainPlan = container.CalculateDrain(amount);
            float drained = Sum(drainPlan);
            container.Drain(drainPlan);
            if (Mathf.Abs(drained - amount) > 0.001f)
            {
                throw new InvalidOperationException(string.Format(
                    "The container could drain {0:F3} of {1:F3} ml.",
                    drained,
                    amount));
            }
        }

        /// <summary>
        /// Splits the amount by each portion's share of the composition. The last portion takes
        /// whatever remains, which absorbs rounding and any amount refused earlier. Shares 30 and
        /// 10 with amount 8 request 6, then 2.
        /// </summary>
        private static void AddLiquid(WaterContainerItem container, List<LiquidPortion> composition, float amount)
        {
            float totalShare = 0f;
            foreach (LiquidPortion portion in composition)
            {
                totalShare += portion.Amount;
            }

            if (totalShare <= 0f)
            {
                throw new InvalidOperationException("The selected liquid composition is empty.");
            }

            float remaining = amount;
            // Stops early once less than 0.001 remains; an empty share total has already thrown.
            for (int index = 0; index < composition.Count && remaining > 0.001f; index++)
            {
                LiquidPortion portion = composition[index];
                float requested = index == composition.Count - 1
                    ? remaining
                    : amount * (portion.Amount / totalShare);
                requested = Mathf.Min(requested, remaining);
                float added = container.AddLiquid(portion.LiquidId, requested);
                remaining -= added;
            }

            if (remaining > 0.001f)
            {
                throw new InvalidOperationException(string.Format(
                    "The container could not accept {0:F3} ml of simulated liquid.",
                    remaining));
            }
        }

        /// <summary>
        /// Scalar form of overflow routing. Negative amounts are first raised to 0, the receiver is
        /// capped with its overflow moved into source room, then the source is capped with its
        /// overflow moved back into receiver room. The lost total is returned.
        /// </summary>
        private static float RouteCapacityOverflow(
            ref float receiverAmount,
            float receiverCapacity,
            ref float sourceAmount,
            float sourceCapacity)
        {
            receiverAmount = Mathf.Max(0f, receiverAmount);
            sourceAmount = Mathf.Max(0f, sourceAmount);
            float lostAmount = 0f;
            if (receiverAmount > receiverCapacity)
            {
                float receiverOverflow = receiverAmount - receiverCapacity;
                receiverAmount = receiverCapacity;
                float moved = Mathf.Min(receiverOverflow, Mathf.Max(0f, sourceCapacity - sourceAmount));
                sourceAmount += moved;
                lostAmount += receiverOverflow - moved;
            }

            if (sourceAmount > sourceCapacity)
            {
                float sourceOverflow = sourceAmount - sourceCapacity;
                sourceAmount = sourceCapacity;
                float moved = Mathf.Min(sourceOverflow, Mathf.Max(0f, receiverCapacity - receiverAmount));
                receiverAmount += moved;
                lostAmount += sourceOverflow - moved;
            }

            return lostAmount;
        }

        private static float Sum(List<float> amounts)
        {
            float sum = 0f;
            foreach (float amount in amounts)
            {
                sum += amount;
            }

            return sum;
        }

        /// <summary>
        /// Zero is allowed; negative, NaN or infinite amounts throw with the given label.
        /// </summary>
        private static void ValidateAmount(float amount, string label)
        {
            if (amount < 0f || float.IsNaN(amount) || float.IsInfinity(amount))
            {
                throw new InvalidOperationException(string.Format(
                    "The game reported an invalid {0}: {1}.",
                    label,
                    amount));
            }
        }

        private static void ValidateCapacity(float capacity, string label)
        {
            if (capacity < 0f || float.IsNaN(capacity) || float.IsInfinity(capacity))
            {
                throw new InvalidOperationException(string.Format(
                    "The game reported an invalid {0}: {1}.",
                    label,
                    capacity));
            }
        }

        /// <summary>
        /// Builds a container image sized to its sprite's pixel rect at ContainerScale.
        /// raycastTarget is on so UI raycasts can report it, and the method derives opening points
        /// and outlines in sprite-local units.
        /// </summary>
        private static ContainerVisual CreateContainer(
            RectTransform parent,
            string name,
            Sprite sprite,
            Vector2 position,
            float rotation,
            bool isSyringe)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Image image = gameObject.GetComponent<Image>();
            RectTransform transform = image.rectTransform;
            transform.SetParent(parent, false);
            transform.anchorMin = new Vector2(0.5f, 0.5f);
            transform.anchorMax = new Vector2(0.5f, 0.5f);
            transform.pivot = new Vector2(0.5f, 0.5f);
            transform.anchoredPosition = position;
            transform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
            transform.localRotation = Quaternion.Euler(0f, 0f, rotation);
            transform.localScale = Vector3.one * ContainerScale;
            image.sprite = sprite;
            image.preserveAspect = false;
            image.raycastTarget = true;

            bool hasOpening = ModSprites.TryFindOpening(
                sprite,
                out Vector2 openingCenter,
                out float openingWidth);
            Vector2 leftOpeningPoint = Vector2.zero;
            Vector2 rightOpeningPoint = Vector2.zero;
            Vector2[] outlinePoints = Array.Empty<Vector2>();
            Vector2[][] interiorWalls = Array.Empty<Vector2[]>();
            // This captures the empty array; for non-syringes it is reassigned below, since
            // TryFindOutline may replace outlinePoints.
            Vector2[] collisionOutlinePoints = outlinePoints;
            SyringeGeometry syringeGeometry = isSyringe ? CreateSyringeGeometry(sprite) : default;
            // Syringes use the fixed pixel geometry and always have an opening; other sprites rely
            // on ModSprites detection.
            if (isSyringe)
            {
                openingCenter = syringeGeometry.OpeningCenter;
                leftOpeningPoint = syringeGeometry.OpeningLeft;
                rightOpeningPoint = syringeGeometry.OpeningRight;
                openingWidth = Vector2.Distance(leftOpeningPoint, rightOpeningPoint);
                hasOpening = true;
                outlinePoints = syringeGeometry.FluidOutline;
                collisionOutlinePoints = syringeGeometry.CollisionOutline;
            }
            else if (hasOpening)
            {
                // Opening corners lie half the opening width left and right of the detected
                // centre. These corners are the pivots for rotation.
                leftOpeningPoint = openingCenter - new Vector2(openingWidth * 0.5f, 0f);
                rightOpeningPoint = openingCenter + new Vector2(openingWidth * 0.5f, 0f);
                // Interior walls are searched only when an outline was found; without one, both
                // stay empty.
                if (ModSprites.TryFindOutline(sprite, openingCenter, openingWidth, out outlinePoints))
                {
                    interiorWalls = ModSprites.FindInteriorWalls(sprite, openingCenter, openingWidth);
                }
            }

            if (!isSyringe)
            {
                collisionOutlinePoints = outlinePoints;
            }

            return new ContainerVisual(
                transform,
                openingCenter,
                leftOpeningPoint,
                rightOpeningPoint,
                hasOpening,
                outlinePoints,
                interiorWalls,
                collisionOutlinePoints,
                isSyringe,
                syringeGeometry);
        }

        private void StartDragging(ContainerVisual container, Vector2 handPosition)
        {
            heldVisual = container;
            heldContainer = container.Transform;
            // Offset kept in screen-root units, so the container does not jump when the drag
            // starts.
            heldOffset = container.Transform.anchoredPosition - handPosition / fitScale;
        }

        /// <summary>
        /// Records the starting angle, pointer and centre. Syringes pivot on the needle point at
        /// once. Other containers reuse their last pivot corner unless within 2 degrees of
        /// vertical, where RotateContainer picks a corner from the first movement.
        /// </summary>
        private void StartRotating(ContainerVisual container, Vector2 handPosition)
        {
            activeRotationContainer = container;
            rotationAngle = container.Transform.localEulerAngles.z;
            rotationStartPointer = handPosition / fitScale;
            rotationStartCenter = container.Transform.anchoredPosition;
            rotationTrackingStarted = false;
            // The sector is the band of angle / 180 the container starts in; local Euler z is read
            // as 0 to 360.
            rotationVerticalSector = Mathf.FloorToInt(rotationAngle / 180f);
            if (container.IsSyringe)
            {
                rotationPivotPosition = container.Transform.anchoredPosition
                    + TransformOpeningPoint(container.Transform, container.Geometry.NeedlePoint);
                Vector2 pointer = rotationStartPointer - rotationPivotPosition;
                rotationLastPointerAngle = Mathf.Atan2(pointer.y, pointer.x) * Mathf.Rad2Deg;
                rotationTrackingStarted = true;
                return;
            }

            if (container.HasRotationPivot && !IsAtVerticalPosition(rotationAngle))
            {
                StartPivotTracking(rotationStartPointer);
            }
        }

        /// <summary>
        /// Turns pointer motion around the pivot into equal container rotation, in
        /// collision-checked sub-steps, and then reports the pose change to the simulation.
        /// </summary>
        private void RotateContainer(Vector2 handPosition)
        {
            Vector2 pointer = handPosition / fitScale;
            // Before a pivot exists, the pointer must swing at least 0.1 degrees around the
            // container centre. Clockwise motion (a negative angle) picks the right opening
            // corner, counter-clockwise the left.
            if (!rotationTrackingStarted)
            {
                Vector2 startDirection = rotationStartPointer - rotationStartCenter;
                Vector2 currentDirection = pointer - rotationStartCenter;
                float turnAngle = Vector2.SignedAngle(startDirection, currentDirection);
                if (Mathf.Abs(turnAngle) < 0.1f)
                {
                    return;
                }

                activeRotationContainer.PivotIsRight = turnAngle < 0f;
                activeRotationContainer.HasRotationPivot = true;
                // At vertical, a clockwise start lowers the sector by one. From angle 0 that gives
                // sector -1, so the pivot keeps its side until the angle passes -182 instead of
                // flipping at -2.
                if (IsAtVerticalPosition(rotationAngle))
                {
                    int currentSector = Mathf.RoundToInt(rotationAngle / 180f);
                    rotationVerticalSector = turnAngle < 0f ? currentSector - 1 : currentSector;
                }

                StartPivotTracking(rotationStartPointer);
            }

            Vector2 pivotDirection = pointer - rotationPivotPosition;
            if (pivotDirection.sqrMagnitude < 0.01f)
            {
                return;
            }

            float pointerAngle = Mathf.Atan2(pivotDirection.y, pivotDirection.x) * Mathf.Rad2Deg;
            // DeltaAngle wraps the change into -180..180, so crossing the ±180 line of Atan2 does
            // not produce a full-turn jump.
            float pointerDelta = Mathf.DeltaAngle(rotationLastPointerAngle, pointerAngle);
            rotationLastPointerAngle = pointerAngle;
            if (Mathf.Abs(pointerDelta) < 0.01f)
            {
                return;
            }

            // The step count covers both degree size and arc length at the farthest outline point.
            // With a 10 degree turn and radius 200, the arc is about 34.9, giving max(5, 18) = 18
            // steps of about 0.56 degrees.
            ContainerVisual visual = activeRotationContainer;
            Vector2 pivotPoint = GetRotationPivotPoint(visual);
            float radius = 0f;
            Vector2[] collisionPoints = visual.IsSyringe ? visual.CollisionOutlinePoints : visual.OutlinePoints;
            foreach (Vector2 point in collisionPoints)
            {
                radius = Mathf.Max(
                    radius,
                    Vector2.Distance(point, pivotPoint) * visual.Transform.localScale.x);
            }

            float sweep = radius * Mathf.Abs(pointerDelta) * Mathf.Deg2Rad;
            int maxRotationSteps = Mathf.Max(
                Mathf.CeilToInt(Mathf.Abs(pointerDelta) / CollisionStep),
                Mathf.CeilToInt(sweep / CollisionStep));
            float stepDelta = pointerDelta / Mathf.Max(1, maxRotationSteps);
            Vector2 previousPosition = visual.Transform.anchoredPosition;
            float previousRotation = visual.Transform.localEulerAngles.z;
            for (int step = 0; step < maxRotationSteps; step++)
            {
                float previousAngle = rotationAngle;
                float candidateAngle = previousAngle + stepDelta;
                ApplyRotationPose(visual, candidateAngle);
                // On overlap the last clear pose is restored and the rest of this frame's turn is
                // dropped.
                if (WouldOverlap(visual))
                {
                    ApplyRotationPose(visual, previousAngle);
                    break;
                }

                rotationAngle = candidateAngle;
                // After a pivot switch the pivot position and pointer angle have been rebased, so
                // the rest of this frame's turn is dropped rather than applied about the new
                // corner.
                if (TrySwitchRotationPivot(visual, previousAngle, rotationAngle, pointer))
                {
                    break;
                }
            }

            // Reports the whole change from the pose before this frame, once per frame, so the
            // simulation can carry its drops along.
            liquidSimulation.ApplyContainerPoseChange(
                visual.Transform,
                previousPosition,
                previousRotation,
                visual.Transform.anchoredPosition,
                visual.Transform.localEulerAngles.z,
                Vector2.one * RotationMovementInfluence);
        }

        /// <summary>
        /// Walks toward the target in steps of at most CollisionStep and stops at the last clear
        /// step; a travel of 9 gives 5 steps of 1.8. The simulation's drops are then shifted by the
        /// distance actually moved.
        /// </summary>
        private void MoveContainer(ContainerVisual visual, Vector2 targetPosition)
        {
            RectTransform transform = visual.Transform;
            Vector2 currentPosition = transform.anchoredPosition;
            float travel = Vector2.Distance(currentPosition, targetPosition);
            int maxSteps = Mathf.Max(1, Mathf.CeilToInt(travel / CollisionStep));
            for (int step = 1; step <= maxSteps; step++)
            {
                Vector2 candidatePosition = Vector2.Lerp(currentPosition, targetPosition, step / (float)maxSteps);
                transform.anchoredPosition = candidatePosition;
                if (WouldOverlap(visual))
                {
                    transform.anchoredPosition = Vector2.Lerp(currentPosition, targetPosition, (step - 1) / (float)maxSteps);
                    break;
                }
            }

            liquidSimulation.TranslateContainerDrops(
                transform,
                transform.anchoredPosition - currentPosition,
                new Vector2(TranslationHorizontalInfluence, TranslationVerticalInfluence));
        }

        /// <summary>
        /// Sets the angle and then moves the container so its pivot corner stays at
        /// rotationPivotPosition in screen-root space.
        /// </summary>
        private void ApplyRotationPose(ContainerVisual visual, float angle)
        {
            Vector2 pivotPoint = GetRotationPivotPoint(visual);
            visual.Transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            visual.Transform.anchoredPosition = rotationPivotPosition - TransformOpeningPoint(visual.Transform, pivotPoint);
        }

        /// <summary>
        /// Syringes always turn about the needle point; other containers use the opening corner
        /// chosen by PivotIsRight.
        /// </summary>
        private static Vector2 GetRotationPivotPoint(ContainerVisual visual)
        {
            if (visual.IsSyringe)
            {
                return visual.Geometry.NeedlePoint;
            }

            return visual.PivotIsRight ? visual.RightOpeningPoint : visual.LeftOpeningPoint;
        }

        /// <summary>
        /// Tests against the other container's collision shape, using each transform's x scale as a
        /// uniform scale. In drain-only mode the other container is the hidden one moved far away
        /// in Start.
        /// </summary>
        private bool WouldOverlap(ContainerVisual moving)
        {
            ContainerVisual fixedVisual = ReferenceEquals(moving, receivingContainer)
                ? sourceContainer
                : receivingContainer;
            RectTransform movingTransform = moving.Transform;
            RectTransform fixedTransform = fixedVisual.Transform;
            return ContainerShapeCollision.Overlaps(
                moving.CollisionOutlinePoints,
                movingTransform.anchoredPosition,
                movingTransform.localScale.x,
                movingTransform.localEulerAngles.z,
                fixedVisual.CollisionOutlinePoints,
                fixedTransform.anchoredPosition,
                fixedTransform.localScale.x,
                fixedTransform.localEulerAngles.z);
        }

        /// <summary>
        /// Fixes the pivot's screen-root position from the current pose and records the pointer's
        /// angle around it, so later frames measure deltas from here.
        /// </summary>
        private void StartPivotTracking(Vector2 pointer)
        {
            ContainerVisual visual = activeRotationContainer;
            Vector2 pivotPoint = GetRotationPivotPoint(visual);
            rotationPivotPosition = visual.Transform.anchoredPosition
                + TransformOpeningPoint(visual.Transform, pivotPoint);
            Vector2 pivotDirection = pointer - rotationPivotPosition;
            rotationLastPointerAngle = Mathf.Atan2(pivotDirection.y, pivotDirection.x) * Mathf.Rad2Deg;
            rotationTrackingStarted = true;
        }

        /// <summary>
        /// Flips the pivot corner when the angle leaves its 180-degree band by at least the
        /// hysteresis. In sector 0, rising to 182 moves to sector 1 and falling to -2 moves to
        /// sector -1. Each flip re-anchors the pivot and pointer angle; syringes never flip.
        /// </summary>
        private bool TrySwitchRotationPivot(ContainerVisual visual, float previousAngle, float currentAngle, Vector2 pointer)
        {
            if (visual.IsSyringe)
            {
                return false;
            }

            bool crossedVertical = false;
            if (currentAngle > previousAngle)
            {
                float threshold = (rotationVerticalSector + 1) * 180f;
                if (currentAngle >= threshold + PivotSwitchHysteresis)
                {
                    rotationVerticalSector++;
                    crossedVertical = true;
                }
            }
            else if (currentAngle < previousAngle)
            {
                float threshold = rotationVerticalSector * 180f;
                if (currentAngle <= threshold - PivotSwitchHysteresis)
                {
                    rotationVerticalSector--;
                    crossedVertical = true;
                }
            }

            if (!crossedVertical)
            {
                return false;
            }

            visual.PivotIsRight = !visual.PivotIsRight;
            Vector2 pivotPoint = visual.PivotIsRight ? visual.RightOpeningPoint : visual.LeftOpeningPoint;
            rotationPivotPosition = visual.Transform.anchoredPosition
                + TransformOpeningPoint(visual.Transform, pivotPoint);
            Vector2 pivotDirection = pointer - rotationPivotPosition;
            rotationLastPointerAngle = Mathf.Atan2(pivotDirection.y, pivotDirection.x) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// True within 2 degrees of any multiple of 180: 179 is vertical, 175 is not.
        /// </summary>
        private static bool IsAtVerticalPosition(float angle)
        {
            float nearestVerticalAngle = Mathf.Round(angle / 180f) * 180f;
            return Mathf.Abs(Mathf.DeltaAngle(angle, nearestVerticalAngle)) <= PivotSwitchHysteresis;
        }

        /// <summary>
        /// Centres the pair horizontally using scaled widths, receiver on the left. Widths 100 and
        /// 60 with gap 40 give a total of 200, receiver centre x -50 and source centre x 70. Each
        /// container's y is set so its opening centre lies on y = 0.
        /// </summary>
        private static void PositionContainersSideBySide(ContainerVisual receiver, ContainerVisual source)
        {
            float receiverWidth = receiver.Transform.rect.width * receiver.Transform.localScale.x;
            float sourceWidth = source.Transform.rect.width * source.Transform.localScale.x;
            float totalWidth = receiverWidth + ContainerGap + sourceWidth;
            float receiverCenterX = -totalWidth * 0.5f + receiverWidth * 0.5f;
            float sourceCenterX = receiverCenterX + receiverWidth * 0.5f + ContainerGap + sourceWidth * 0.5f;
            Vector2 receiverOpeningOffset = TransformOpeningPoint(receiver.Transform, receiver.OpeningCenterPoint);
            Vector2 sourceOpeningOffset = TransformOpeningPoint(source.Transform, source.OpeningCenterPoint);
            receiver.Transform.anchoredPosition = new Vector2(receiverCenterX, -receiverOpeningOffset.y);
            source.Transform.anchoredPosition = new Vector2(sourceCenterX, -sourceOpeningOffset.y);
        }

        /// <summary>
        /// Scale at which the farthest container corner fits within half the screen minus padding.
        /// A screen of 800x600 gives room (360, 260); extents 450 and 200 give min(0.8, 1.3) = 0.8.
        /// The result is clamped to [0.01, 1], so the layout is only ever shrunk.
        /// </summary>
        private static float GetFitScale(
            RectTransform screen,
            RectTransform layoutRoot,
            params ContainerVisual[] containers)
        {
            Vector2 available = screen.rect.size * 0.5f - Vector2.one * ScreenPadding;
            float maxX = 0f;
            float maxY = 0f;
            foreach (ContainerVisual container in containers)
            {
                IncludeExtent(layoutRoot, container.Transform, ref maxX, ref maxY);
            }

            float xScale = maxX > 0f ? available.x / maxX : 1f;
            float yScale = maxY > 0f ? available.y / maxY : 1f;
            return Mathf.Clamp(Mathf.Min(xScale, yScale), 0.01f, 1f);
        }

        /// <summary>
        /// Extents are taken as absolute distances from the root origin, because the root is
        /// centred and scales about its middle.
        /// </summary>
        private static void IncludeExtent(RectTransform reference, RectTransform target, ref float maxX, ref float maxY)
        {
            float minX = float.PositiveInfinity;
            float maxBoundX = float.NegativeInfinity;
            float minY = float.PositiveInfinity;
            float maxBoundY = float.NegativeInfinity;
            IncludeBounds(reference, target, ref minX, ref maxBoundX, ref minY, ref maxBoundY);
            maxX = Mathf.Max(maxX, Mathf.Abs(minX), Mathf.Abs(maxBoundX));
            maxY = Mathf.Max(maxY, Mathf.Abs(minY), Mathf.Abs(maxBoundY));
        }

        /// <summary>
        /// World corners are mapped into the reference's local space, so the bounds include each
        /// container's rotation and scale but not the reference's own scale.
        /// </summary>
        private static void IncludeBounds(
            RectTransform reference,
            RectTransform target,
            ref float minX,
            ref float maxX,
            ref float minY,
            ref float maxY)
        {
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            foreach (Vector3 worldCorner in corners)
            {
                Vector3 localCorner = reference.InverseTransformPoint(worldCorner);
                minX = Mathf.Min(minX, localCorner.x);
                maxX = Mathf.Max(maxX, localCorner.x);
                minY = Mathf.Min(minY, localCorner.y);
                maxY = Mathf.Max(maxY, localCorner.y);
            }
        }
        /// <summary>
        /// Rotation and scale without translation: the offset from a container's pivot to a local
        /// point, in screen-root units.
        /// </summary>
        private static Vector2 TransformOpeningPoint(RectTransform container, Vector2 point)
        {
            Vector3 offset = container.localRotation * Vector3.Scale(point, container.localScale);
            return new Vector2(offset.x, offset.y);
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
        /// Per-container geometry in pivot-relative sprite units, plus pivot choices that last
        /// between rotations. OutlinePoints is the fluid boundary and CollisionOutlinePoints is
        /// used for container contact.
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

            /// <summary>
            /// Stays false until the first rotation chooses a corner; from then on StartRotating
            /// can resume with the same corner.
            /// </summary>
            internal bool HasRotationPivot { get; set; }

            internal bool PivotIsRight { get; set; }
        }

        /// <summary>
        /// Links a syringe's container visual to its simulation index, capacity and handle.
        /// HandleVelocity is the SmoothDamp state, and EjectionVolumeCredit is the ejection
        /// allowance in whole units still unused.
        /// </summary>
        private sealed class SyringeVisual
        {
            internal SyringeVisual(ContainerVisual container, int containerIndex, float capacity, RectTransform handleTransform)
            {
                Container = container;
                ContainerIndex = containerIndex;
                Capacity = capacity;
                HandleTransform = handleTransform;
            }

            internal ContainerVisual Container { get; }

            internal int ContainerIndex { get; }

            internal float Capacity { get; }

            internal RectTransform HandleTransform { get; }

            internal float HandleVelocity { get; set; }

            internal float EjectionVolumeCredit { get; set; }
        }

        /// <summary>
        /// Fixed syringe shapes in pivot-relative local units. FluidBottom and FluidTop keep x at 0
        /// because only their y bounds the plunger. Non-syringe containers hold the default value
        /// with null arrays.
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
