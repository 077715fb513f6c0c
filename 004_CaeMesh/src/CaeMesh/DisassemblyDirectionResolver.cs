using System;
using System.Collections.Generic;
using CaeGlobals;

namespace CaeMesh {
    /// <summary>
    /// Resolves the motion direction of each cluster contact interface from the
    /// orientation of its contact faces: surface faces provide the normals,
    /// rotary faces provide the shaft axis, and the orientation is settled by the
    /// geometry of the two clusters.
    /// </summary>
    public static class DisassemblyDirectionResolver {
        /// <summary>
        /// Maximum angle (deg) between two normals up to which they may be merged
        /// into one planar candidate.
        /// </summary>
        public static double MergeAngleDeg = 15.0;
        /// <summary>
        /// Maximum angle (deg) between the normal of a rotary face and the shaft
        /// axis up to which the face still belongs to that axis.
        /// </summary>
        public static double MaxAxisDeviationAngleDeg = 30.0;
        /// <summary>
        /// Maximum angle (deg) below which two normals pointing along the same
        /// direction, one towards and the other away from the interface, are taken
        /// as still belonging to one plane (shallow penetration tolerance).
        /// </summary>
        public static double MaxPenetrationAngleDeg = 15.0;
        /// <summary>
        /// Minimum fraction of the competing area that must agree with a planar
        /// winning direction for the direction to be accepted.
        /// </summary>
        public static double MinDirectionConfidence = 0.6;

        private const double _tiny = 1e-12;

        /// <summary>
        /// Resolves the direction of every interface in the graph.
        /// This method is called internally when creating the graph.
        /// </summary>
        public static void Resolve(FeMesh mesh, ExplodedViewCluster[] clusters, ExplodedViewInterface[] interfaces) {
            // pass 1: interfaces that resolve by their own faces
            foreach (ExplodedViewInterface interf in interfaces) {
                // Clusters are looked up by id, which equals the array index.
                Resolve(mesh, clusters[interf.FirstClusterId], clusters[interf.SecondClusterId], interf);
            }
            // pass 2: an interface whose clusters share the shaft of axial mount
            // interfaces inherits the direction of that shaft, so that the axial and the
            // radial contact faces of a fitted bushing or sleeve cannot produce two
            // conflicting directions.
            ApplySharedShaftDirections(clusters, interfaces);
        }

        /// <summary>
        /// Determines the shaft clusters, i.e. the clusters touched by a rotary mounting
        /// interface that pulls along its own axis, and directs the other interfaces of
        /// those clusters along that same shaft.
        /// </summary>
        private static void ApplySharedShaftDirections(ExplodedViewCluster[] clusters, ExplodedViewInterface[] interfaces) {
            // For each cluster, this holds the axial mounts in which it is the mounted, non-shaft
            // side.
            List<ExplodedViewInterface>[] axialMountsByCluster = new List<ExplodedViewInterface>[clusters.Length];
            for (int i = 0; i < clusters.Length; i++) {
                axialMountsByCluster[i] = new List<ExplodedViewInterface>();
            }
            // This pass reads IsAxialMount as set by pass 1, so it must run after every interface
            // has been resolved once.
            foreach (ExplodedViewInterface interf in interfaces) {
                if (interf.IsAxialMount) {
                    // GetOtherClusterId(ShaftClusterId) is the part fitted on the shaft.
                    axialMountsByCluster[interf.GetOtherClusterId(interf.ShaftClusterId)].Add(interf);
                }
            }
            foreach (ExplodedViewInterface interf in interfaces) {
                if (interf.IsAxialMount) {
                    // Axial mounts keep their own direction. Only the other interfaces of the
                    // mounted clusters are redirected.
                    continue;
                }
                ExplodedViewInterface mount = GetSharedShaftInterface(interf, axialMountsByCluster);
                if (mount != null) {
                    // The mount's direction was oriented for the mount's own cluster pair, so it
                    // is oriented again for this pair.
                    Vec3D direction = GetOrientedDirection(new Vec3D(mount.Direction), clusters[interf.FirstClusterId], clusters[interf.SecondClusterId]);
                    // The interface is stored as not axial but carries the mount's shaft id, so
                    // the summary reports it as "planar, along" that shaft.
                    interf.SetDirection(direction, mount.DirectionConfidence, false, mount.ShaftClusterId);
                }
            }
        }

