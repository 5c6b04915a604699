using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
namespace RealisticLiquidTransfer {
 internal sealed class LiquidSimulation {
  /// <summary>
  /// Geometry of one container. Local outline points form an open polyline whose first and last
  /// points mark the opening, which is not treated as a wall. Construction builds the local
  /// distance field and the segment tree once; RefreshBoundaries must run whenever the container's
  /// transform moves so the root-space segments, bounds and zone lines match what is drawn.
  /// </summary>
  private sealed class ContainerShape {
   readonly RectTransform root;
   readonly RectTransform transform;
   /// <summary>
   /// Each wall with at least two points adds segments to the boundary list; only walls with three
   /// or more points are also treated as solid polygons that ContainsLocal excludes.
   /// </summary>
   readonly Vector2[][] interiorWalls;
   /// <summary>
   /// Root-space copies of every outer and interior segment, rewritten in place by
   /// RefreshBoundaries; indices stay fixed, so tree leaves keep pointing at the same segments.
   /// </summary>
   readonly BoundarySegment[] boundaries;
   /// <summary>
   /// Binary tree over the segments: n leaves need 2n−1 nodes, so the array is exactly that size
   /// and the root is node 0.
   /// </summary>
   readonly BoundaryNode[] boundaryNodes;
   /// <summary>
   /// Permutation of segment indices that BuildBoundaryTreeNode sorts range by range while
   /// splitting.
   /// </summary>
   readonly int[] boundaryOrder;
   /// <summary>
   /// Preallocated traversal stack for ClassifyExact, sized to the node count so the depth-first
   /// search never allocates.
   /// </summary>
   readonly int[] boundaryQueryStack;
   /// <summary>
   /// +1 or −1 from the sign of the outline's shoelace sum; multiplying a segment's left-hand
   /// perpendicular by it makes every outer-wall normal point into the container regardless of
   /// winding.
   /// </summary>
   readonly float interiorOrientation;
   /// <summary>
   /// Local point known to be inside the shape when one could be found; the last resort when
   /// TryGetPositionOnSide finds no candidate on the inner side.
   /// </summary>
   readonly Vector2 interiorFallback;
   /// <summary>
   /// Sample spacing of the signed distance field in local units; with 64 units of padding the
   /// field also covers points up to eight cells outside the outline's bounds.
   /// </summary>
   const float DistanceFieldCellSize=8f;
   const float DistanceFieldPadding=64f;
   readonly Vector2 distanceFieldMinimum;
   readonly int distanceFieldColumns;
   readonly int distanceFieldRows;
   /// <summary>
   /// Row-major samples, positive inside and negative outside, measured to the nearest outer
   /// segment or interior-wall segment, not to the opening.
   /// </summary>
   readonly float[] signedDistanceField;
   /// <summary>
   /// Per-sample unit gradient of the field, pointing toward increasing distance (into the
   /// interior), or zero where the field is flat.
   /// </summary>
   readonly Vector2[] distanceFieldGradients;
   /// <summary>
   /// Number of outer wall segments: a polyline of n points gives n−1 segments, because the closing
   /// edge from last point back to first is the opening.
   /// </summary>
   readonly int outerBoundaryCount;
   /// <summary>
   /// Maps root space to container local space through world space; rebuilt each refresh so
   /// ToLocalPoint follows moving and rotating containers.
   /// </summary>
   Matrix4x4 rootToContainerMatrix;
   /// <summary>
   /// Largest axis-aligned local rectangle whose points all keep the padding clear of walls and
   /// opening; cached and only recomputed when the needed padding changes.
   /// </summary>
   Rect paddedInteriorRectangle;
   float maximumDropRadius=DefaultDropRadius*Mathf.Sqrt(MaximumDropVolume);
   /// <summary>
   /// Starts at −1 so the first RefreshBoundaries always computes the padded rectangle.
   /// </summary>
   float paddedInteriorRectanglePadding=-1f;
   /// <summary>
   /// Root units per local unit, taken from the smaller axis scale; converts local distances from
   /// the field into root distances and back.
   /// </summary>
   float rootUnitsPerLocalUnit=1f;
   /// <summary>
   /// Opening line from the first to the last outline point, in root space.
   /// </summary>
   Vector2 openingStart, openingEnd, openingSegment;
   float openingLengthSquared;
   /// <summary>
   /// Depths below the rim, in local units, of the lines that switch drop size tiers and merge
   /// delays; fixed at construction as 5% and 7% of the outline height.
   /// </summary>
   readonly float splitSizeZoneDepth, mergeSizeZoneDepth;
   Vector2 sizeZoneStart, sizeZoneEnd, sizeZoneSegment;
   float sizeZoneLengthSquared;
   Vector2 mergeSizeZoneStart, mergeSizeZoneEnd, mergeSizeZoneSegment;
   float mergeSizeZoneLengthSquared;
   /// <summary>
   /// Zero until BuildBoundaryTree runs, which makes the RefreshBoundaries call inside the
   /// constructor skip refitting a tree that does not exist yet.
   /// </summary>
   int boundaryNodeCount;

   /// <summary>
   /// Order matters: the distance field is built from local points first, RefreshBoundaries then
   /// fills the root-space segment array, and only then can BuildBoundaryTree sort those segments
   /// by their centres.
   /// </summary>
   internal ContainerShape(RectTransform root,RectTransform transform,Vector2[] outline,Vector2[][] interiorWalls) {
    this.root=root;this.transform=transform;
    Outline=outline??Array.Empty<Vector2>();
    this.interiorWalls=interiorWalls??Array.Empty<Vector2[]>();
    // A single point or empty outline gives zero outer segments instead of a negative count.
    outerBoundaryCount=Mathf.Max(0,Outline.Length-1);
    float outerMinY=Outline.Length==0?0f:Outline[0].y;float outerMaxY=outerMinY;
    foreach(Vector2 point in Outline){outerMinY=Mathf.Min(outerMinY,point.y);outerMaxY=Mathf.Max(outerMaxY,point.y);}
    splitSizeZoneDepth=(outerMaxY-outerMinY)*0.05f;
    mergeSizeZoneDepth=(outerMaxY-outerMinY)*0.07f;
    int boundaryCount=outerBoundaryCount;
    foreach(Vector2[] wall in this.interiorWalls) if(wall!=null&&wall.Length>1) boundaryCount+=wall.Length-1;
    boundaries=new BoundarySegment[boundaryCount];
    // Max(0, …) keeps the array empty when there are no segments at all instead of asking for
    // length −1.
    boundaryNodes=new BoundaryNode[Mathf.Max(0,boundaries.Length*2-1)];
    boundaryOrder=new int[boundaries.Length];boundaryQueryStack=new int[boundaryNodes.Length];
    float area=0f;
    // Shoelace sum over the closed loop, including the closing edge from the last point back to
    // the first; its sign gives the winding.
    for(int i=0;i<Outline.Length;i++) {Vector2 next=Outline[(i+1)%Outline.Length];area+=Outline[i].x*next.y-next.x*Outline[i].y;}
    interiorOrientation=area>=0f?1f:-1f;
    // Fewer than three points cannot enclose area, so the field stays empty and every sample
    // attempt fails, sending Classify to the exact path.
    if(Outline.Length<3) {
      distanceFieldMinimum=Vector2.zero;distanceFieldColumns=0;distanceFieldRows=0;
      signedDistanceField=Array.Empty<float>();distanceFieldGradients=Array.Empty<Vector2>();
    } else {
      Vector2 minimum=Outline[0],maximum=Outline[0];
      foreach(Vector2 point in Outline){minimum=Vector2.Min(minimum,point);maximum=Vector2.Max(maximum,point);}
      // The grid covers the outline bounds plus 64 units on each side; for 100×200 bounds that is
      // 228×328 units, giving ceil(28.5)+1 = 30 columns and ceil(41)+1 = 42 rows of samples.
      distanceFieldMinimum=minimum-Vector2.one*DistanceFieldPadding;
      Vector2 fieldSize=maximum-minimum+Vector2.one*(DistanceFieldPadding*2f);
      distanceFieldColumns=Mathf.CeilToInt(fieldSize.x/DistanceFieldCellSize)+1;
      distanceFieldRows=Mathf.CeilToInt(fieldSize.y/DistanceFieldCellSize)+1;
      signedDistanceField=new float[distanceFieldColumns*distanceFieldRows];
      distanceFieldGradients=new Vector2[signedDistanceField.Length];
      BuildDistanceField();
    }
    interiorFallback=FindInteriorFallback();
    RefreshBoundaries();
    BuildBoundaryTree();
   }

   internal Vector2[] Outline { get; }
   internal RectTransform Transform => transform;
   internal Vector2 Minimum { get; private set; }
   internal Vector2 Maximum { get; private set; }
   internal Vector2 Center { get; private set; }

   internal Vector2 ToRootPoint(Vector2 localPoint) =>
    root.InverseTransformPoint(transform.TransformPoint(localPoint));

   internal void SetMaximumDropRadius(float radius)=>maximumDropRadius=radius;

   /// <summary>
   /// Recomputes everything in root space from the current transforms; called every Step and after
   /// the drop radius changes, so it must stay cheap apart from the guarded rectangle search.
   /// </summary>
   internal void RefreshBoundaries() {
    rootToContainerMatrix=transform.worldToLocalMatrix*root.localToWorldMatrix;
    Center=ToRootPoint(Vector2.zero);
    if(Outline.Length==0) return;
    Vector2 origin=ToRootPoint(Vector2.zero);
    // Length in root units of one local unit along each local axis; the smaller is used so
    // converted paddings err on the generous side, and the 0.0001 floor avoids division by zero
    // for collapsed transforms.
    float xScale=(ToRootPoint(Vector2.right)-origin).magnitude;
    float yScale=(ToRootPoint(Vector2.up)-origin).magnitude;
    rootUnitsPerLocalUnit=Mathf.Max(Mathf.Min(xScale,yScale),0.0001f);
    // The padding that keeps the largest possible aggregate (plus 0.01) clear of walls, converted
    // to local units because the rectangle is found in local space.
    float requiredPadding=(maximumDropRadius+0.01f)/rootUnitsPerLocalUnit;
    // The rectangle search scans the whole distance grid, so it is redone only when the padding
    // changes by more than 0.01 local units.
    if(Mathf.Abs(requiredPadding-paddedInteriorRectanglePadding)>0.01f) {
      paddedInteriorRectangle=FindLargestPaddedInteriorRectangle(requiredPadding);
      paddedInteriorRectanglePadding=requiredPadding;
    }
    // Bounds start from the first outline point; each segment then adds its start point and the
    // last outline point is added after the loops.
    Minimum=ToRootPoint(Outline[0]);
    Maximum=Minimum;
    openingStart=Minimum;openingEnd=ToRootPoint(Outline[Outline.Length-1]);
    openingSegment=openingEnd-openingStart;openingLengthSquared=openingSegment.sqrMagnitude;
    // Zone lines are shifted downward in local space before conversion, so they stay parallel to
    // the rim as the container rotates.
    sizeZoneStart=ToRootPoint(Outline[0]+Vector2.down*splitSizeZoneDepth);
    sizeZoneEnd=ToRootPoint(Outline[Outline.Length-1]+Vector2.down*splitSizeZoneDepth);
    sizeZoneSegment=sizeZoneEnd-sizeZoneStart;sizeZoneLengthSquared=sizeZoneSegment.sqrMagnitude;
    mergeSizeZoneStart=ToRootPoint(Outline[0]+Vector2.down*mergeSizeZoneDepth);
    mergeSizeZoneEnd=ToRootPoint(Outline[Outline.Length-1]+Vector2.down*mergeSizeZoneDepth);
    mergeSizeZoneSegment=mergeSizeZoneEnd-mergeSizeZoneStart;mergeSizeZoneLengthSquared=mergeSizeZoneSegment.sqrMagnitude;
    int boundaryIndex=0;
    for(int i=0;i<outerBoundaryCount;i++) {
      Vector2 start=ToRootPoint(Outline[i]),end=ToRootPoint(Outline[i+1]);
      Minimum=Vector2.Min(Minimum,start);Maximum=Vector2.Max(Maximum,start);
      boundaries[boundaryIndex++]=new BoundarySegment(start,end,interiorOrientation);
    }
    // Interior walls follow the outer segments in the same array, so the outer segments occupy
    // indices 0 to outerBoundaryCount−1, which IsNearOpenRimEndpoint relies on.
    foreach(Vector2[] wall in interiorWalls) {
      if(wall==null||wall.Length<2) continue;
      float area=0f;
      // Shoelace over the wall's open chain; the sign is inverted relative to the outline so each
      // wall segment's normal points away from the wall's own interior and into the liquid region.
      for(int i=0;i<wall.Length-1;i++) area+=wall[i].x*wall[i+1].y-wall[i+1].x*wall[i].y;
      float wallOrientation=area>=0f?-1f:1f;
      for(int i=0;i<wall.Length-1;i++) {
        Vector2 start=ToRootPoint(wall[i]),end=ToRootPoint(wall[i+1]);
        Minimum=Vector2.Min(Minimum,start);Maximum=Vector2.Max(Maximum,start);
        boundaries[boundaryIndex++]=new BoundarySegment(start,end,wallOrientation);
      }
    }
    Vector2 finalPoint=ToRootPoint(Outline[Outline.Length-1]);
    Minimum=Vector2.Min(Minimum,finalPoint);Maximum=Vector2.Max(Maximum,finalPoint);
    // Segment indices never change, so only the node bounds need refitting, from leaves up to the
    // root.
    if(boundaryNodeCount>0) RefitBoundaryTree();
   }

   /// <summary>
   /// Axis-aligned overlap between a movement's bounding box and the container bounds grown by
   /// padding on all sides; a cheap rejection test, not an exact one.
   /// </summary>
   internal bool SweptBoundsOverlap(Vector2 start,Vector2 end,float padding) {
    Vector2 segmentMinimum=Vector2.Min(start,end),segmentMaximum=Vector2.Max(start,end);
    return segmentMinimum.x<=Maximum.x+padding&&segmentMaximum.x>=Minimum.x-padding
      &&segmentMinimum.y<=Maximum.y+padding&&segmentMaximum.y>=Minimum.y-padding;
   }

   /// <summary>
   /// Points inside the padded rectangle are known to be clear of walls and opening by at least the
   /// largest drop radius, so callers can skip exact classification; an empty rectangle accepts
   /// nothing.
   /// </summary>
   internal bool IsInsidePaddedRectangle(Vector2 rootPoint) {
    if(paddedInteriorRectangle.width<=0f||paddedInteriorRectangle.height<=0f) return false;
    Vector2 localPoint=ToLocalPoint(rootPoint);
    return localPoint.x>=paddedInteriorRectangle.xMin && localPoint.x<=paddedInteriorRectangle.xMax
      && localPoint.y>=paddedInteriorRectangle.yMin && localPoint.y<=paddedInteriorRectangle.yMax;
   }

   /// <summary>
   /// Maximal-rectangle search on the distance grid: each row updates per-column run heights of
   /// clear samples, then a monotonic stack finds the largest rectangle under that histogram. Ties
   /// keep the earliest rectangle because only a strictly larger area replaces it.
   /// </summary>
   Rect FindLargestPaddedInteriorRectangle(float padding) {
    if(distanceFieldColumns<2||distanceFieldRows<2) return default;
    // A sample counts as clear only if its distance exceeds the padding plus half a cell diagonal
    // (about 5.66 units), so the whole cell around it is clear, not just its centre.
    float paddedClearance=padding+DistanceFieldCellSize*Mathf.Sqrt(2f)*0.5f;
    float minimumClearanceSquared=paddedClearance*paddedClearance;
    Vector2 rimStart=Outline[0];
    Vector2 rimSegment=Outline[Outline.Length-1]-rimStart;
    float rimLengthSquared=rimSegment.sqrMagnitude;
    int[] heights=new int[distanceFieldColumns];
    int[] indices=new int[distanceFieldColumns];
    long largestArea=0;
    Rect largestRectangle=default;
    for(int row=0;row<distanceFieldRows;row++) {
      int cellOffset=row*distanceFieldColumns;
      for(int column=0;column<distanceFieldColumns;column++) {
        Vector2 point=distanceFieldMinimum+new Vector2(column*DistanceFieldCellSize,row*DistanceFieldCellSize);
        bool isInsidePaddedPoint=signedDistanceField[cellOffset+column]>=paddedClearance;
        // The distance field ignores the opening, so samples are additionally required to keep the
        // same clearance from the opening segment.
        if(isInsidePaddedPoint&&rimLengthSquared>Mathf.Epsilon) {
          float openingLocation=Mathf.Clamp01(Vector2.Dot(point-rimStart,rimSegment)/rimLengthSquared);
          Vector2 nearestOpeningPoint=rimStart+rimSegment*openingLocation;
          isInsidePaddedPoint=(point-nearestOpeningPoint).sqrMagnitude>=minimumClearanceSquared;
        }
        // heights[column] counts consecutive clear rows ending at the current row; one blocked
        // sample resets it to 0.
        heights[column]=isInsidePaddedPoint?heights[column]+1:0;
      }
      int stackCount=0;
      // The extra pass at column == distanceFieldColumns uses height 0 as a sentinel that pops
      // every remaining column off the stack.
      for(int column=0;column<=distanceFieldColumns;column++) {
        int height=column==distanceFieldColumns?0:heights[column];
        // For heights [2,3,3,0]: at column 3, popping column 2 gives height 3 × width 1 = 3,
        // popping column 1 gives 3 × 2 = 6 with left edge 1, popping column 0 gives 2 × 3 = 6,
        // which does not replace the earlier 6.
        while(stackCount>0&&heights[indices[stackCount-1]]>height) {
          int rectangleHeight=heights[indices[--stackCount]];
          int rectangleLeft=stackCount>0?indices[stackCount-1]+1:0;
          int rectangleWidth=column-rectangleLeft;
          long rectangleArea=(long)rectangleHeight*rectangleWidth;
          if(rectangleArea>largestArea) {
            int rectangleTop=row-rectangleHeight+1;
            largestArea=rectangleArea;
            // Sample points are cell corners, so the rectangle extends half a cell beyond the
            // outermost accepted samples on every side.
            largestRectangle=Rect.MinMaxRect(
              distanceFieldMinimum.x+(rectangleLeft-0.5f)*DistanceFieldCellSize,
              distanceFieldMinimum.y+(rectangleTop-0.5f)*DistanceFieldCellSize,
              distanceFieldMinimum.x+(column-0.5f)*DistanceFieldCellSize,
              distanceFieldMinimum.y+(row+0.5f)*DistanceFieldCellSize);
          }
        }
        if(column<distanceFieldColumns) indices[stackCount++]=column;
      }
    }
    return largestRectangle;
   }

   /// <summary>
   /// Padded bounding-box test in root space, used to skip containers too far away to matter.
   /// </summary>
   internal bool IsNear(Vector2 point,float margin)=>
    point.x>=Minimum.x-margin && point.x<=Maximum.x+margin && point.y>=Minimum.y-margin && point.y<=Maximum.y+margin;

   /// <summary>
   /// Compares the sides of the infinite line through the opening at both endpoints; starting
   /// exactly on the line counts as either side, so leaving the line in either direction reports a
   /// crossing.
   /// </summary>
   internal bool CrossesOpening(Vector2 start,Vector2 end) {
    if(Outline.Length<2) return false;
    float startSide=Cross(openingSegment,start-openingStart);
    float endSide=Cross(openingSegment,end-openingStart);
    return (startSide<=0f && endSide>0f) || (startSide>=0f && endSide<0f);
   }

   /// <summary>
   /// Distance from the point to the opening segment (clamped to its ends), compared with margin;
   /// degenerate openings never count as near.
   /// </summary>
   internal bool IsNearOpening(Vector2 point,float margin) {
    if(Outline.Length<2||openingLengthSquared<=Mathf.Epsilon) return false;
    float location=Mathf.Clamp01(Vector2.Dot(point-openingStart,openingSegment)/openingLengthSquared);
    Vector2 nearest=openingStart+openingSegment*location;
    return (point-nearest).sqrMagnitude<=margin*margin;
   }

   /// <summary>
   /// True when the point lies on or beyond the split line on the container's interior side;
   /// multiplying by −interiorOrientation makes this hold for either winding.
   /// </summary>
   internal bool IsPastSizeZone(Vector2 point)=>
    sizeZoneLengthSquared>Mathf.Epsilon && Cross(sizeZoneSegment,point-sizeZoneStart)*-interiorOrientation>=0f;

   /// <summary>
   /// Same side test as IsPastSizeZone, against the deeper merge line.
   /// </summary>
   internal bool IsPastMergeSizeZone(Vector2 point)=>
    mergeSizeZoneLengthSquared>Mathf.Epsilon && Cross(mergeSizeZoneSegment,point-mergeSizeZoneStart)*-interiorOrientation>=0f;

   /// <summary>
   /// Segment–segment intersection of the movement with the split line: both parametric locations
   /// must lie in [0,1]. entering reports whether the point moved toward the interior side.
   /// Parallel movement never counts as a crossing.
   /// </summary>
   internal bool CrossesSizeZone(Vector2 start,Vector2 end,out bool entering) {
    entering=false;
    if(sizeZoneLengthSquared<=Mathf.Epsilon) return false;
    Vector2 movement=end-start;
    float denominator=Cross(movement,sizeZoneSegment);
    if(Mathf.Abs(denominator)<=Mathf.Epsilon) return false;
    Vector2 difference=sizeZoneStart-start;
    float movementLocation=Cross(difference,sizeZoneSegment)/denominator;
    float zoneLocation=Cross(difference,movement)/denominator;
    if(movementLocation<0f||movementLocation>1f||zoneLocation<0f||zoneLocation>1f) return false;
    float previous=Cross(sizeZoneSegment,start-sizeZoneStart)*-interiorOrientation;
    float current=Cross(sizeZoneSegment,end-sizeZoneStart)*-interiorOrientation;
    entering=current>previous;
    return true;
   }

   internal bool CrossesMergeSizeZone(Vector2 start,Vector2 end,out bool entering) {
    entering=false;
    if(mergeSizeZoneLengthSquared<=Mathf.Epsilon) return false;
    Vector2 movement=end-start;
    float denominator=Cross(movement,mergeSizeZoneSegment);
    if(Mathf.Abs(denominator)<=Mathf.Epsilon) return false;
    Vector2 difference=mergeSizeZoneStart-start;
    float movementLocation=Cross(difference,mergeSizeZoneSegment)/denominator;
    float zoneLocation=Cross(difference,movement)/denominator;
    if(movementLocation<0f||movementLocation>1f||zoneLocation<0f||zoneLocation>1f) return false;
    float previous=Cross(mergeSizeZoneSegment,start-mergeSizeZoneStart)*-interiorOrientation;
    float current=Cross(mergeSizeZoneSegment,end-mergeSizeZoneStart)*-interiorOrientation;
    entering=current>previous;
    return true;
   }

   /// <summary>
   /// z component of the 2D cross product; its sign tells which side of first the vector second
   /// lies on.
   /// </summary>
   static float Cross(Vector2 first,Vector2 second)=>first.x*second.y-first.y*second.x;

   /// <summary>
   /// Fast path: when the interpolated distance field puts the point farther from any wall than the
   /// largest drop radius plus one cell, the result is built from the field alone; closer points,
   /// points outside the field and degenerate projections use the exact tree search.
   /// </summary>
   internal PointClassification Classify(Vector2 point) {
    Vector2 localPoint=ToLocalPoint(point);
    if(!TrySampleDistanceField(localPoint,out float signedDistance,out Vector2 gradient))
      return ClassifyExact(point);
    bool isInside=signedDistance>=0f;
    // Field distances are in local units, so they are scaled into root units before being compared
    // with drop radii.
    float distance=Mathf.Abs(signedDistance)*rootUnitsPerLocalUnit;
    if(distance<maximumDropRadius+DistanceFieldCellSize*rootUnitsPerLocalUnit)
      return ClassifyExact(point);
    // A near-zero gradient gives no usable direction, so the point itself is returned as its
    // nearest point with an upward normal and boundary index −1.
    if(gradient.sqrMagnitude<=0.0001f)
      return new PointClassification(isInside,point,Vector2.up,distance*distance,-1);
    Vector2 interiorNormal=gradient.normalized;
    // Stepping back along the gradient by the signed distance estimates the nearest wall point in
    // local space.
    Vector2 localNearest=localPoint-interiorNormal*signedDistance;
    Vector2 rootNearest=ToRootPoint(localNearest);
    Vector2 normalFromSurface=point-rootNearest;
    float distanceSquared=normalFromSurface.sqrMagnitude;
    if(distanceSquared<=0.000001f) return ClassifyExact(point);
    // The normal points from the wall toward the point when inside, and is flipped when outside,
    // so it points into the container in both cases.
    Vector2 sideNormal=normalFromSurface.normalized*(isInside?1f:-1f);
    return new PointClassification(isInside,rootNearest,sideNormal,distanceSquared,-1);
   }

   /// <summary>
   /// Inside/outside comes from the polygon test; the nearest segment comes from a branch-and-bound
   /// walk of the segment tree. With no segments it returns infinite distance and index −1.
   /// </summary>
   PointClassification ClassifyExact(Vector2 point) {
    bool isInside=Contains(point);
    float nearestDistanceSquared=float.PositiveInfinity;
    Vector2 nearestPoint=Vector2.zero;
    Vector2 nearestNormal=Vector2.up;
    int nearestBoundaryIndex=-1;
    if(boundaryNodeCount>0) {
      int stackCount=0;
      boundaryQueryStack[stackCount++]=0;
      while(stackCount>0) {
        int nodeIndex=boundaryQueryStack[--stackCount];
        BoundaryNode node=boundaryNodes[nodeIndex];
        // Nodes whose box is already farther than the best distance so far cannot contain a nearer
        // segment.
        if(IsOutsideNearestRange(point,node,nearestDistanceSquared)) continue;
        if(node.BoundaryIndex>=0) {
          int boundaryIndex=node.BoundaryIndex;
          BoundarySegment boundary=boundaries[boundaryIndex];
          float lengthSquared=boundary.LengthSquared;
          if(lengthSquared<=Mathf.Epsilon) continue;
          float boundaryLocation=Mathf.Clamp01(Vector2.Dot(point-boundary.Start,boundary.Segment)/lengthSquared);
          Vector2 nearest=boundary.Start+boundary.Segment*boundaryLocation;
          float distanceSquared=(point-nearest).sqrMagnitude;
          // Equal distances prefer the lower segment index, so the result does not depend on
          // traversal order.
          if(distanceSquared<nearestDistanceSquared || (
            distanceSquared==nearestDistanceSquared && boundaryIndex<nearestBoundaryIndex)) {
            nearestDistanceSquared=distanceSquared;
            nearestPoint=nearest;
            nearestNormal=boundary.InteriorNormal;
            nearestBoundaryIndex=boundaryIndex;
          }
        } else {
          int firstChild=node.LeftChild,secondChild=node.RightChild;
          float firstDistance=GetBoundaryBoundsDistanceSquared(point,boundaryNodes[firstChild]);
          float secondDistance=GetBoundaryBoundsDistanceSquared(point,boundaryNodes[secondChild]);
          // The nearer child is pushed last so it is popped first, which tightens the best
          // distance early and prunes more of the farther child.
          if(firstDistance<=secondDistance) {
            boundaryQueryStack[stackCount++]=secondChild;
            boundaryQueryStack[stackCount++]=firstChild;
          } else {
            boundaryQueryStack[stackCount++]=firstChild;
            boundaryQueryStack[stackCount++]=secondChild;
          }
        }
      }
    }
    return new PointClassification(isInside,nearestPoint,nearestNormal,nearestDistanceSquared,nearestBoundaryIndex);
   }

