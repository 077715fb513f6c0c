/*
 * Works out model-space points and directions for split-geometry picks from part metadata and
 * visualization nodes, and draws the preview symbols of splitting tools: plane rectangles,
 * cylinder and cone bands, spheres, tori, extruded edge strips, offset arrows and point markers.
 * GetSplitGeometryMetadataEntity feeds the point and direction getters, the direction getter feeds
 * the extrusion direction, and each draw method builds point, face and line index arrays for
 * DrawSplitGeometryToolSurface and DrawSplitGeometryToolBorder, with arrows going through
 * DrawSplitGeometryOffsetArrows. When _splitToolSymbolRecorder is set, points go to the recorder
 * and arrows are not drawn. In an active exploded view the getters remove the part offset, arrows
 * are shifted by _geometryFeatureSymbolOffset, and two methods check that all involved parts share
 * one offset.
 */
using PrePoMax;
using PrePoMax.Forms;
using CaeMesh;
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using vtkControl;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Geometry Feature Mouse ####################################################################################

        /// <summary>
        /// Resolves a geometry id to its metadata entity. Item id, geometry type and part are set
        /// as out values even when the lookup fails, so the vertex branch of
        /// TryGetSplitGeometryPoint can still use them. The entity is looked up under the kind
        /// "face", "edge" or "vertex" with the id from GetSplitGeometryKernelId. Null is returned
        /// for a missing part, a part without metadata or any other geometry type.
        /// </summary>
        private GeometryMetadataEntity GetSplitGeometryMetadataEntity(int geometryId, out BasePart part,
                                                                       out GeometryType geometryType, out int itemId)
        {
            // The returned array is read as item id, geometry type and part id, in that order, and
            // the other methods here read it the same way.
            int[] ids = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
            itemId = ids[0];
            geometryType = (GeometryType)ids[1];
            part = _model.Geometry.GetPartFromId(ids[2]);
            if (part == null || part.GeometryMetadata == null) return null;

            string kind;
            if (geometryType.IsSurface()) kind = "face";
            else if (geometryType.IsEdge()) kind = "edge";
            else if (geometryType == GeometryType.Vertex) kind = "vertex";
            else return null;

            return part.GeometryMetadata.GetEntity(kind, GetSplitGeometryKernelId(geometryId));
        }

        /// <summary>
        /// Finds one model-space point for a pick, trying sources in a fixed order: vertex node
        /// coordinates; for edges the stored midpoint and then a straight-edge midpoint; a stored
        /// center; and for faces the canonical centroid, used as it is on planes and projected onto
        /// the axis otherwise. Returns false with a null point when no source applies.
        /// </summary>
        private bool TryGetSplitGeometryPoint(int geometryId, out double[] point)
        {
            point = null;

            BasePart part;
            GeometryType geometryType;
            int itemId;
            GeometryMetadataEntity entity = GetSplitGeometryMetadataEntity(geometryId, out part,
                                                                           out geometryType, out itemId);

            double[] canonicalPoint;
            double[] values;

            // Vertices are handled before the entity null check because their coordinates come
            // from visualization nodes, not from metadata.
            if (geometryType == GeometryType.Vertex && part != null && part.Visualization != null)
            {
                int nodeId = part.Visualization.VertexNodeIds[itemId];
                FeNode node = _model.Geometry.Nodes[nodeId];
                point = new double[] { node.X, node.Y, node.Z };

                // Visualization nodes in an active exploded view are shifted with the part.
                if (IsExplodedViewActive())
                {
                    // Subtracting the offset makes the returned point the same whether or not the
                    // exploded view is on.
                    point[0] -= part.Offset[0];
                    point[1] -= part.Offset[1];
                    point[2] -= part.Offset[2];
                }

                return true;
            }

            if (entity == null) return false;

            if (geometryType.IsEdge())
            {
                // Edge metadata must hold exactly three numbers to count as a midpoint; otherwise
                // the straight-edge fallback is tried, and that fallback fails for edges that are
                // not lines.
                if (entity.TryGetNumbers("midpoint", out values) && values.Length == 3)
                {
                    point = new double[] { values[0], values[1], values[2] };
                    return true;
                }

                return TryGetSplitGeometryStraightEdgeMidpoint(geometryId, out point);
            }

            // Reached for faces, and for vertices without visualization data; a stored center
            // takes priority over the centroid logic below.
            if (entity.TryGetNumbers("center", out values) && values.Length == 3)
            {
                point = new double[] { values[0], values[1], values[2] };
                return true;
            }

            if (geometryType.IsSurface())
            {
                // A face without a three-value canonical centroid yields no point at all.
                if (!entity.TryGetCanonicalNumbers("centroid", out canonicalPoint) || canonicalPoint.Length != 3)
                    return false;

                string[] type;
                // Only a single "Plane" type entry takes the centroid unchanged.
                if (entity.TryGetCanonicalText("type", out type) && type.Length == 1 && type[0] == "Plane")
                {
                    point = canonicalPoint;
                    return true;
                }

                // Other faces with a six-value axis get the centroid projected onto that axis
                // line. A zero-length axis direction makes the projection null, and the method
                // then returns false.
                if (entity.TryGetNumbers("axis", out values) && values.Length == 6)
                {
                    point = ProjectPointOntoAxis(canonicalPoint, values);
                    return point != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Midpoint fallback for edges without a stored midpoint. It only applies to edges whose
        /// visualization curve type is Line and whose vertex lookup gives exactly two nodes, and it
        /// averages the coordinates of those two nodes.
        /// </summary>
        private bool TryGetSplitGeometryStraightEdgeMidpoint(int geometryId, out double[] point)
        {
            point = null;

            int[] ids = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
            int itemId = ids[0];
            BasePart part = _model.Geometry.GetPartFromId(ids[2]);
            if (part == null || part.Visualization == null) return false;

            GeomCurveType[] edgeTypes = part.Visualization.EdgeTypes;
            // The bounds check means an item id outside the edge type array returns false instead
            // of throwing.
            if (edgeTypes == null || itemId < 0 || itemId >= edgeTypes.Length) return false;

            if (edgeTypes[itemId] != GeomCurveType.Line)
                return false;

            int[] nodeIds = part.Visualization.GetVertexNodeIdsForEdgeId(itemId);
            if (nodeIds == null || nodeIds.Length != 2)
                return false;

            FeNode firstNode = _model.Geometry.Nodes[nodeIds[0]];
            FeNode secondNode = _model.Geometry.Nodes[nodeIds[1]];

            // Example: nodes (0,0,0) and (4,2,0) give the midpoint (2,1,0).
            point = new double[] { 0.5 * (firstNode.X + secondNode.X),
                                   0.5 * (firstNode.Y + secondNode.Y),
                                   0.5 * (firstNode.Z + secondNode.Z) };

            // Visualization nodes in an active exploded view are shifted with the part.
            if (IsExplodedViewActive())
            {
                point[0] -= part.Offset[0];
                point[1] -= part.Offset[1];
                point[2] -= part.Offset[2];
            }

            return true;
        }

        /// <summary>
        /// The first three axis values are a point on the line and the last three are its
        /// direction. The direction is normalized, so its length does not matter, and t is the
        /// signed distance along it to the foot of the perpendicular. Example: axis (0,0,0, 0,0,2)
        /// and point (1,1,5) give the unit direction (0,0,1), t = 5 and the result (0,0,5). Returns
        /// null for a zero direction.
        /// </summary>
        private static double[] ProjectPointOntoAxis(double[] point, double[] axis)
        {
            double length = Math.Sqrt(axis[3] * axis[3] + axis[4] * axis[4] + axis[5] * axis[5]);
            if (length <= 0) return null;

            double x = axis[3] / length;
            double y = axis[4] / length;
            double z = axis[5] / length;
            double t = (point[0] - axis[0]) * x + (point[1] - axis[1]) * y + (point[2] - axis[2]) * z;

            return new double[] { axis[0] + t * x,
                                  axis[1] + t * y,
                                  axis[2] + t * z };
        }

        /// <summary>
        /// The direction of a pick is the last three values of a six-value axis, not normalized, or
        /// else a three-value extrusion_direction. The axis is used when both are present.
        /// </summary>
        private bool TryGetSplitGeometryDirection(int geometryId, out double[] direction)
        {
            direction = null;

            BasePart part;
            GeometryType geometryType;
            int itemId;
            GeometryMetadataEntity entity = GetSplitGeometryMetadataEntity(geometryId, out part,
                                                                           out geometryType, out itemId);
            if (entity == null) return false;

            double[] values;
            if (entity.TryGetNumbers("axis", out values) && values.Length == 6)
            {
                direction = new double[] { values[3], values[4], values[5] };
                return true;
            }

            if (entity.TryGetNumbers("extrusion_direction", out values) && values.Length == 3)
            {
                direction = new double[] { values[0], values[1], values[2] };
                return true;
            }

            return false;
        }

        /// <summary>
        /// With the Vector direction type, the direction already set is kept. Any other type
        /// recomputes it from the picked direction ids. When no pick is usable, a zero vector is
        /// stored instead of null, so Direction is not null after this call.
        /// </summary>
        private void UpdateSplitGeometryExtrusionDirection(SplitByExtrudedEdges extrudedEdges)
        {
            if (extrudedEdges.DirectionType == SplitExtrusionDirectionTypeEnum.Vector)
                return;

            double[] pickedDirection = GetSplitGeometryPickedDirection(extrudedEdges.DirectionIds);
            extrudedEdges.Direction = pickedDirection ?? new double[3];
        }

        /// <summary>
        /// One pick gives its own direction unchanged, and two picks give the normalized cross
        /// product, the normal of the plane both directions span. Zero picks, more than two picks,
        /// or any failed lookup give null.
        /// </summary>
        private double[] GetSplitGeometryPickedDirection(int[] directionIds)
        {
            if (directionIds == null || directionIds.Length == 0) return null;

            double[] firstDirection;
            if (!TryGetSplitGeometryDirection(directionIds[0], out firstDirection))
                return null;

            if (directionIds.Length == 1)
                return firstDirection;

            if (directionIds.Length != 2)
                return null;

            double[] secondDirection;
            if (!TryGetSplitGeometryDirection(directionIds[1], out secondDirection))
                return null;

            // Example: (1,0,0) then (0,1,0) gives (0,0,1). Swapping the two picks flips the sign.
            double[] cross = new double[]
            {
                firstDirection[1] * secondDirection[2] - firstDirection[2] * secondDirection[1],
                firstDirection[2] * secondDirection[0] - firstDirection[0] * secondDirection[2],
                firstDirection[0] * secondDirection[1] - firstDirection[1] * secondDirection[0]
            };

            double length = Math.Sqrt(cross[0] * cross[0] + cross[1] * cross[1] + cross[2] * cross[2]);
            // Parallel or nearly parallel picks give a cross product of almost zero length, which
            // has no usable direction, so null is returned.
            if (length <= 1e-8) return null;

            return new double[] { cross[0] / length, cross[1] / length, cross[2] / length };
        }

        /// <summary>
        /// Highlights the current selection except for picks that count as on the point.
        /// DrawSplitGeometryPointSymbols draws only the splitter ids that pass that same
        /// IsSplitGeometryPickOnThePoint test, as point markers.
        /// </summary>
        private void HighlightGeometryFeatureSelectionWithoutPoints(GeometryFeature geometryFeature)
        {
            // Clearing first means an empty selection leaves nothing highlighted.
            _form.Clear3DSelection();

            int[] ids = GetSelectionIds(false);
            if (ids.Length == 0) return;

            Dictionary<int, SelectionNodeMouse> pickNodes = GetSplitGeometryPickNodes(geometryFeature.SplitterData);
            List<int> idsToHighlight = new List<int>();

            foreach (var id in ids)
            {
                if (!IsSplitGeometryPickOnThePoint(id, pickNodes, geometryFeature))
                    idsToHighlight.Add(id);
            }

            if (idsToHighlight.Count > 0)
                HighlightItemsByGeometryIds(idsToHighlight.ToArray(), !AreSplitGeometryIdsOnShellPart(idsToHighlight), false, false);
        }

        /// <summary>
        /// Only the part and body selection modes count; in any other mode the result is false,
        /// even for ids on shell parts. One shell part among the ids is enough to return true.
        /// </summary>
        private bool AreSplitGeometryIdsOnShellPart(IEnumerable<int> ids)
        {
            if (_selection.SelectItem != vtkSelectItem.Part && _selection.SelectItem != vtkSelectItem.Body)
                return false;

            foreach (int id in ids)
            {
                BasePart part = _model.Geometry.GetPartFromId(FeMesh.GetPartIdFromGeometryId(id));
                if (part != null && part.PartType == PartType.Shell)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects a point for each splitter id that counts as a pick on the point. When a symbol
        /// recorder is present, the model-space point from TryGetSplitGeometryPoint goes to the
        /// recorder and nothing is drawn. Otherwise TryGetSplitGeometryDisplayPoint supplies the
        /// points, and they are all drawn as one node actor named "splitGeometryPoints".
        /// </summary>
        private void DrawSplitGeometryPointSymbols(GeometryFeature geometryFeature)
        {
            int[] splitterIds = geometryFeature.SplitterIds;
            if (splitterIds == null || splitterIds.Length == 0) return;

            Dictionary<int, SelectionNodeMouse> pickNodes = GetSplitGeometryPickNodes(geometryFeature.SplitterData);
            List<double[]> points = new List<double[]>();

            foreach (var geometryId in splitterIds)
            {
                if (!IsSplitGeometryPickOnThePoint(geometryId, pickNodes, geometryFeature))
                    continue;

                double[] point;
                if (_splitToolSymbolRecorder != null)
                {
                    if (TryGetSplitGeometryPoint(geometryId, out point))
                        points.Add(point);
                }
                else if (TryGetSplitGeometryDisplayPoint(geometryId, out point))
                {
                    points.Add(point);
                }
            }

            // Ids without a point are skipped. When none remain, no actor and no recorder entry is
            // created.
            if (points.Count == 0) return;

            if (_splitToolSymbolRecorder != null)
            {
                _splitToolSymbolRecorder.AddPoints(points.ToArray());
                return;
            }

            DrawNodes("splitGeometryPoints", points.ToArray(), _settings.Pre.PrimaryHighlightColor,
                       vtkRendererLayer.UserGeometry, _settings.Pre.NodeSymbolSize, false, false);
        }

        /// <summary>
        /// Draws a plane as a rectangle covering the extent projected onto the plane, its outline,
        /// and one arrow along the normal at the rectangle center. symbolIndex is appended to the
        /// actor names so that several planes can be shown at once under distinct names.
        /// </summary>
        private void DrawSplitGeometryPlaneSymbol(double[] origin, double[] normal, double[] extent,
                                                   int symbolIndex = 0)
        {
            if (origin == null || normal == null) return;

            double[] first;
            double[] second;
            // first and second come from the normal and serve as the in-plane directions for the
            // corners and the center.
            GetSplitGeometryPlaneDirections(normal, out first, out second);

            double minFirst;
            double maxFirst;
            double minSecond;
            double maxSecond;
            GetSplitGeometryExtentOnPlane(origin, first, second, extent, out minFirst, out maxFirst,
                                           out minSecond, out maxSecond);

            // The corners go around the rectangle: i = 0 is (minFirst, minSecond), 1 is (maxFirst,
            // minSecond), 2 is (maxFirst, maxSecond) and 3 is (minFirst, maxSecond). With this
            // order the face 0-1-2-3 and the four border lines follow the outline without
            // crossing.
            double[][] points = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                double firstValue = i == 0 || i == 3 ? minFirst : maxFirst;
                double secondValue = i == 0 || i == 1 ? minSecond : maxSecond;

                points[i] = new double[]
                {
                    origin[0] + firstValue * first[0] + secondValue * second[0],
                    origin[1] + firstValue * first[1] + secondValue * second[1],
                    origin[2] + firstValue * first[2] + secondValue * second[2]
                };
            }

            DrawSplitGeometryToolSurface("splitGeometryPlane" + symbolIndex, points,
                                          new int[][] { new int[] { 0, 1, 2, 3 } });
            DrawSplitGeometryToolBorder("splitGeometryPlaneBorder" + symbolIndex, points,
                                         new int[][] { new int[] { 0, 1 },
                                                       new int[] { 1, 2 },
                                                       new int[] { 2, 3 },
                                                       new int[] { 3, 0 } });

            // The arrow sits at the rectangle center, which is the origin only when the projected
            // extent is symmetric about it. Example: a first range of -2..6 puts the center 2
            // units along first.
            double firstCenter = 0.5 * (minFirst + maxFirst);
            double secondCenter = 0.5 * (minSecond + maxSecond);
            double[] center = new double[]
            {
                origin[0] + firstCenter * first[0] + secondCenter * second[0],
                origin[1] + firstCenter * first[1] + secondCenter * second[1],
                origin[2] + firstCenter * first[2] + secondCenter * second[2]
            };
            // The normal is passed as given, because DrawSplitGeometryOffsetArrows normalizes it.
            DrawSplitGeometryOffsetArrows("splitGeometryPlaneArrow" + symbolIndex,
                                           new double[][] { center }, new double[][] { normal });
        }

        /// <summary>
        /// Draws one non-pickable arrow actor with an arrow at each point along its direction, and
        /// draws nothing while a symbol recorder is set. A pair is dropped when its point is null
        /// or its direction cannot be normalized. directions is indexed in step with points, so it
        /// needs at least as many entries.
        /// </summary>
        private void DrawSplitGeometryOffsetArrows(string name, double[][] points, double[][] directions)
        {
            if (_splitToolSymbolRecorder != null) return;

            List<double[]> validPoints = new List<double[]>();
            List<double[]> validDirections = new List<double[]>();

            for (int i = 0; i < points.Length; i++)
            {
                double[] normalized = NormalizeSplitGeometryDirection(directions[i]);
                if (points[i] == null || normalized == null)
                    continue;

                validPoints.Add(points[i]);
                validDirections.Add(normalized);
            }

            if (validPoints.Count == 0) return;

            vtkMaxActorData data = new vtkMaxActorData();
            data.Name = name;
            data.Color = _settings.Pre.SplitToolSymbolColor;
            data.Layer = vtkRendererLayer.UserGeometry;
            data.KeepOwnColor = true;
            data.Pickable = false;
            // Only the points are shifted by GetSplitGeometrySymbolCoor; the directions are stored
            // as normalized.
            data.Geometry.Nodes.Coor = GetSplitGeometrySymbolCoor(validPoints.ToArray());
            data.Geometry.Nodes.Normals = validDirections.ToArray();
            ApplyLighting(data);

            _form.AddOrientedArrowsActor(data, _settings.Pre.SymbolSize, false, 1);
            RememberGeometryFeatureSymbolActor(data);
        }

        /// <summary>
        /// Places four arrows around the axis at the given axial distance and radius, at 0, 90, 180
        /// and 270 degrees, each pointing radially outward. Example: at i = 1 the angle is pi/2, so
        /// the point is center + distance * axis + radius * second and its direction is second.
        /// </summary>
        private void DrawSplitGeometryRadialOffsetArrows(string name, double[] center, double[] axis,
                                                          double[] first, double[] second,
                                                          double distance, double radius)
        {
            double[][] points = new double[4][];
            double[][] directions = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                double angle = 2.0 * Math.PI * i / 4;
                points[i] = GetSplitGeometryRevolvedPoint(center, axis, first, second,
                                                           distance, radius, angle);
                directions[i] = new double[]
                {
                    Math.Cos(angle) * first[0] + Math.Sin(angle) * second[0],
                    Math.Cos(angle) * first[1] + Math.Sin(angle) * second[1],
                    Math.Cos(angle) * first[2] + Math.Sin(angle) * second[2]
                };
            }

            DrawSplitGeometryOffsetArrows(name, points, directions);
        }

        /// <summary>
        /// Draws a symbol only for the splitters that IsExtended reports as extended, each with its
        /// own face type and the shared offset. The loop index, not a running count, becomes
        /// symbolIndex, so each actor name stays tied to its splitter's position.
        /// </summary>
        private void DrawSplitGeometryExtendedFaceSymbol(SplitByExtendedFace extendedFace, double[] extent)
        {
            if (extendedFace.SplitterIds == null) return;

            for (int i = 0; i < extendedFace.SplitterIds.Length; i++)
            {
                if (!extendedFace.IsExtended(i)) continue;

                DrawSplitGeometryExtendedSurfaceSymbol(extendedFace.SplitterIds[i], extendedFace.FaceTypes[i],
                                                        extendedFace.Offset, extent, i);
            }
        }

        /// <summary>
        /// Builds the extended surface from the face metadata. The six-value axis gives the center
        /// and direction, and the face type decides which further values are read. The offset moves
        /// each surface along its normal. A missing value, or an offset that makes the shape
        /// degenerate, means nothing is drawn.
        /// </summary>
        private void DrawSplitGeometryExtendedSurfaceSymbol(int geometryId, GeomFaceType faceType,
                                                             double offset, double[] extent, int symbolIndex)
        {
            BasePart part;
            GeometryType geometryType;
            int itemId;
            GeometryMetadataEntity entity = GetSplitGeometryMetadataEntity(geometryId, out part,
                                                                           out geometryType, out itemId);
            if (entity == null) return;

            double[] values;
            if (!entity.TryGetNumbers("axis", out values) || values.Length != 6) return;

            double[] center = new double[] { values[0], values[1], values[2] };
            double[] direction = new double[] { values[3], values[4], values[5] };

            if (faceType == GeomFaceType.Plane)
            {
                // Example: offset 2 with direction (0,0,5) moves the center by (0,0,2), because
                // the direction is normalized first.
                if (offset != 0)
                {
                    // Offset the center point too.
                    double[] normal = NormalizeSplitGeometryDirection(direction);
                    if (normal == null) return;

                    center = new double[] { center[0] + offset * normal[0],
                                            center[1] + offset * normal[1],
                                            center[2] + offset * normal[2] };
                }

                DrawSplitGeometryPlaneSymbol(center, direction, extent, symbolIndex);
                return;
            }

            if (faceType == GeomFaceType.Cylinder)
            {
                if (!entity.TryGetNumbers("radius", out values) || values.Length != 1) return;

                // The cylinder radius grows by the offset. A negative offset at least as large as
                // the radius leaves no surface, so nothing is drawn.
                double radius = values[0] + offset;
                if (radius <= 0) return;

                DrawSplitGeometryTubeSymbol(center, direction, extent, radius, 0, symbolIndex);
                return;
            }

            if (faceType == GeomFaceType.Cone)
            {
                if (!entity.TryGetNumbers("reference_radius", out values) || values.Length != 1) return;
                double referenceRadius = values[0];
                if (!entity.TryGetNumbers("semi_angle_rad", out values) || values.Length != 1) return;

                // Moving a conical surface by the offset along its normal changes its radius at a
                // fixed axial position by offset / cos(semi-angle). Example: a semi-angle of pi/4
                // and offset 1 add about 1.414 to the reference radius and give a slope of
                // tan(pi/4) = 1.
                double cos = Math.Cos(values[0]);
                if (Math.Abs(cos) <= 0) return;

                referenceRadius += offset / cos;
                // A reference radius of exactly zero is still drawn; DrawSplitGeometryTubeSymbol
                // clips the band where the cone radius passes zero.
                if (referenceRadius < 0) return;
                DrawSplitGeometryTubeSymbol(center, direction, extent, referenceRadius,
                                             Math.Tan(values[0]), symbolIndex);
                return;
            }

            if (faceType == GeomFaceType.Sphere)
            {
                if (!entity.TryGetNumbers("radius", out values) || values.Length != 1) return;

                double radius = values[0] + offset;
                if (radius <= 0) return;

                DrawSplitGeometrySphereSymbol(center, direction, radius, symbolIndex);
                return;
            }

            if (faceType == GeomFaceType.Torus)
            {
                if (!entity.TryGetNumbers("major_radius", out values) || values.Length != 1) return;
                double majorRadius = values[0];
                if (!entity.TryGetNumbers("minor_radius", out values) || values.Length != 1) return;

                double minorRadius = values[0] + offset;
                // The minor radius must stay above zero and below the major radius, so the offset
                // tube neither vanishes nor reaches the axis.
                if (minorRadius <= 0 || minorRadius >= majorRadius) return;

                DrawSplitGeometryTorusSymbol(center, direction, majorRadius, minorRadius, symbolIndex);
            }
        }

        /// <summary>
        /// Draws a cylinder (slope 0) or a cone as a band of 36 quads between two rings, cut to the
        /// axis range of the extent. The radius at axial position t is referenceRadius + t * slope,
        /// where t is measured from origin along the unit axis.
        /// </summary>
        private void DrawSplitGeometryTubeSymbol(double[] origin, double[] direction, double[] extent,
                                                  double referenceRadius, double slope, int symbolIndex = 0)
        {
            double[] axis = NormalizeSplitGeometryDirection(direction);
            if (axis == null) return;

            double minT;
            double maxT;
            GetSplitGeometryAxisRange(origin, axis, extent, out minT, out maxT);

            // Example: referenceRadius 2, slope 0.5 and range -10..10 give radii -3 and 7; the
            // block below then moves minT to tZero = -4, where the radius is 0.
            double minRadius = referenceRadius + minT * slope;
            double maxRadius = referenceRadius + maxT * slope;

            // A cone can shrink to zero radius. Do not draw the surface outside it.
            if (slope != 0)
            {
                double tZero = -referenceRadius / slope;
                if (minRadius < 0)
                {
                    minT = tZero;
                    minRadius = 0;
                }
                if (maxRadius < 0)
                {
                    maxT = tZero;
                    maxRadius = 0;
                }
            }

            // Nothing is drawn when clipping leaves an empty range or zero radius at both ends.
            if (maxT <= minT || (minRadius <= 0 && maxRadius <= 0)) return;

            double[] first;
            double[] second;
            GetSplitGeometryPlaneDirections(axis, out first, out second);

            int divisions = 36;
            // Point index sideIndex * divisions + i: the first 36 points are the ring at minT and
            // the next 36 are the ring at maxT.
            double[][] points = new double[2 * divisions][];
            for (int sideIndex = 0; sideIndex < 2; sideIndex++)
            {
                double distance = sideIndex == 0 ? minT : maxT;
                double radius = sideIndex == 0 ? minRadius : maxRadius;
                for (int i = 0; i < divisions; i++)
                {
                    double angle = 2.0 * Math.PI * i / divisions;
                    points[sideIndex * divisions + i] = GetSplitGeometryRevolvedPoint(origin, axis,
                                                                                       first, second,
                                                                                       distance, radius, angle);
                }
            }

            int[][] faces = new int[divisions][];
            int[][] borderLines = new int[2 * divisions][];
            for (int i = 0; i < divisions; i++)
            {
                // next wraps 35 back to 0 to close each ring. Each face joins two neighbours on
                // the first ring to the same two on the second ring, and the border lines are the
                // two rings only.
                int next = (i + 1) % divisions;
                faces[i] = new int[] { i, next, divisions + next, divisions + i };
                borderLines[i] = new int[] { i, next };
                borderLines[divisions + i] = new int[] { divisions + i, divisions + next };
            }

            DrawSplitGeometryToolSurface("splitGeometryTube" + symbolIndex, points, faces);
            DrawSplitGeometryToolBorder("splitGeometryTubeBorder" + symbolIndex, points, borderLines);

            // The arrows go at the middle of the clipped range, using the radius there. A cone
            // whose middle falls at or past its apex gets no arrows.
            double centerT = 0.5 * (minT + maxT);
            double centerRadius = referenceRadius + centerT * slope;
            if (centerRadius > 0)
                DrawSplitGeometryRadialOffsetArrows("splitGeometryTubeArrow" + symbolIndex, origin,
                                                     axis, first, second, centerT, centerRadius);
        }

        /// <summary>
        /// Builds the sphere from 19 latitude rings of 36 points each, running from latitude 0 to
        /// latitude pi along the axis. The ring at each pole has zero radius, so its 36 points
        /// coincide and the quads next to it collapse into triangles.
        /// </summary>
        private void DrawSplitGeometrySphereSymbol(double[] center, double[] direction, double radius,
                                                    int symbolIndex = 0)
        {
            double[] axis = NormalizeSplitGeometryDirection(direction);
            if (axis == null || radius <= 0) return;

            double[] first;
            double[] second;
            GetSplitGeometryPlaneDirections(axis, out first, out second);

            int longitudeDivisions = 36;
            int latitudeDivisions = 18;
            // (18 + 1) * 36 = 684 points; point latitudeIndex * 36 + i lies on ring latitudeIndex.
            double[][] points = new double[(latitudeDivisions + 1) * longitudeDivisions][];
            for (int latitudeIndex = 0; latitudeIndex <= latitudeDivisions; latitudeIndex++)
            {
                double latitude = Math.PI * latitudeIndex / latitudeDivisions;
                double distance = radius * Math.Cos(latitude);
                double circleRadius = radius * Math.Sin(latitude);

                for (int i = 0; i < longitudeDivisions; i++)
                {
                    double longitude = 2.0 * Math.PI * i / longitudeDivisions;
                    points[latitudeIndex * longitudeDivisions + i] =
                        GetSplitGeometryRevolvedPoint(center, axis, first, second, distance, circleRadius, longitude);
                }
            }

            // 18 * 36 quads join ring latitudeIndex to ring latitudeIndex + 1, wrapping in
            // longitude.
            int[][] faces = new int[latitudeDivisions * longitudeDivisions][];
            for (int latitudeIndex = 0; latitudeIndex < latitudeDivisions; latitudeIndex++)
            {
                for (int longitudeIndex = 0; longitudeIndex < longitudeDivisions; longitudeIndex++)
                {
                    int nextLongitude = (longitudeIndex + 1) % longitudeDivisions;
                    faces[latitudeIndex * longitudeDivisions + longitudeIndex] =
                        new int[] { latitudeIndex * longitudeDivisions + longitudeIndex,
                                    latitudeIndex * longitudeDivisions + nextLongitude,
                                    (latitudeIndex + 1) * longitudeDivisions + nextLongitude,
                                    (latitudeIndex + 1) * longitudeDivisions + longitudeIndex };
                }
            }

            // Parallel circle in the middle.
            int meridianStart = (latitudeDivisions / 2) * longitudeDivisions;
            // With 18 latitude divisions, ring 9 lies at latitude pi/2, the equator, and its
            // points start at index 324.
            int[][] borderLines = new int[longitudeDivisions][];
            for (int i = 0; i < longitudeDivisions; i++)
                borderLines[i] = new int[] { meridianStart + i,
                                              meridianStart + (i + 1) % longitudeDivisions };

            DrawSplitGeometryToolSurface("splitGeometrySphere" + symbolIndex, points, faces);
            DrawSplitGeometryToolBorder("splitGeometrySphereBorder" + symbolIndex, points, borderLines);
            // The arrows sit on the equator (axial distance 0) at the sphere radius and point
            // outward.
            DrawSplitGeometryRadialOffsetArrows("splitGeometrySphereArrow" + symbolIndex,
                                                 center, axis, first, second, 0, radius);
        }

        /// <summary>
        /// Builds the torus from 20 rings around the tube cross-section, each a circle of 48 points
        /// around the axis. For ring angle a the circle lies at axial height minorRadius * sin(a)
        /// with radius majorRadius + minorRadius * cos(a). The local named distance is passed as
        /// the radius argument of GetSplitGeometryRevolvedPoint, and tubeRadius as its axial
        /// distance.
        /// </summary>
        private void DrawSplitGeometryTorusSymbol(double[] center, double[] direction,
                                                   double majorRadius, double minorRadius,
                                                   int symbolIndex = 0)
        {
            double[] axis = NormalizeSplitGeometryDirection(direction);
            if (axis == null || majorRadius <= 0 || minorRadius <= 0) return;

            double[] first;
            double[] second;
            GetSplitGeometryPlaneDirections(axis, out first, out second);

            int tubeDivisions = 48;
            int ringDivisions = 20;
            double[][] points = new double[ringDivisions * tubeDivisions][];
            for (int ringIndex = 0; ringIndex < ringDivisions; ringIndex++)
            {
                double ringAngle = 2.0 * Math.PI * ringIndex / ringDivisions;
                double distance = majorRadius + minorRadius * Math.Cos(ringAngle);
                double tubeRadius = minorRadius * Math.Sin(ringAngle);

                for (int i = 0; i < tubeDivisions; i++)
                {
                    double tubeAngle = 2.0 * Math.PI * i / tubeDivisions;
                    points[ringIndex * tubeDivisions + i] =
                        GetSplitGeometryRevolvedPoint(center, axis, first, second, tubeRadius, distance, tubeAngle);
                }
            }

            // Both the ring index and the tube index wrap, so the surface closes in both
            // directions: 20 * 48 = 960 quads.
            int[][] faces = new int[ringDivisions * tubeDivisions][];
            for (int ringIndex = 0; ringIndex < ringDivisions; ringIndex++)
            {
                int nextRing = (ringIndex + 1) % ringDivisions;
                for (int i = 0; i < tubeDivisions; i++)
                {
                    int nextTube = (i + 1) % tubeDivisions;
                    faces[ringIndex * tubeDivisions + i] =
                        new int[] { ringIndex * tubeDivisions + i,
                                    ringIndex * tubeDivisions + nextTube,
                                    nextRing * tubeDivisions + nextTube,
                                    nextRing * tubeDivisions + i };
                }
            }

            // The outer circle on the center plane.
            int[][] borderLines = new int[tubeDivisions][];
            // Ring 0 has angle 0, so points 0 to 47 form the outer circle of radius majorRadius +
            // minorRadius in the center plane.
            for (int i = 0; i < tubeDivisions; i++)
                borderLines[i] = new int[] { i, (i + 1) % tubeDivisions };

            DrawSplitGeometryToolSurface("splitGeometryTorus" + symbolIndex, points, faces);
            DrawSplitGeometryToolBorder("splitGeometryTorusBorder" + symbolIndex, points, borderLines);
            // The arrows sit on that outer circle and point away from the axis.
            DrawSplitGeometryRadialOffsetArrows("splitGeometryTorusArrow" + symbolIndex,
                                                 center, axis, first, second, 0, majorRadius + minorRadius);
        }

        /// <summary>
        /// Returns the point that is distance along axis from origin, then radius along cos(angle)
        /// * first + sin(angle) * second. The points lie on a circle around the axis when first and
        /// second are perpendicular unit vectors; this is not checked here.
        /// </summary>
        private static double[] GetSplitGeometryRevolvedPoint(double[] origin, double[] axis,
                                                               double[] first, double[] second,
                                                               double distance, double radius, double angle)
        {
            double ox = radius * Math.Cos(angle);
            double oy = radius * Math.Sin(angle);

            return new double[] { origin[0] + distance * axis[0] + ox * first[0] + oy * second[0],
                                  origin[1] + distance * axis[1] + ox * first[1] + oy * second[1],
                                  origin[2] + distance * axis[2] + ox * first[2] + oy * second[2] };
        }

        /// <summary>
        /// Projects the eight corners of the extent box onto the axis and returns the smallest and
        /// largest signed distances, each widened by 3% of their span. extent is read as min/max
        /// pairs for x, then y, then z, and bits 0, 1 and 2 of i pick the value from each pair.
        /// Example: projections from 0 to 10 become -0.3 to 10.3.
        /// </summary>
        private static void GetSplitGeometryAxisRange(double[] origin, double[] axis, double[] extent,
                                                       out double tMin, out double tMax)
        {
            tMin = double.MaxValue;
            tMax = double.MinValue;

            for (int i = 0; i < 8; i++)
            {
                double px = extent[i & 1] - origin[0];
                double py = extent[2 + ((i >> 1) & 1)] - origin[1];
                double pz = extent[4 + ((i >> 2) & 1)] - origin[2];
                double t = px * axis[0] + py * axis[1] + pz * axis[2];

                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
            }

            double margin = 0.03 * (tMax - tMin);
            tMin -= margin;
            tMax += margin;
        }

        /// <summary>
        /// Returns a new unit vector. It returns null for a null array, an array that does not hold
        /// exactly three values, or a zero vector, and callers treat null as a reason to skip
        /// drawing.
        /// </summary>
        private static double[] NormalizeSplitGeometryDirection(double[] direction)
        {
            if (direction == null || direction.Length != 3)
                return null;

            double length = Math.Sqrt(direction[0] * direction[0] +
                                      direction[1] * direction[1] +
                                      direction[2] * direction[2]);
            if (length <= 0) return null;

            return new double[] { direction[0] / length, direction[1] / length, direction[2] / length };
        }

        /// <summary>
        /// Draws each splitter edge extruded as a strip of quads. Each edge point is moved by first
        /// to form one row and by first plus second to form the other, with both vectors coming
        /// from GetSplitGeometryExtrusion. All the edges go into one surface actor and one border
        /// actor.
        /// </summary>
        private void DrawSplitGeometryExtrusionSymbol(SplitByExtrudedEdges extrudedEdges, double[] extent)
        {
            if (extrudedEdges.SplitterIds == null || extrudedEdges.SplitterIds.Length == 0) return;

            double[] extrusionDirection = extrudedEdges.GetExtrusionDirection();
            if (extrusionDirection == null) return;

            double[] first;
            double[] second;
            GetSplitGeometryExtrusion(extrudedEdges, extent, out first, out second);

            List<double[]> quadPoints = new List<double[]>();
            List<int[]> quads = new List<int[]>();
            List<int[]> borderLinePoints = new List<int[]>();

            foreach (var geometryId in extrudedEdges.SplitterIds)
            {
                double[][] edgePoints = GetSplitGeometryEdgeCoor(geometryId);
                if (edgePoints == null || edgePoints.Length < 2) continue;

                // offset is where this edge's points start in the shared list, so the indices of
                // different edges do not collide.
                int offset = quadPoints.Count;
                foreach (var point in edgePoints)
                    quadPoints.Add(new double[] { point[0] + first[0], point[1] + first[1], point[2] + first[2] });
                foreach (var point in edgePoints)
                    quadPoints.Add(new double[] { point[0] + first[0] + second[0],
                                                  point[1] + first[1] + second[1],
                                                  point[2] + first[2] + second[2] });

                int pointCount = edgePoints.Length;
                // Example: with 3 edge points and offset 0, the rows are 0-1-2 and 3-4-5, the
                // quads are 0-1-4-3 and 1-2-5-4, and the end lines are 0-3 and 2-5.
                for (int i = 0; i < pointCount - 1; i++)
                    quads.Add(new int[] { offset + i, offset + i + 1, offset + pointCount + i + 1, offset + pointCount + i });

                // The two end lines of the extruded surface.
                borderLinePoints.Add(new int[] { offset, offset + pointCount });
                borderLinePoints.Add(new int[] { offset + pointCount - 1, offset + 2 * pointCount - 1 });
                for (int i = 0; i < pointCount - 1; i++)
                {
                    borderLinePoints.Add(new int[] { offset + i, offset + i + 1 });
                    borderLinePoints.Add(new int[] { offset + pointCount + i, offset + pointCount + i + 1 });
                }
            }

            // Non-edge ids and edges with fewer than two nodes add nothing. When no quads were
            // added, no actor is made.
            if (quads.Count == 0) return;

            DrawSplitGeometryToolSurface("splitGeometryExtrusion", quadPoints.ToArray(), quads.ToArray());
            DrawSplitGeometryToolBorder("splitGeometryExtrusionBorder", quadPoints.ToArray(),
                                         borderLinePoints.ToArray());
        }

        /// <summary>
        /// Returns edge node coordinates in the order GetOrderedNodeIdsForEdgeId gives, so
        /// consecutive points follow the edge. Returns null for non-edge ids, missing parts or
        /// visualization, and edges with fewer than two nodes.
        /// </summary>
        private double[][] GetSplitGeometryEdgeCoor(int geometryId)
        {
            int[] ids = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
            if (!((GeometryType)ids[1]).IsEdge()) return null;

            BasePart part = _model.Geometry.GetPartFromId(ids[2]);
            if (part == null || part.Visualization == null) return null;

            int[] nodeIds = part.Visualization.GetOrderedNodeIdsForEdgeId(ids[0]);
            if (nodeIds == null || nodeIds.Length < 2) return null;

            double[][] points = new double[nodeIds.Length][];
            for (int i = 0; i < nodeIds.Length; i++)
            {
                FeNode node = _model.Geometry.Nodes[nodeIds[i]];
                points[i] = new double[] { node.X, node.Y, node.Z };

                // Visualization nodes in an active exploded view are shifted with the part.
                if (IsExplodedViewActive())
                {
                    points[i][0] -= part.Offset[0];
                    points[i][1] -= part.Offset[1];
                    points[i][2] -= part.Offset[2];
                }
            }

            return points;
        }

        #region Symbol coordinates and offset #############################################################################

        /// <summary>
        /// Adds _geometryFeatureSymbolOffset to each point. The same array comes back when the
        /// offset is null or zero or the input is null; otherwise new arrays are built and the
        /// input is left unchanged. Example: point (1,2,3) with offset (10,0,0) becomes (11,2,3).
        /// </summary>
        private double[][] GetSplitGeometrySymbolCoor(double[][] nodeCoor)
        {
            double[] offset = _geometryFeatureSymbolOffset;
            if (offset == null || nodeCoor == null) return nodeCoor;
            if (offset[0] == 0 && offset[1] == 0 && offset[2] == 0) return nodeCoor;

            double[][] coor = new double[nodeCoor.Length][];
            for (int i = 0; i < nodeCoor.Length; i++)
                coor[i] = new double[] { nodeCoor[i][0] + offset[0],
                                         nodeCoor[i][1] + offset[1],
                                         nodeCoor[i][2] + offset[2] };
            return coor;
        }

        /// <summary>
        /// Finds the single exploded-view offset shared by every part the feature touches: picked
        /// parts, splitter parts and, for an extrusion, direction parts. Returns true with a null
        /// offset when there is no feature, the exploded view is off, or no part has an offset.
        /// Returns false with a null offset when two parts differ.
        /// </summary>
        private bool TryGetSplitGeometryFeatureOffset(GeometryFeature geometryFeature, out double[] offset)
        {
            offset = null;
            if (geometryFeature == null || !IsExplodedViewActive()) return true;

            List<string> partNames = new List<string>(GetSplitGeometryPickedPartNames(geometryFeature));
            AddSplitGeometryPartNames(geometryFeature.SplitterIds, partNames);
            SplitByExtrudedEdges extrudedEdges = geometryFeature as SplitByExtrudedEdges;
            if (extrudedEdges != null)
                AddSplitGeometryPartNames(extrudedEdges.DirectionIds, partNames);

            // Picks on different parts have different offsets and cannot hold one symbol.
            foreach (string partName in partNames)
            {
                BasePart part;
                // Names missing from the part dictionary and parts without an offset are skipped
                // rather than counted as mismatches.
                if (!_model.Geometry.Parts.TryGetValue(partName, out part))
                    continue;
                if (part.Offset == null)
                    continue;

                // The first offset found becomes the reference, and each later one must equal it
                // exactly in all three components.
                if (offset == null)
                    offset = part.Offset;
                else if (part.Offset[0] != offset[0] || part.Offset[1] != offset[1] || part.Offset[2] != offset[2])
                {
                    offset = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks whether the new ids lie on a part whose exploded offset differs from the parts
        /// the feature already uses. On a mismatch it writes the part name to the output, removes
        /// the last selection node and returns true. It returns false and leaves the selection
        /// unchanged when the view is not exploded, no ids are given, or all offsets agree.
        /// </summary>
        public bool DropSplitGeometryPickAtOtherOffset(GeometryFeature geometryFeature, int[] ids,
                                                        bool idsArePartIds,
                                                        FeatureSelectionTargetEnum selectionTarget)
        {
            if (geometryFeature == null || ids == null || ids.Length == 0) return false;
            if (!IsExplodedViewActive()) return false;

            // idsArePartIds: the ids are part ids, not geometry ids.
            // The check covers the part that is selected or being selected for this operation,
            // as well as those recorded by the mouse.
            List<string> partNames = new List<string>();
            // The list named by selectionTarget is left out, so only the other lists supply the
            // reference offset.
            if (selectionTarget != FeatureSelectionTargetEnum.Point)
                partNames.AddRange(GetSplitGeometryPickedPartNames(geometryFeature));
            if (selectionTarget != FeatureSelectionTargetEnum.Splitter)
                AddSplitGeometryPartNames(geometryFeature.SplitterIds, partNames);
            SplitByExtrudedEdges extrudedEdges;
            if (selectionTarget != FeatureSelectionTargetEnum.Direction)
            {
                extrudedEdges = geometryFeature as SplitByExtrudedEdges;
                if (extrudedEdges != null)
                    AddSplitGeometryPartNames(extrudedEdges.DirectionIds, partNames);
            }

            // The first existing part with an offset gives the reference. If none has one, the
            // first new part with an offset becomes the reference below, and the remaining new
            // parts are compared with it.
            double[] reference = null;
            foreach (string partName in partNames)
            {
                BasePart part;
                if (_model.Geometry.Parts.TryGetValue(partName, out part) && part.Offset != null)
                {
                    reference = part.Offset;
                    break;
                }
            }

            List<string> newPartNames = new List<string>();
            foreach (var id in ids)
            {
                BasePart part = idsArePartIds ? _model.Geometry.GetPartFromId(id)
                                              : _model.Geometry.GetPartFromId(FeMesh.GetItemTypePartIdsFromGeometryId(id)[2]);
                if (part == null)
                    continue;

                // A compound part is checked through its sub parts, each looked up by name.
                CompoundGeometryPart compoundPart = part as CompoundGeometryPart;
                if (compoundPart != null)
                    newPartNames.AddRange(compoundPart.SubPartNames);
                else
                    newPartNames.Add(part.Name);
            }

            string offsetPartName = null;
            foreach (string partName in newPartNames)
            {
                BasePart part;
                if (!_model.Geometry.Parts.TryGetValue(partName, out part)) continue;
                if (part.Offset == null) continue;

                // Only the first mismatching part is named in the message.
                if (reference == null)
                    reference = part.Offset;
                else if (part.Offset[0] != reference[0] || part.Offset[1] != reference[1] || part.Offset[2] != reference[2])
                {
                    offsetPartName = part.Name;
                    break;
                }
            }

            if (offsetPartName == null) return false;

            _form.WriteDataToOutput("Split: the part " + offsetPartName +
                                    " was not taken, because the exploded view holds it away from the parts this operation already stands on, and one" +
                                    " splitting tool cannot cut them both where it is drawn.");
            // The selection node is removed after the message is written, and true then tells the
            // caller the pick was dropped.
            RemoveLastSelectionNode();
            return true;
        }

        #endregion ########################################################################################################

        #endregion #########################################################################################################
    }
}