        /// <summary>
        /// Axial mounting interface of one of the clusters of the interface that shares
        /// a shaft with the other cluster.
        /// </summary>
        private static ExplodedViewInterface GetSharedShaftInterface(ExplodedViewInterface contactInterface,
                                                                     List<ExplodedViewInterface>[] axialMountsByCluster) {
            ExplodedViewInterface bestMount = null;
            // Both clusters must be mounted on the same shaft. Of the matching mounts, the first
            // cluster's mount with the largest area wins, and the first one found keeps a tie.
            foreach (ExplodedViewInterface mount1 in axialMountsByCluster[contactInterface.FirstClusterId]) {
                foreach (ExplodedViewInterface mount2 in axialMountsByCluster[contactInterface.SecondClusterId]) {
                    if (mount1.ShaftClusterId == mount2.ShaftClusterId) {
                        if (bestMount == null || mount1.Area > bestMount.Area) {
                            bestMount = mount1;
                        }
                    }
                }
            }
            return bestMount;
        }

        /// <summary>
        /// Resolves the direction of a cluster contact interface from its contact faces,
        /// or leaves it undetermined if no reliable direction is found.
        /// </summary>
        private static void Resolve(FeMesh mesh, ExplodedViewCluster firstCluster, ExplodedViewCluster secondCluster,
                                    ExplodedViewInterface contactInterface) {
            List<ExplodedViewDirectionCandidate> candidates = new List<ExplodedViewDirectionCandidate>();
            double firstClusterSurfaceArea = 0.0;
            double secondClusterSurfaceArea = 0.0;
            // Only convex rotary faces add to these areas. The side with more such area is taken
            // as the shaft below.
            foreach (ExplodedViewFace face in contactInterface.FirstFaces) {
                AddCandidate(mesh, face, firstCluster, secondCluster, candidates, ref firstClusterSurfaceArea);
            }
            foreach (ExplodedViewFace face in contactInterface.SecondFaces) {
                AddCandidate(mesh, face, firstCluster, secondCluster, candidates, ref secondClusterSurfaceArea);
            }
            List<ExplodedViewDirectionCandidate> mergedCandidates = MergeCandidates(candidates);
            // With no usable candidate, the interface keeps no direction.
            if (mergedCandidates.Count == 0) {
                return;
            }
            ExplodedViewDirectionCandidate winner = GetWinner(mergedCandidates);
            if (winner == null) {
                return;
            }
            // confidence test: fraction of the competing area that agrees with the winner.
            // When the winner is an axis, only axial candidates compete.
            // When the winner is planar, all candidates compete.
            double totalArea = 0.0;
            double agreeingArea = 0.0;
            foreach (ExplodedViewDirectionCandidate candidate in mergedCandidates) {
                // When an axis wins, planar faces neither count for nor against it.
                if (winner.IsAxis && !candidate.IsAxis) {
                    continue;
                }
                totalArea += candidate.Weight;
                if (Agrees(candidate, winner.Direction)) {
                    agreeingArea += candidate.Weight;
                }
            }
            // This guards the division when all competing candidates have no area.
            if (totalArea <= _tiny) {
                return;
            }
            double confidence = agreeingArea / totalArea;
            // Axis winners are accepted at any confidence. Planar winners need 0.6, for example 6
            // of 10 area units agreeing.
            if (!winner.IsAxis && confidence < MinDirectionConfidence) {
                return;
            }
            int shaftClusterId = -1;
            // With equal areas, including when neither side has convex rotary faces, no shaft is
            // set (-1).
            if (firstClusterSurfaceArea > secondClusterSurfaceArea) {
                shaftClusterId = firstCluster.Id;
            }
            else if (secondClusterSurfaceArea > firstClusterSurfaceArea) {
                shaftClusterId = secondCluster.Id;
            }
            contactInterface.SetDirection(winner.Direction, confidence, winner.IsAxis, shaftClusterId);
        }