   /// <summary>
   /// True when the nearest wall point is within margin of either rim tip: the start of the first
   /// outer segment or the end of the last one. Results from the distance-field fast path carry
   /// index −1 and never match.
   /// </summary>
   internal bool IsNearOpenRimEndpoint(PointClassification classification,float margin) {
    if(outerBoundaryCount==0 || classification.BoundaryIndex<0) return false;
    if(classification.BoundaryIndex==0 && (classification.NearestPoint-openingStart).sqrMagnitude<=margin*margin)
      return true;
    return classification.BoundaryIndex==outerBoundaryCount-1
      && (classification.NearestPoint-openingEnd).sqrMagnitude<=margin*margin;
   }

   /// <summary>
   /// Bilinear interpolation of distance and gradient between the four surrounding samples. The
   /// upper bound is columns−1 and rows−1 so the +1 neighbours exist. A local point 12 units right
   /// of and 20 units above the field minimum gives gridX 1.5, gridY 2.5, so column 1, row 2 and
   /// both ratios 0.5.
   /// </summary>
   bool TrySampleDistanceField(Vector2 point,out float signedDistance,out Vector2 gradient) {
    float gridX=(point.x-distanceFieldMinimum.x)/DistanceFieldCellSize;
    float gridY=(point.y-distanceFieldMinimum.y)/DistanceFieldCellSize;
    if(gridX<0f||gridY<0f||gridX>=distanceFieldColumns-1||gridY>=distanceFieldRows-1) {
      signedDistance=0f;gradient=Vector2.zero;
      return false;
    }
    int column=Mathf.FloorToInt(gridX),row=Mathf.FloorToInt(gridY);
    float columnRatio=gridX-column,rowRatio=gridY-row;
    int lowerLeft=row*distanceFieldColumns+column;
    int lowerRight=lowerLeft+1;
    int upperLeft=lowerLeft+distanceFieldColumns;
    int upperRight=upperLeft+1;
    float lower=Mathf.Lerp(signedDistanceField[lowerLeft],signedDistanceField[lowerRight],columnRatio);
    float upper=Mathf.Lerp(signedDistanceField[upperLeft],signedDistanceField[upperRight],columnRatio);
    signedDistance=Mathf.Lerp(lower,upper,rowRatio);
    Vector2 lowerGradient=Vector2.Lerp(distanceFieldGradients[lowerLeft],distanceFieldGradients[lowerRight],columnRatio);
    Vector2 upperGradient=Vector2.Lerp(distanceFieldGradients[upperLeft],distanceFieldGradients[upperRight],columnRatio);
    gradient=Vector2.Lerp(lowerGradient,upperGradient,rowRatio);
    return true;
   }

   /// <summary>
   /// Brute-force field: every sample measures its distance to every segment, which costs samples ×
   /// segments once at construction. Gradients are then taken by central differences, one-sided at
   /// the grid edges.
   /// </summary>
   void BuildDistanceField() {
    for(int row=0;row<distanceFieldRows;row++)
      for(int column=0;column<distanceFieldColumns;column++) {
        Vector2 point=distanceFieldMinimum+new Vector2(column*DistanceFieldCellSize,row*DistanceFieldCellSize);
        bool contained=ContainsLocal(point);
        float nearestSquared=float.PositiveInfinity;
        for(int i=0,previousIndex=Outline.Length-1;i<Outline.Length;previousIndex=i++) {
          Vector2 start=Outline[previousIndex],end=Outline[i];
          // Iteration i == 0 pairs the last point with the first, which is the opening; skipping
          // it keeps the opening from acting as a wall in the field.
          if(i==0) continue;
          Vector2 segment=end-start;
          float lengthSquared=segment.sqrMagnitude;
          if(lengthSquared<=Mathf.Epsilon) continue;
          float location=Mathf.Clamp01(Vector2.Dot(point-start,segment)/lengthSquared);
          Vector2 nearest=start+segment*location;
          nearestSquared=Mathf.Min(nearestSquared,(point-nearest).sqrMagnitude);
        }
        foreach(Vector2[] wall in interiorWalls) {
          if(wall==null||wall.Length<2) continue;
          for(int i=0;i<wall.Length-1;i++) {
            Vector2 start=wall[i],end=wall[i+1];
            Vector2 segment=end-start;
            float lengthSquared=segment.sqrMagnitude;
            if(lengthSquared<=Mathf.Epsilon) continue;
            float location=Mathf.Clamp01(Vector2.Dot(point-start,segment)/lengthSquared);
            Vector2 nearest=start+segment*location;
            nearestSquared=Mathf.Min(nearestSquared,(point-nearest).sqrMagnitude);
          }
        }
        int index=row*distanceFieldColumns+column;
        float distance=Mathf.Sqrt(nearestSquared);
        signedDistanceField[index]=contained?distance:-distance;
      }
    for(int row=0;row<distanceFieldRows;row++) {
      int lowerRow=Mathf.Max(0,row-1),upperRow=Mathf.Min(distanceFieldRows-1,row+1);
      for(int column=0;column<distanceFieldColumns;column++) {
        int leftColumn=Mathf.Max(0,column-1),rightColumn=Mathf.Min(distanceFieldColumns-1,column+1);
        // At a grid edge the left or right index is clamped, so the difference spans one cell (8)
        // instead of two (16).
        float width=(rightColumn-leftColumn)*DistanceFieldCellSize;
        float height=(upperRow-lowerRow)*DistanceFieldCellSize;
        float rightDistance=signedDistanceField[row*distanceFieldColumns+rightColumn];
        float leftDistance=signedDistanceField[row*distanceFieldColumns+leftColumn];
        float upperDistance=signedDistanceField[upperRow*distanceFieldColumns+column];
        float lowerDistance=signedDistanceField[lowerRow*distanceFieldColumns+column];
        Vector2 rawGradient=new Vector2((rightDistance-leftDistance)/width,(upperDistance-lowerDistance)/height);
        distanceFieldGradients[row*distanceFieldColumns+column]=rawGradient.sqrMagnitude>Mathf.Epsilon
          ?rawGradient.normalized:Vector2.zero;
      }
    }
   }

   /// <summary>
   /// Direction to push a point toward the requested side: the offset from the nearest wall point,
   /// replaced by the signed interior normal when the point sits on the wall or when the offset
   /// points to the wrong side.
   /// </summary>
   internal Vector2 GetSideNormal(Vector2 point,PointClassification classification,bool shouldBeInside) {
    Vector2 offset=point-classification.NearestPoint;
    if(offset.sqrMagnitude<=Mathf.Epsilon) offset=classification.InteriorNormal*(shouldBeInside?1f:-1f);
    else {
      offset.Normalize();
      float alignment=Vector2.Dot(offset,classification.InteriorNormal);
      if(shouldBeInside&&alignment<0f) offset=classification.InteriorNormal;
      else if(!shouldBeInside&&alignment>0f) offset=-classification.InteriorNormal;
    }
    return offset;
   }

   /// <summary>
   /// Finds the closest point on the requested side of any wall. Each attempt offsets every
   /// segment's nearest point along its normal by a smaller inset (radius+0.02, then 0.75r, 0.5r,
   /// 0.1) and keeps the candidate nearest the input that passes the Contains test. Inner requests
   /// fall back to the interior point; outer requests fail.
   /// </summary>
   internal bool TryGetPositionOnSide(Vector2 point,bool shouldBeInside,float radius,out Vector2 corrected) {
    float nearestDistanceSquared=float.PositiveInfinity;
    bool found=false;
    Vector2 nearestPosition=Vector2.zero;
    for(int attempt=0;attempt<4;attempt++, found=false) {
      float inset=attempt==2?radius*0.5f:attempt==1?radius*0.75f:attempt==0?radius+0.02f:0.1f;
      // Scans every segment directly rather than using the tree, because each candidate must also
      // pass a Contains test and the nearest wall alone may give no valid candidate.
      foreach(BoundarySegment boundary in boundaries) {
        Vector2 segment=boundary.Segment;
        float lengthSquared=boundary.LengthSquared;
        if(lengthSquared<=Mathf.Epsilon)continue;
        float location=Mathf.Clamp01(Vector2.Dot(point-boundary.Start,segment)/lengthSquared);
        Vector2 nearest=boundary.Start+segment*location;
        Vector2 normal=shouldBeInside?boundary.InteriorNormal:-boundary.InteriorNormal;
        Vector2 candidate=nearest+normal*inset;
        if(Contains(candidate)!=shouldBeInside)continue;
        float candidateDistanceSquared=(candidate-point).sqrMagnitude;
        if(candidateDistanceSquared<nearestDistanceSquared) {
          nearestDistanceSquared=candidateDistanceSquared;
          nearestPosition=candidate;
          found=true;
        }
      }
      if(found) {corrected=nearestPosition;return true;}
    }
    if(shouldBeInside) {corrected=ToRootPoint(interiorFallback);return Contains(corrected);}
    corrected=Vector2.zero;return false;
   }

   /// <summary>
   /// Builds the tree once from the constructor; later refreshes only refit its boxes.
   /// </summary>
   void BuildBoundaryTree() {
    if(boundaries.Length==0) return;
    for(int i=0;i<boundaryOrder.Length;i++) boundaryOrder[i]=i;
    boundaryNodeCount=0;
    BuildBoundaryTreeNode(0,boundaryOrder.Length);
    RefitBoundaryTree();
   }

   /// <summary>
   /// Top-down median split along the axis with the larger spread of segment centres. Parents take
   /// their index before their children, so every child index is larger than its parent's. With 5
   /// segments the left child gets 2 and the right child 3.
   /// </summary>
   int BuildBoundaryTreeNode(int first,int count) {
    int nodeIndex=boundaryNodeCount++;
    if(count==1) {
      boundaryNodes[nodeIndex]=new BoundaryNode(-1,-1,boundaryOrder[first]);
      return nodeIndex;
    }
    Vector2 minimumCenter=boundaries[boundaryOrder[first]].Center;
    Vector2 maximumCenter=minimumCenter;
    for(int i=first+1;i<first+count;i++) {
      Vector2 center=boundaries[boundaryOrder[i]].Center;
      minimumCenter=Vector2.Min(minimumCenter,center);
      maximumCenter=Vector2.Max(maximumCenter,center);
    }
    bool sortByX=(maximumCenter.x-minimumCenter.x)>=(maximumCenter.y-minimumCenter.y);
    SortBoundaryOrder(first,count,sortByX);
    int leftCount=count/2;
    int leftChild=BuildBoundaryTreeNode(first,leftCount);
    int rightChild=BuildBoundaryTreeNode(first+leftCount,count-leftCount);
    boundaryNodes[nodeIndex]=new BoundaryNode(leftChild,rightChild,-1);
    return nodeIndex;
   }

   /// <summary>
   /// Insertion sort of one range by centre x or y, breaking ties by segment index so the same
   /// geometry always builds the same tree.
   /// </summary>
   void SortBoundaryOrder(int first,int count,bool sortByX) {
    int last=first+count;
    for(int i=first+1;i<last;i++) {
      int boundaryIndex=boundaryOrder[i];
      Vector2 center=boundaries[boundaryIndex].Center;
      float sortValue=sortByX?center.x:center.y;
      int position=i;
      while(position>first) {
        int previousBoundaryIndex=boundaryOrder[position-1];
        Vector2 previousCenter=boundaries[previousBoundaryIndex].Center;
        float previousSortValue=sortByX?previousCenter.x:previousCenter.y;
        if(previousSortValue<sortValue || (
          previousSortValue==sortValue && previousBoundaryIndex<boundaryIndex)) break;
        boundaryOrder[position]=previousBoundaryIndex;
        position--;
      }
      boundaryOrder[position]=boundaryIndex;
    }
   }

   /// <summary>
   /// Walking nodes from the highest index down visits every child before its parent, so parent
   /// boxes can be rebuilt from already-updated children. Nodes are structs, so each is copied,
   /// changed and written back.
   /// </summary>
   void RefitBoundaryTree() {
    for(int nodeIndex=boundaryNodeCount-1;nodeIndex>=0;nodeIndex--) {
      BoundaryNode node=boundaryNodes[nodeIndex];
      if(node.BoundaryIndex>=0) {
        BoundarySegment boundary=boundaries[node.BoundaryIndex];
        node.Minimum=Vector2.Min(boundary.Start,boundary.End);
        node.Maximum=Vector2.Max(boundary.Start,boundary.End);
      } else {
        BoundaryNode leftChild=boundaryNodes[node.LeftChild];
        BoundaryNode rightChild=boundaryNodes[node.RightChild];
        node.Minimum=Vector2.Min(leftChild.Minimum,rightChild.Minimum);
        node.Maximum=Vector2.Max(leftChild.Maximum,rightChild.Maximum);
      }
      boundaryNodes[nodeIndex]=node;
    }
   }

   /// <summary>
   /// Infinite best distance means nothing is found yet, so no node may be pruned.
   /// </summary>
   static bool IsOutsideNearestRange(Vector2 point,BoundaryNode node,float nearestDistanceSquared) {
    if(float.IsPositiveInfinity(nearestDistanceSquared)) return false;

    // A small AABB tolerance covers floating-point error without changing any
    // legal nearest-boundary decision.
    float tolerance=Mathf.Max(0.001f,Mathf.Max(
      Mathf.Max(Mathf.Abs(point.x),Mathf.Abs(point.y)),
      Mathf.Max(
        Mathf.Max(Mathf.Abs(node.Minimum.x),Mathf.Abs(node.Minimum.y)),
        Mathf.Max(Mathf.Abs(node.Maximum.x),Mathf.Abs(node.Maximum.y)))
    )*0.000001f);
    // Distances from the point to the box on each axis, zero inside the box's span, each reduced
    // by the tolerance so borderline nodes are still searched.
    float horizontalDistance=point.x<node.Minimum.x ? Mathf.Max(0f,node.Minimum.x-point.x-tolerance)
      : point.x>node.Maximum.x ? Mathf.Max(0f,point.x-node.Maximum.x-tolerance) : 0f;
    float verticalDistance=point.y<node.Minimum.y ? Mathf.Max(0f,node.Minimum.y-point.y-tolerance)
      : point.y>node.Maximum.y ? Mathf.Max(0f,point.y-node.Maximum.y-tolerance) : 0f;
    return horizontalDistance*horizontalDistance+verticalDistance*verticalDistance>nearestDistanceSquared;
   }

   /// <summary>
   /// Squared distance from the point to the node's box, zero inside; used only to decide which
   /// child to visit first.
   /// </summary>
   static float GetBoundaryBoundsDistanceSquared(Vector2 point,BoundaryNode node) {
    float horizontalDistance=point.x<node.Minimum.x?node.Minimum.x-point.x:point.x>node.Maximum.x?point.x-node.Maximum.x:0f;
    float verticalDistance=point.y<node.Minimum.y?node.Minimum.y-point.y:point.y>node.Maximum.y?point.y-node.Maximum.y:0f;
    return horizontalDistance*horizontalDistance+verticalDistance*verticalDistance;
   }

   /// <summary>
   /// Works in local space so the piston plane follows rotation: the drop centre may rise no higher
   /// than the piston y minus its radius converted to local units. Returns true only when the point
   /// had to be moved.
   /// </summary>
   internal bool TryConstrainBelowPiston(Vector2 rootPoint,float pistonLocalY,float radius,
    out Vector2 correctedPoint) {
    Vector2 localPoint=ToLocalPoint(rootPoint);
    float maximumLocalY=pistonLocalY-radius/rootUnitsPerLocalUnit;
    if(localPoint.y<=maximumLocalY) {
      correctedPoint=rootPoint;
      return false;
    }
    localPoint.y=maximumLocalY;
    correctedPoint=ToRootPoint(localPoint);
    return true;
   }

   /// <summary>
   /// Outlines with fewer than three points contain nothing.
   /// </summary>
   internal bool Contains(Vector2 rootPoint) {
    if(Outline.Length<3) return false;
    return ContainsLocal(ToLocalPoint(rootPoint));
   }

   /// <summary>
   /// Drops z and uses the matrix refreshed by RefreshBoundaries, so results lag until the next
   /// refresh.
   /// </summary>
   Vector2 ToLocalPoint(Vector2 rootPoint) {
    Vector3 local=rootToContainerMatrix.MultiplyPoint3x4(new Vector3(rootPoint.x,rootPoint.y,0f));
    return new Vector2(local.x,local.y);
   }

   /// <summary>
   /// Tries the vertex average first; concave shapes may put it outside, so the cell centres of a
   /// 24×24 grid over the bounds are scanned row by row for the first inside point. If none is
   /// found the average is returned anyway, and callers check it with Contains.
   /// </summary>
   Vector2 FindInteriorFallback() {
    if(Outline.Length==0) return Vector2.zero;
    Vector2 sum=Vector2.zero;
    foreach(Vector2 point in Outline) sum+=point;
    sum/=Outline.Length;
    if(ContainsLocal(sum)) return sum;
    Vector2 minimum=Outline[0],maximum=Outline[0];
    foreach(Vector2 point in Outline) { minimum=Vector2.Min(minimum,point); maximum=Vector2.Max(maximum,point); }
    const int steps=24;
    for(int row=0;row<steps;row++) for(int column=0;column<steps;column++) {
      Vector2 candidate=new Vector2(Mathf.Lerp(minimum.x,maximum.x,(column+0.5f)/steps),Mathf.Lerp(minimum.y,maximum.y,(row+0.5f)/steps));
      if(ContainsLocal(candidate)) return candidate;
    }
    return sum;
   }

   /// <summary>
   /// Inside the outline and not inside any closed interior wall polygon.
   /// </summary>
   bool ContainsLocal(Vector2 point) {
    if(!IsInsidePolygon(point,Outline)) return false;
    foreach(Vector2[] wall in interiorWalls) if(wall!=null && wall.Length>=3 && IsInsidePolygon(point,wall)) return false;
    return true;
   }

   /// <summary>
   /// Even–odd ray cast toward +x over the closed polygon, so the opening edge counts here. The
   /// half-open comparison of y values keeps a vertex exactly at the ray's height from toggling
   /// twice.
   /// </summary>
   static bool IsInsidePolygon(Vector2 point,Vector2[] outline) {
    bool inside=false;
    int previous=outline.Length-1;
    for(int current=0;current<outline.Length;current++) {
      Vector2 currentPoint=outline[current],previousPoint=outline[previous];
      if((currentPoint.y>point.y)!=(previousPoint.y>point.y)&&point.x<(previousPoint.x-currentPoint.x)*(point.y-currentPoint.y)/(previousPoint.y-currentPoint.y)+currentPoint.x) inside=!inside;
      previous=current;
    }
    return inside;
   }
  }

  /// <summary>
  /// Result of ContainerShape.Classify: the inside flag, the nearest wall point, the normal
  /// pointing into the container there, the squared distance, and the segment index or −1 when the
  /// distance field or an empty shape produced the result.
  /// </summary>
  readonly struct PointClassification {
   internal PointClassification(bool isInside,Vector2 nearestPoint,Vector2 interiorNormal,float distanceSquared,int boundaryIndex) {
    IsInside=isInside;NearestPoint=nearestPoint;InteriorNormal=interiorNormal;DistanceSquared=distanceSquared;
    BoundaryIndex=boundaryIndex;
   }
   internal bool IsInside { get; }
   internal Vector2 NearestPoint { get; }
   internal Vector2 InteriorNormal { get; }
   internal float DistanceSquared { get; }
   internal int BoundaryIndex { get; }
  }

  /// <summary>
  /// Precomputed root-space segment data. InteriorNormal is the left-hand perpendicular (−y, x),
  /// normalised and multiplied by the orientation passed in, which is what orients it toward the
  /// liquid side.
  /// </summary>
  readonly struct BoundarySegment {
   internal readonly Vector2 Start, End, Segment, Center;
   internal readonly float LengthSquared;
   internal readonly Vector2 InteriorNormal;
   internal BoundarySegment(Vector2 start,Vector2 end,float interiorOrientation) {
    Start=start;End=end;Segment=end-start;LengthSquared=Segment.sqrMagnitude;
    Center=(start+end)*0.5f;
    InteriorNormal=new Vector2(-Segment.y,Segment.x).normalized*interiorOrientation;
   }
  }

  /// <summary>
  /// Tree node: a leaf has BoundaryIndex ≥ 0 and children −1; an inner node has two children and
  /// BoundaryIndex −1. Bounds stay zero until RefitBoundaryTree fills them.
  /// </summary>
  struct BoundaryNode {
   internal int LeftChild, RightChild, BoundaryIndex;
   internal Vector2 Minimum, Maximum;
   internal BoundaryNode(int leftChild,int rightChild,int boundaryIndex) {
    LeftChild=leftChild;RightChild=rightChild;BoundaryIndex=boundaryIndex;
    Minimum=Vector2.zero;Maximum=Vector2.zero;
   }
  }

  /// <summary>
  /// Caps both the number of drop slots and the total liquid units, since a drop of volume v uses v
  /// units.
  /// </summary>
  const int MaximumDrops=20000;
  /// <summary>
  /// Capacity step per size tier: GetDropSizeForCapacity turns 1200 ml into tier 1200/500 → 2, plus
  /// 1 = 3.
  /// </summary>
  const int MillilitersPerDropTier=500;
  /// <summary>
  /// Largest units per drop; it bounds the byte volumes, sizes pendingMergeIndices, and sets the
  /// largest radius at base×√40 ≈ 6.32× base.
  /// </summary>
  const int MaximumDropVolume=40;
  internal const float DefaultDropRadius=8.841675f;
  /// <summary>
  /// Radius, packing, collision-pass, correction and contact-margin limits are exposed as integers
  /// in tenths or percent; the setters below divide and clamp them to the matching float ranges.
  /// </summary>
  internal const int MinimumDropRadiusTenths=40;
  internal const int MaximumDropRadiusTenths=160;
  internal const int DefaultDropRadiusTenths=95;
  internal const int MinimumPackingTenths=120;
  internal const int MaximumPackingTenths=220;
  internal const int DefaultPackingTenths=185;
  /// <summary>
  /// Half a density pixel per root unit, so a 1920×1080 screen area gives a 960×540 texture before
  /// the 128–1024 clamp.
  /// </summary>
  const float DensityTexturePixelsPerUnit=0.5f;
  const int MaximumDensityTextureDimension=1024;
  /// <summary>
  /// Peak density a single drop adds at its centre, and the speed at which the motion tail reaches
  /// its full length of 2.5 radii.
  /// </summary>
  const float DensityContribution=1.2f,TailSpeedForMaximumLength=600f;
  /// <summary>
  /// Average velocities are clamped to ±800 before being packed into one byte per axis.
  /// </summary>
  const float MaximumEncodedVelocity=800f;
  /// <summary>
  /// Each individual-drop graphic draws a slice of 4096 drops, so 20000 drops need 5 graphics.
  /// </summary>
  const int DropsPerGraphic=4096;
  /// <summary>
  /// Spawn attempts per second while spawning is on; fractions carry over between frames in
  /// spawnAccumulator.
  /// </summary>
  const float SpawnRate=1000f;
  const float MergeDelaySeconds=2f;
  /// <summary>
  /// The effective downward acceleration is 420 × 2 = 840 root units per second squared.
  /// </summary>
  const float Gravity=420f;
  const float GravityMultiplier=2f;
  internal const float FixedStep=1f/30f;
  /// <summary>
  /// A density swap animates over one second and only starts between drops moving slower than 8
  /// units per second whose densities differ by more than 0.005.
  /// </summary>
  const float DensitySwapDuration=1f;
  const float DensitySwapMaximumSpeed=8f;
  const float DensitySwapComparisonTolerance=0.005f;
  /// <summary>
  /// At most 96 drops are examined and at most 2 pairs start swapping per Step, which bounds the
  /// per-step cost of the density scan.
  /// </summary>
  const int DensitySwapCandidateBudget=96;
  const int MaximumDensitySwapPairsPerFrame=2;
  /// <summary>
  /// After the simulation starts, every velocity is multiplied by a factor rising linearly from 0
  /// to 1 over 2 seconds.
  /// </summary>
  const float VelocityRampDuration=2f;
  /// <summary>
  /// Extra bounds padding, in base drop radii, before an unassigned drop counts as clear of a
  /// container.
  /// </summary>
  const float OutsideDropExtraBoundsPadding=1f;
  /// <summary>
  /// One bucket per fixed step; 30 steps of 1/30 s make the one-second window for counting
  /// high-speed collisions.
  /// </summary>
  const int HighSpeedCollisionWindowSteps=30;
  readonly bool headless;
  internal const int MinimumDropCollisionPasses=2;
  internal const int MaximumDropCollisionPasses=6;
  internal const int DefaultDropCollisionPasses=6;
  internal const int MinimumCollisionCorrectionPercent=25;
  internal const int MaximumCollisionCorrectionPercent=100;
  internal const int DefaultCollisionCorrectionPercent=100;
  internal const int MinimumVelocityContactMarginTenths=0;
  internal const int MaximumVelocityContactMarginTenths=20;
  internal const int DefaultVelocityContactMarginTenths=5;
  readonly RectTransform root;
  /// <summary>
  /// Always two containers; assignments store index+1, so 0 means outside both.
  /// </summary>
  readonly ContainerShape[] containers;
  /// <summary>
  /// Per-container radius scale applied only to drops assigned to that container.
  /// </summary>
  readonly float[] containerDropRadiusMultipliers;
  /// <summary>
  /// Four funnel wall segments stored as consecutive endpoint pairs in root space, or null for
  /// none.
  /// </summary>
  readonly Vector2[] funnelWallPoints;
  /// <summary>
  /// openingTransitions is per-container scratch space reused by EnforceContainerAssignments;
  /// containerDropSizes holds each container's size tier; initialContainerDropCounts records the
  /// units assigned right after seeding.
  /// </summary>
  readonly bool[] openingTransitions;readonly int[] containerDropSizes;readonly int[] initialContainerDropCounts;
  readonly LiquidProfileEntry[][] liquidProfiles;
  readonly int[][] liquidProfileTypeIndices;
  /// <summary>
  /// Per container, entry indices sorted by descending density; seeding draws the densest liquid
  /// first.
  /// </summary>
  readonly int[][] liquidProfileOrders;
  readonly int liquidTypeCapacity;
  readonly string[] liquidIds;
  readonly Vector4[] liquidTypeColors;
  readonly float[] liquidTypeDensities;
  /// <summary>
  /// Seeded amounts laid out as container × liquidTypeCapacity + type, the same layout as the
  /// reporting buffers.
  /// </summary>
  readonly float[] initialSimulatedLiquidAmounts;
  /// <summary>
  /// Unseeded amount left per profile entry (first container's entries, then the second's), and the
  /// per-container cursor into the density-sorted order.
  /// </summary>
  readonly float[] remainingProfileAmounts;readonly int[] liquidProfileCursors=new int[2];
  int liquidTypeCount;
  /// <summary>
  /// Piston plane per container in local y; NaN means no piston constraint.
  /// </summary>
  readonly float[] syringePistonLocalY=new[]{float.NaN,float.NaN};
  /// <summary>
  /// Liquid amount that arrived in each container through a transfer or an opening crossing, since
  /// the last ConfigureForMinigame.
  /// </summary>
  readonly float[] containerInflowTotals=new float[2];
  /// <summary>
  /// Set when a container moved this frame; keeps drops moving with their container from being
  /// reassigned and is cleared after a Tick has run at least one Step.
  /// </summary>
  bool[] containerPoseChanged;
  /// <summary>
  /// Per-drop state lives in parallel arrays indexed by drop slot. Slots are reordered by grid cell
  /// and compacted on removal, so any new per-drop array must also be handled in AddDrop,
  /// TryTransferNearestDrop, RemoveOffscreenDrops, CopyNormalizedDrop, WriteNormalizedDrop,
  /// NormalizeDropSizes and ReorderParticlesByCell.
  /// </summary>
  Vector2[] positions = new Vector2[MaximumDrops];
  Vector2[] previousPositions = new Vector2[MaximumDrops];
  Vector2[] velocities = new Vector2[MaximumDrops];
  /// <summary>
  /// Marks unassigned drops predicted to stay clear of every container this step; they skip
  /// collisions and container checks.
  /// </summary>
  bool[] fastOutsideDrops = new bool[MaximumDrops];
  float[] mergeDelayRemaining = new float[MaximumDrops];
  int[] dropIds = new int[MaximumDrops];
  /// <summary>
  /// Units of liquid held by the drop; stored as byte, which MaximumDropVolume keeps far below 255.
  /// </summary>
  byte[] dropVolumes = new byte[MaximumDrops];
  byte[] containerAssignments = new byte[MaximumDrops];
  /// <summary>
  /// Container index+1 whose split line the drop has passed, or 0; selects the size tier
  /// NormalizeDropSizes applies.
  /// </summary>
  byte[] dropSizeZoneAssignments = new byte[MaximumDrops];
  Vector4[] dropColors = new Vector4[MaximumDrops];
  /// <summary>
  /// Density-swap path as (source x, source y, destination x, destination y); densitySwapProgress
  /// is −1 when idle and rises from 0 to 1 during a swap.
  /// </summary>
  Vector4[] densitySwapPaths = new Vector4[MaximumDrops];
  float[] densitySwapProgress = new float[MaximumDrops];
  readonly int[] pendingDensitySwapFirstDrops=new int[DensitySwapCandidateBudget];
  readonly int[] pendingDensitySwapSecondDrops=new int[DensitySwapCandidateBudget];
  /// <summary>
  /// Component pool: type, amount and next link. It is sized MaximumDrops plus one per profile
  /// entry, since a seeded unit can span several entries when one runs out mid-unit.
  /// </summary>
  int[] componentTypeIndices;
  float[] componentAmounts;
  int[] componentNext;
  /// <summary>
  /// Head and tail of each drop's unit list in unitNext, or −1 for none.
  /// </summary>
  int[] dropUnitHeads = new int[MaximumDrops];
  int[] dropUnitTails = new int[MaximumDrops];
  float[] remainingSimulatedAmounts;
  /// <summary>
  /// Spawn weight totals and prefix sums per liquid type: block 0 for the first container, block 1
  /// for the second, and block 2 combining both.
  /// </summary>
  float[] spawnWeightTotals;
  float[] spawnWeightPrefixes;
  /// <summary>
  /// Second copy of every per-drop array; reordering writes here and then swaps references instead
  /// of copying back.
  /// </summary>
  Vector2[] reorderedPositions = new Vector2[MaximumDrops];
  Vector2[] reorderedPreviousPositions = new Vector2[MaximumDrops];
  Vector2[] reorderedVelocities = new Vector2[MaximumDrops];
  bool[] reorderedFastOutsideDrops = new bool[MaximumDrops];
  float[] reorderedMergeDelayRemaining = new float[MaximumDrops];
  int[] reorderedDropIds = new int[MaximumDrops];
  byte[] reorderedDropVolumes = new byte[MaximumDrops];
  byte[] reorderedContainerAssignments = new byte[MaximumDrops];
  byte[] reorderedDropSizeZoneAssignments = new byte[MaximumDrops];
  Vector4[] reorderedDropColors = new Vector4[MaximumDrops];
  Vector4[] reorderedDensitySwapPaths = new Vector4[MaximumDrops];
  float[] reorderedDensitySwapProgress = new float[MaximumDrops];
  int[] reorderedDropUnitHeads = new int[MaximumDrops];
  int[] reorderedDropUnitTails = new int[MaximumDrops];
  /// <summary>
  /// unitNext links units either within a drop's list or in the free list; unitComponentHeads and
  /// Tails point into the component pool.
  /// </summary>
  int[] unitNext = new int[MaximumDrops];
  int[] unitComponentHeads = new int[MaximumDrops];
  int[] unitComponentTails = new int[MaximumDrops];
  /// <summary>
  /// Heads of the free lists; −1 means the pool is exhausted.
  /// </summary>
  int freeUnitHead;int freeComponentHead;
  LiquidSurfaceGraphic surfaceGraphic;
  Texture2D densityTexture;
  RenderTexture densityRenderTexture;
  Texture2D densityColorTexture;
  RenderTexture densityColorRenderTexture;
  Texture2D densityUploadTexture;
  /// <summary>
  /// CPU texture data: red holds accumulated density, green and blue hold encoded average velocity,
  /// alpha marks touched pixels.
  /// </summary>
  Color32[] densityPixels,densityUploadPixels;
  /// <summary>
  /// Per pixel: x is summed density, y and z are density-weighted velocity sums.
  /// </summary>
  Vector3[] densityVelocityFields;
  Vector4[] densityWeightedColors;
  Color32[] densityColorPixels;
  /// <summary>
  /// Pixels written in the last CPU frame; only these are reset next frame, instead of clearing the
  /// whole texture.
  /// </summary>
  int[] activeDensityPixelIndices;
  int activeDensityPixelCount;
  int densityTextureWidth,densityTextureHeight,densityUploadTextureWidth,densityUploadTextureHeight;
  int densityComputePixelCount;
  int clearAccumulationKernel,rasterizeDropsKernel,resolveDensityKernel;
  ComputeBuffer densityAccumulationBuffer;
  ComputeBuffer colorAccumulationBuffer;
  ComputeBuffer computeDropDataBuffer,computeDropRadiusBuffer,computeDropColorBuffer,computeDropOpacityBuffer,computeDropSwapPathBuffer;
  Vector4[] computeDropData;
  float[] computeDropRadii;
  Vector4[] computeDropColors;
  float[] computeDropOpacities;
  ComputeShader densityComputeShader;
  bool supportsPartialTextureCopy,useComputeRendering;
  /// <summary>
  /// Root-space bounds of the parent rect; the spatial grid covers this area and drops fully beyond
  /// it are deleted.
  /// </summary>
  readonly float minimumScreenX;
  readonly float maximumScreenX;
  readonly float minimumScreenY;
  readonly float maximumScreenY;
  int gridColumns;
  int gridRows;
  /// <summary>
  /// Counting-sort data of the spatial grid: cellOffsets holds prefix sums with one extra end
  /// entry, and within each cell the active drops are stored before the fast-outside ones.
  /// </summary>
  int[] cellCounts;
  int[] cellActiveDropCounts;
  int[] cellOffsets;
  int[] cellWriteOffsets;
  int[] cellSafeWriteOffsets;
  int[] cellParticleIndices;
  int[] activeCells;
  int activeCellCount;
  int activeDropCount;
  bool hasUnassignedAggregate;
  float cellSize;
  float dropRadius=DefaultDropRadius;
  /// <summary>
  /// Lattice spacing in drop radii used when seeding and spawning.
  /// </summary>
  float initialPacking=1.85f;
  int count;
  int totalLiquidUnits;
  /// <summary>
  /// Projection passes per Step, each rebuilding the grid.
  /// </summary>
  int dropCollisionPasses=MinimumDropCollisionPasses;
  float collisionCorrectionStrength=1f;
  float velocityContactMargin=DefaultVelocityContactMarginTenths/10f;
  bool surfaceShaderEnabled;
  bool simulationFrozen;
  bool graphicsDirty=true;
  float simulationTime;
  float spawnAccumulator;
  float velocityRampElapsed;
  float diagnosticTimer;
  /// <summary>
  /// Ring buffer of high-speed collision counts per Step; the index starts at −1 so the first Step
  /// writes bucket 0.
  /// </summary>
  readonly int[] highSpeedCollisionCountsByStep=new int[HighSpeedCollisionWindowSteps];
  int highSpeedCollisionStepIndex=-1;
  /// <summary>
  /// Infinity disables high-speed reporting until SetHighSpeedCollisionThreshold is called.
  /// </summary>
  float highSpeedCollisionSpeedThresholdSquared=float.PositiveInfinity;
  /// <summary>
  /// Id of the last drop placed by the first seeding that placed anything; 0 until then.
  /// </summary>
  int topSeededDropId;
  int nextDropId=1;
  long assignmentCorrections;
  int offscreenDeleted;
  int offscreenDeletedThisInterval;
  int offscreenUnitsDeletedThisInterval;
  int offscreenSamplesThisInterval;
  int mergedAggregatesThisInterval;
  int splitAggregatesThisInterval;
  int largestSplitBatchThisInterval;
  int densitySwapScanCursor;
  int activeDensitySwapCount;
  /// <summary>
  /// Scratch list of single drops collected for one merge; its 40 entries match the largest size
  /// tier.
  /// </summary>
  int[] pendingMergeIndices=new int[MaximumDropVolume];
  float densitySwapDiagnosticsTimer;
  int densitySwapScansSinceDiagnostic;
  int densitySwapCandidatesSinceDiagnostic;
  int densitySwapUnqualifiedSinceDiagnostic;
  int densitySwapEligibleSinceDiagnostic;
  int densitySwapOutsideContainerSinceDiagnostic;
  int densitySwapTooFastSinceDiagnostic;
  int densitySwapNoHigherDensitySinceDiagnostic;
  int densitySwapStartedSinceDiagnostic;
  int densitySwapCompletedSinceDiagnostic;
  /// <summary>
  /// State of the xorshift generator in NextRandom; xorshift stays at zero once it reaches zero, so
  /// this must never be zero.
  /// </summary>
  uint randomState = 0xA341316Cu;
  List<LiquidDropGraphic> individualDropGraphics=new List<LiquidDropGraphic>();
  internal Action<float> HighSpeedDropCollisionDetected;
  /// <summary>
  /// Order matters: profiles are read before the node pools are chained, screen bounds before
  /// SetDropRadius builds the grid, containers before seeding, and graphics before the first drop
  /// is drawn.
  /// </summary>
  internal LiquidSimulation(RectTransform root,RectTransform firstContainer,
    Vector2[] firstOutline,Vector2[][] firstInteriorWalls,float firstCapacity,
    RectTransform secondContainer,Vector2[] secondOutline,Vector2[][] secondInteriorWalls,float secondCapacity,
    float firstAmount,float secondAmount,
    LiquidProfileEntry[] firstLiquidComposition,LiquidProfileEntry[] secondLiquidComposition,
    float initialPacking=1.75f,bool headless=false,Vector2[] funnelWallPoints=null,
    float firstContainerDropRadiusMultiplier=1f,float secondContainerDropRadiusMultiplier=1f) {
   this.root=root;this.headless=headless;
   ValidateDropRadiusMultiplier(firstContainerDropRadiusMultiplier,nameof(firstContainerDropRadiusMultiplier));
   ValidateDropRadiusMultiplier(secondContainerDropRadiusMultiplier,nameof(secondContainerDropRadiusMultiplier));
   containerDropRadiusMultipliers=new float[]{firstContainerDropRadiusMultiplier,secondContainerDropRadiusMultiplier};
   // Exactly four wall segments, given as eight endpoints.
   if(funnelWallPoints!=null&&funnelWallPoints.Length!=8)
    throw new ArgumentException("Funnel wall points must contain exactly "+(4*2)+" endpoints.",
     nameof(funnelWallPoints));
   this.funnelWallPoints=funnelWallPoints;
   liquidProfiles=new[]{firstLiquidComposition??Array.Empty<LiquidProfileEntry>(),
    secondLiquidComposition??Array.Empty<LiquidProfileEntry>()};
   // Every profile entry could name a different liquid, so the total entry count bounds the number
   // of distinct types.
   liquidTypeCapacity=liquidProfiles[0].Length+liquidProfiles[1].Length;
   liquidProfileTypeIndices=new[]{new int[liquidProfiles[0].Length],new int[liquidProfiles[1].Length]};
   liquidProfileOrders=new[]{new int[liquidProfiles[0].Length],new int[liquidProfiles[1].Length]};
   int liquidUnitCapacity=MaximumDrops+liquidProfiles[0].Length+liquidProfiles[1].Length;
   liquidIds=new string[liquidTypeCapacity];
   liquidTypeColors=new Vector4[liquidTypeCapacity];
   liquidTypeDensities=new float[liquidTypeCapacity];
   initialSimulatedLiquidAmounts=new float[2*liquidTypeCapacity];
   remainingProfileAmounts=new float[liquidProfiles[0].Length+liquidProfiles[1].Length];
   spawnWeightTotals=new float[3];
   spawnWeightPrefixes=new float[3*liquidTypeCapacity];
   componentTypeIndices=new int[liquidUnitCapacity];
   componentAmounts=new float[liquidUnitCapacity];
   componentNext=new int[liquidUnitCapacity];
   remainingSimulatedAmounts=new float[2];
   InitializeLiquidProfiles(firstAmount,secondAmount);
   InitializeLiquidNodePools();
   var rootTransform=root.parent as RectTransform;
   if(!rootTransform) throw new InvalidOperationException("The liquid simulation root must be parented to a RectTransform.");
   // The parent's corners are mapped into root space and reduced to min/max, which still gives a
   // valid box when the parent is rotated or scaled.
   Vector3[] corners=new Vector3[4];rootTransform.GetWorldCorners(corners);
   Vector3 screenCorner=root.InverseTransformPoint(corners[0]);
   minimumScreenX=screenCorner.x;maximumScreenX=screenCorner.x;
   minimumScreenY=screenCorner.y;maximumScreenY=screenCorner.y;
   foreach(Vector3 corner in corners)
   {Vector3 p=root.InverseTransformPoint(corner);minimumScreenX=Mathf.Min(minimumScreenX,p.x);
    maximumScreenX=Mathf.Max(maximumScreenX,p.x);minimumScreenY=Mathf.Min(minimumScreenY,p.y);
    maximumScreenY=Mathf.Max(maximumScreenY,p.y);}
   // The field starts at DefaultDropRadius (about 8.84), so setting 9.5 always passes
   // SetDropRadius's unchanged check and initialises the grid.
   SetDropRadius(9.5f);
   SetInitialPacking(initialPacking);
   containers=new[]{
    new ContainerShape(root,firstContainer,firstOutline,firstInteriorWalls),
    new ContainerShape(root,secondContainer,secondOutline,secondInteriorWalls)
   };
   // The containers were made after SetDropRadius, so they get its largest aggregate radius here.
   RefreshContainerDropRadius();
   openingTransitions=new bool[containers.Length];
   containerPoseChanged=new bool[containers.Length];
   // For example, a 1200 ml capacity gives tier 3, so drops settled in that container hold 3 units
   // each.
   containerDropSizes=new[]{GetDropSizeForCapacity(firstCapacity),GetDropSizeForCapacity(secondCapacity)};
   if(!headless) CreateGraphics();
   SeedContainer(containers[0],GetInitialDropCount(firstAmount));
   SeedContainer(containers[1],GetInitialDropCount(secondAmount));
   // Right after seeding, previous and current positions match, so this only pushes seeded drops
   // out of funnel-wall overlap.
   ResolveFunnelWallPositions();
   initialContainerDropCounts=new[]{GetContainerDropCount(0),GetContainerDropCount(1)};
  }
  /// <summary>
  /// Total liquid units across all drops, not the number of drop slots.
  /// </summary>
  internal int Count=>totalLiquidUnits;
  internal int LiquidTypeCount=>liquidTypeCount;
  internal int LiquidTypeBufferLength=>liquidTypeCapacity;
  /// <summary>
  /// Sum of the last 30 step buckets, which is about the last second of simulated time.
  /// </summary>
  internal int HighSpeedDropCollisionsLastSecond {
   get {
    int count=0;
    for(int i=0;i<highSpeedCollisionCountsByStep.Length;i++)
     count+=highSpeedCollisionCountsByStep[i];
    return count;
   }
  }

  /// <summary>
  /// Negative speeds clamp to 0, which makes every collision in the first pass count.
  /// </summary>
  internal void SetHighSpeedCollisionThreshold(float speed) {
   speed=Mathf.Max(0f,speed);
   highSpeedCollisionSpeedThresholdSquared=speed*speed;
  }

  internal string GetLiquidId(int typeIndex) {
   if((uint)typeIndex>=(uint)liquidTypeCount) throw new ArgumentOutOfRangeException(nameof(typeIndex));
   return liquidIds[typeIndex];
  }

  internal void GetInitialSimulatedLiquidAmounts(float[] amounts) =>
   CopyLiquidAmounts(initialSimulatedLiquidAmounts,amounts);

  /// <summary>
  /// Fills amounts[container × liquidTypeBufferLength + type] from every drop's components. A drop
  /// inside both shapes goes to the second container only when assigned to it; drops inside neither
  /// are not counted.
  /// </summary>
  internal void GetFinalSimulatedLiquidAmounts(float[] amounts) {
   if(amounts==null||amounts.Length<initialSimulatedLiquidAmounts.Length)
    throw new ArgumentException("The liquid amount buffer is too small.",nameof(amounts));
   Array.Clear(amounts,0,initialSimulatedLiquidAmounts.Length);
   for(int drop=0;drop<count;drop++) {
    Vector2 position=positions[drop];
    bool inFirst=containers[0].Contains(position),inSecond=containers[1].Contains(position);
    int containerIndex=inFirst&&inSecond?containerAssignments[drop]==2?1:0:
      inFirst?0:inSecond?1:-1;
    if(containerIndex<0) continue;
    int offset=containerIndex*liquidTypeCapacity;
    for(int unit=dropUnitHeads[drop];unit>=0;unit=unitNext[unit]) {
     for(int component=unitComponentHeads[unit];component>=0;component=componentNext[component])
      amounts[offset+componentTypeIndices[component]]+=componentAmounts[component];
    }
   }
  }

  /// <summary>
  /// Same geometric rule as GetFinalSimulatedLiquidAmounts, summed over all types for one
  /// container.
  /// </summary>
  internal float GetContainerLiquidAmount(int containerIndex) {
   if((uint)containerIndex>=(uint)containers.Length)
    throw new ArgumentOutOfRangeException(nameof(containerIndex));
   float amount=0f;
   for(int drop=0;drop<count;drop++) {
    Vector2 position=positions[drop];
    bool inFirst=containers[0].Contains(position),inSecond=containers[1].Contains(position);
    int assignedContainer=inFirst&&inSecond?containerAssignments[drop]==2?1:0:
      inFirst?0:inSecond?1:-1;
    if(assignedContainer!=containerIndex) continue;
    for(int unit=dropUnitHeads[drop];unit>=0;unit=unitNext[unit]) {
     for(int component=unitComponentHeads[unit];component>=0;component=componentNext[component])
      amount+=componentAmounts[component];
    }
   }
   return amount;
  }

  internal void GetContainerLiquidAmounts(float[] amounts) {
   if(amounts==null||amounts.Length<containers.Length)
    throw new ArgumentException("The container liquid amount buffer is too small.",nameof(amounts));
   Array.Clear(amounts,0,containers.Length);
   for(int drop=0;drop<count;drop++) {
    Vector2 position=positions[drop];
    // The helper applies the same overlap rule: assignment 2 picks the second container, anything
    // else picks the first.
    int containerIndex=GetContainingContainerIndex(position,drop);
    if(containerIndex>=0) amounts[containerIndex]+=GetDropLiquidAmount(drop);
   }
  }

  internal void GetContainerInflowTotals(float[] totals) {
   if(totals==null||totals.Length<containers.Length)
    throw new ArgumentException("The container inflow buffer is too small.",nameof(totals));
   Array.Copy(containerInflowTotals,totals,containers.Length);
  }

  float GetDropLiquidAmount(int drop) {
   float amount=0f;
   for(int unit=dropUnitHeads[drop];unit>=0;unit=unitNext[unit]) {
    for(int component=unitComponentHeads[unit];component>=0;component=componentNext[component])
     amount+=componentAmounts[component];
   }
   return amount;
  }

  /// <summary>
  /// Returns 0, 1 or −1 from geometry; the stored assignment only breaks the tie when both shapes
  /// contain the point.
  /// </summary>
  int GetContainingContainerIndex(Vector2 position,int drop) {
   bool inFirst=containers[0].Contains(position),inSecond=containers[1].Contains(position);
   if(inFirst&&inSecond) return containerAssignments[drop]==2?1:0;
   return inFirst?0:inSecond?1:-1;
  }

  void CopyLiquidAmounts(float[] source,float[] destination) {
   if(destination==null||destination.Length<source.Length)
    throw new ArgumentException("The liquid amount buffer is too small.",nameof(destination));
   Array.Copy(source,destination,source.Length);
  }

  /// <summary>
  /// Validates entries and registers liquid types in first-seen order, with colour alpha from the
  /// transparency catalog and density from the density catalog (1 when unknown). It checks each
  /// profile against the amount reported by the game, fixes how much liquid will be seeded, and
  /// turns per-type spawn weights into prefix sums.
  /// </summary>
  void InitializeLiquidProfiles(float firstAmount,float secondAmount) {
   float[] profileAmounts=new float[2];
   for(int containerIndex=0;containerIndex<liquidProfiles.Length;containerIndex++) {
    LiquidProfileEntry[] entries=liquidProfiles[containerIndex];
    int[] typeIndices=liquidProfileTypeIndices[containerIndex];
    int remainingOffset=containerIndex==0?0:liquidProfiles[0].Length;
    for(int entryIndex=0;entryIndex<entries.Length;entryIndex++) {
     LiquidProfileEntry entry=entries[entryIndex];
     if(string.IsNullOrWhiteSpace(entry.LiquidId) || entry.Amount<=0f ||
      float.IsNaN(entry.Amount) || float.IsInfinity(entry.Amount))
      throw new InvalidOperationException("Container "+(containerIndex+1)+" has an invalid liquid profile entry at index "+entryIndex+".");
     int typeIndex=FindLiquidType(entry.LiquidId);
     if(typeIndex<0) {
      typeIndex=liquidTypeCount++;
      liquidIds[typeIndex]=entry.LiquidId;
      liquidTypeColors[typeIndex]=new Vector4(entry.Color.r,entry.Color.g,entry.Color.b,
       GetLiquidAlpha(entry.LiquidId));
      if(!LiquidDensityCatalog.TryGetDensity(entry.LiquidId,out liquidTypeDensities[typeIndex]))
       liquidTypeDensities[typeIndex]=1f;
     }
     typeIndices[entryIndex]=typeIndex;
     liquidProfileOrders[containerIndex][entryIndex]=entryIndex;
     remainingProfileAmounts[remainingOffset+entryIndex]=entry.Amount;
     spawnWeightPrefixes[containerIndex*liquidTypeCapacity+typeIndex]+=entry.Amount;
     profileAmounts[containerIndex]+=entry.Amount;
    }
    SortLiquidProfileByDensity(containerIndex);
   }
   float[] reportedAmounts=new[]{firstAmount,secondAmount};
   for(int containerIndex=0;containerIndex<2;containerIndex++) {
    // Profile sums must match the reported amount within 0.01 ml; a mismatch throws instead of
    // seeding.
    if(Mathf.Abs(profileAmounts[containerIndex]-reportedAmounts[containerIndex])>0.01f)
     throw new InvalidOperationException(
      "Liquid stack amounts in container "+(containerIndex+1)+" sum to "+profileAmounts[containerIndex].ToString("F3")+" ml, "+
      "but the game reports "+reportedAmounts[containerIndex].ToString("F3")+" ml.");
    // Seeding places whole units, so 12.4 ml rounds to 12 units and only 12 ml is seeded; the
    // remaining 0.4 ml stays in remainingProfileAmounts.
    float simulatedDrops=Mathf.Min(profileAmounts[containerIndex],GetInitialDropCount(reportedAmounts[containerIndex]));
    remainingSimulatedAmounts[containerIndex]=simulatedDrops;
   }
   // Converts each container's per-type sums into running totals in place: type amounts 3 and 1
   // become prefixes 3 and 4 with total 4.
   for(int containerIndex=0;containerIndex<2;containerIndex++) {
    float runningTotal=0f;
    int offset=containerIndex*liquidTypeCapacity;
    for(int type=0;type<liquidTypeCount;type++) {
     runningTotal+=spawnWeightPrefixes[offset+type];
     spawnWeightPrefixes[offset+type]=runningTotal;
    }
    spawnWeightTotals[containerIndex]=runningTotal;
   }
   // Per-type amounts are recovered as differences of consecutive prefixes and summed over both
   // containers to build the combined block.
   float combinedTotal=0f,previousFirstTotal=0f,previousSecondTotal=0f;
   for(int type=0;type<liquidTypeCount;type++) {
    float firstTotal=spawnWeightPrefixes[type];
    float secondTotal=spawnWeightPrefixes[liquidTypeCapacity+type];
    combinedTotal+=firstTotal-previousFirstTotal+secondTotal-previousSecondTotal;
    spawnWeightPrefixes[2*liquidTypeCapacity+type]=combinedTotal;
    previousFirstTotal=firstTotal;previousSecondTotal=secondTotal;
   }
   spawnWeightTotals[2]=combinedTotal;
  }

  /// <summary>
  /// Stable insertion sort by descending density: equal densities keep profile order because only
  /// strictly lighter entries are shifted.
  /// </summary>
  void SortLiquidProfileByDensity(int containerIndex) {
   int[] order=liquidProfileOrders[containerIndex];
   int[] typeIndices=liquidProfileTypeIndices[containerIndex];
   for(int sortedIndex=1;sortedIndex<order.Length;sortedIndex++) {
    int currentEntry=order[sortedIndex];
    float density=liquidTypeDensities[typeIndices[currentEntry]];
    int insertionIndex=sortedIndex-1;
    while(insertionIndex>=0 && liquidTypeDensities[typeIndices[order[insertionIndex]]]<density) {
     order[insertionIndex+1]=order[insertionIndex];
     insertionIndex--;
    }
    order[insertionIndex+1]=currentEntry;
   }
  }