        /// <summary>
        /// Adds the motion candidate of a contact face to the list of candidates.
        /// Normals are provided by surface faces, rotary faces provide the shaft axis,
        /// and spherical faces are not considered.
        /// </summary>
        private static void AddCandidate(FeMesh mesh, ExplodedViewFace face,
                                         ExplodedViewCluster firstCluster, ExplodedViewCluster secondCluster,
                                         List<ExplodedViewDirectionCandidate> candidates,
                                         ref double shaftArea) {
            Vec3D direction = null;
            bool isAxisCandidate = false;
            double radius = 0.0;
            // The stored face type is checked first. Shape recognition runs only for faces that
            // are not stored as planes or spheres.
            GeomFaceType type = GetFaceType(face);
            if (type == GeomFaceType.Sphere) {
                return;
            }
            if (type == GeomFaceType.Plane) {
                direction = new Vec3D(face.Normal);
            }
            else {
                GeomFaceData faceData = FaceTypeRecognition.GetFaceData(face.Part.Visualization, mesh.Nodes, face.FaceId);
                if (faceData != null && faceData.Type == GeomFaceType.Sphere) {
                    return;
                }
                else if (faceData != null && faceData.Type == GeomFaceType.Plane) {
                    direction = new Vec3D(face.Normal);
                }
                else if (faceData != null && faceData.Axis != null) {
                    direction = new Vec3D(faceData.Axis);
                    isAxisCandidate = true;
                    radius = faceData.Radius;
                    // convex rotary faces belong to the shaft
                    if (faceData.Convex) {
                        // Only the convex side of a rotary contact (the shaft, not the bore) adds
                        // to the area.
                        shaftArea += face.Area;
                    }
                }
                else if (face.NormalCoherence >= DisassemblyContactGraph.MinNormalCoherence) {
                    // cells agree with the face normal: safe to use it like planar faces
                    direction = new Vec3D(face.Normal);
                }
            }
            // A zero-length vector cannot be normalized and carries no direction.
            if (direction == null || direction.Len2 <= _tiny) {
                return;
            }
            direction.Normalize();
            // Orienting every candidate by the same cluster pair makes the opposing normals of the
            // two contact faces point the same way, so they can merge.
            Vec3D oriented = GetOrientedDirection(direction, firstCluster, secondCluster);
            candidates.Add(new ExplodedViewDirectionCandidate(oriented, face.Area, isAxisCandidate, radius));
        }

        /// <summary>
        /// A candidate agrees with the winning direction when it is parallel to it.
        /// Axial candidates must stay close to the winner, while planar candidates
        /// may deviate more because they often represent undersized partner faces.
        /// </summary>
        private static bool Agrees(ExplodedViewDirectionCandidate candidate, Vec3D direction) {
            double cos = Vec3D.DotProduct(candidate.Direction, direction);
            if (candidate.IsAxis) {
                // The axial limit is cos(30) ≈ 0.866.
                return cos >= Math.Cos(MaxAxisDeviationAngleDeg * Math.PI / 180.0);
            }
            // accept normals pointing away from the winning direction when the
            // parts also overlap along it: a shallow penetration is still the
            // same motion direction
            return cos >= -Math.Sin(MaxPenetrationAngleDeg * Math.PI / 180.0);
        }

        /// <summary>
        /// Stored geometric type of a face in the editable visualization.
        /// </summary>
        private static GeomFaceType GetFaceType(ExplodedViewFace face) {
            GeomFaceType[] faceTypes = face.Part.Visualization.FaceTypes;
            // A missing type table or a face id past its end is treated as Unknown, which sends
            // the face through shape recognition.
            if (faceTypes != null && face.FaceId < faceTypes.Length) {
                return faceTypes[face.FaceId];
            }
            return GeomFaceType.Unknown;
        }

        /// <summary>
        /// The sense of a normal or of an axis is undefined: this orients it along the
        /// shorter travel of the second cluster to clear the first cluster.
        /// </summary>
        private static Vec3D GetOrientedDirection(Vec3D direction,
                                                  ExplodedViewCluster firstCluster, ExplodedViewCluster secondCluster) {
            // This is how far the second box must move along +direction for its lowest projection
            // to pass the first box's highest.
            double firstToClear = GetTravelToClear(secondCluster.BoundingBox, firstCluster.BoundingBox, direction);
            double secondToClear = GetTravelToClear(secondCluster.BoundingBox, firstCluster.BoundingBox, -1.0 * direction);
            if (secondToClear < firstToClear) {
                // For example, with the first box on [0, 10] along x and the second on [8, 12], +x
                // needs 2 and -x needs 12, so +x is kept.
                return -1.0 * direction;
            }
            if (firstToClear < secondToClear) {
                return direction;
            }
            // equal travel: fall back to the direction from one cluster to the other
            if (Vec3D.DotProduct(new Vec3D(secondCluster.Center) - new Vec3D(firstCluster.Center), direction) < 0) {
                return -1.0 * direction;
            }
            return direction;
        }