  int FindLiquidType(string liquidId) {
   for(int type=0;type<liquidTypeCount;type++)
    if(string.Equals(liquidIds[type],liquidId,StringComparison.Ordinal)) return type;
   return -1;
  }

  /// <summary>
  /// Chains every unit and component slot into its free list in index order and marks every drop as
  /// having no units.
  /// </summary>
  void InitializeLiquidNodePools() {
   for(int unit=0;unit<MaximumDrops;unit++) {
    unitNext[unit]=unit+1<MaximumDrops?unit+1:-1;
    dropUnitHeads[unit]=-1;dropUnitTails[unit]=-1;
    reorderedDropUnitHeads[unit]=-1;reorderedDropUnitTails[unit]=-1;
   }
   freeUnitHead=0;
   for(int component=0;component<componentNext.Length;component++)
    componentNext[component]=component+1<componentNext.Length?component+1:-1;
   freeComponentHead=componentNext.Length>0?0:-1;
  }

  /// <summary>
  /// Each unit takes up to 1 ml from the entry chosen by SelectInitialProfileEntry. When that entry
  /// runs out mid-unit, the rest comes from the next entry, so one unit can hold several components
  /// (for example 0.3 ml of one liquid and 0.7 ml of another). Seeded amounts are recorded for
  /// later reporting.
  /// </summary>
  void CreateInitialDropUnits(int dropIndex,int containerIndex,int volume) {
   int head=-1,tail=-1;
   for(int unitIndex=0;unitIndex<volume;unitIndex++) {
    int unit=AllocateLiquidUnit();
    float remaining=Mathf.Min(1f,remainingSimulatedAmounts[containerIndex]);
    int profileOffset=containerIndex==0?0:liquidProfiles[0].Length;
    LiquidProfileEntry[] profile=liquidProfiles[containerIndex];
    int cursor=liquidProfileCursors[containerIndex];
    while(remaining>0.00001f) {
     int entryIndex=SelectInitialProfileEntry(containerIndex,ref cursor);
     if(entryIndex<0) break;
     int remainingIndex=profileOffset+entryIndex;
     float available=remainingProfileAmounts[remainingIndex];
     float taken=Mathf.Min(remaining,available);
     int typeIndex=liquidProfileTypeIndices[containerIndex][entryIndex];
     AppendComponentToUnit(unit,typeIndex,taken);
     initialSimulatedLiquidAmounts[containerIndex*liquidTypeCapacity+typeIndex]+=taken;
     remainingProfileAmounts[remainingIndex]-=taken;
     remainingSimulatedAmounts[containerIndex]-=taken;
     remaining-=taken;
    }
    // Only reached when the profile ran out while the simulated total still asked for liquid.
    if(remaining>0.0001f)
     throw new InvalidOperationException("Container "+(containerIndex+1)+" has simulated liquid without a valid liquid ID.");
    // The cursor persists between drops, so later units continue from the first entry that still
    // has liquid.
    liquidProfileCursors[containerIndex]=cursor;
    AppendUnit(ref head,ref tail,unit);
   }
   dropUnitHeads[dropIndex]=head;dropUnitTails[dropIndex]=tail;
   dropColors[dropIndex]=GetColorForUnits(head);
  }

  /// <summary>
  /// Chooses from the densest run of entries that share one density and still have liquid, weighted
  /// by their remaining amounts so equal-density liquids mix. With remaining amounts 3 and 1 and a
  /// selector of 3.2, subtracting 3 leaves 0.2 and subtracting 1 goes negative, so the second entry
  /// is chosen. Returns −1 once every entry is used.
  /// </summary>
  int SelectInitialProfileEntry(int containerIndex,ref int cursor) {
   LiquidProfileEntry[] profile=liquidProfiles[containerIndex];
   int[] order=liquidProfileOrders[containerIndex];
   int[] typeIndices=liquidProfileTypeIndices[containerIndex];
   int remainingOffset=containerIndex==0?0:liquidProfiles[0].Length;
   while(cursor<profile.Length) {
    while(cursor<profile.Length && remainingProfileAmounts[remainingOffset+order[cursor]]<=0.00001f) cursor++;
    if(cursor>=profile.Length) return -1;
    float density=liquidTypeDensities[typeIndices[order[cursor]]];
    int groupEnd=cursor;
    float totalAmount=0f;
    while(groupEnd<profile.Length && liquidTypeDensities[typeIndices[order[groupEnd]]]==density) {
     totalAmount+=Mathf.Max(0f,remainingProfileAmounts[remainingOffset+order[groupEnd]]);
     groupEnd++;
    }
    // A run whose entries are all at or below zero is skipped as a whole.
    if(totalAmount<=0f) { cursor=groupEnd;continue; }
    float selector=NextRandom()*totalAmount;
    int selectedEntry=-1;
    for(int sortedIndex=cursor;sortedIndex<groupEnd;sortedIndex++) {
     int entry=order[sortedIndex];
     float amount=remainingProfileAmounts[remainingOffset+entry];
     if(amount<=0.00001f) continue;
     selectedEntry=entry;selector-=amount;
     if(selector<0f) return entry;
    }
    // When rounding leaves the selector at or above zero after the last entry, the last entry with
    // liquid is used.
    return selectedEntry;
   }
   return -1;
  }

  /// <summary>
  /// Spawned liquid: every unit is a single 1 ml component of a type picked by the spawn weights.
  /// </summary>
  void CreateSpawnDropUnits(int dropIndex,int assignment,int volume) {
   int head=-1,tail=-1;
   for(int unitIndex=0;unitIndex<volume;unitIndex++) {
    int type=SelectSpawnLiquidType(assignment);
    if(type<0) throw new InvalidOperationException("Cannot spawn simulated liquid because neither container has a liquid ID.");
    int unit=AllocateLiquidUnit();
    AppendComponentToUnit(unit,type,1f);
    AppendUnit(ref head,ref tail,unit);
   }
   dropUnitHeads[dropIndex]=head;dropUnitTails[dropIndex]=tail;
   dropColors[dropIndex]=GetColorForUnits(head);
  }

  /// <summary>
  /// Uses the assigned container's weights when it has any, otherwise the combined table; a binary
  /// search finds the first prefix above the selector. With prefixes 3 and 4 and selector 3.2 the
  /// result is type 1. The final Min guards against a selector that equals the total.
  /// </summary>
  int SelectSpawnLiquidType(int assignment) {
   int containerIndex=assignment>0&&assignment<=2&&spawnWeightTotals[assignment-1]>0f
    ?assignment-1:2;
   float totalWeight=spawnWeightTotals[containerIndex];
   if(totalWeight<=0f) return -1;
   float selector=NextRandom()*totalWeight;
   int offset=containerIndex*liquidTypeCapacity;
   int low=0,high=liquidTypeCount;
   while(low<high) {
    int middle=low+(high-low)/2;
    if(spawnWeightPrefixes[offset+middle]<=selector) low=middle+1;
    else high=middle;
   }
   return Mathf.Min(low,liquidTypeCount-1);
  }

  /// <summary>
  /// Pops the head of the unit free list and clears its links; throws instead of overwriting when
  /// the pool is empty.
  /// </summary>
  int AllocateLiquidUnit() {
   if(freeUnitHead<0) throw new InvalidOperationException("The simulated liquid-unit pool is exhausted.");
   int unit=freeUnitHead;
   freeUnitHead=unitNext[unit];
   unitNext[unit]=-1;unitComponentHeads[unit]=-1;unitComponentTails[unit]=-1;
   return unit;
  }

  /// <summary>
  /// Pops a component from its free list and appends it at the unit's tail, keeping components in
  /// insertion order.
  /// </summary>
  void AppendComponentToUnit(int unit,int typeIndex,float amount) {
   if(freeComponentHead<0) throw new InvalidOperationException("The simulated liquid-component pool is exhausted.");
   int component=freeComponentHead;
   freeComponentHead=componentNext[component];
   componentTypeIndices[component]=typeIndex;
   componentAmounts[component]=amount;
   componentNext[component]=-1;
   if(unitComponentHeads[unit]<0) unitComponentHeads[unit]=component;
   else componentNext[unitComponentTails[unit]]=component;
   unitComponentTails[unit]=component;
  }

  void AppendUnit(ref int head,ref int tail,int unit) {
   if(head<0) head=unit;else unitNext[tail]=unit;
   tail=unit;
  }

  /// <summary>
  /// Amount-weighted average of the component colours, including alpha; a drop with no liquid falls
  /// back to a fixed blue.
  /// </summary>
  Vector4 GetColorForUnits(int head) {
   Vector4 color=Vector4.zero;
   float amount=0f;
   for(int unit=head;unit>=0;unit=unitNext[unit]) {
    for(int component=unitComponentHeads[unit];component>=0;component=componentNext[component]) {
     float componentAmount=componentAmounts[component];
     color+=liquidTypeColors[componentTypeIndices[component]]*componentAmount;
     amount+=componentAmount;
    }
   }
   return amount>0f?new Vector4(color.x/amount,color.y/amount,color.z/amount,color.w/amount)
    :new Vector4(0.16f,0.5f,0.95f,1f);
  }

  static float GetLiquidAlpha(string liquidId)=>
   LiquidTransparencyCatalog.TryGetAlpha(liquidId,out float alpha)?alpha:1f;

  /// <summary>
  /// Returns every component and then the unit itself to the front of their free lists. The drop's
  /// head and tail are reset, but the caller still owns compacting the drop arrays.
  /// </summary>
  void ReleaseDropLiquidUnits(int dropIndex) {
   for(int unit=dropUnitHeads[dropIndex];unit>=0;) {
    int component=unitComponentHeads[unit];
    while(component>=0) {
     int next=componentNext[component];
     componentNext[component]=freeComponentHead;
     freeComponentHead=component;
     component=next;
    }
    int nextUnit=unitNext[unit];
    unitNext[unit]=freeUnitHead;
    freeUnitHead=unit;
    unit=nextUnit;
   }
   dropUnitHeads[dropIndex]=dropUnitTails[dropIndex]=-1;
  }
  /// <summary>
  /// Clamped to 4–16, the same range as the tenths limits. Very small changes return early so the
  /// grid is not reallocated. The grid cell size is one diameter, and each
  /// container is told the largest aggregate radius (r×√40) so its padded rectangle keeps that much
  /// clearance.
  /// </summary>
  internal void SetDropRadius(float radius) {
   radius=Mathf.Clamp(radius,4f,16f);
   if(Mathf.Abs(dropRadius-radius)<=0.001f) return;
   dropRadius=radius;
   RebuildSpatialGrid();
   RefreshContainerDropRadius();
   graphicsDirty=true;
  }
  /// <summary>
  /// Tells each container, once there are any, the largest aggregate radius for the current drop
  /// radius.
  /// </summary>
  void RefreshContainerDropRadius() {
   if(containers!=null) foreach(ContainerShape container in containers)
    { container.SetMaximumDropRadius(dropRadius*
     Mathf.Sqrt(MaximumDropVolume));container.RefreshBoundaries(); }
  }
  static void ValidateDropRadiusMultiplier(float multiplier,string parameterName) {
   if(float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier<=0f)
    throw new ArgumentOutOfRangeException(parameterName);
  }
  /// <summary>
  /// Packing below 2 places seeded circles slightly overlapping, which the first collision passes
  /// then push apart.
  /// </summary>
  internal void SetInitialPacking(float packing) {
   initialPacking=Mathf.Clamp(packing,1.2f,2.2f);
   graphicsDirty=true;
  }
  /// <summary>
  /// Cells are one collision diameter wide, so two single drops can only touch within the same or
  /// an adjacent cell. A 1920-unit-wide area with r = 9.5 gives 19-unit cells and ceil(101.05) =
  /// 102 columns.
  /// </summary>
  void RebuildSpatialGrid() {
   cellSize=dropRadius*2f;
   gridColumns=Mathf.Max(1,Mathf.CeilToInt((maximumScreenX-minimumScreenX)/cellSize));
   gridRows=Mathf.Max(1,Mathf.CeilToInt((maximumScreenY-minimumScreenY)/cellSize));
   int cellCount=gridColumns*gridRows;
   cellCounts=new int[cellCount];
   cellActiveDropCounts=new int[cellCount];
   cellOffsets=new int[cellCount+1];
   cellWriteOffsets=new int[cellCount];
   cellSafeWriteOffsets=new int[cellCount];
   cellParticleIndices=new int[MaximumDrops];
   activeCells=new int[cellCount];
   activeCellCount=0;
  }
  internal void SetDropCollisionPasses(int passes)=>dropCollisionPasses=Mathf.Clamp(
   passes,MinimumDropCollisionPasses,MaximumDropCollisionPasses);
  internal void SetCollisionCorrectionPercent(int percent)=>collisionCorrectionStrength=
   Mathf.Clamp(percent,MinimumCollisionCorrectionPercent,MaximumCollisionCorrectionPercent)/100f;
  /// <summary>
  /// Five tenths gives a 0.5-unit margin, so drops just separated by the projection passes still
  /// exchange approach impulses.
  /// </summary>
  internal void SetVelocityContactMarginTenths(int tenths) {
   float margin=Mathf.Clamp(tenths,MinimumVelocityContactMarginTenths,MaximumVelocityContactMarginTenths)/10f;
   velocityContactMargin=margin;
  }
  /// <summary>
  /// Resets inflow totals and applies the full collision settings used during the minigame.
  /// </summary>
  internal void ConfigureForMinigame(bool frozen) {
   Array.Clear(containerInflowTotals,0,containerInflowTotals.Length);
   SetSurfaceShaderEnabled(true);
   SetColorTransitionSharpness(0f);
   SetSimulationFrozen(frozen);
   SetDropCollisionPasses(MaximumDropCollisionPasses);
   SetCollisionCorrectionPercent(MaximumCollisionCorrectionPercent);
   SetVelocityContactMarginTenths(DefaultVelocityContactMarginTenths);
  }
  /// <summary>
  /// Freezing also zeroes every velocity and the pending step time, so unfreezing resumes from
  /// rest.
  /// </summary>
  internal void SetSimulationFrozen(bool frozen) {
   simulationFrozen=frozen;spawnAccumulator=0f;
   if(frozen) { simulationTime=0f;Array.Clear(velocities,0,velocities.Length); }
  }

  /// <summary>
  /// The surface path needs the shared surface material; without it the individual drop graphics
  /// are shown instead.
  /// </summary>
  internal void SetSurfaceShaderEnabled(bool enabled) {
   surfaceShaderEnabled=enabled && LiquidShaderAssets.SurfaceMaterial;
   graphicsDirty=true;
   if(!headless) {
     surfaceGraphic.enabled=surfaceShaderEnabled;
     foreach(LiquidDropGraphic graphic in individualDropGraphics) graphic.enabled=!surfaceShaderEnabled;
   }
  }
  internal void SetColorTransitionSharpness(float sharpness) {
   if(!headless) surfaceGraphic.SetColorTransitionSharpness(sharpness);
  }
  /// <summary>
  /// Counts units by stored assignment only, unlike the amount reports, which use geometry.
  /// </summary>
  internal int GetContainerDropCount(int containerIndex) {
   if((uint)containerIndex>=(uint)containers.Length) throw new ArgumentOutOfRangeException(nameof(containerIndex));
   byte assignment=(byte)(containerIndex+1);
   int total=0;
   for(int drop=0;drop<count;drop++)
    if(containerAssignments[drop]==assignment) total+=dropVolumes[drop];
   return total;
  }

  internal int GetInitialContainerDropCount(int containerIndex) {
   if((uint)containerIndex>=(uint)initialContainerDropCounts.Length)
    throw new ArgumentOutOfRangeException(nameof(containerIndex));
   return initialContainerDropCounts[containerIndex];
  }

  /// <summary>
  /// Composition strings list each component as "id:amount" with three decimals, in unit and
  /// component order.
  /// </summary>
  internal LiquidDropSnapshot[] CaptureDropSnapshots() {
   LiquidDropSnapshot[] snapshots=new LiquidDropSnapshot[count];
   for(int drop=0;drop<count;drop++) {
    StringBuilder composition=new StringBuilder();
    for(int unit=dropUnitHeads[drop];unit>=0;unit=unitNext[unit]) {
     for(int component=unitComponentHeads[unit];component>=0;component=componentNext[component]) {
      if(composition.Length>0) composition.Append(", ");
      composition.Append(liquidIds[componentTypeIndices[component]]);
      composition.Append(':');
      composition.Append(componentAmounts[component].ToString("F3"));
     }
    }
    snapshots[drop]=new LiquidDropSnapshot(dropIds[drop],positions[drop],velocities[drop],
     containerAssignments[drop],dropVolumes[drop],composition.ToString());
   }
   return snapshots;
  }

  /// <summary>
  /// Writes the same value to the previous position so the next velocity reconstruction does not
  /// turn the jump into speed.
  /// </summary>
  internal bool SetDropKinematicsForDiagnostics(int id,Vector2 position,Vector2 velocity) {
    for(int i=0;i<count;i++) {
      if(dropIds[i]!=id) continue;
      positions[i]=position;previousPositions[i]=position;velocities[i]=velocity;
      graphicsDirty=true;
      return true;
    }
    return false;
  }

  internal bool IsInsideContainer(Vector2 point) {
    foreach(ContainerShape container in containers) if(container.Contains(point)) return true;
    return false;
  }

  internal bool ContainsContainer(int containerIndex,Vector2 point) {
   if((uint)containerIndex>=(uint)containers.Length)throw new ArgumentOutOfRangeException(nameof(containerIndex));
   return containers[containerIndex].Contains(point);
  }

  /// <summary>
  /// Local y of the piston plane; the drops of that container are clamped below it during
  /// assignment checks.
  /// </summary>
  internal void SetSyringePistonPosition(int containerIndex,float localY) {
   if((uint)containerIndex>=(uint)containers.Length)throw new ArgumentOutOfRangeException(nameof(containerIndex));
   if(float.IsNaN(localY)||float.IsInfinity(localY)) throw new ArgumentOutOfRangeException(nameof(localY));
   syringePistonLocalY[containerIndex]=localY;
  }

  internal bool HasContainerDropNear(int containerIndex,Vector2 point,float maximumDistance) {
   if((uint)containerIndex>=(uint)containers.Length)throw new ArgumentOutOfRangeException(nameof(containerIndex));
   if(maximumDistance<0f||float.IsNaN(maximumDistance)) throw new ArgumentOutOfRangeException(nameof(maximumDistance));
   byte wanted=(byte)(containerIndex+1);
   for(int i=0;i<count;i++) {
    if(containerAssignments[i]!=wanted) continue;
    float requiredDistance=maximumDistance+GetDropRadius(i);
    if((positions[i]-point).sqrMagnitude<=requiredDistance*requiredDistance) return true;
   }
   return false;
  }

  /// <summary>
  /// Moves up to maximumVolume units from the drop nearest sourcePoint among those assigned to the
  /// source (index −1 means unassigned drops) and returns the units moved, or 0 when nothing moved.
  /// A partial transfer splits the drop's unit list; a full one relocates the drop. Units only
  /// change owner, so totalLiquidUnits stays the same.
  /// </summary>
  internal int TryTransferNearestDrop(int sourceContainerIndex,int destinationContainerIndex,
   Vector2 sourcePoint,float maximumSourceDistance,Vector2 destinationPoint,int maximumVolume,
   Vector2 outsideVelocity,bool forceDestination=false) {
   if(sourceContainerIndex<-1||sourceContainerIndex>=containers.Length)
    throw new ArgumentOutOfRangeException(nameof(sourceContainerIndex));
   if(destinationContainerIndex<-1||destinationContainerIndex>=containers.Length)
    throw new ArgumentOutOfRangeException(nameof(destinationContainerIndex));
   if(sourceContainerIndex==destinationContainerIndex||maximumVolume<=0||maximumSourceDistance<0f
    ||float.IsNaN(maximumSourceDistance))return 0;
   byte sourceAssignment=(byte)(sourceContainerIndex+1);
   float nearestDistanceSquared=float.PositiveInfinity;
   int sourceDrop=-1;
   for(int drop=0;drop<count;drop++) {
    if(containerAssignments[drop]!=sourceAssignment||dropVolumes[drop]==0) continue;
    float distanceSquared=(positions[drop]-sourcePoint).sqrMagnitude;
    float maximumContainingDistance=maximumSourceDistance+GetDropRadius(drop);
    // A drop qualifies when its centre is within the search distance plus its own radius; strictly
    // nearer drops replace the current choice.
    if(distanceSquared>maximumContainingDistance*maximumContainingDistance || distanceSquared>=nearestDistanceSquared)
     continue;
    nearestDistanceSquared=distanceSquared;sourceDrop=drop;
   }
   if(sourceDrop<0) return 0;
   byte sourceVolume=dropVolumes[sourceDrop];
   int transferredVolume=Mathf.Min(sourceVolume,maximumVolume);
   bool createsDroplet=transferredVolume<sourceVolume;
   // A partial transfer needs a free drop slot; without one nothing moves.
   if(createsDroplet && count>=MaximumDrops) return 0;
   Vector2 resultingPosition=destinationPoint;
   byte resultingAssignment=(byte)(destinationContainerIndex+1);
   if(destinationContainerIndex>=0) {
    // Unless forced, the destination must have room for the transferred drop's radius inside the
    // container and clear of other drops, searched around the requested point.
    if(!forceDestination) {
     float transferredRadius=GetContainerDropRadius(destinationContainerIndex,transferredVolume);
     if(!TryFindTransferPosition(destinationContainerIndex,destinationPoint,transferredRadius,sourceDrop,out resultingPosition))
      return 0;
    }
   }
   else resultingAssignment=0;
   byte resultingSizeZoneAssignment = destinationContainerIndex>=0 &&
    containers[destinationContainerIndex].IsPastSizeZone(resultingPosition)
    ? resultingAssignment : (byte)0;

   // For volume 5 and a limit of 2, the tail walks one step to the second unit, the third unit
   // becomes the source's new head, the source keeps 3 units and the new drop takes the first 2.
   if(createsDroplet) {
    int sourceHead=dropUnitHeads[sourceDrop];
    if(sourceHead<0) throw new InvalidOperationException("A merged liquid drop has no constituent units.");
    int tail=sourceHead;
    for(int removed=1;removed<transferredVolume;removed++) {
     tail=unitNext[tail];
     if(tail<0) throw new InvalidOperationException("A merged liquid drop has fewer constituent units than its volume.");
    }
    int sourceBoundary=unitNext[tail];
    if(sourceBoundary<0) throw new InvalidOperationException("A partial liquid transfer did not leave any source units.");
    unitNext[tail]=-1;
    dropUnitHeads[sourceDrop]=sourceBoundary;
    dropVolumes[sourceDrop]=(byte)(sourceVolume-transferredVolume);
    dropColors[sourceDrop]=GetColorForUnits(sourceBoundary);

    int outputDrop=count++;
    positions[outputDrop]=resultingPosition;previousPositions[outputDrop]=resultingPosition;
    velocities[outputDrop]=outsideVelocity;fastOutsideDrops[outputDrop]=false;mergeDelayRemaining[outputDrop]=0f;
    dropIds[outputDrop]=nextDropId++;
    dropVolumes[outputDrop]=(byte)transferredVolume;
    containerAssignments[outputDrop]=resultingAssignment;
    dropSizeZoneAssignments[outputDrop]=resultingSizeZoneAssignment;
    dropColors[outputDrop]=GetColorForUnits(sourceHead);
    densitySwapPaths[outputDrop]=new Vector4(resultingPosition.x,resultingPosition.y,
     resultingPosition.x,resultingPosition.y);
    densitySwapProgress[outputDrop]=-1f;
    dropUnitHeads[outputDrop]=sourceHead;dropUnitTails[outputDrop]=tail;
   } else {
    positions[sourceDrop]=resultingPosition;previousPositions[sourceDrop]=resultingPosition;
    velocities[sourceDrop]=outsideVelocity;fastOutsideDrops[sourceDrop]=false;
    containerAssignments[sourceDrop]=resultingAssignment;
    dropSizeZoneAssignments[sourceDrop]=resultingSizeZoneAssignment;
    dropColors[sourceDrop]=GetColorForUnits(dropUnitHeads[sourceDrop]);
    densitySwapPaths[sourceDrop]=new Vector4(resultingPosition.x,resultingPosition.y,
     resultingPosition.x,resultingPosition.y);
    mergeDelayRemaining[sourceDrop]=0f;
   }
   // Inflow counts liquid that reached a container directly through this call.
   if(destinationContainerIndex>=0) containerInflowTotals[destinationContainerIndex]+=
    createsDroplet?GetDropLiquidAmount(count-1):GetDropLiquidAmount(sourceDrop);
   graphicsDirty=true;
   return transferredVolume;
  }

  /// <summary>
  /// Accepts the requested point when it lies inside with at least radius clearance from walls and
  /// overlaps no other drop. Otherwise it tries 16 rings of 12 directions 30° apart, spaced max(1,
  /// 0.75r): r = 8 gives a 6-unit step and a 96-unit outer ring.
  /// </summary>
  bool TryFindTransferPosition(int containerIndex,Vector2 requestedPosition,float radius,int excludedDrop,out Vector2 position) {
   ContainerShape container=containers[containerIndex];
   PointClassification classification=container.Classify(requestedPosition);
   if(classification.IsInside && classification.DistanceSquared>=radius*radius &&
    IsPositionEmpty(requestedPosition,radius,excludedDrop)) { position=requestedPosition;return true; }
   float searchStep=Mathf.Max(1f,radius*0.75f);
   for(int ring=1;ring<=16;ring++) {
    float distance=ring*searchStep;
    for(int index=0;index<12;index++) {
     float angle=index*Mathf.PI/6f;
     Vector2 candidate=requestedPosition+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*distance;
     classification=container.Classify(candidate);
     if(!classification.IsInside || classification.DistanceSquared<radius*radius ||
      !IsPositionEmpty(candidate,radius,excludedDrop)) continue;
     position=candidate;return true;
    }
   }
   position=Vector2.zero;return false;
  }

  /// <summary>
  /// Shifts every drop assigned to the first container using this transform, scaled per axis by the
  /// clamped influence. Previous positions move too, so the shift adds no velocity. A running swap
  /// keeps its shifted source and takes the new position as its destination.
  /// </summary>
  internal void TranslateContainerDrops(RectTransform transform,Vector2 translation,Vector2 movementInfluence) {
    if(simulationFrozen) return;
    translation=Vector2.Scale(translation,new Vector2(Mathf.Clamp01(movementInfluence.x),Mathf.Clamp01(movementInfluence.y)));
    if(translation.sqrMagnitude<=Mathf.Epsilon) return;
    for(int containerIndex=0;containerIndex<containers.Length;containerIndex++) {
      if(containers[containerIndex].Transform!=transform) continue;
      containerPoseChanged[containerIndex]=true;
      byte assignment=(byte)(containerIndex+1);
      for(int drop=0;drop<count;drop++) if(containerAssignments[drop]==assignment) {
        positions[drop]+=translation;previousPositions[drop]+=translation;
        if(densitySwapProgress[drop]>=0f) {
          Vector4 path=densitySwapPaths[drop];
          path.x+=translation.x;path.y+=translation.y;
          path.z=positions[drop].x;path.w=positions[drop].y;
          densitySwapPaths[drop]=path;
        }
      }
      graphicsDirty=true;return;
    }
  }
  /// <summary>
  /// For each assigned drop, the previous rotation about the previous position is undone to get its
  /// container-relative offset, then the current rotation about the current position is applied.
  /// The drop moves toward that target by the per-axis influence. With influence 1 and a 90° turn,
  /// a drop 10 units along +x of the pivot ends 10 units along +y.
  /// </summary>
  internal void ApplyContainerPoseChange(RectTransform transform,Vector2 previousPosition,float previousAngle,
   Vector2 currentPosition,float currentAngle,Vector2 movementInfluence) {
    if(simulationFrozen) return;
    float previousRadians=previousAngle*Mathf.Deg2Rad;
    float previousCosine=Mathf.Cos(previousRadians),previousSine=Mathf.Sin(previousRadians);
    float currentRadians=currentAngle*Mathf.Deg2Rad;
    float currentCosine=Mathf.Cos(currentRadians),currentSine=Mathf.Sin(currentRadians);
    Vector2 influence=new Vector2(
      Mathf.Clamp01(movementInfluence.x),Mathf.Clamp01(movementInfluence.y));
    for(int containerIndex=0;containerIndex<containers.Length;containerIndex++) {
      if(containers[containerIndex].Transform!=transform) continue;
      // Only a pose change that actually moves drops marks the container, which later keeps those
      // drops from being reassigned because of the move.
      if(influence.x>0f||influence.y>0f) {
        if(previousPosition!=currentPosition||!Mathf.Approximately(previousAngle,currentAngle))
         containerPoseChanged[containerIndex]=true;
      }
      byte assignment=(byte)(containerIndex+1);
      for(int drop=0;drop<count;drop++) {
        if(containerAssignments[drop]!=assignment) continue;
        Vector2 local=positions[drop]-previousPosition;
        Vector2 localDelta=new Vector2(
          local.x*previousCosine+local.y*previousSine,
          -local.x*previousSine+local.y*previousCosine);
        Vector2 rootDelta=new Vector2(
          localDelta.x*currentCosine-localDelta.y*currentSine,
          localDelta.x*currentSine+localDelta.y*currentCosine);
        Vector2 full=currentPosition+rootDelta;
        Vector2 positionDelta=Vector2.Scale(full-positions[drop],influence);
        positions[drop]+=positionDelta;previousPositions[drop]+=positionDelta;
        // A swap source is carried the same way so the animated path stays attached to the
        // container.
        if(densitySwapProgress[drop]>=0f) {
          Vector4 path=densitySwapPaths[drop];
          Vector2 source=new Vector2(path.x,path.y);
          Vector2 sourceLocal=source-previousPosition;
          Vector2 sourceLocalDelta=new Vector2(
            sourceLocal.x*previousCosine+sourceLocal.y*previousSine,
            -sourceLocal.x*previousSine+sourceLocal.y*previousCosine);
          Vector2 sourceRootDelta=new Vector2(
            sourceLocalDelta.x*currentCosine-sourceLocalDelta.y*currentSine,
            sourceLocalDelta.x*currentSine+sourceLocalDelta.y*currentCosine);
          Vector2 sourceFull=currentPosition+sourceRootDelta;
          source+=Vector2.Scale(sourceFull-source,influence);
          path.x=source.x;path.y=source.y;
          path.z=positions[drop].x;path.w=positions[drop].y;
          densitySwapPaths[drop]=path;
        }
      }
      graphicsDirty=true;return;
    } 
  }

  /// <summary>
  /// Advances by real frame time clamped to 0.1 s. Spawning accumulates 1000 attempts per second up
  /// to the remaining unit capacity, and the fixed step runs at most three times per call.
  /// </summary>
  internal void Tick(float deltaTime,bool spawn,Vector2 spawnPosition)
  {
   deltaTime=Mathf.Clamp(deltaTime,0f,0.1f);
   // While frozen only pending graphics are refreshed; no time accumulates.
   if(simulationFrozen){spawnAccumulator=0f;simulationTime=0f;
    if(graphicsDirty){if(!headless)UpdateGraphics();graphicsDirty=false;}return;}
   velocityRampElapsed=Mathf.Min(VelocityRampDuration,velocityRampElapsed+deltaTime);
   long stageStart=SimulationProfiler.Begin();
   if(spawn)
   {
    // At 0.016 s this adds 16 attempts; the fraction stays for the next frame.
    spawnAccumulator+=deltaTime*SpawnRate;
    int spawnCount=Mathf.Min(Mathf.FloorToInt(spawnAccumulator),MaximumDrops-totalLiquidUnits);
    spawnAccumulator-=spawnCount;
    for(int i=0;i<spawnCount;i++)
     Spawn(spawnPosition);
   }
   else spawnAccumulator=0f;
   SimulationProfiler.End(SimulationProfileStage.Spawning,stageStart);
   if(totalLiquidUnits>=MaximumDrops) spawnAccumulator=0f;
   // Keeping at most three steps of time means slow frames lose time instead of running ever more
   // steps.
   simulationTime=Mathf.Min(simulationTime+deltaTime,FixedStep*3f);
   int steps=0;
   while(simulationTime>=FixedStep && steps<3)
   {
     Step(FixedStep);
     simulationTime-=FixedStep;
     steps++;
   }
   // Pose flags are only consumed by Steps, so they are kept when no Step ran this frame.
   if(steps>0) Array.Clear(containerPoseChanged,0,containerPoseChanged.Length);
   if(topSeededDropId!=0 && DebugLog.IsFileEnabled)
     for(int i=0;i<count;i++) if(dropIds[i]==topSeededDropId) {
       float topSeededY=positions[i].y;
       break;
     }
   // Once per simulated second the profiler reports and the per-interval counters are reset.
   diagnosticTimer+=deltaTime;
   if(diagnosticTimer>=1f)
   {
     CountParticleUnits(out int singleParticles,out int aggregateParticles,
      out int invalidVolumeParticles);
     SimulationProfiler.Report(count);
     offscreenDeletedThisInterval=0;
     offscreenUnitsDeletedThisInterval=0;
     offscreenSamplesThisInterval=0;
     mergedAggregatesThisInterval=0;
     splitAggregatesThisInterval=0;
     largestSplitBatchThisInterval=0;
     diagnosticTimer%=1f;
   }
   if(graphicsDirty && !headless) {
     stageStart=SimulationProfiler.Begin();
     UpdateGraphics();
     SimulationProfiler.End(SimulationProfileStage.RenderScheduling,stageStart);
     graphicsDirty=false;
   } else if(headless) graphicsDirty=false;
  }

  /// <summary>
  /// Fills the container's root-space bounding box with a hexagonal lattice from the lowest row
  /// upward. Every spot whose drop fits inside with radius clearance gets a full-tier drop, the
  /// last one possibly smaller, so the densest profile liquid lands lowest.
  /// </summary>
  void SeedContainer(ContainerShape container,int amount)
  {
   if(amount<=0) return;
   if(container.Outline.Length<3) return;
   Vector2 minimum=container.ToRootPoint(container.Outline[0]),maximum=minimum;
   foreach(Vector2 local in container.Outline)
   {
    Vector2 point=container.ToRootPoint(local);
    minimum=Vector2.Min(minimum,point);maximum=Vector2.Max(maximum,point);
   }
   int containerIndex=Array.IndexOf(containers,container);
   if(containerIndex<0) throw new InvalidOperationException("Cannot seed liquid into an unknown container.");
   int placed=0,remainingUnits=amount,sizeTier=GetContainerDropSize(containerIndex+1);
   // The stride is the radius of a full-tier drop. With r 9.5, tier 4 and multiplier 1 the stride
   // is 19, so packing 1.75 gives 33.25 units between columns and about 28.8 between rows.
   float stride=GetContainerDropRadius(containerIndex,sizeTier);
   int row=0;
   Vector2 position=Vector2.zero;
   for(float y=minimum.y;y<=maximum.y && remainingUnits>0 && count<MaximumDrops;y+=stride*initialPacking*
    (Mathf.Sqrt(3f)*0.5f),row++) {
    // Odd rows shift by one stride, half the column spacing when packing is 2, to interleave with
    // the row below.
    float offset=row%2==0 ? 0f : stride;
    for(float x=minimum.x+stride+offset;x<=maximum.x-stride && remainingUnits>0 && count<MaximumDrops;
     x+=stride*initialPacking) {
     position=new Vector2(x,y);
     int volume=Mathf.Min(sizeTier,remainingUnits);
     float radius=GetContainerDropRadius(containerIndex,volume);
     PointClassification classification=container.Classify(position);
     if(!classification.IsInside || classification.DistanceSquared<radius*radius) continue;
     AddDrop(position,Vector2.zero,(byte)(containerIndex+1),volume,true);
     placed+=volume;
     remainingUnits-=volume;
    }
   }
   if(topSeededDropId==0 && placed>0)
     topSeededDropId=nextDropId-1;
  }

  /// <summary>
  /// Whole units: 12.6 ml gives 13 and anything from 20000 up gives 20000; NaN, infinite and
  /// non-positive amounts give 0.
  /// </summary>
  static int GetInitialDropCount(float amount)
  {
   if(float.IsNaN(amount) || float.IsInfinity(amount) || amount<=0f) return 0;
   if(amount>=MaximumDrops) return MaximumDrops;
   return Mathf.RoundToInt(amount);
  }

  /// <summary>
  /// Drops spawned outside the containers hold one unit; inside a container they hold its full
  /// tier, limited by remaining capacity. The initial velocity is random within ±24 horizontally
  /// and ±12 vertically.
  /// </summary>
  void Spawn(Vector2 position)
  {
   if(totalLiquidUnits>=MaximumDrops || liquidTypeCount==0) return;
   byte assignment=GetContainerAssignment(position,dropRadius);
   int maximumVolume=assignment>0 ? GetContainerDropSize(assignment) : 1;
   maximumVolume=Mathf.Min(maximumVolume,MaximumDrops-totalLiquidUnits);
   float aggregateRadius=assignment>0 ? GetContainerDropRadius(assignment-1,maximumVolume)
    : dropRadius*Mathf.Sqrt(maximumVolume);
   Vector2 spawnPosition=FindNearestEmptySpawnPosition(position,aggregateRadius);
   AddDrop(spawnPosition,new Vector2((NextRandom()*2f-1f)*24f,(NextRandom()*2f-1f)*12f),
    assignment,maximumVolume);
  }

  /// <summary>
  /// Falls back to the snapped point itself when all twelve rings are occupied.
  /// </summary>
  Vector2 FindNearestEmptySpawnPosition(Vector2 position,float aggregateRadius) {
   Vector2 snapped=SnapToHexagonalDropPosition(position);
   if(IsPositionEmpty(snapped,aggregateRadius,-1)) return snapped;
   float packingStep=initialPacking*0.5f;

   // Search complete hexagonal rings outward from the occupied cell.  Every
   // ring is exactly one lattice cell away from the previous ring, so the
   // first valid lattice member gives a deterministic nearest fallback.
   for(int ring=1;ring<=12;ring++) {
    // memberStart = 1 + 3·ring·(ring−1), the first member index of the ring: 1 for ring 1, 7 for
    // ring 2, 19 for ring 3.
    int memberStart=1;
    for(int previousRing=1;previousRing<ring;previousRing++) memberStart+=previousRing*6;
    for(int member=memberStart;member<memberStart+ring*6;member++) {
     // GetSplitDropOffset spaces neighbours one diameter apart; scaling by packing/2 makes that
     // packing×r, the same horizontal spacing as the snap lattice.
     Vector2 candidate=snapped+GetSplitDropOffset(member)*packingStep;
     if(IsPositionEmpty(candidate,aggregateRadius,-1)) return candidate;
    }
   }
   return snapped;
  }

  // Snap any requested spawn centre onto one global lattice. Adjacent rows are
  // half a cell spacing apart horizontally, which makes their circles truly
  // tangent instead of merely visually opposite. Anchoring the lattice at the
  // app-space origin keeps single-drop positions aligned with later aggregate
  // rings even if the request comes from a different container or launch area.
  Vector2 SnapToHexagonalDropPosition(Vector2 position) {
   // With r 9.5 and packing 1.85, spacing is 17.575 by about 15.22. The point (10, 20) lands in
   // row 1, which is odd and shifts by 8.79, so column 0 and the result is (8.79, 15.22).
   float horizontalSpacing=dropRadius*initialPacking;
   float verticalSpacing=dropRadius*initialPacking*0.8660254f;
   int row=Mathf.RoundToInt(position.y/verticalSpacing);
   float rowOffset=(Mathf.Abs(row)&1)!=0?horizontalSpacing*0.5f:0f;
   int column=Mathf.RoundToInt((position.x-rowOffset)/horizontalSpacing);
   return new Vector2(column*horizontalSpacing+rowOffset,row*verticalSpacing);
  }

  /// <summary>
  /// Walks member steps around hexagon ring ring starting from axial (ring, 0), at most ring steps
  /// per side, and converts the axial coordinates to a Cartesian offset with one diameter between
  /// neighbours.
  /// </summary>
  Vector2 GetHexRingOffset(int member,int ring) {
   int q=ring,r=0;
   for(int remaining=member,direction=0;direction<6 && remaining>=0;direction++) {
    int steps=Mathf.Min(remaining,ring);
    MoveAlongHexRingSide(direction,steps,ref q,ref r);
    remaining-=steps;
   }
   return new Vector2((q+r*0.5f)*dropRadius*2f,r*dropRadius*1.7320508f);
  }

  /// <summary>
  /// Six axial directions in ring order; each case moves steps cells along one side.
  /// </summary>
  static void MoveAlongHexRingSide(int side,int steps,ref int axialX,ref int axialY) {
   switch(side) {
    case 0: axialX-=steps;axialY+=steps; break;
    case 1: axialX-=steps; break;
    case 2: axialY-=steps; break;
    case 3: axialX+=steps;axialY-=steps; break;
    case 4: axialX+=steps; break;
    default: axialY+=steps; break;
   }
  }

  /// <summary>
  /// Uses the first container that holds the circle fully inside its walls, then checks overlap
  /// with every other drop by brute force. A point no container holds with clearance is never
  /// empty.
  /// </summary>
  bool IsPositionEmpty(Vector2 position,float radius,int excludedIndex) {
   foreach(ContainerShape container in containers) {
    PointClassification classification=container.Classify(position);
    if(!classification.IsInside || classification.DistanceSquared<radius*radius) continue;
    for(int i=0;i<count;i++) {
     if(i==excludedIndex) continue;
     float combinedRadius=radius+GetDropRadius(i);
     if((positions[i]-position).sqrMagnitude<combinedRadius*combinedRadius) return false;
    }
    return true;
   }
   return false;
  }
  void AddDrop(Vector2 position,Vector2 velocity,byte containerAssignment=0)=>
   AddDrop(position,velocity,containerAssignment,1,false);
  /// <summary>
  /// Clamps the volume to 1–40 and then to the remaining unit capacity, so the requested volume may
  /// be reduced or the drop skipped. Profile seeding needs a container assignment, since it indexes
  /// the profile by assignment−1.
  /// </summary>
  void AddDrop(Vector2 position,Vector2 velocity,byte containerAssignment,int volume,bool seedFromProfile=false)
  {
   if(count>=MaximumDrops) return;
   volume=Mathf.Clamp(volume,1,MaximumDropVolume);
   if(totalLiquidUnits+volume>MaximumDrops) { volume=MaximumDrops-totalLiquidUnits;if(volume<=0) return; }
   positions[count]=position;
   previousPositions[count]=position;
   velocities[count]=velocity;
   fastOutsideDrops[count]=false;
   dropIds[count]=nextDropId++;
   dropVolumes[count]=(byte)volume;
   // Assignment 0 from the caller means "derive it from the position".
   byte assignment=containerAssignment==0?GetContainerAssignment(position,dropRadius):containerAssignment;
   containerAssignments[count]=assignment;
   dropSizeZoneAssignments[count]=assignment>0 && containers[assignment-1].IsPastSizeZone(position)
    ? assignment : (byte)0;
   if(seedFromProfile)
    CreateInitialDropUnits(count,assignment-1,volume);
   else
    CreateSpawnDropUnits(count,assignment,volume);
   densitySwapPaths[count]=new Vector4(position.x,position.y,position.x,position.y);
   densitySwapProgress[count]=-1f;
   // Only single drops created already past a container's merge line wait two seconds before they
   // can merge.
   mergeDelayRemaining[count]=volume==1 && assignment>0 &&
    containers[assignment-1].IsPastMergeSizeZone(position)?MergeDelaySeconds:0f;
   count++;
   totalLiquidUnits+=volume;
   graphicsDirty=true;
  }

  /// <summary>
  /// One fixed step: refresh geometry, mark drops that can take the fast path, integrate, run the
  /// projection passes (container checks and size normalisation included), resolve funnel walls,
  /// turn displacement into velocity, apply contact impulses and start density swaps, then delete
  /// drops that left the screen.
  /// </summary>
  void Step(float deltaTime)
  {
   highSpeedCollisionStepIndex=(highSpeedCollisionStepIndex+1)%HighSpeedCollisionWindowSteps;
   highSpeedCollisionCountsByStep[highSpeedCollisionStepIndex]=0;
   long stageStart=SimulationProfiler.Begin();
   RefreshContainerGeometry();
   // The ramp factor multiplies velocities every step, so while it is below 1 it also damps
   // motion: at 0.5 each step halves the velocity after gravity.
   float speedMultiplier=Mathf.Lerp(0f,1f,Mathf.Clamp01(velocityRampElapsed/VelocityRampDuration));
   UpdateOutsideDropFastPath(deltaTime,speedMultiplier);
   for(int i=0;i<count;i++)
   {
    previousPositions[i]=positions[i];
    mergeDelayRemaining[i]=Mathf.Max(0f,mergeDelayRemaining[i]-deltaTime);
    if(activeDensitySwapCount>0 && densitySwapProgress[i]>=0f) {
     float t=Mathf.Min(1f,densitySwapProgress[i]+deltaTime/DensitySwapDuration);
     densitySwapProgress[i]=t;
     if(t>=1f) {
       densitySwapProgress[i]=-1f;
       activeDensitySwapCount--;
       if(DebugLog.IsFileEnabled) densitySwapCompletedSinceDiagnostic++;
     }
    }
    velocities[i].y-=Gravity*GravityMultiplier*deltaTime;
    velocities[i]*=speedMultiplier;
    positions[i]+=velocities[i]*deltaTime;
   }
   SimulationProfiler.End(SimulationProfileStage.GeometryRefreshAndIntegration,stageStart);
   if(activeDropCount>0) ResolveDropCollisions();
   ResolveFunnelWallPositions();
   stageStart=SimulationProfiler.Begin();
   // Position corrections from collisions and walls become velocity here, because velocity is
   // rebuilt from the net displacement over the step.
   for(int i=0;i<count;i++) velocities[i]=(positions[i]-previousPositions[i])/deltaTime;
   SimulationProfiler.End(SimulationProfileStage.VelocityReconstruction,stageStart);
   if(activeDropCount>0) {
    stageStart=SimulationProfiler.Begin();
    ResolveDropVelocities();
    SimulationProfiler.End(SimulationProfileStage.VelocityConstraints,stageStart);
   } else if(hasUnassignedAggregate) NormalizeDropSizes();
   ResolveFunnelWallVelocities();
   stageStart=SimulationProfiler.Begin();
   RemoveOffscreenDrops();
   SimulationProfiler.End(SimulationProfileStage.OffscreenCleanup,stageStart);
   UpdateDensitySwapDiagnostics(deltaTime);
   graphicsDirty=true;
  }

  /// <summary>
  /// Four funnel segments, processed in order with the already corrected position. A move that
  /// crosses a wall is cut back to the crossing point and placed radius+0.01 away on the side the
  /// drop came from; any remaining overlap is then pushed out along the offset from the nearest
  /// wall point.
  /// </summary>
  void ResolveFunnelWallPositions() {
   if(funnelWallPoints==null) return;
   for(int drop=0;drop<count;drop++) {
    Vector2 previous=previousPositions[drop],current=positions[drop];
    float radius=GetDropRadius(drop);
    for(int wallIndex=0;wallIndex<funnelWallPoints.Length;wallIndex+=2) {
     Vector2 wallStart=funnelWallPoints[wallIndex],wallEnd=funnelWallPoints[wallIndex+1];
     Vector2 wallSegment=wallEnd-wallStart,movement=current-previous;
     float denominator=Cross(movement,wallSegment);
     if(Mathf.Abs(denominator)>0.0001f) {
      Vector2 travelPoint=wallStart-previous;
      float wallLocation=Cross(travelPoint,wallSegment)/denominator;
      float travelLocation=Cross(travelPoint,movement)/denominator;
      if(wallLocation>=0f && wallLocation<=1f && travelLocation>=0f && travelLocation<=1f) {
       // Clamp the travel to the exact wall crossing. The circle can
       // otherwise span both the entrance plane and lower ramp in one
       // integration.
       Vector2 crossingNormal=GetFunnelWallNormal(wallStart,wallEnd,previous);
       current=previous+movement*wallLocation+crossingNormal*(radius+0.01f);
      }
     }
     float segmentLengthSquared=wallSegment.sqrMagnitude;
     if(segmentLengthSquared<=0.0001f) continue;
     float location=Mathf.Clamp01(Vector2.Dot(current-wallStart,wallSegment)/segmentLengthSquared);
     Vector2 nearest=wallStart+wallSegment*location,offset=current-nearest;
     float distanceSquared=offset.sqrMagnitude;
     if(distanceSquared>=radius*radius) continue;
     // A centre exactly on the wall has no offset direction, so the normal toward the previous
     // position's side is used.
     Vector2 normal=distanceSquared>0.0001f ? offset/Mathf.Sqrt(distanceSquared) : GetFunnelWallNormal(wallStart,wallEnd,previous);
     current=nearest+normal*(radius+0.01f);
    }
    positions[drop]=current;
   }
  }

  /// <summary>
  /// Within radius+0.02 of a funnel wall, the velocity component toward the wall is removed and any
  /// motion away from it is kept.
  /// </summary>
  void ResolveFunnelWallVelocities() {
   if(funnelWallPoints==null) return;
   for(int drop=0;drop<count;drop++) {
    Vector2 position=positions[drop],velocity=velocities[drop];
    float radius=GetDropRadius(drop);
    for(int wallIndex=0;wallIndex<funnelWallPoints.Length;wallIndex+=2) {
     Vector2 wallStart=funnelWallPoints[wallIndex],wallSegment=funnelWallPoints[wallIndex+1]-wallStart;
     float segmentLengthSquared=wallSegment.sqrMagnitude;
     if(segmentLengthSquared<=0.0001f) continue;
     float location=Mathf.Clamp01(Vector2.Dot(position-wallStart,wallSegment)/segmentLengthSquared);
     Vector2 nearest=wallStart+wallSegment*location,offset=position-nearest;
     if(offset.sqrMagnitude>(radius+0.02f)*(radius+0.02f)) continue;
     Vector2 normal=offset.sqrMagnitude>0.0001f?offset.normalized
      :GetFunnelWallNormal(wallStart,wallStart+wallSegment,previousPositions[drop]);
     float insideSpeed=Vector2.Dot(velocity,normal);
     if(insideSpeed<0f) velocity-=normal*insideSpeed;
    }
    velocities[drop]=velocity;
   }
  }

  /// <summary>
  /// Unit normal on the side of the segment where referencePoint lies; a point exactly on the line
  /// gets the left-hand normal.
  /// </summary>
  static Vector2 GetFunnelWallNormal(Vector2 start,Vector2 end,Vector2 referencePoint) {
   Vector2 segment=end-start;
   float side=Cross(segment,referencePoint-start);
   Vector2 normal=new Vector2(-segment.y,segment.x).normalized;
   return side>=0f?normal:-normal;
  }

  static float Cross(Vector2 first,Vector2 second)=>first.x*second.y-first.y*second.x;

  void RefreshContainerGeometry() {
   foreach(ContainerShape container in containers) container.RefreshBoundaries();
  }

  /// <summary>
  /// Every assigned drop is active. An unassigned drop gets the fast path only when its predicted
  /// next move, using the same gravity and ramp as integration, stays clear of every container's
  /// padded bounds and heads away from every container's centre. The same loop also notes whether
  /// any unassigned aggregate exists.
  /// </summary>
  void UpdateOutsideDropFastPath(float deltaTime,float velocityRampRatio) {
   activeDropCount=0;hasUnassignedAggregate=false;
   for(int i=0;i<count;i++) {
    fastOutsideDrops[i]=false;
    if(containerAssignments[i]!=0) { activeDropCount++;continue; }
    if(dropVolumes[i]>1) hasUnassignedAggregate=true;
    Vector2 start=positions[i];
    float radius=GetDropRadius(i);
    Vector2 integratedVelocity=velocities[i];
    integratedVelocity.y-=Gravity*GravityMultiplier*deltaTime;
    integratedVelocity*=velocityRampRatio;
    Vector2 end=start+integratedVelocity*deltaTime;
    float padding=radius+dropRadius*OutsideDropExtraBoundsPadding;
    bool outsideEveryContainer=true;
    foreach(ContainerShape container in containers) {
      if(container.SweptBoundsOverlap(start,end,padding) ||
       Vector2.Dot(start-container.Center,end-start)<=0f) {
        outsideEveryContainer=false;break;
      }
    }
    fastOutsideDrops[i]=outsideEveryContainer;
    if(!outsideEveryContainer) activeDropCount++;
   }
  }

  /// <summary>
  /// Deletes drops whose whole circle is off the screen bounds and whose centre is in no container,
  /// by moving the last drop into the freed slot. The index is not advanced after a removal, so the
  /// moved drop is checked as well.
  /// </summary>
  void RemoveOffscreenDrops()
  {
   int i=0;
   while(i<count)
   {
    Vector2 p=positions[i];
    if(!IsOutsideScreen(p,GetDropRadius(i)) || IsInsideContainer(p)) { i++;continue; }
    byte removedVolume=dropVolumes[i];
    if(DebugLog.IsFileEnabled)
    {
     offscreenDeletedThisInterval++;
     offscreenUnitsDeletedThisInterval+=removedVolume;
     if(offscreenSamplesThisInterval<3) offscreenSamplesThisInterval++;
    }
    totalLiquidUnits-=removedVolume;
    count--;
    ReleaseDropLiquidUnits(i);
    if(i!=count) {positions[i]=positions[count];previousPositions[i]=previousPositions[count];
     velocities[i]=velocities[count];dropIds[i]=dropIds[count];dropVolumes[i]=dropVolumes[count];
     containerAssignments[i]=containerAssignments[count];
     dropSizeZoneAssignments[i]=dropSizeZoneAssignments[count];
     dropColors[i]=dropColors[count];
     densitySwapProgress[i]=densitySwapProgress[count];
     if(activeDensitySwapCount>0) densitySwapPaths[i]=densitySwapPaths[count];
     dropUnitHeads[i]=dropUnitHeads[count];dropUnitTails[i]=dropUnitTails[count];
     mergeDelayRemaining[i]=mergeDelayRemaining[count];fastOutsideDrops[i]=fastOutsideDrops[count];}
    offscreenDeleted++;
   }
  }