        private static double GetTravelToClear(BoundingBox movingBox, BoundingBox staticBox, Vec3D direction) {
            movingBox.GetProjection(direction.Coor, out double movingMin, out _);
            staticBox.GetProjection(direction.Coor, out _, out double staticMax);
            double travel = staticMax - movingMin;
            // Boxes that are already apart along the direction need no travel.
            if (travel < 0) {
                return 0;
            }
            return travel;
        }

        /// <summary>
        /// Merges candidates whose directions are closer than the merge angle,
        /// accumulating their areas. Axial and planar candidates are kept apart.
        /// </summary>
        private static List<ExplodedViewDirectionCandidate> MergeCandidates(List<ExplodedViewDirectionCandidate> candidates) {
            // The merge limit is cos(15) ≈ 0.966.
            double minCos = Math.Cos(MergeAngleDeg * Math.PI / 180.0);
            List<ExplodedViewDirectionCandidate> merged = new List<ExplodedViewDirectionCandidate>();
            foreach (ExplodedViewDirectionCandidate candidate in candidates) {
                bool found = false;
                foreach (ExplodedViewDirectionCandidate existing in merged) {
                    if (existing.IsAxis != candidate.IsAxis) {
                        continue;
                    }
                    // There is no absolute value here, so opposite senses never merge. This relies
                    // on all candidates having been oriented beforehand.
                    if (Vec3D.DotProduct(existing.Direction, candidate.Direction) >= minCos) {
                        // Merging is greedy: the result depends on input order, and a merged
                        // candidate keeps the direction of its first member.
                        existing.Weight = existing.Weight + candidate.Weight;
                        existing.FaceCount = existing.FaceCount + candidate.FaceCount;
                        if (candidate.Radius > existing.Radius) {
                            existing.Radius = candidate.Radius;
                        }
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    // A new object is added so that the weight sums below do not change the input
                    // candidates.
                    merged.Add(new ExplodedViewDirectionCandidate(candidate.Direction, candidate.Weight, candidate.IsAxis, candidate.Radius));
                }
            }
            return merged;
        }

        /// <summary>
        /// Chooses the winning direction. Shaft directions (most faces, then largest
        /// radius) override planar contact directions.
        /// </summary>
        private static ExplodedViewDirectionCandidate GetWinner(List<ExplodedViewDirectionCandidate> candidates) {
            ExplodedViewDirectionCandidate bestAxis = null;
            ExplodedViewDirectionCandidate bestPlanar = null;
            foreach (ExplodedViewDirectionCandidate candidate in candidates) {
                if (candidate.IsAxis) {
                    if (bestAxis == null || IsStrongerAxis(candidate, bestAxis)) {
                        bestAxis = candidate;
                    }
                }
                else if (bestPlanar == null || candidate.Weight > bestPlanar.Weight) {
                    bestPlanar = candidate;
                }
            }
            // Any axis beats any planar candidate, whatever their areas.
            if (bestAxis != null) {
                return bestAxis;
            }
            return bestPlanar;
        }

        private static bool IsStrongerAxis(ExplodedViewDirectionCandidate candidate, ExplodedViewDirectionCandidate bestCandidate) {
            if (candidate.FaceCount != bestCandidate.FaceCount) {
                return candidate.FaceCount > bestCandidate.FaceCount;
            }
            // Radii are compared only when both are known (positive). Otherwise the tie is settled
            // by area, and a full tie keeps the earlier candidate.
            if (candidate.Radius > 0 && bestCandidate.Radius > 0 && candidate.Radius != bestCandidate.Radius) {
                return candidate.Radius > bestCandidate.Radius;
            }
            return candidate.Weight > bestCandidate.Weight;
        }
    }
}