  /// <summary>
  /// Tallies volumes for diagnostics; the total should equal totalLiquidUnits.
  /// </summary>
  int CountParticleUnits(out int singleParticles,out int aggregateParticles,
   out int invalidVolumeParticles) {
   int totalUnits=0;
   singleParticles=0;
   aggregateParticles=0;
   invalidVolumeParticles=0;
   for(int i=0;i<count;i++) {
    byte volume=dropVolumes[i];
    totalUnits+=volume;
    if(volume==1) singleParticles++;
    else if(volume>1) aggregateParticles++;
    else invalidVolumeParticles++;
   }
   return totalUnits;
  }

  bool IsOutsideScreen(Vector2 position,float radius)=>
   position.x<minimumScreenX-radius || position.x>maximumScreenX+radius ||
   position.y<minimumScreenY-radius || position.y>maximumScreenY+radius;

  /// <summary>
  /// Returns index+1 of the first container that either holds the point in its padded rectangle
  /// (only for drops no larger than the base radius) or contains it; the first container wins where
  /// the shapes overlap.
  /// </summary>
  byte GetContainerAssignment(Vector2 position,float radius)
  {
   for(int i=0;i<containers.Length;i++)
    if((radius<=dropRadius && containers[i].IsInsidePaddedRectangle(position))
     || containers[i].Contains(position)) return (byte)(i+1);
   return 0;
  }

  /// <summary>
  /// Runs for every drop not on the fast path. It applies the piston, updates size-zone and
  /// merge-delay state on line crossings, reassigns drops passing through an opening, and pushes
  /// drops to the correct side of each container's walls, counting inflow when a reassignment
  /// follows an opening crossing.
  /// </summary>
  void EnforceContainerAssignments()
  {
   for(int i=0;i<count;i++)
   {
    if(fastOutsideDrops[i]) continue;
    Vector2 position=positions[i];
    float radius=GetDropRadius(i);
    Vector2 previousPosition=previousPositions[i];
    Vector2 velocity=velocities[i];
    byte originalAssignment=containerAssignments[i];
    byte assignment=originalAssignment;
    byte sizeZoneAssignment=dropSizeZoneAssignments[i];
    if(assignment>0 && assignment<=containers.Length &&
     !float.IsNaN(syringePistonLocalY[assignment-1]) &&
     containers[assignment-1].TryConstrainBelowPiston(position,
      syringePistonLocalY[assignment-1],radius,out Vector2 constrained))
      position=constrained;
    bool transitioning=false,enteredOpening=false,enteredSecondContainer=false,leftFirstContainer=false;
    bool firstAssignmentMovedWithPose=assignment>0 && assignment<=containers.Length
     && containerPoseChanged[assignment-1];
    // The assigned container is inspected first, then the other, wrapping around the two-element
    // array.
    int firstContainerToInspect=assignment>0 && assignment<=containers.Length
     ? assignment-1 : 0;
    bool insideAssignedContainerBeforeCorrection;
    for(int inspected=0;inspected<containers.Length;inspected++) {
     int containerIndex=(firstContainerToInspect+inspected)%containers.Length;
     ContainerShape container=containers[containerIndex];
     if(container.CrossesSizeZone(previousPosition,position,out bool entered)) {
      byte zoneAssignment=(byte)(containerIndex+1);
      if(entered) sizeZoneAssignment=zoneAssignment;
      else if(sizeZoneAssignment==zoneAssignment) sizeZoneAssignment=0;
     }
      // Crossing the merge line inward starts the two-second merge delay; crossing it outward
      // clears the delay.
      if(container.CrossesMergeSizeZone(previousPosition,position,out entered)) {
        if(entered) mergeDelayRemaining[i]=MergeDelaySeconds;
        else mergeDelayRemaining[i]=0f;
      }
     if(container.CrossesOpening(previousPosition,position)) {
      enteredOpening=true;
      if(assignment>0 && assignment<=containers.Length) {
       if(containerIndex==assignment-1) leftFirstContainer=true;
       else if(!container.Contains(previousPosition) && container.Contains(position))
        enteredSecondContainer=true;
      }
     }
     // A container is in transition while the path crosses its opening line or either end is
     // within one radius of the opening segment; wall correction is skipped for it so drops can
     // pass through.
     openingTransitions[containerIndex]=container.CrossesOpening(previousPosition,position) ||
      container.IsNearOpening(previousPosition,radius) || container.IsNearOpening(position,radius);
     transitioning|=openingTransitions[containerIndex];
    }
    insideAssignedContainerBeforeCorrection=assignment>0 && assignment<=containers.Length &&
     containers[assignment-1].Contains(position);
    // Reassignment happens only near an opening, and only for unassigned drops, drops already
    // outside their container, or drops that crossed out of or into a container which did not
    // itself move.
    if(transitioning &&
     (assignment==0 || !insideAssignedContainerBeforeCorrection ||
      (!firstAssignmentMovedWithPose && (leftFirstContainer || enteredSecondContainer))))
     assignment=GetContainerAssignment(position,radius);
    for(int containerIndex=0;containerIndex<containers.Length;containerIndex++)
    {
     ContainerShape container=containers[containerIndex];
     if(openingTransitions[containerIndex]) continue;
     bool shouldBeInside=assignment==containerIndex+1;
     // The assigned container keeps the drop inside; the other container only pushes it out when
     // the drop is unassigned or not inside its own container, so drops in overlapping shapes are
     // left alone.
     if(shouldBeInside || assignment <= 0 || assignment > containers.Length ||
      !containers[assignment-1].Contains(position))
     {
      // The quick rejections skip drops deep inside their padded rectangle, containers too far
      // away to touch an outside drop, and drops at a rim tip so liquid can spill over the lip.
      if(shouldBeInside && radius <= dropRadius && container.IsInsidePaddedRectangle(position)) continue;
      if(!shouldBeInside && !container.IsNear(position,radius)) continue;
      PointClassification classification=container.Classify(position);
      if(container.IsNearOpenRimEndpoint(classification,radius)) continue;
      if(classification.IsInside!=shouldBeInside)
      {
       // A drop on the wrong side jumps to the nearest valid spot found by TryGetPositionOnSide;
       // when none exists it stays where it is.
       if(!container.TryGetPositionOnSide(position,shouldBeInside,radius,
        out Vector2 repaired)) continue;
       Vector2 repairNormal=(repaired-position).normalized;
       position=repaired;
       velocity=RemoveInwardBoundaryVelocity(velocity,repairNormal);
       assignmentCorrections++;
       continue;
      }
      if(classification.DistanceSquared>=radius*radius) continue;
      Vector2 normal=container.GetSideNormal(position,classification,shouldBeInside);
      float distance=Mathf.Sqrt(classification.DistanceSquared);
      // On the right side but overlapping a wall, it is pushed out by the overlap plus 0.01 along
      // the side normal.
      position+=normal*(radius-distance+0.01f);
      velocity=RemoveInwardBoundaryVelocity(velocity,normal);
      assignmentCorrections++;
     }
    }
    positions[i]=position;velocities[i]=velocity;
    if(originalAssignment!=assignment && assignment>0 && enteredOpening)
      containerInflowTotals[assignment-1]+=GetDropLiquidAmount(i);
    containerAssignments[i]=assignment;
    dropSizeZoneAssignments[i]=sizeZoneAssignment;
   }
  }

  /// <summary>
  /// The normal points away from the wall toward the allowed side. A negative component is removed
  /// and the rest is damped by 0.5%, so (5, −10) with normal (0, 1) becomes (4.975, 0). Motion away
  /// from the wall is left unchanged.
  /// </summary>
  static Vector2 RemoveInwardBoundaryVelocity(Vector2 velocity,Vector2 normal)
  {
    float inwardSpeed=Vector2.Dot(velocity,normal);
    if(inwardSpeed<0f) { velocity-=inwardSpeed*normal;velocity*=0.995f; }
    return velocity;
  }

  /// <summary>
  /// Counting sort of drops by cell. Counts give prefix offsets, active drops fill each cell's
  /// range from the start and fast-outside drops follow. The reorder then makes drop index equal to
  /// its sorted slot, so cell ranges in cellOffsets can be used directly as drop indices.
  /// </summary>
  void BuildSpatialGrid() {
   Array.Clear(cellCounts,0,cellCounts.Length);
   Array.Clear(cellActiveDropCounts,0,cellActiveDropCounts.Length);
   for(int i=0;i<count;i++) {
    int cell=GetCell(positions[i]);
    cellCounts[cell]++;
    if(!fastOutsideDrops[i]) cellActiveDropCounts[cell]++;
   }
   int offset=0;
   activeCellCount=0;
   for(int cell=0;cell<cellCounts.Length;cell++) {
    cellOffsets[cell]=offset;
    cellWriteOffsets[cell]=offset;
    cellSafeWriteOffsets[cell]=offset+cellActiveDropCounts[cell];
    if(cellCounts[cell]>0) activeCells[activeCellCount++]=cell;
    offset+=cellCounts[cell];
   }
   cellOffsets[cellCounts.Length]=offset;
   for(int i=0;i<count;i++) {
    int cell=GetCell(positions[i]);
    if(fastOutsideDrops[i]) cellParticleIndices[cellSafeWriteOffsets[cell]++]=i;
    else cellParticleIndices[cellWriteOffsets[cell]++]=i;
   }
   ReorderParticlesByCell();
  }

  /// <summary>
  /// Places a merged drop where its larger radius fits inside the container and clear of every
  /// non-pending drop. It tries each source position, then their centroid, then 16 hexagonal rings
  /// around the centroid one diameter apart, and returns the centroid when nothing fits.
  /// </summary>
  Vector2 FindNearestEmptyAggregatePosition(int[] pendingIndices,int pendingCount,
   byte containerAssignment,int targetVolume) {
   float aggregateRadius=GetContainerDropRadius(containerAssignment-1,targetVolume);
   ContainerShape container=containers[containerAssignment-1];
   Vector2 anchor=Vector2.zero;
   for(int item=0;item<pendingCount;item++) {
    Vector2 source=positions[pendingIndices[item]];
    anchor+=source;
   }
   anchor/=Mathf.Max(1,pendingCount);
   // Keep as much aggregate mass as possible in its original coordinates.
   for(int item=0;item<pendingCount;item++) {
    Vector2 source=positions[pendingIndices[item]];
    if(IsAggregatePositionEmpty(source,aggregateRadius,container,pendingIndices,pendingCount)) return source;
   }
   // With pathological overlap, try the centroid before expanding its rings.
   if(IsAggregatePositionEmpty(anchor,aggregateRadius,container,pendingIndices,pendingCount)) return anchor;

   // Neighbouring rings are one split-drop spacing apart, so the first
   // accepted candidate is a deterministic local result.
   for(int ring=1;ring<=16;ring++) {
    int memberStart=1;
    for(int previousRing=1;previousRing<ring;previousRing++) memberStart+=previousRing*6;
    for(int member=memberStart;member<memberStart+ring*6;member++) {
    Vector2 candidate=anchor+GetSplitDropOffset(member);
    if(IsAggregatePositionEmpty(candidate,aggregateRadius,container,pendingIndices,pendingCount))
     return candidate;
    }
   }
   return anchor;
  }

  /// <summary>
  /// Pending drops are ignored because the merge replaces them; the linear membership scan costs at
  /// most 40 checks per drop.
  /// </summary>
  bool IsAggregatePositionEmpty(Vector2 position,float radius,ContainerShape container,
   int[] pendingIndices,int pendingCount) {
   PointClassification classification=container.Classify(position);
   if(!classification.IsInside || classification.DistanceSquared<radius*radius) return false;
   for(int drop=0;drop<count;drop++) {
    bool pending=false;
    for(int sourceIndex=0;sourceIndex<pendingCount;sourceIndex++)
     if(pendingIndices[sourceIndex]==drop) { pending=true;break; }
    if(pending) continue;
    float combinedRadius=radius+GetDropRadius(drop);
    if((positions[drop]-position).sqrMagnitude<combinedRadius*combinedRadius) return false;
   }
   return true;
  }

  /// <summary>
  /// First decides cheaply whether any zone needs work: an aggregate in zone 0, a delayed
  /// aggregate, an aggregate above its tier, or enough undelayed singles to fill a tier. If so, it
  /// rebuilds every drop into the reordered buffers zone by zone, merging collected singles into
  /// tier-sized drops and splitting the rest, then swaps the buffers in. Units are relinked and
  /// never reallocated, so liquid amounts are conserved.
  /// </summary>
  bool NormalizeDropSizes() {
   bool needsNormalization=false;
   // Zone 0 is the region outside every container's split line, where the tier is 1.
   for(int zone=0;zone<=containers.Length;zone++) {
    int sizeTier=zone==0 ? 1 : GetContainerDropSize(zone);
    int assignedUnits=0;
    for(int drop=0;drop<count;drop++) {
     if(dropSizeZoneAssignments[drop]!=zone) continue;
     byte existingVolume=dropVolumes[drop];
     // The break only ends this zone's scan; the outer loop still visits later zones.
     if(sizeTier==1) { if(existingVolume!=1) { needsNormalization=true;break; } }
     else if(mergeDelayRemaining[drop]>0f) {
      if(existingVolume>1) { needsNormalization=true;break; }
     } else if(existingVolume!=sizeTier) {
      if(existingVolume==1) assignedUnits++;
      else if(existingVolume>sizeTier) { needsNormalization=true;break; }
     }
    }
    if(assignedUnits>=sizeTier) needsNormalization=true;
   }
   if(!needsNormalization) return false;

   // Output is written zone 0, then zone 1, then zone 2, so drop order changes; the next
   // projection pass rebuilds the grid anyway.
   int sourceCount=count;
   int outputCount=0;
   for(int zone=0;zone<=containers.Length;zone++) {
    int sizeTier=zone==0 ? 1 : GetContainerDropSize(zone);
    if(zone==0) {
     // Never aggregate across regions outside the containers.  Existing
     // aggregates there are split into single drops without draining or
     // spawning mass.
     for(int drop=0;drop<sourceCount;drop++) {
      if(dropSizeZoneAssignments[drop]!=0) continue;
      if(dropVolumes[drop]==1) CopyNormalizedDrop(drop,outputCount++);
      else WriteSplitDrops(drop,0,ref outputCount);
     }
     continue;
    }
    int pendingCount=0;
    for(int sourceDrop=0;sourceDrop<sourceCount;sourceDrop++) {
     if(dropSizeZoneAssignments[sourceDrop]!=zone) continue;
     if(activeDensitySwapCount>0 && densitySwapProgress[sourceDrop]>=0f) {
      // Density-swap paths retain two explicit endpoints. Merging this drop
      // before the swap completes would replace its path with a stationary
      // aggregate at the destination, causing a visible reverse jump.
      CopyNormalizedDrop(sourceDrop,outputCount++);
     } else if(dropVolumes[sourceDrop]==sizeTier && mergeDelayRemaining[sourceDrop]<=0f)
      CopyNormalizedDrop(sourceDrop,outputCount++);
     else if(dropVolumes[sourceDrop]>1 && dropVolumes[sourceDrop]<sizeTier &&
      mergeDelayRemaining[sourceDrop]<=0f) {
      // Let a newly created, tiny aggregate grow naturally. Aggregates at or
      // above the current zone tier are normalized in place below.
      CopyNormalizedDrop(sourceDrop,outputCount++);
     } else if(dropVolumes[sourceDrop]==1 && mergeDelayRemaining[sourceDrop]>0f) {
      // A newly transferred single drop gets a short post-creation delay to
      // land in and roll within its destination container before merging.
      CopyNormalizedDrop(sourceDrop,outputCount++);
     } else if(dropVolumes[sourceDrop]==1 && sizeTier>1 && mergeDelayRemaining[sourceDrop]<=0f &&
      containers[zone-1].IsPastMergeSizeZone(positions[sourceDrop])) {
      // Singles past the merge line with no delay are collected; each full group of tier size
      // becomes one drop taking the first member's assignment and velocity, a new id and no merge
      // delay.
      pendingMergeIndices[pendingCount++]=sourceDrop;
      if(pendingCount==sizeTier) {
       int firstSource=pendingMergeIndices[0];
       Vector2 normalizedPosition=FindNearestEmptyAggregatePosition(pendingMergeIndices,pendingCount,
        (byte)zone,sizeTier);
       WriteNormalizedDrop(outputCount++,sizeTier,containerAssignments[firstSource],
        (byte)zone,0f,normalizedPosition,normalizedPosition,velocities[firstSource]);
       MergePendingDropUnits(outputCount-1,pendingCount);
       pendingCount=0;
      }
     } else WriteSplitDrops(sourceDrop,(byte)zone,ref outputCount);
    }
    // Singles left over when the zone runs out do not fill a tier and are copied unchanged.
    for(int pending=0;pending<pendingCount;pending++)
     CopyNormalizedDrop(pendingMergeIndices[pending],outputCount++);
   }
   // Every input drop was copied, merged or split, so the output count replaces the old count.
   count=outputCount;
   if(DebugLog.IsFileEnabled) {
    int resultChange=sourceCount-outputCount;
    if(resultChange>0) mergedAggregatesThisInterval+=resultChange;
    else if(resultChange<0) {
     int splitCount=-resultChange;
     splitAggregatesThisInterval+=splitCount;
     largestSplitBatchThisInterval=Mathf.Max(largestSplitBatchThisInterval,splitCount);
    }
   }

   SwapBuffers(ref positions,ref reorderedPositions);
   SwapBuffers(ref previousPositions,ref reorderedPreviousPositions);
   SwapBuffers(ref velocities,ref reorderedVelocities);
   SwapBuffers(ref mergeDelayRemaining,ref reorderedMergeDelayRemaining);
   SwapBuffers(ref dropIds,ref reorderedDropIds);
   SwapBuffers(ref dropVolumes,ref reorderedDropVolumes);
   SwapBuffers(ref containerAssignments,ref reorderedContainerAssignments);
   SwapBuffers(ref dropSizeZoneAssignments,ref reorderedDropSizeZoneAssignments);
   SwapBuffers(ref dropColors,ref reorderedDropColors);
   SwapBuffers(ref densitySwapProgress,ref reorderedDensitySwapProgress);
   if(activeDensitySwapCount>0) SwapBuffers(ref densitySwapPaths,ref reorderedDensitySwapPaths);
   SwapBuffers(ref dropUnitHeads,ref reorderedDropUnitHeads);
   SwapBuffers(ref dropUnitTails,ref reorderedDropUnitTails);
   SwapBuffers(ref fastOutsideDrops,ref reorderedFastOutsideDrops);
   graphicsDirty=true;
   return true;
  }

  /// <summary>
  /// Detaches each unit into its own single drop, placed on the hexagonal cluster around the
  /// source: member 0 at the centre, then rings one diameter apart. Each new drop keeps the
  /// source's merge delay, velocity and assignments but gets a new id. Throws when the list length
  /// differs from the volume.
  /// </summary>
  void WriteSplitDrops(int source,byte sizeZoneAssignment,ref int outputCount)
  {
   int unit=dropUnitHeads[source];
   for(int member=0;member<dropVolumes[source];member++) {
    if(unit<0) throw new InvalidOperationException("A merged liquid drop lost one of its constituent units.");
    int nextUnit=unitNext[unit];
    unitNext[unit]=-1;
    Vector2 offset=GetSplitDropOffset(member);
    WriteNormalizedDrop(outputCount++,1,
     containerAssignments[source],sizeZoneAssignment,mergeDelayRemaining[source],
     positions[source]+offset,previousPositions[source]+offset,velocities[source]);
    int outputIndex=outputCount-1;
    reorderedDropUnitHeads[outputIndex]=unit;reorderedDropUnitTails[outputIndex]=unit;
    reorderedDropColors[outputIndex]=GetColorForUnits(unit);
    unit=nextUnit;
   }
   if(unit>=0) throw new InvalidOperationException("A merged liquid drop has more constituent units than its volume.");
  }

  /// <summary>
  /// Copies a drop unchanged into the output slot, keeping its id and its unit list.
  /// </summary>
  void CopyNormalizedDrop(int source,int destination) {
   reorderedPositions[destination]=positions[source];
   reorderedPreviousPositions[destination]=previousPositions[source];
   reorderedVelocities[destination]=velocities[source];
   reorderedMergeDelayRemaining[destination]=mergeDelayRemaining[source];
   reorderedDropIds[destination]=dropIds[source];
   reorderedDropVolumes[destination]=dropVolumes[source];
   reorderedContainerAssignments[destination]=containerAssignments[source];
   reorderedDropSizeZoneAssignments[destination]=dropSizeZoneAssignments[source];
   reorderedDropColors[destination]=dropColors[source];
   reorderedDensitySwapProgress[destination]=densitySwapProgress[source];
   if(activeDensitySwapCount>0) reorderedDensitySwapPaths[destination]=densitySwapPaths[source];
   reorderedDropUnitHeads[destination]=dropUnitHeads[source];
   reorderedDropUnitTails[destination]=dropUnitTails[source];
   reorderedFastOutsideDrops[destination]=fastOutsideDrops[source];
  }

  /// <summary>
  /// Concatenates the single-unit lists of the pending drops in collection order into the merged
  /// drop, after checking that each source holds exactly one unit.
  /// </summary>
  void MergePendingDropUnits(int destination,int pendingCount) {
   int firstSource=pendingMergeIndices[0];
   int head=dropUnitHeads[firstSource];
   int tail=dropUnitTails[firstSource];
   if(unitNext[tail]>=0) throw new InvalidOperationException("A single liquid drop contains more than one constituent unit.");
   for(int pending=1;pending<pendingCount;pending++) {
    int sourceDrop=pendingMergeIndices[pending];
    int sourceHead=dropUnitHeads[sourceDrop],sourceTail=dropUnitTails[sourceDrop];
    if(sourceHead<0 || sourceHead!=sourceTail || unitNext[sourceTail]>=0)
     throw new InvalidOperationException("A single liquid drop has invalid constituent-unit data.");
    unitNext[tail]=sourceHead;
    tail=sourceTail;
   }
   reorderedDropUnitHeads[destination]=head;reorderedDropUnitTails[destination]=tail;
   reorderedDropColors[destination]=GetColorForUnits(head);
  }

  // Deterministically spread split units outward around the source position.
  // This avoids two neighbouring aggregates depositing all of their single
  // drops at exactly the same coordinate while still producing an exact
  // 1-7-19-37-... cluster for every larger volume.
  Vector2 GetSplitDropOffset(int member) {
   // Member 2 is the first step of edge 1 in ring 1: side 0 moves (1,0) to (0,1), giving offset
   // (r, 1.732r). Member 7 starts ring 2 at axial (2,0), giving offset (4r, 0).
   if(member==0) return Vector2.zero;
   int ring=1,firstMemberInRing=1;
   while(member>=firstMemberInRing+ring*6) { firstMemberInRing+=ring*6;ring++; }
   int memberInRing=member-firstMemberInRing,edge=memberInRing/ring,stepOnEdge=memberInRing%ring;
   int q=ring,r=0;
   for(int side=0;side<edge;side++) MoveAlongSplitRingSide(side,ring,ref q,ref r);
   MoveAlongSplitRingSide(edge,stepOnEdge,ref q,ref r);
   return new Vector2((q+r*0.5f)*dropRadius*2f,r*dropRadius*1.7320508f);
  }

  static void MoveAlongSplitRingSide(int side,int steps,ref int axialX,ref int axialY) {
   switch(side) {
    case 0:axialX-=steps;axialY+=steps;break;
    case 1:axialX-=steps;break;
    case 2:axialY-=steps;break;
    case 3:axialX+=steps;axialY-=steps;break;
    case 4:axialX+=steps;break;
    default:axialY+=steps;break;
   }
  }

  /// <summary>
  /// Assignment is 1-based, matching the stored container assignments.
  /// </summary>
  int GetContainerDropSize(int assignment) { return containerDropSizes[assignment-1]; }

  /// <summary>
  /// One tier per started 500 ml: 0 ml gives 1, 1200 ml gives 3, and 20000 ml would give 41 but is
  /// clamped to 40.
  /// </summary>
  static int GetDropSizeForCapacity(float capacity) {
   if(float.IsNaN(capacity) || float.IsInfinity(capacity) || capacity<0f)
    throw new ArgumentOutOfRangeException(nameof(capacity));
   return Mathf.Clamp(Mathf.FloorToInt(capacity/MillilitersPerDropTier)+1,1,MaximumDropVolume);
  }

  /// <summary>
  /// Writes a new drop with a fresh id, no units and no swap; callers must attach units and a
  /// colour to that slot afterwards.
  /// </summary>
  void WriteNormalizedDrop(int index,int volume,byte containerAssignment,byte sizeZoneAssignment,
   float mergeDelay,Vector2 position,Vector2 previousPosition,Vector2 velocity) {
   reorderedPositions[index]=position;
   reorderedPreviousPositions[index]=previousPosition;
   reorderedVelocities[index]=velocity;
   reorderedMergeDelayRemaining[index]=mergeDelay;
   reorderedDropIds[index]=nextDropId++;
   reorderedDropVolumes[index]=(byte)volume;
   reorderedContainerAssignments[index]=containerAssignment;
   reorderedDropSizeZoneAssignments[index]=sizeZoneAssignment;
   reorderedDensitySwapPaths[index]=new Vector4(position.x,position.y,position.x,position.y);
   reorderedDensitySwapProgress[index]=-1f;
   reorderedDropUnitHeads[index]=reorderedDropUnitTails[index]=-1;
   reorderedFastOutsideDrops[index]=false;
  }

  /// <summary>
  /// Radius grows with the square root of volume, so area scales with liquid: r 9.5, volume 4,
  /// multiplier 1 gives 19. Unassigned drops use multiplier 1.
  /// </summary>
  float GetDropRadius(int index) {
   byte assignment=containerAssignments[index];
   float multiplier=assignment>0&&assignment<=containerDropRadiusMultipliers.Length
    ?containerDropRadiusMultipliers[assignment-1]:1f;
   return dropRadius*Mathf.Sqrt(Mathf.Max(1,dropVolumes[index]))*multiplier;
  }
  float GetContainerDropRadius(int containerIndex,int volume) =>
   dropRadius*Mathf.Sqrt(Mathf.Max(1,volume))*containerDropRadiusMultipliers[containerIndex];

  /// <summary>
  /// Gathers every per-drop array into cellParticleIndices order and swaps buffers, so slot i
  /// afterwards holds the drop that was listed at position i.
  /// </summary>
  void ReorderParticlesByCell()
  {
   for(int i=0;i<count;i++)
   {
    int source=cellParticleIndices[i];
    reorderedPositions[i]=positions[source];
    reorderedPreviousPositions[i]=previousPositions[source];
    reorderedVelocities[i]=velocities[source];
    reorderedMergeDelayRemaining[i]=mergeDelayRemaining[source];
    reorderedDropIds[i]=dropIds[source];
    reorderedDropVolumes[i]=dropVolumes[source];
    reorderedContainerAssignments[i]=containerAssignments[source];
    reorderedDropSizeZoneAssignments[i]=dropSizeZoneAssignments[source];
    reorderedDropColors[i]=dropColors[source];
    reorderedDensitySwapProgress[i]=densitySwapProgress[source];
    if(activeDensitySwapCount>0) reorderedDensitySwapPaths[i]=densitySwapPaths[source];
    reorderedDropUnitHeads[i]=dropUnitHeads[source];
    reorderedDropUnitTails[i]=dropUnitTails[source];
    reorderedFastOutsideDrops[i]=fastOutsideDrops[source];
   }
   SwapBuffers(ref positions,ref reorderedPositions);
   SwapBuffers(ref previousPositions,ref reorderedPreviousPositions);
   SwapBuffers(ref velocities,ref reorderedVelocities);
   SwapBuffers(ref mergeDelayRemaining,ref reorderedMergeDelayRemaining);
   SwapBuffers(ref dropIds,ref reorderedDropIds);
   SwapBuffers(ref dropVolumes,ref reorderedDropVolumes);
   SwapBuffers(ref containerAssignments,ref reorderedContainerAssignments);
   SwapBuffers(ref dropSizeZoneAssignments,ref reorderedDropSizeZoneAssignments);
   SwapBuffers(ref dropColors,ref reorderedDropColors);
   SwapBuffers(ref densitySwapProgress,ref reorderedDensitySwapProgress);
   if(activeDensitySwapCount>0) SwapBuffers(ref densitySwapPaths,ref reorderedDensitySwapPaths);
   SwapBuffers(ref dropUnitHeads,ref reorderedDropUnitHeads);
   SwapBuffers(ref dropUnitTails,ref reorderedDropUnitTails);
   SwapBuffers(ref fastOutsideDrops,ref reorderedFastOutsideDrops);
  }

  /// <summary>
  /// Exchanges the two array references; no elements are copied.
  /// </summary>
  static void SwapBuffers<T>(ref T[] current,ref T[] reordered) {
   T[] previous=current;
   current=reordered;
   reordered=previous;
  }

  /// <summary>
  /// Positions changed since the last grid build, so the grid is rebuilt before the velocity-only
  /// contact pass and the density-swap scan.
  /// </summary>
  void ResolveDropVelocities()
  {
   BuildSpatialGrid();
   ResolveSpatialGridPairs(true,false);
   TryStartDensitySwaps();
  }

  /// <summary>
  /// Scans up to 96 drops round-robin from a persistent cursor. Qualifying drops are not swapping,
  /// assigned, slow and inside their container; each one looks for a denser, equal-volume neighbour
  /// resting on it. At most two pairs start, and their positions are exchanged at once while the
  /// recorded paths let rendering ease each drop from its old spot to its new one over a second.
  /// </summary>
  void TryStartDensitySwaps() {
   if(count==0) return;
   bool diagnosticsEnabled=DebugLog.IsFileEnabled;
   if(diagnosticsEnabled) densitySwapScansSinceDiagnostic++;
   densitySwapScanCursor%=count;
   int candidateLimit=Mathf.Min(count,DensitySwapCandidateBudget);
   const float maximumMovingSpeedSquared=DensitySwapMaximumSpeed*DensitySwapMaximumSpeed;
   int pendingCount=0;
   for(int candidate=0;candidate<candidateLimit;candidate++) {
    if(diagnosticsEnabled) densitySwapCandidatesSinceDiagnostic++;
    int drop=densitySwapScanCursor++;
    if(densitySwapScanCursor>=count) densitySwapScanCursor=0;
    // Setting progress to 0 for chosen pairs makes both members unqualified for the rest of this
    // scan.
    if(densitySwapProgress[drop]>=0f || containerAssignments[drop]==0 ||
     containerAssignments[drop]>containers.Length) {
     if(diagnosticsEnabled) densitySwapUnqualifiedSinceDiagnostic++;
     continue;
    }
    if(velocities[drop].sqrMagnitude>maximumMovingSpeedSquared) {
     if(diagnosticsEnabled) densitySwapTooFastSinceDiagnostic++;
     continue;
    }
    int containerIndex=containerAssignments[drop]-1;
    Vector2 position=positions[drop];
    if(!containers[containerIndex].Contains(position)) {
     if(diagnosticsEnabled) densitySwapOutsideContainerSinceDiagnostic++;
     continue;
    }
    if(diagnosticsEnabled) densitySwapEligibleSinceDiagnostic++;
    float dropDensity=GetDensityForDrop(drop);
    if(!TryFindHigherDensityDrop(drop,containerIndex,dropDensity,out int above)) {
     if(diagnosticsEnabled) densitySwapNoHigherDensitySinceDiagnostic++;
     continue;
    }
    Vector2 abovePosition=positions[above];
    float dropDistance=velocities[drop].magnitude,aboveDistance=dropDistance;
    densitySwapPaths[drop]=new Vector4(position.x,position.y,abovePosition.x,abovePosition.y);
    densitySwapPaths[above]=new Vector4(abovePosition.x,abovePosition.y,position.x,position.y);
    densitySwapProgress[drop]=0f;
    densitySwapProgress[above]=0f;
    pendingDensitySwapFirstDrops[pendingCount]=drop;
    pendingDensitySwapSecondDrops[pendingCount]=above;
    pendingCount++;
    if(pendingCount>=MaximumDensitySwapPairsPerFrame) break;
   }
   for(int pending=0;pending<pendingCount;pending++) {
    int drop=pendingDensitySwapFirstDrops[pending],above=pendingDensitySwapSecondDrops[pending];
    Vector2 dropPosition=positions[drop],abovePosition=positions[above];
    float dropDistance=velocities[drop].magnitude,aboveDistance=velocities[above].magnitude;
    // Exchange their actual starting points immediately. Their little swap
    // arcs intentionally cross while both remain in the shader's one-second
    // interpolation, so deferring the physical endpoint movement leaves them
    // visibly unswapped for the first half second.
    float dropDensity=GetDensityForDrop(drop);
    // The denser upper drop takes the lower position and vice versa; velocities are cleared so the
    // exchange does not turn into speed on the next reconstruction.
    positions[drop]=abovePosition;positions[above]=dropPosition;
    previousPositions[drop]=abovePosition;previousPositions[above]=dropPosition;
    velocities[drop]=Vector2.zero;velocities[above]=Vector2.zero;
    activeDensitySwapCount+=2;
    if(diagnosticsEnabled) densitySwapStartedSinceDiagnostic++;
   }
  }

  void UpdateDensitySwapDiagnostics(float deltaTime) {
   if(!DebugLog.IsFileEnabled) return;
   densitySwapDiagnosticsTimer+=deltaTime;
   if(densitySwapDiagnosticsTimer<1f) return;
   densitySwapDiagnosticsTimer%=1f;
   densitySwapScansSinceDiagnostic=0;densitySwapCandidatesSinceDiagnostic=0;
   densitySwapUnqualifiedSinceDiagnostic=0;densitySwapEligibleSinceDiagnostic=0;
   densitySwapOutsideContainerSinceDiagnostic=0;densitySwapTooFastSinceDiagnostic=0;
   densitySwapNoHigherDensitySinceDiagnostic=0;densitySwapStartedSinceDiagnostic=0;
   densitySwapCompletedSinceDiagnostic=0;
  }

  /// <summary>
  /// Searches cells within ceil(3.4r/cell)+1, which for r 9.5 and 19-unit cells is 3. It accepts
  /// same-container, same-volume, slow, non-swapping drops within 0.85r of one of three hexagonal
  /// resting spots above (straight up at 2r, or ±r across and 1.732r up) and returns the densest
  /// one that beats this drop by more than 0.005.
  /// </summary>
  bool TryFindHigherDensityDrop(int drop,int containerIndex,float dropDensity,out int higherDensityDrop) {
   higherDensityDrop=-1;
   float radius=GetDropRadius(drop);
   int radiusInCells=Mathf.CeilToInt(radius*3.4f/cellSize)+1;
   int cell=GetCell(positions[drop]);
   int column=cell%gridColumns,row=cell/gridColumns;
   byte containerAssignment=(byte)(containerIndex+1);
   float requiredDensity=dropDensity+DensitySwapComparisonTolerance;
   const float contactToleranceFactor=0.85f;
   float contactToleranceSquared=radius*radius*contactToleranceFactor*contactToleranceFactor;
   Vector2 overlappedAbove=new Vector2(0f,radius*2f);
   Vector2 overlappedUpperLeft=new Vector2(-radius,radius*1.7320508f);
   Vector2 overlappedUpperRight=new Vector2(radius,radius*1.7320508f);
   // Only a drop resting directly above or on an upper diagonal of the
   // hexagonal packing qualifies for a density swap.
   for(int neighborRow=Mathf.Max(0,row-radiusInCells);neighborRow<=Mathf.Min(gridRows-1,row+radiusInCells);
    neighborRow++)
   for(int neighborColumn=Mathf.Max(0,column-radiusInCells);neighborColumn<=Mathf.Min(gridColumns-1,column+radiusInCells);
    neighborColumn++) {
    int neighborCell=neighborRow*gridColumns+neighborColumn;
    // Only the active part of each cell range is searched, which is enough because assigned drops
    // are never on the fast path.
    int neighborEnd=cellOffsets[neighborCell]+cellActiveDropCounts[neighborCell];
    for(int other=cellOffsets[neighborCell];other<neighborEnd;other++) {
     if(other==drop || containerAssignments[other]!=containerAssignment ||
      dropVolumes[other]!=dropVolumes[drop] || densitySwapProgress[other]>=0f ||
      velocities[other].sqrMagnitude>DensitySwapMaximumSpeed*DensitySwapMaximumSpeed) continue;
     Vector2 neighborOffset=positions[other]-positions[drop];
     if((neighborOffset-overlappedAbove).sqrMagnitude>contactToleranceSquared &&
      (neighborOffset-overlappedUpperLeft).sqrMagnitude>contactToleranceSquared &&
      (neighborOffset-overlappedUpperRight).sqrMagnitude>contactToleranceSquared) continue;
     float otherDensity=GetDensityForDrop(other);
     if(otherDensity<=requiredDensity) continue;
     // Raising the bar to each accepted density makes the final choice the densest qualifying
     // neighbour.
     requiredDensity=otherDensity;higherDensityDrop=other;
    }
   }
   return higherDensityDrop>=0;
  }

  /// <summary>
  /// Amount-weighted mean density of the drop's components; a drop without liquid counts as density
  /// 1.
  /// </summary>
  float GetDensityForDrop(int drop) {
   float amount=0f,density=0f;
   for(int unit=dropUnitHeads[drop];unit>=0;unit=unitNext[unit]) {
    for(int component=unitComponentHeads[unit];component>=0;component=componentNext[component]) {
     float componentAmount=componentAmounts[component];
     density+=liquidTypeDensities[componentTypeIndices[component]]*componentAmount;
     amount+=componentAmount;
    }
   }
   return amount>0f?density/amount:1f;
  }

  // Each pass is an independent PBD position projection.  Applying the pass
  // before the container check lets wall and pile constraints act on spheres
  // that just separated, rather than only on those that were already overlapping.
  // Empty cells are common in the scatter/funnel layouts. Iterate the compact
  // list of occupied cells and obtain the fixed pair pattern directly from
  // the cell coordinates rather than visiting every cell on every pass.
  void ResolveDropCollisions()
  {
    // Container assignments are enforced after the first pass and again after the last; size
    // normalisation runs only after the last. The grid is rebuilt every pass because positions,
    // and after normalisation the drop count, have changed.
    for(int pass=0;pass<dropCollisionPasses;pass++) {
      long stageStart=SimulationProfiler.Begin();
      BuildSpatialGrid();
      SimulationProfiler.End(SimulationProfileStage.SpatialGrid,stageStart);
      stageStart=SimulationProfiler.Begin();
      ResolveDropCollisionPass(pass==0);
      SimulationProfiler.End(SimulationProfileStage.DropCollisions,stageStart);
      if(pass==0 || pass==dropCollisionPasses-1) {
        stageStart=SimulationProfiler.Begin();
        EnforceContainerAssignments();
        if(pass==dropCollisionPasses-1) NormalizeDropSizes();
        SimulationProfiler.End(SimulationProfileStage.AssignmentChecks,stageStart);
      }
    }
  }
  // Run a single position-projection collision pass.  Container and surface
  // checks are deliberately not included here; this resolves only drop-drop
  // separation using the current positions and already-built spatial grid.
  void ResolveDropCollisionPass(bool detectHighSpeedCollisions)=>ResolveSpatialGridPairs(false,detectHighSpeedCollisions);

  /// <summary>
  /// Half-neighbourhood stencil over occupied cells: same cell, right, previous column of the next
  /// row, next row, and next column of the next row. Across all cells this meets each pair of
  /// adjacent cells exactly once. Aggregates, which can reach beyond one cell, are handled
  /// afterwards by ResolveLargeDropPairs.
  /// </summary>
  void ResolveSpatialGridPairs(bool velocityOnly,bool detectHighSpeedCollisions) {
   for(int cellIndex=0;cellIndex<activeCellCount;cellIndex++) {
    int firstCell=activeCells[cellIndex];
    int column=firstCell%gridColumns;
    int row=firstCell/gridColumns;
    if(cellActiveDropCounts[firstCell]>0 && cellCounts[firstCell]>1)
     ResolveCellPair(firstCell,firstCell,velocityOnly,detectHighSpeedCollisions);
    if(column+1<gridColumns && cellCounts[firstCell+1]>0 &&
     cellActiveDropCounts[firstCell]>0 && cellActiveDropCounts[firstCell+1]>0)
     ResolveCellPair(firstCell,firstCell+1,velocityOnly,detectHighSpeedCollisions);
    if(row+1<gridRows)
    {
     int wrappingNeighbor=firstCell+gridColumns-1;
     if(column>0 && cellCounts[wrappingNeighbor]>0 &&
      cellActiveDropCounts[firstCell]>0 && cellActiveDropCounts[wrappingNeighbor]>0)
      ResolveCellPair(firstCell,wrappingNeighbor,velocityOnly,detectHighSpeedCollisions);
     int above=firstCell+gridColumns;
     if(cellCounts[above]>0 &&
      cellActiveDropCounts[firstCell]>0 && cellActiveDropCounts[above]>0)
      ResolveCellPair(firstCell,above,velocityOnly,detectHighSpeedCollisions);
     int aboveRight=firstCell+gridColumns+1;
     if(column+1<gridColumns && cellCounts[aboveRight]>0 &&
      cellActiveDropCounts[firstCell]>0 && cellActiveDropCounts[aboveRight]>0)
      ResolveCellPair(firstCell,aboveRight,velocityOnly,detectHighSpeedCollisions);
    }
   }
   ResolveLargeDropPairs(velocityOnly,detectHighSpeedCollisions);
  }

  // An aggregate may overlap particles that would otherwise be too far away
  // for its small radius, so give aggregates a second search with an offset
  // appropriate to the largest radius present in the scene. Pairs of two
  // aggregates are resolved only once, preserving 1-single coverage.
  void ResolveLargeDropPairs(bool velocityOnly,bool detectHighSpeedCollisions) {
   // The largest active radius bounds how far any partner can reach, so it sets the search extent
   // for every aggregate.
   float maximumRadius=dropRadius;
   for(int drop=0;drop<count;drop++) if(!fastOutsideDrops[drop])
    maximumRadius=Mathf.Max(maximumRadius,GetDropRadius(drop));
   for(int drop=0;drop<count;drop++) {
    if(fastOutsideDrops[drop] || dropVolumes[drop]<=1) continue;
    // Search half-width in cells: ceil((own radius + largest radius + velocity margin) / cell
    // size). A volume-9 aggregate of radius 28.5 with 19-unit cells gives ceil(57/19) = 3.
    int radiusInCells=Mathf.CeilToInt((GetDropRadius(drop)+maximumRadius +
     (velocityOnly ? velocityContactMargin : 0f))/cellSize);
    int cell=GetCell(positions[drop]);
    int column=cell%gridColumns,row=cell/gridColumns;
    for(int neighborRow=Mathf.Max(0,row-radiusInCells);
     neighborRow<=Mathf.Min(gridRows-1,row+radiusInCells);neighborRow++)
    for(int neighborColumn=Mathf.Max(0,column-radiusInCells);
     neighborColumn<=Mathf.Min(gridColumns-1,column+radiusInCells);neighborColumn++) {
     int neighborCell=neighborRow*gridColumns+neighborColumn;
     if(cellActiveDropCounts[neighborCell]==0) continue;
     for(int index=cellOffsets[neighborCell];
      index<cellOffsets[neighborCell]+cellActiveDropCounts[neighborCell];index++) {
      int other=index;
      // Two aggregates are skipped when the partner's index is lower, so each aggregate pair is
      // resolved only once, from its lower index.
      if(fastOutsideDrops[other] || other==drop || dropVolumes[other]>1 && other<drop)
       continue;
      if(velocityOnly) ResolveVariableSizePairVelocity(drop,other);
      else ResolveVariableSizePair(drop,other,detectHighSpeedCollisions);
     }
    }
   }
  }

  /// <summary>
  /// Cell ranges index drops directly because BuildSpatialGrid reordered them. Only the active
  /// prefix of each range is visited, and within one cell each unordered pair is visited once.
  /// </summary>
  void ResolveCellPair(int firstCell,int secondCell,bool velocityOnly,bool detectHighSpeedCollisions) {
   if(firstCell==secondCell) {
    for(int first=cellOffsets[firstCell];
     first<cellOffsets[firstCell]+cellActiveDropCounts[firstCell];first++) {
     int firstDrop=first;
     for(int second=first+1;
      second<cellOffsets[firstCell]+cellActiveDropCounts[firstCell];second++)
      ResolvePairForPass(firstDrop,second,velocityOnly,detectHighSpeedCollisions);
    }
    return;
   }
   for(int first=cellOffsets[firstCell];
    first<cellOffsets[firstCell]+cellActiveDropCounts[firstCell];first++) {
    int firstDrop=first;
    for(int second=cellOffsets[secondCell];
     second<cellOffsets[secondCell]+cellActiveDropCounts[secondCell];second++)
     ResolvePairForPass(firstDrop,second,velocityOnly,detectHighSpeedCollisions);
   }
  }

  /// <summary>
  /// Only single, active drops take this path; any pair involving an aggregate is handled in
  /// ResolveLargeDropPairs.
  /// </summary>
  void ResolvePairForPass(int first,int second,bool velocityOnly,bool detectHighSpeedCollisions) {
   if(fastOutsideDrops[first] || fastOutsideDrops[second] ||
    dropVolumes[first]>1 || dropVolumes[second]>1) return;
   if(velocityOnly) ResolvePairVelocity(first,second);
   else ResolvePair(first,second,detectHighSpeedCollisions);
  }

  /// <summary>
  /// Equal-size position projection: per-axis rejection first, then each drop moves half the
  /// overlap times the correction strength. With r 9.5 (diameter 19) and centres 15 apart, each
  /// moves 2 units apart. Coincident drops separate along +x.
  /// </summary>
  void ResolvePair(int first,int second,bool detectHighSpeedCollision)
  {
   Vector2 firstPosition=positions[first];
   Vector2 secondPosition=positions[second];
   float deltaX=secondPosition.x-firstPosition.x;
   float deltaY=secondPosition.y-firstPosition.y;
   // A container's drop radius multiplier scales single drops too.
   float collisionDistance=GetDropRadius(first)+GetDropRadius(second);
   if(Mathf.Abs(deltaX)>=collisionDistance || Mathf.Abs(deltaY)>=collisionDistance) return;
   float distanceSquared=deltaX*deltaX+deltaY*deltaY;
   if(distanceSquared>=collisionDistance*collisionDistance) return;
   if(detectHighSpeedCollision) ReportHighSpeedCollision(first,second);
   float distance=Mathf.Sqrt(distanceSquared);
   Vector2 delta=new Vector2(deltaX,deltaY);
   Vector2 normal=distance>0.0001f ? delta/distance : new Vector2(1f,0f);
   float correction=(collisionDistance-distance)*collisionCorrectionStrength*0.5f;
   positions[first]=firstPosition-normal*correction;
   positions[second]=secondPosition+normal*correction;
  }

  /// <summary>
  /// Uses the faster of the two speeds; hits increment the current step's bucket and raise the
  /// event with that speed. Only the first projection pass calls this.
  /// </summary>
  void ReportHighSpeedCollision(int first,int second)
  {
   if(float.IsPositiveInfinity(highSpeedCollisionSpeedThresholdSquared)) return;
   float impactSpeedSquared=Mathf.Max(velocities[first].sqrMagnitude,velocities[second].sqrMagnitude);
   if(impactSpeedSquared<highSpeedCollisionSpeedThresholdSquared) return;
   highSpeedCollisionCountsByStep[highSpeedCollisionStepIndex]++;
   HighSpeedDropCollisionDetected?.Invoke(Mathf.Sqrt(impactSpeedSquared));
  }

  /// <summary>
  /// Unit-mass contact impulse for single drops within the contact distance plus margin that are
  /// approaching. Each gets half the relative normal speed, so they leave with equal normal
  /// velocity: one moving at 10 into one at rest both end at 5. Tangential motion is kept.
  /// </summary>
  void ResolvePairVelocity(int first,int second)
  {
   Vector2 firstPosition=positions[first];
   Vector2 secondPosition=positions[second];
   float deltaX=secondPosition.x-firstPosition.x;
   float deltaY=secondPosition.y-firstPosition.y;
   float distanceSquared=deltaX*deltaX+deltaY*deltaY;
   float contactDistance=GetDropRadius(first)+GetDropRadius(second)+velocityContactMargin;
   if(distanceSquared>contactDistance*contactDistance) return;
   float distance=Mathf.Sqrt(distanceSquared);
   Vector2 delta=new Vector2(deltaX,deltaY);
   Vector2 normal=distance>0.0001f ? delta/distance : new Vector2(1f,0f);
   float relativeNormalVelocity=Vector2.Dot(velocities[second]-velocities[first],normal);
   if(relativeNormalVelocity>=0f) return;
   // Drops are unit-mass particles.  Equal and opposite normal impulses
   // preserve tangential motion while exchanging momentum along the contact.
   float impulse=-relativeNormalVelocity*0.5f;
   velocities[first]-=normal*impulse;
   velocities[second]+=normal*impulse;
  }

  /// <summary>
  /// Volume-weighted projection: the whole overlap times strength is split inversely to volume. For
  /// volumes 4 and 1 with 5 units of overlap, the larger moves 1 and the smaller 4.
  /// </summary>
  void ResolveVariableSizePair(int first,int second,bool detectHighSpeedCollision) {
   Vector2 delta=positions[second]-positions[first];
   float distanceSquared=delta.sqrMagnitude;
   float combinedRadius=GetDropRadius(first)+GetDropRadius(second),contactDistanceSquared=
    combinedRadius*combinedRadius;
   if(distanceSquared>=contactDistanceSquared) return;
   if(detectHighSpeedCollision) ReportHighSpeedCollision(first,second);
   float distance=Mathf.Sqrt(distanceSquared);
   Vector2 normal=distance>0.0001f ? delta/distance : new Vector2(1f,0f);
   float correction=(combinedRadius-distance)*collisionCorrectionStrength;
   byte firstVolume=dropVolumes[first],secondVolume=dropVolumes[second];
   int totalVolume=firstVolume+secondVolume;
   // Equal impulses make momentum proportional to volume.  The lighter
   // member therefore moves the distance required to separate both spheres.
   positions[first]-=normal*(correction*secondVolume/totalVolume);
   positions[second]+=normal*(correction*firstVolume/totalVolume);
  }

  /// <summary>
  /// Volume acts as mass: impulse = −relative speed / (1/m1 + 1/m2), which equalises normal
  /// velocities. Masses 4 and 1 approaching at 10 give impulse 8, changing their speeds by 2 and 8.
  /// </summary>
  void ResolveVariableSizePairVelocity(int first,int second) {
   Vector2 delta=positions[second]-positions[first];
   float distanceSquared=delta.sqrMagnitude;
   float combinedRadius=GetDropRadius(first)+GetDropRadius(second)+velocityContactMargin,contactDistanceSquared=
    combinedRadius*combinedRadius;
   if(distanceSquared>contactDistanceSquared) return;
   float distance=Mathf.Sqrt(distanceSquared);
   Vector2 normal=distance>0.0001f ? delta/distance : new Vector2(1f,0f);
   float relativeNormalVelocity=Vector2.Dot(velocities[second]-velocities[first],normal);
   if(relativeNormalVelocity>=0f) return;
   byte firstVolume=dropVolumes[first],secondVolume=dropVolumes[second];
   float impulse=-relativeNormalVelocity/(1f/firstVolume+1f/secondVolume);
   velocities[first]-=normal*(impulse/firstVolume);
   velocities[second]+=normal*(impulse/secondVolume);
  }

  /// <summary>
  /// Positions beyond the screen bounds are clamped into edge cells, so drops outside still get a
  /// valid cell.
  /// </summary>
  int GetCell(Vector2 position)
  {
   int column=Mathf.Clamp(Mathf.FloorToInt((position.x-minimumScreenX)/cellSize),0,gridColumns-1);
   int row=Mathf.Clamp(Mathf.FloorToInt((position.y-minimumScreenY)/cellSize),0,gridRows-1);
   return row*gridColumns+column;
  }

  /// <summary>
  /// Sizes the density textures at half a pixel per root unit (clamped 128–1024). It uses the
  /// compute renderer only when the shader exists, compute shaders run, ARGB32 random-write
  /// textures are supported and both render textures are created; otherwise it falls back to CPU
  /// rendering. It also creates the surface graphic and the five initially hidden per-drop
  /// graphics, each placed as first sibling behind the other UI.
  /// </summary>
  void CreateGraphics() {
   float screenWidth=maximumScreenX-minimumScreenX,screenHeight=maximumScreenY-minimumScreenY;
   densityTextureWidth=Mathf.Clamp(Mathf.CeilToInt(screenWidth*DensityTexturePixelsPerUnit),
    128,MaximumDensityTextureDimension);
   densityTextureHeight=Mathf.Clamp(Mathf.CeilToInt(screenHeight*DensityTexturePixelsPerUnit),
    128,MaximumDensityTextureDimension);
   densityComputePixelCount=densityTextureWidth*densityTextureHeight;
   densityComputeShader=LiquidShaderAssets.DensityComputeShader;
   useComputeRendering=densityComputeShader && SystemInfo.supportsComputeShaders&&
    SystemInfo.SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat.ARGB32);
   if(densityComputeShader && !useComputeRendering)
    Debug.LogWarning("[RealisticLiquidTransfer] This device cannot run the liquid compute renderer; the CPU liquid renderer will be used.");
   if(useComputeRendering) {
    densityRenderTexture=new RenderTexture(densityTextureWidth,densityTextureHeight,0,
     RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear) {
      name="LiquidDensity",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,
      enableRandomWrite=true,useMipMap=false,autoGenerateMips=false
    };
    if(!densityRenderTexture.Create()) {
     Debug.LogWarning("[RealisticLiquidTransfer] Could not create the compute density texture; falling back to the CPU liquid renderer.");
     UnityEngine.Object.Destroy(densityRenderTexture);densityRenderTexture=null;
     useComputeRendering=false;
    }
    if(useComputeRendering) {
     densityColorRenderTexture=new RenderTexture(densityTextureWidth,densityTextureHeight,0,
      RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear) {
       name="LiquidColor",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,
       enableRandomWrite=true,useMipMap=false,autoGenerateMips=false
     };
     if(!densityColorRenderTexture.Create()) {
      Debug.LogWarning("[RealisticLiquidTransfer] Could not create the compute liquid color texture; falling back to the CPU liquid renderer.");
      UnityEngine.Object.Destroy(densityRenderTexture);densityRenderTexture=null;
      UnityEngine.Object.Destroy(densityColorRenderTexture);densityColorRenderTexture=null;
      useComputeRendering=false;
     }
    }
   }
   if(useComputeRendering) InitializeComputeRendering();
   else InitializeCpuRendering();
   GameObject surfaceObject=new GameObject("LiquidSurface",typeof(RectTransform),typeof(CanvasRenderer),typeof(LiquidSurfaceGraphic));
   surfaceGraphic=surfaceObject.GetComponent<LiquidSurfaceGraphic>();
   RectTransform surfaceRect=surfaceGraphic.rectTransform;
   surfaceRect.SetParent(root,false);
   surfaceRect.anchorMin=surfaceRect.anchorMax=surfaceRect.pivot=new Vector2(0.5f,0.5f);
   surfaceRect.sizeDelta=new Vector2(screenWidth,screenHeight);
   surfaceRect.anchoredPosition=new Vector2((minimumScreenX+maximumScreenX)*0.5f,
    (minimumScreenY+maximumScreenY)*0.5f);
   surfaceGraphic.color=new Color(0.16f,0.5f,0.95f,1f);
   surfaceGraphic.SetDensityTexture(useComputeRendering?(Texture)densityRenderTexture:densityTexture);
   surfaceGraphic.SetLiquidColorTexture(useComputeRendering?(Texture)densityColorRenderTexture:densityColorTexture);
   surfaceGraphic.SetDensityUploadTexture(densityUploadTexture);
   if(useComputeRendering)
    surfaceGraphic.SetComputeBuffers(densityAccumulationBuffer,computeDropDataBuffer,
     computeDropRadiusBuffer,computeDropColorBuffer,computeDropOpacityBuffer,
     computeDropSwapPathBuffer,colorAccumulationBuffer);
   if(LiquidShaderAssets.SurfaceMaterial)
     surfaceGraphic.SetSurfaceMaterial(new Material(LiquidShaderAssets.SurfaceMaterial));
   surfaceGraphic.raycastTarget=false;
   surfaceRect.SetAsFirstSibling();
   int graphicCount=Mathf.CeilToInt(MaximumDrops/(float)DropsPerGraphic);
   Vector2 screenCenter=new Vector2((minimumScreenX+maximumScreenX)*0.5f,
    (minimumScreenY+maximumScreenY)*0.5f);
   for(int graphicIndex=0;graphicIndex<graphicCount;graphicIndex++) {
    LiquidDropGraphic graphic=new GameObject("IndividualDrops"+graphicIndex,typeof(RectTransform),
     typeof(CanvasRenderer),typeof(LiquidDropGraphic)).GetComponent<LiquidDropGraphic>();
    RectTransform rect=graphic.rectTransform;
    rect.SetParent(root,false);
    rect.anchorMin=rect.anchorMax=rect.pivot=new Vector2(.5f,.5f);
    rect.sizeDelta=new Vector2(screenWidth,screenHeight);
    rect.anchoredPosition=screenCenter;
    graphic.color=new Color(.16f,.5f,.95f,1f);
    graphic.raycastTarget=false;
    graphic.enabled=false;
    rect.SetAsFirstSibling();
    individualDropGraphics.Add(graphic);
   }
  }

  /// <summary>
  /// Pixels start at zero density, mid-range green and blue (zero velocity) and zero alpha; colour
  /// pixels start at a default blue. Partial uploads are used only when the platform supports
  /// texture copies.
  /// </summary>
  void InitializeCpuRendering() {
   densityPixels=new Color32[densityComputePixelCount];
   densityVelocityFields=new Vector3[densityPixels.Length];
   densityWeightedColors=new Vector4[densityPixels.Length];
   densityColorPixels=new Color32[densityPixels.Length];
   activeDensityPixelIndices=new int[densityPixels.Length];
   for(int pixel=0;pixel<densityPixels.Length;pixel++) {
    densityPixels[pixel]=new Color32(0,128,128,0);
    densityColorPixels[pixel]=new Color32(41,128,243,255);
   }
   densityTexture=new Texture2D(densityTextureWidth,densityTextureHeight,TextureFormat.RGBA32,false,true) {
    name="LiquidDensity",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp
   };
   supportsPartialTextureCopy=SystemInfo.copyTextureSupport!=CopyTextureSupport.None;
   densityTexture.SetPixels32(densityPixels);
   densityTexture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
   densityColorTexture=new Texture2D(densityTextureWidth,densityTextureHeight,TextureFormat.RGBA32,false,true) {
    name="LiquidColor",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp
   };
   densityColorTexture.SetPixels32(densityColorPixels);
   densityColorTexture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
  }

  /// <summary>
  /// Binds the accumulation buffers, per-drop buffers and output textures to the three kernels. The
  /// scale factors map the screen range onto pixel centres 0 to width−1 and 0 to height−1.
  /// </summary>
  void InitializeComputeRendering() {
   clearAccumulationKernel=densityComputeShader.FindKernel("ClearAccumulation");
   rasterizeDropsKernel=densityComputeShader.FindKernel("RasterizeDrops");
   resolveDensityKernel=densityComputeShader.FindKernel("ResolveDensity");
   densityAccumulationBuffer=new ComputeBuffer(densityComputePixelCount,sizeof(float)*4,ComputeBufferType.Structured);
   colorAccumulationBuffer=new ComputeBuffer(densityComputePixelCount,sizeof(float)*4,ComputeBufferType.Structured);
   computeDropDataBuffer=new ComputeBuffer(MaximumDrops,sizeof(float)*4,ComputeBufferType.Structured);
   computeDropRadiusBuffer=new ComputeBuffer(MaximumDrops,sizeof(float),ComputeBufferType.Structured);
   computeDropColorBuffer=new ComputeBuffer(MaximumDrops,sizeof(float)*4,ComputeBufferType.Structured);
   computeDropOpacityBuffer=new ComputeBuffer(MaximumDrops,sizeof(float),ComputeBufferType.Structured);
   computeDropSwapPathBuffer=new ComputeBuffer(MaximumDrops,sizeof(float)*4,ComputeBufferType.Structured);
   computeDropData=new Vector4[MaximumDrops];
   computeDropRadii=new float[MaximumDrops];
   computeDropColors=new Vector4[MaximumDrops];
   computeDropOpacities=new float[MaximumDrops];
   densityComputeShader.SetBuffer(clearAccumulationKernel,"_Accumulation",densityAccumulationBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_Accumulation",densityAccumulationBuffer);
   densityComputeShader.SetBuffer(clearAccumulationKernel,"_ColorAccumulation",colorAccumulationBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_ColorAccumulation",colorAccumulationBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_DropData",computeDropDataBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_DropRadii",computeDropRadiusBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_DropColors",computeDropColorBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_DropOpacities",computeDropOpacityBuffer);
   densityComputeShader.SetBuffer(rasterizeDropsKernel,"_DropSwapPaths",computeDropSwapPathBuffer);
   densityComputeShader.SetBuffer(resolveDensityKernel,"_Accumulation",densityAccumulationBuffer);
   densityComputeShader.SetBuffer(resolveDensityKernel,"_ColorAccumulation",colorAccumulationBuffer);
   densityComputeShader.SetTexture(resolveDensityKernel,"_DensityOutput",densityRenderTexture);
   densityComputeShader.SetTexture(resolveDensityKernel,"_ColorOutput",densityColorRenderTexture);
   densityComputeShader.SetInt("_TextureWidth",densityTextureWidth);
   densityComputeShader.SetInt("_TextureHeight",densityTextureHeight);
   densityComputeShader.SetInt("_PixelCount",densityComputePixelCount);
   densityComputeShader.SetVector("_ScreenBounds",new Vector4(minimumScreenX,minimumScreenY,
    maximumScreenX-minimumScreenX,maximumScreenY-minimumScreenY));
   densityComputeShader.SetFloat("_XScale",(densityTextureWidth-1)/(maximumScreenX-minimumScreenX));
   densityComputeShader.SetFloat("_YScale",(densityTextureHeight-1)/(maximumScreenY-minimumScreenY));
   densityComputeShader.SetFloat("_DensityContribution",DensityContribution);
   densityComputeShader.SetFloat("_TailSpeedForMaximumLength",TailSpeedForMaximumLength);
  }

  /// <summary>
  /// CPU renderer: resets only last frame's touched pixels, then splats each drop over its bounding
  /// box with falloff 1.2·(1−c)², where c is the squared distance normalised by a contribution
  /// radius of 2.2r. A still drop's pixel at half that radius gets c = 0.25 and density 0.675,
  /// which adds 172 to red. Only the union rectangle of cleared and written pixels is uploaded.
  /// </summary>
  void UpdateGraphics()
  {
    if(!surfaceShaderEnabled) { UpdateIndividualDropGraphics();return; }
    if(useComputeRendering) { UpdateComputeGraphics();return; }
    int minimumUploadX=densityTextureWidth,minimumUploadY=densityTextureHeight;
    int maximumUploadX=-1,maximumUploadY=-1;
    for(int activeIndex=0;activeIndex<activeDensityPixelCount;activeIndex++) {
     int pixelIndex=activeDensityPixelIndices[activeIndex];
     densityPixels[pixelIndex]=new Color32(0,128,128,0);
     densityVelocityFields[pixelIndex]=Vector3.zero;
     densityWeightedColors[pixelIndex]=Vector4.zero;
     densityColorPixels[pixelIndex]=new Color32(41,128,243,255);
     IncludeDensityPixel(pixelIndex,ref minimumUploadX,ref minimumUploadY,
      ref maximumUploadX,ref maximumUploadY);
    }
    activeDensityPixelCount=0;
    float xScale=(densityTextureWidth-1)/(maximumScreenX-minimumScreenX);
    float yScale=(densityTextureHeight-1)/(maximumScreenY-minimumScreenY);
    float inverseXScale=1f/xScale,inverseYScale=1f/yScale;
    for(int drop=0;drop<count;drop++)
    {
     Vector2 position=GetDensitySwapVisualPosition(drop);
     bool isDensitySwapping = densitySwapProgress[drop]>=0f;
     Vector4 swapPath=densitySwapPaths[drop];
     Vector2 swapSource = isDensitySwapping
      ? new Vector2(swapPath.x,swapPath.y):position,swapDelta=position-swapSource;
     float swapDistanceSquared=swapDelta.sqrMagnitude;
     float dropRadius=GetDropRadius(drop),contributionRadius=dropRadius*2.2f;
     float contributionRadiusSquared=contributionRadius*contributionRadius,
      inverseContributionSquared=1f/contributionRadiusSquared;
     Vector2 velocity=velocities[drop];
     float speed=velocity.magnitude;
     bool hasVelocity=speed>0.001f;
     Vector2 velocityDirection=hasVelocity?velocity/speed:Vector2.zero;
     // A moving drop stretches into an ellipse along its velocity: the tail reaches 2.5r at 600
     // units per second, the long radius grows by half the tail, and tailOffset shifts the ellipse
     // centre half a tail behind the drop.
     float tailLength=hasVelocity?dropRadius*2.5f*Mathf.Clamp01(speed/TailSpeedForMaximumLength):0f;
     int centerX=Mathf.RoundToInt((position.x-minimumScreenX)*xScale);
     int centerY=Mathf.RoundToInt((position.y-minimumScreenY)*yScale);
     float ellipseXRadius=(contributionRadius+tailLength)*xScale;
     float ellipseYRadius=(contributionRadius+tailLength)*yScale;
     float ellipseRadius=contributionRadius+tailLength*0.5f;
     float inverseEllipseRadiusSquared=1f/(ellipseRadius*ellipseRadius);
     int minimumX=Mathf.Max(0,Mathf.FloorToInt(centerX-ellipseXRadius));
     int maximumX=Mathf.Min(densityTextureWidth-1,Mathf.CeilToInt(centerX+ellipseXRadius));
     int minimumY=Mathf.Max(0,Mathf.FloorToInt(centerY-ellipseYRadius));
     int maximumY=Mathf.Min(densityTextureHeight-1,Mathf.CeilToInt(centerY+ellipseYRadius));
     if(isDensitySwapping) {
      // Its two endpoints move in opposite directions during the swap. Add
      // the start containment region without banding through a long oval.
      float startCenterX=(swapSource.x-minimumScreenX)*xScale;
      float startCenterY=(swapSource.y-minimumScreenY)*yScale;
      float startXRadius=contributionRadius*xScale,startYRadius=contributionRadius*yScale;
      minimumX=Mathf.Min(minimumX,Mathf.Max(0,Mathf.FloorToInt(startCenterX-startXRadius)));
      maximumX=Mathf.Max(maximumX,Mathf.Min(densityTextureWidth-1,
       Mathf.CeilToInt(startCenterX+startXRadius)));
      minimumY=Mathf.Min(minimumY,Mathf.Max(0,Mathf.FloorToInt(startCenterY-startYRadius)));
      maximumY=Mathf.Max(maximumY,Mathf.Min(densityTextureHeight-1,
       Mathf.CeilToInt(startCenterY+startYRadius)));
     }
     for(int y=minimumY;y<=maximumY;y++)
     {
      float dropYOffset=(y-centerY)*inverseYScale;
      int rowOffset=y*densityTextureWidth;
      for(int x=minimumX;x<=maximumX;x++)
      {
       float dropXOffset=(x-centerX)*inverseXScale;
       float tailOffset=dropXOffset*velocityDirection.x+dropYOffset*velocityDirection.y+
        tailLength*0.5f;
       float sideOffset=-dropXOffset*velocityDirection.y+dropYOffset*velocityDirection.x;
       float containment=hasVelocity
        ?tailOffset*tailOffset*inverseEllipseRadiusSquared+sideOffset*sideOffset*inverseContributionSquared
        :(dropXOffset*dropXOffset+dropYOffset*dropYOffset)*inverseContributionSquared;
       float density=0f;
       if(containment<1f)
       {
        float boundaryDistance=1f-containment;
        density=DensityContribution*boundaryDistance*boundaryDistance;
       }
       // While swapping, a capsule from the swap source to the current visual position is added as
       // well, so the drop stays visible along its whole path.
       if(isDensitySwapping && swapDistanceSquared>0.0001f) {
        Vector2 pixelPosition=position+new Vector2(dropXOffset,dropYOffset);
        float location=Mathf.Clamp01(Vector2.Dot(
         pixelPosition-swapSource,swapDelta)/swapDistanceSquared);
        Vector2 nearest=swapSource+swapDelta*location;
        Vector2 endpointOffset=pixelPosition-nearest;
        float endpointContainment=endpointOffset.sqrMagnitude*inverseContributionSquared;
        if(endpointContainment<1f) {
         float endpointDensity=1f-endpointContainment;
         density=Mathf.Max(density,DensityContribution*endpointDensity*endpointDensity);
        }
       }
       if(density<=0f) continue;
       int pixelIndex=rowOffset+x;
       Vector3 fieldSum=densityVelocityFields[pixelIndex];
       // Summed densities are positive once written, so a zero x marks a pixel touched for the
       // first time this frame.
       if(fieldSum.x<=0f) {
        activeDensityPixelIndices[activeDensityPixelCount++]=pixelIndex;
        IncludeDensityPixel(pixelIndex,ref minimumUploadX,ref minimumUploadY,
         ref maximumUploadX,ref maximumUploadY);
       }
       // Red saturates at 255 where many drops overlap; the unclamped sum is kept in
       // densityVelocityFields for averaging.
       int newRed = Mathf.Min(255,densityPixels[pixelIndex].r+Mathf.RoundToInt(density*255f));
       densityPixels[pixelIndex].r=(byte)newRed;
       fieldSum.x+=density;fieldSum.y+=velocity.x*density;fieldSum.z+=velocity.y*density;
       densityVelocityFields[pixelIndex]=fieldSum;
       Vector4 colorSum=densityWeightedColors[pixelIndex];
       colorSum.x+=dropColors[drop].x*density;
       colorSum.y+=dropColors[drop].y*density;
       colorSum.z+=dropColors[drop].z*density;
       colorSum.w+=density;
       densityWeightedColors[pixelIndex]=colorSum;
      }
     }
    }
    for(int activeIndex=0;activeIndex<activeDensityPixelCount;activeIndex++) {
     int pixelIndex=activeDensityPixelIndices[activeIndex];
     Vector3 field=densityVelocityFields[pixelIndex];
     float inverseDensity=1f/field.x;
     // Average velocity is divided by 800, clamped to ±1 and mapped to 0–255, so 400 units per
     // second becomes 0.5, then 0.75 × 255 = 191.
     float averageX=Mathf.Clamp(field.y*inverseDensity/MaximumEncodedVelocity,-1f,1f);
     float averageY=Mathf.Clamp(field.z*inverseDensity/MaximumEncodedVelocity,-1f,1f);
     densityPixels[pixelIndex].g=(byte)Mathf.RoundToInt((averageX*0.5f+0.5f)*255f);
     densityPixels[pixelIndex].b=(byte)Mathf.RoundToInt((averageY*0.5f+0.5f)*255f);
     densityPixels[pixelIndex].a=255;
     Vector4 colorSum=densityWeightedColors[pixelIndex];
     if(colorSum.w<=0.0001f) continue;
     float invColorWeight=1f/colorSum.w;
     densityColorPixels[pixelIndex]=new Color32(
      (byte)Mathf.RoundToInt(Mathf.Clamp01(colorSum.x*invColorWeight)*255f),
      (byte)Mathf.RoundToInt(Mathf.Clamp01(colorSum.y*invColorWeight)*255f),
      (byte)Mathf.RoundToInt(Mathf.Clamp01(colorSum.z*invColorWeight)*255f),255);
    }
    if(maximumUploadX>=minimumUploadX && maximumUploadY>=minimumUploadY) {
     UploadDensityRegion(minimumUploadX,minimumUploadY,maximumUploadX,maximumUploadY);
     UploadLiquidColorRegion(minimumUploadX,minimumUploadY,maximumUploadX,maximumUploadY);
    }
  }

  /// <summary>
  /// Packs position, velocity, radius, colour and opacity per drop. The colour's w is replaced by
  /// swap progress (1 when idle), and each swapping drop's path is uploaded individually with its
  /// current destination. Dispatch counts are ceil(pixels/256) groups for clearing, one group per
  /// drop for rasterising and 8×8 pixel tiles for resolving.
  /// </summary>
  void UpdateComputeGraphics() {
    for(int drop=0;drop<count;drop++) {
     Vector2 position=positions[drop],velocity=velocities[drop];
     computeDropData[drop]=new Vector4(position.x,position.y,velocity.x,velocity.y);
     computeDropRadii[drop]=GetDropRadius(drop);
     computeDropColors[drop]=dropColors[drop];
     computeDropOpacities[drop]=dropColors[drop].w;
     if(densitySwapProgress[drop]>=0f) {
      computeDropColors[drop].w=densitySwapProgress[drop];
      densitySwapPaths[drop].z=position.x;
      densitySwapPaths[drop].w=position.y;
      computeDropSwapPathBuffer.SetData(densitySwapPaths,drop,drop,1);
     }
     else computeDropColors[drop].w = 1f;
    }
    if(count>0) {
     computeDropDataBuffer.SetData(computeDropData,0,0,count);
     computeDropRadiusBuffer.SetData(computeDropRadii,0,0,count);
     computeDropColorBuffer.SetData(computeDropColors,0,0,count);
     computeDropOpacityBuffer.SetData(computeDropOpacities,0,0,count);
    }
    densityComputeShader.SetInt("_DropCount",count);
    densityComputeShader.Dispatch(clearAccumulationKernel,(densityComputePixelCount+255)/256,1,1);
    if(count>0) densityComputeShader.Dispatch(rasterizeDropsKernel,count,1,1);
    densityComputeShader.Dispatch(resolveDensityKernel,(densityTextureWidth+7)/8,
     (densityTextureHeight+7)/8,1);
  }

  /// <summary>
  /// Smoothstep easing from the swap source to the current position: progress 0.25 gives 0.15625 of
  /// the way and 0.5 gives halfway. Idle drops draw at their position.
  /// </summary>
  Vector2 GetDensitySwapVisualPosition(int drop) {
   Vector2 endpoint=positions[drop];
   float progress=densitySwapProgress[drop];
   if(progress<0f) return endpoint;
   Vector4 path=densitySwapPaths[drop];
   float eased=progress*progress*(3f-2f*progress);
   return Vector2.Lerp(new Vector2(path.x,path.y),endpoint,eased);
  }

  /// <summary>
  /// Grows the dirty rectangle to include the pixel.
  /// </summary>
  void IncludeDensityPixel(int pixelIndex,ref int minimumX,ref int minimumY,ref int maximumX,
   ref int maximumY) {
   int x=pixelIndex%densityTextureWidth,y=pixelIndex/densityTextureWidth;
   minimumX=Mathf.Min(minimumX,x);minimumY=Mathf.Min(minimumY,y);
   maximumX=Mathf.Max(maximumX,x);maximumY=Mathf.Max(maximumY,y);
  }

  /// <summary>
  /// Uploads the whole texture when partial copies are unsupported or the region covers everything.
  /// Otherwise the region's rows go into the staging texture, which is uploaded and then copied on
  /// the GPU into place. A staging buffer already as large as the texture also takes the
  /// full-upload path.
  /// </summary>
  void UploadDensityRegion(int minimumX,int minimumY,int maximumX,int maximumY) {
   int regionWidth=maximumX-minimumX+1,regionHeight=maximumY-minimumY+1;
   int textureArea=densityTextureWidth*densityTextureHeight;
   // Once the changed region covers the whole texture, simply replace the
   // texture and avoid the staging texture and final partial copy.
   if(!supportsPartialTextureCopy || regionWidth*regionHeight>=textureArea) {
    densityTexture.SetPixels32(densityPixels);
    densityTexture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
    return;
   }
   EnsureDensityUploadTexture(regionWidth,regionHeight);
   if(densityUploadPixels.Length>=textureArea) {
    densityTexture.SetPixels32(densityPixels);
    densityTexture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
    return;
   }
   for(int row=0;row<regionHeight;row++)
    Array.Copy(densityPixels,(minimumY+row)*densityTextureWidth+minimumX,
     densityUploadPixels,row*densityUploadTextureWidth,regionWidth);
   densityUploadTexture.SetPixels32(densityUploadPixels);
   densityUploadTexture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
   Graphics.CopyTexture(densityUploadTexture,0,0,0,0,regionWidth,regionHeight,
    densityTexture,0,0,minimumX,minimumY);
  }

  void UploadLiquidColorRegion(int minimumX,int minimumY,int maximumX,int maximumY) =>
   UploadColorTextureRegion(densityColorTexture,densityColorPixels,minimumX,minimumY,maximumX,maximumY);

  /// <summary>
  /// Generic version of the region upload for the colour texture, sharing the staging texture with
  /// the density upload.
  /// </summary>
  void UploadColorTextureRegion(Texture2D texture,Color32[] pixels,int minimumX,int minimumY,
   int maximumX,int maximumY) {
   int regionWidth=maximumX-minimumX+1,regionHeight=maximumY-minimumY+1;
   int textureArea=densityTextureWidth*densityTextureHeight;
   if(!supportsPartialTextureCopy || regionWidth*regionHeight>=textureArea) {
    texture.SetPixels32(pixels);
    texture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
    return;
   }
   EnsureDensityUploadTexture(regionWidth,regionHeight);
   if(densityUploadPixels.Length>=textureArea) {
    texture.SetPixels32(pixels);
    texture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
    return;
   }
   for(int row=0;row<regionHeight;row++)
    Array.Copy(pixels,(minimumY+row)*densityTextureWidth+minimumX,
     densityUploadPixels,row*densityUploadTextureWidth,regionWidth);
   densityUploadTexture.SetPixels32(densityUploadPixels);
   densityUploadTexture.Apply(updateMipmaps:false,makeNoLongerReadable:false);
   Graphics.CopyTexture(densityUploadTexture,0,0,0,0,regionWidth,regionHeight,
    texture,0,0,minimumX,minimumY);
  }

  /// <summary>
  /// The staging texture only grows, per axis, so later regions reuse it. Recreating it destroys
  /// the old one and rebinds the new one on the surface graphic. Its pixel rows use the staging
  /// width as stride.
  /// </summary>
  void EnsureDensityUploadTexture(int width,int height) {
   if(densityUploadTextureWidth>=width && densityUploadTextureHeight>=height) return;
   densityUploadTextureWidth=Mathf.Max(densityUploadTextureWidth,width);
   densityUploadTextureHeight=Mathf.Max(densityUploadTextureHeight,height);
   densityUploadPixels=new Color32[densityUploadTextureWidth*densityUploadTextureHeight];
   if(densityUploadTexture) UnityEngine.Object.Destroy(densityUploadTexture);
   densityUploadTexture=new Texture2D(densityUploadTextureWidth,densityUploadTextureHeight,
    TextureFormat.RGBA32,false,true) {
    name="LiquidDensityUpload",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp
   };
   surfaceGraphic.SetDensityUploadTexture(densityUploadTexture);
  }

  /// <summary>
  /// Hands each graphic its 4096-drop slice, possibly empty, with a drawn radius of 0.88 base
  /// radii.
  /// </summary>
  void UpdateIndividualDropGraphics() {
   Vector2 screenCenter=new Vector2((minimumScreenX+maximumScreenX)*.5f,
    (minimumScreenY+maximumScreenY)*.5f);
   for(int graphicIndex=0;graphicIndex<individualDropGraphics.Count;graphicIndex++) {
    int firstDrop=graphicIndex*DropsPerGraphic;
    int dropCount=Mathf.Clamp(count-firstDrop,0,DropsPerGraphic);
    individualDropGraphics[graphicIndex].SetDrops(positions,dropVolumes,dropColors,densitySwapPaths,densitySwapProgress,firstDrop,
     dropCount,dropRadius*.88f,screenCenter);
   }
  }

  /// <summary>
  /// Xorshift with shifts 13, 17 and 5; the low 24 bits divided by 2^24 give a value in [0, 1).
  /// </summary>
  float NextRandom()
  {
   randomState^=randomState<<13;
   randomState^=randomState>>17;
   randomState^=randomState<<5;
   return (randomState & 0x00FFFFFF)/16777216f;
  }
 }
}
