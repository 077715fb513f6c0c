/*
 * Writes the CalculiX keywords for the model items: reference points, amplitudes, initial
 * conditions, constraints, surface interactions and contact pairs. Reference point node ids are
 * resolved first; rigid bodies and couplings look them up, and every new node is numbered past
 * them. Spring, compression-only and joint constraints create extra nodes and elements. These
 * share the maxElementId and maxNodeId counters, so ids stay unique across constraints. Their
 * geometry comes from GetFaceNormals, which GetNodeNormals reduces to area-weighted unit normals
 * and area shares per node.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FileInOut.Output.Calculix
{
    public static partial class CalculixFileWriter
    {
        #region Model items

        /// <summary>
        /// The amplitudes, initial conditions, constraints, surface interactions and contact pairs of the model.
        /// </summary>
        private static void AddModelItemKeywords(List<CalculixKeyword> keywords, FeModel model, int maxElementId)
        {
            // Must run before the constraints: GetConstraint looks up these ids, and maxNodeId
            // below starts past them.
            Dictionary<string, int[]> referencePointNodeIds = GetReferencePointNodeIds(model);
            CalTitle referencePoints = new CalTitle("Reference points");
            foreach (FeReferencePoint referencePoint in model.Mesh?.ReferencePoints.Values ?? Enumerable.Empty<FeReferencePoint>())
            {
                // Every reference point has an entry, because GetReferencePointNodeIds builds the
                // dictionary from the same collection.
                int[] nodeIds = referencePointNodeIds[referencePoint.Name];
                string coor = ", " + string.Join(", ", referencePoint.Coor().Select(ToString)) + Environment.NewLine;
                // The reference node and the rotational node share the point's coordinates; the
                // rotational one goes in the set with the "_rot" suffix.
                referencePoints.Keywords.Add(new CalKeyword("*Node, Nset=" + referencePoint.Name + Environment.NewLine,
                                                            nodeIds[0] + coor));
                referencePoints.Keywords.Add(new CalKeyword("*Node, Nset=" + referencePoint.Name + "_rot" + Environment.NewLine,
                                                            nodeIds[1] + coor));
            }
            keywords.Add(referencePoints);
            //
            keywords.Add(GetTitle("Amplitudes", model.Amplitudes.Values, GetAmplitude));
            keywords.Add(GetTitle("Initial conditions", model.InitialConditions.Values,
                                  initialCondition => GetInitialCondition(initialCondition, model)));
            // The nodes the writer adds are numbered after the mesh and reference point nodes
            int maxNodeId = referencePointNodeIds.Values.SelectMany(ids => ids).DefaultIfEmpty(0).Max();
            if (model.Mesh != null && model.Mesh.Nodes.Count > 0) maxNodeId = Math.Max(maxNodeId, model.Mesh.Nodes.Keys.Max());
            // The lambda captures the local maxElementId and maxNodeId, so each constraint's ref
            // increments carry over to the next one.
            keywords.Add(GetTitle("Constraints", model.Constraints.Values, constraint =>
                constraint is SpringConstraint spring ? GetSprings(spring, model, ref maxElementId) :
                constraint is CompressionOnly compressionOnly ?
                GetCompressionOnly(compressionOnly, model, ref maxElementId, ref maxNodeId) :
                constraint is Joint joint ? GetJoint(joint, model, ref maxElementId, ref maxNodeId) :
                GetConstraint(constraint, model, referencePointNodeIds)));
            keywords.Add(GetTitle("Surface interactions", model.SurfaceInteractions.Values, GetSurfaceInteraction));
            keywords.Add(GetTitle("Contact pairs", model.ContactPairs.Values, GetContactPair));
        }
        private static CalculixKeyword GetAmplitude(Amplitude amplitude)
        {
            StringBuilder sb = new StringBuilder();
            // Each row is written as a time-amplitude pair, shifted by ShiftX in time and ShiftY
            // in amplitude.
            AppendLines(sb, amplitude.TimeAmplitude.SelectMany(row => new[] { ToString(row[0] + amplitude.ShiftX),
                                                                                ToString(row[1] + amplitude.ShiftY) }).ToList(), 8);
            string time = amplitude.TimeSpan == AmplitudeTimeSpanEnum.TotalTime ? ", Time=Total time" : "";
            return new CalKeyword("*Amplitude, Name=" + amplitude.Name + time + Environment.NewLine, sb.ToString());
        }
        private static CalculixKeyword GetInitialCondition(InitialCondition initialCondition, FeModel model)
        {
            string region = GetNodeRegion(initialCondition, model);
            string nl = Environment.NewLine;
            switch (initialCondition)
            {
                case InitialTemperature temperature:
                    return new CalKeyword("*Initial conditions, Type=Temperature" + nl,
                                          GetNodeValues(temperature, model, temperature.Temperature.Value));
                case InitialVelocity velocity:
                    return GetVelocity(region, velocity.V1, velocity.V2, velocity.V3);
                case InitialTranslationalVelocity velocity:
                    return GetVelocity(region, velocity.V1, velocity.V2, velocity.V3);
                // Each node gets v = w × r. Example: axis (0, 0, 2) and speed 10 give w = (0, 0,
                // 10); a node at r = (1, 0, 0) from the center gets v = (0, 10, 0).
                case InitialAngularVelocity angular:
                    // The velocity of each node: the angular velocity about the axis through the point times the radius
                    double[] axis = { angular.N1.Value, angular.N2.Value, angular.N3.Value };
                    double axisLength = Math.Sqrt(axis.Sum(value => value * value));
                    // A zero axis has no direction, so no keyword is written for this condition.
                    if (axisLength == 0) return null;
                    double[] w = axis.Select(value => value / axisLength * angular.RotationalSpeed.Value).ToArray();
                    double[] center = { angular.X.Value, angular.Y.Value, angular.Z.Value };
                    StringBuilder sb = new StringBuilder();
                    foreach (int nodeId in GetRegionNodeIds(angular, model).OrderBy(id => id))
                    {
                        double[] r = model.Mesh.Nodes[nodeId].Coor.Select((value, i) => value - center[i]).ToArray();
                        double[] v = { w[1] * r[2] - w[2] * r[1], w[2] * r[0] - w[0] * r[2], w[0] * r[1] - w[1] * r[0] };
                        // Each node is written as three lines of node, degree of freedom 1 to 3,
                        // and velocity component.
                        for (int i = 0; i < 3; i++) sb.Append(nodeId).Append(", ").Append(i + 1).Append(", ").Append(ToString(v[i])).Append(nl);
                    }
                    return new CalKeyword("*Initial conditions, Type=Velocity" + nl, sb.ToString());
                default:
                    return null;
            }
        }
        private static CalKeyword GetVelocity(string region, params EquationContainer[] velocities)
        {
            StringBuilder sb = new StringBuilder();
            // One line per component, with degrees of freedom 1, 2 and 3 in the order V1, V2, V3.
            for (int i = 0; i < velocities.Length; i++)
                sb.Append(region).Append(", ").Append(i + 1).Append(", ").Append(ToString(velocities[i].Value)).Append(Environment.NewLine);
            return new CalKeyword("*Initial conditions, Type=Velocity" + Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// The reference node and the rotational node of each reference point: its own or ones after the mesh nodes.
        /// </summary>
        private static Dictionary<string, int[]> GetReferencePointNodeIds(FeModel model)
        {
            // Names compare without case, so a constraint's reference point name matches whatever
            // its letter case.
            Dictionary<string, int[]> nodeIds = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            if (model.Mesh == null) return nodeIds;
            int maxNodeId = model.Mesh.Nodes.Count == 0 ? 0 : model.Mesh.Nodes.Keys.Max();
            // New ids start after both the mesh nodes and any ids the points already hold.
            // Example: mesh nodes up to 100 and one point holding 200 and 201 give the other
            // points 202, 203 and onwards.
            maxNodeId = Math.Max(maxNodeId, model.Mesh.ReferencePoints.Values.Select(item => Math.Max(item.RefNodeId, item.RotNodeId))
                                                                              .DefaultIfEmpty(0).Max());
            foreach (FeReferencePoint referencePoint in model.Mesh.ReferencePoints.Values)
            {
                if (referencePoint.HasNodeIds) nodeIds.Add(referencePoint.Name, new[] { referencePoint.RefNodeId, referencePoint.RotNodeId });
                else nodeIds.Add(referencePoint.Name, new[] { ++maxNodeId, ++maxNodeId });
            }
            return nodeIds;
        }
        private static CalculixKeyword GetConstraint(Constraint constraint, FeModel model, Dictionary<string, int[]> referencePointNodeIds)
        {
            string nl = Environment.NewLine;
            switch (constraint)
            {
                case CyclicSymmetry cyclic:
                    CalKeyword tieKeyword = new CalKeyword("*Tie, Name=" + cyclic.Name + ", Cyclic symmetry" +
                                                           GetParameter("Position tolerance", cyclic.PositionTolerance.Value) + nl,
                                                           cyclic.SlaveRegionName + ", " + cyclic.MasterRegionName + nl);
                    double[] axis = cyclic.GetAxisDirection();
                    double[] point = { cyclic.X.Value, cyclic.Y.Value, cyclic.Z.Value };
                    // The second line gives the symmetry axis as two points: the given point and
                    // that point moved by the axis direction.
                    tieKeyword.Keywords.Add(new CalKeyword("*Cyclic symmetry model, N=" + cyclic.NumberOfSectors + ", NGraph=" +
                                                           cyclic.NumberOfGraphSectors + ", Tie=" + cyclic.Name +
                                                           (cyclic.CheckSectorAngle ? "" : ", Check=No") + nl,
                                                           GetLine(point[0], point[1], point[2], point[0] + axis[0],
                                                                   point[1] + axis[1], point[2] + axis[2])));
                    return tieKeyword;
                case RigidBody rigidBody:
                    // An unknown reference point name gives null, so the rigid body is not
                    // written.
                    if (!referencePointNodeIds.TryGetValue(rigidBody.ReferencePointName, out int[] rigidNodeIds)) return null;
                    return new CalKeyword("*Rigid body, Nset=" + GetNodeRegion(rigidBody, model) + ", Ref node=" + rigidNodeIds[0] +
                                          ", Rot node=" + rigidNodeIds[1] + nl, "");
                case Coupling coupling:
                    if (!referencePointNodeIds.TryGetValue(coupling.ReferencePointName, out int[] couplingNodeIds)) return null;
                    List<int> dofs = new List<int>();
                    bool[] chosen = { coupling.U1, coupling.U2, coupling.U3 };
                    if (coupling is DistributingCoupling distributing)
                        chosen = chosen.Concat(new[] { distributing.UR1, distributing.UR2, distributing.UR3 }).ToArray();
                    for (int i = 0; i < chosen.Length; i++) if (chosen[i]) dofs.Add(i + 1);
                    CalKeyword couplingKeyword = new CalKeyword("*Coupling, Constraint name=" + coupling.Name + ", Ref node=" +
                                                                couplingNodeIds[0] + ", Surface=" + coupling.RegionName + nl, "");
                    couplingKeyword.Keywords.Add(new CalKeyword((coupling is DistributingCoupling ? "*Distributing" : "*Kinematic") + nl,
                                                                string.Concat(dofs.Select(dof => dof + ", " + dof + nl))));
                    return couplingKeyword;
                case Tie tie:
                    return new CalKeyword("*Tie, Name=" + tie.Name + GetParameter("Position tolerance", tie.PositionTolerance.Value) +
                                          (tie.Adjust ? "" : ", Adjust=No") + nl,
                                          tie.SlaveRegionName + ", " + tie.MasterRegionName + nl);
                default:
                    return null;
            }
        }
        /// <summary>
        /// A grounded spring element (SPRING1) at each node for each direction of a stiffness, numbered after the
        /// elements; a surface stiffness not given per area is shared by the nodes by their face areas.
        /// </summary>
        private static CalculixKeyword GetSprings(SpringConstraint spring, FeModel model, ref int maxElementId)
        {
            string nl = Environment.NewLine;
            Dictionary<int, double> nodeIdShare = new Dictionary<int, double>();
            if (spring is SurfaceSpring surfaceSpring)
            {
                Dictionary<int, double> nodeIdArea = GetNodeAreas(surfaceSpring.RegionName, model);
                double area = nodeIdArea.Values.Sum();
                // With a total stiffness, each node's share is its fraction of the area. Example:
                // node areas 1 and 3 split 1000 into springs of 250 and 750. With a stiffness per
                // area, the share is the node's own area.
                foreach (var entry in nodeIdArea) nodeIdShare.Add(entry.Key, surfaceSpring.StiffnessPerArea ? entry.Value : entry.Value / area);
            }
            else
            {
                // A point spring is created with its stiffness per node
                foreach (int nodeId in GetRegionNodeIds(spring, model)) nodeIdShare.Add(nodeId, 1);
            }
            CalKeyword keyword = new CalKeyword("** Springs " + spring.Name + nl, "");
            EquationContainer[] stiffnesses = { spring.K1, spring.K2, spring.K3 };
            for (int dof = 1; dof <= 3; dof++)
            {
                double stiffness = stiffnesses[dof - 1].Value;
                // A zero stiffness writes no springs, and a 2D spring writes none in z.
                if (stiffness == 0 || (spring.TwoD && dof == 3)) continue;
                foreach (var entry in nodeIdShare.OrderBy(item => item.Key))
                {
                    // Each node and direction gets its own element set, so every SPRING1 element
                    // has its own *Spring card with its own direction and stiffness.
                    string elementSetName = spring.Name + "_" + dof + "_" + entry.Key;
                    keyword.Keywords.Add(new CalKeyword("*Element, Type=Spring1, Elset=" + elementSetName + nl,
                                                        ++maxElementId + ", " + entry.Key + nl));
                    keyword.Keywords.Add(new CalKeyword("*Spring, Elset=" + elementSetName + nl,
                                                        dof + nl + ToString(stiffness * entry.Value) + nl));
                }
            }
            return keyword;
        }
        /// <summary>
        /// A spring (SPRINGA) from each node of the surface to a fixed node outside it along the outward normal, of the
        /// stiffness per area times the node's share of the area: a nonlinear spring resists only the shortening past
        /// the clearance (the clearance and the offset), and pulls with at most the tensile force when it lengthens.
        /// An unset stiffness is ten times the largest Young's modulus over the size of the surface (the square root of
        /// its area), an unset tensile force a millionth of the force of that stiffness over that size.
        /// </summary>
        private static CalculixKeyword GetCompressionOnly(CompressionOnly compressionOnly, FeModel model, ref int maxElementId,
                                                          ref int maxNodeId)
        {
            string nl = Environment.NewLine;
            Dictionary<int, double[]> nodeIdNormal = GetNodeNormals(compressionOnly.RegionName, model,
                                                                    out Dictionary<int, double> nodeIdArea);
            double area = nodeIdArea.Values.Sum();
            // A surface with no faces has no area, so nothing is written.
            if (area == 0) return null;
            double size = Math.Sqrt(area);
            double stiffness = compressionOnly.SpringStiffness.Value;
            // NaN means unset. Example: E = 210000 and area 100 give size 10 and stiffness 10 ×
            // 210000 / 10 = 210000 per area.
            if (double.IsNaN(stiffness)) stiffness = 10 * GetMaxYoungsModulus(model) / size;
            double tensileForce = compressionOnly.TensileForceAtNegativeInfinity.Value;
            // Continuing that example, the default tensile force is 1E-6 × 210000 × 100 × 10 =
            // 210.
            if (double.IsNaN(tensileForce)) tensileForce = 1E-6 * stiffness * area * size;
            double gap = compressionOnly.Clearance.Value + compressionOnly.Offset.Value;
            //
            CalKeyword keyword = new CalKeyword("** Compression only " + compressionOnly.Name + nl, "");
            StringBuilder groundNodes = new StringBuilder();
            foreach (var entry in nodeIdNormal.OrderBy(item => item.Key))
            {
                double[] coor = model.Mesh.Nodes[entry.Key].Coor;
                int groundNodeId = ++maxNodeId;
                groundNodes.Append(groundNodeId);
                // The fixed node lies one surface size away along the node's outward unit normal.
                for (int i = 0; i < 3; i++) groundNodes.Append(", ").Append(ToString(coor[i] + entry.Value[i] * size));
                groundNodes.Append(nl);
                //
                string elementSetName = compressionOnly.Name + "_" + entry.Key;
                double share = nodeIdArea[entry.Key] / area;
                // The per-area stiffness times the node's area gives the node's own spring
                // stiffness.
                double k = stiffness * nodeIdArea[entry.Key];
                keyword.Keywords.Add(new CalKeyword("*Element, Type=SpringA, Elset=" + elementSetName + nl,
                                                    ++maxElementId + ", " + entry.Key + ", " + groundNodeId + nl));
                // The curve turns just after the clearance is closed: a linear step takes the compressive stiffness
                double turn = 1E-9 * size;
                // The force at -gap + size is at least twice the force at the turn, so the curve
                // keeps rising after the turn.
                double tension = Math.Max(tensileForce * share, 2 * k * turn);
                if (compressionOnly.NonLinear)
                    keyword.Keywords.Add(new CalKeyword("*Spring, Elset=" + elementSetName + ", Nonlinear" + nl, nl +
                        GetLine(-k * 1000 * size, -gap - 1000 * size) + GetLine(k * turn, -gap + turn) +
                        GetLine(tension, -gap + size) + GetLine(tension, -gap + 1000 * size)));
                else keyword.Keywords.Add(new CalKeyword("*Spring, Elset=" + elementSetName + nl, nl + GetLine(k)));
            }
            // Inserted at the front so the ground node definitions come before the spring elements
            // that use them.
            keyword.Keywords.Insert(0, new CalKeyword("*Node, Nset=" + compressionOnly.Name + "_ground" + nl, groundNodes.ToString()));
            // All ground nodes are fixed in directions 1 to 3, so each spring acts against a fixed
            // point.
            keyword.Keywords.Add(new CalKeyword("*Boundary" + nl, compressionOnly.Name + "_ground, 1, 3" + nl));
            return keyword;
        }
        /// <summary>
        /// Each surface of a joint moves with a center node at the joint center and a rotation node: the surface nodes
        /// as a rigid body (the RigidBody formulation), or nodes at the surface nodes joined to them by springs in the
        /// three directions (the Springs formulation, of the stiffness per node given, else ten times the largest Young's
        /// modulus times the node's area over the size of the surface). Equations tie the translations and the
        /// rotations of the two centers the joint type locks: a Weld all, a Ball the translations, a Hinge all but the
        /// rotation about the axis, a Cylindrical joint and a Slider the translations normal to the axis and a Slider
        /// all rotations. The center and the axis of the master surface are its center of area and the direction its
        /// faces are least normal to.
        /// </summary>
        private static CalculixKeyword GetJoint(Joint joint, FeModel model, ref int maxElementId, ref int maxNodeId)
        {
            string nl = Environment.NewLine;
            List<double[]> masterNormals = GetFaceNormals(joint.MasterRegionName, model, out List<int[]> masterFaces);
            // A master surface with no faces has no center or axis, so the joint is not written.
            if (masterNormals.Count == 0) return null;
            double[] center = new double[3];
            double[][] directions = new double[3][];
            if (joint.CenterDefinition == JointCenterDefinitionEnum.Coordinates)
                center = new[] { joint.X.Value, joint.Y.Value, joint.Z.Value };
            else
            {
                double area = masterNormals.Sum(normal => normal[3]);
                for (int i = 0; i < masterFaces.Count; i++)
                {
                    double[] faceCenter = GetCenter(masterFaces[i], model);
                    // Face centers are weighted by face area over the total area, giving the area
                    // centroid; each face center is a plain mean of its nodes.
                    for (int j = 0; j < 3; j++) center[j] += faceCenter[j] * masterNormals[i][3] / area;
                }
            }
            directions[0] = joint.HasUserDefinedAxis ? joint.GetAxisDirection() : GetLeastNormalDirection(masterNormals);
            double axisLength = Math.Sqrt(directions[0].Sum(value => value * value));
            if (axisLength == 0) return null;
            directions[0] = directions[0].Select(value => value / axisLength).ToArray();
            // Two directions normal to the axis
            int least = Enumerable.Range(0, 3).OrderBy(i => Math.Abs(directions[0][i])).First();
            double[] global = new double[3];
            global[least] = 1;
            directions[1] = Cross(directions[0], global);
            double length = Math.Sqrt(directions[1].Sum(value => value * value));
            directions[1] = directions[1].Select(value => value / length).ToArray();
            // The axis and the first direction are orthogonal unit vectors, so their cross product
            // is already a unit vector.
            directions[2] = Cross(directions[0], directions[1]);
            //
            CalKeyword keyword = new CalKeyword("** Joint " + joint.Name + nl, "");
            int[][] centerNodeIds = new int[2][];
            string[] surfaceNames = { joint.MasterRegionName, joint.SlaveRegionName };
            string[] sides = { "_master", "_slave" };
            for (int side = 0; side < 2; side++)
            {
                Dictionary<int, double[]> nodeIdNormal = GetNodeNormals(surfaceNames[side], model,
                                                                        out Dictionary<int, double> nodeIdArea);
                // A side with no nodes stops the whole joint with null.
                if (nodeIdNormal.Count == 0) return null;
                // Index 0 is the center node, used as the reference node; index 1 is the rotation
                // node. Both sit at the joint center.
                centerNodeIds[side] = new[] { ++maxNodeId, ++maxNodeId };
                string name = joint.Name + sides[side];
                string coor = ", " + string.Join(", ", center.Select(ToString)) + nl;
                keyword.Keywords.Add(new CalKeyword("*Node, Nset=" + name + "_center" + nl, centerNodeIds[side][0] + coor +
                                                    centerNodeIds[side][1] + coor));
                IEnumerable<int> rigidNodeIds = nodeIdNormal.Keys.OrderBy(id => id);
                if (joint.HasSprings)
                {
                    double area = nodeIdArea.Values.Sum();
                    // The default stiffness follows the same rule as compression-only: ten times
                    // the largest modulus over the square root of the side's area, later scaled
                    // per node by area.
                    double stiffness = joint.HasUserDefinedStiffness ? joint.Stiffness.Value :
                                       10 * GetMaxYoungsModulus(model) / Math.Sqrt(area);
                    StringBuilder nodes = new StringBuilder();
                    List<int> springNodeIds = new List<int>();
                    foreach (int nodeId in rigidNodeIds)
                    {
                        // Each spring node is a copy of a surface node, joined to it by three
                        // SPRING2 elements; the rigid body then holds the spring nodes instead of
                        // the surface nodes.
                        int springNodeId = ++maxNodeId;
                        springNodeIds.Add(springNodeId);
                        nodes.Append(springNodeId).Append(", ")
                             .Append(string.Join(", ", model.Mesh.Nodes[nodeId].Coor.Select(ToString))).Append(nl);
                        double k = joint.HasUserDefinedStiffness ? stiffness : stiffness * nodeIdArea[nodeId];
                        for (int dof = 1; dof <= 3; dof++)
                        {
                            string elementSetName = name + "_" + dof + "_" + nodeId;
                            keyword.Keywords.Add(new CalKeyword("*Element, Type=Spring2, Elset=" + elementSetName + nl,
                                                                ++maxElementId + ", " + nodeId + ", " + springNodeId + nl));
                            keyword.Keywords.Add(new CalKeyword("*Spring, Elset=" + elementSetName + nl,
                                                                dof + ", " + dof + nl + ToString(k) + nl));
                        }
                    }
                    keyword.Keywords.Add(new CalKeyword("*Node" + nl, nodes.ToString()));
                    rigidNodeIds = springNodeIds;
                }
                keyword.Keywords.Add(GetSet("*Nset, Nset=" + name, rigidNodeIds.Select(ToString)));
                keyword.Keywords.Add(new CalKeyword("*Rigid body, Nset=" + name + ", Ref node=" + centerNodeIds[side][0] +
                                                    ", Rot node=" + centerNodeIds[side][1] + nl, ""));
            }
            // The directions of the translations and of the rotations that are tied
            double[][] axes = { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } };
            double[][] normalToAxis = { directions[1], directions[2] };
            JointTypeEnum type = joint.JointType;
            // Cylindrical joints and sliders tie only the translations along the two directions
            // normal to the axis; all other types tie all three global translations.
            double[][] translations = type == JointTypeEnum.Cylindrical || type == JointTypeEnum.Slider ? normalToAxis : axes;
            // A ball ties no rotations; a hinge and a cylindrical joint tie the two rotations
            // normal to the axis; the other types tie all three.
            double[][] rotations = type == JointTypeEnum.Ball ? new double[0][] :
                                   type == JointTypeEnum.Hinge || type == JointTypeEnum.Cylindrical ? normalToAxis : axes;
            StringBuilder sb = new StringBuilder();
            // Pass 0 ties the translations of the two center nodes; pass 1 ties the rotations
            // through the rotation nodes.
            for (int node = 0; node < 2; node++)
            {
                HashSet<int> usedDofs = new HashSet<int>();
                foreach (double[] direction in node == 0 ? translations : rotations)
                {
                    // The dependent degree of freedom is the one of the largest component not used yet
                    int first = Enumerable.Range(0, 3).Where(i => !usedDofs.Contains(i)).OrderByDescending(i => Math.Abs(direction[i])).First();
                    usedDofs.Add(first);
                    List<string> terms = new List<string>();
                    // The dependent dof is listed first, because CalculiX treats the first term of
                    // an equation as the dependent one.
                    foreach (int i in new[] { first }.Concat(Enumerable.Range(0, 3).Where(i => i != first)))
                    {
                        if (Math.Abs(direction[i]) < 1E-12) continue;
                        // Each direction component contributes slave minus master, so the equation
                        // holds the two nodes' motion along that direction equal. Example: (0, 1,
                        // 0) gives slave dof 2 with coefficient 1 and master dof 2 with -1.
                        terms.Add(centerNodeIds[1][node] + ", " + (i + 1) + ", " + ToString(direction[i]));
                        terms.Add(centerNodeIds[0][node] + ", " + (i + 1) + ", " + ToString(-direction[i]));
                    }
                    // The number of terms comes first, followed by the terms four to a line.
                    sb.Append(terms.Count).Append(nl);
                    for (int i = 0; i < terms.Count; i += 4) sb.Append(string.Join(", ", terms.Skip(i).Take(4))).Append(nl);
                }
            }
            if (sb.Length > 0) keyword.Keywords.Add(new CalKeyword("*Equation" + nl, sb.ToString()));
            return keyword;
        }
        /// <summary>
        /// The direction the faces are least normal to: the eigenvector of the smallest eigenvalue of the sum of the
        /// products of the face normals by their areas, by the power iteration of its complement.
        /// </summary>
        private static double[] GetLeastNormalDirection(List<double[]> faceNormals)
        {
            double[,] m = new double[3, 3];
            foreach (double[] normal in faceNormals)
            {
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) m[i, j] -= normal[i] * normal[j] / normal[3];
            }
            double trace = -(m[0, 0] + m[1, 1] + m[2, 2]);
            // This gives tr(S)·I − S, which has the eigenvalues of S reversed in order. Its
            // dominant eigenvector is the direction of S's smallest eigenvalue. Example: for
            // normals all in the xy-plane, as on a cylinder about z, the result is z.
            for (int i = 0; i < 3; i++) m[i, i] += trace;
            double[] v = { 0.577, 0.578, 0.579 };
            for (int iteration = 0; iteration < 500; iteration++)
            {
                double[] w = new double[3];
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) w[i] += m[i, j] * v[j];
                double length = Math.Sqrt(w.Sum(value => value * value));
                // A zero matrix, such as one with no faces, stops the iteration and returns the
                // last vector.
                if (length == 0) break;
                v = w.Select(value => value / length).ToArray();
            }
            return v;
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        private static double GetMaxYoungsModulus(FeModel model)
        {
            double youngsModulus = 0;
            foreach (MaterialProperty property in model.Materials.Values.SelectMany(material => material.Properties))
            {
                if (property is Elastic elastic)
                    youngsModulus = Math.Max(youngsModulus, elastic.YoungsPoissonsTemp.Max(row => row[0].Value));
                else if (property is ElasticWithDensity withDensity)
                    youngsModulus = Math.Max(youngsModulus, withDensity.YoungsModulus.Value);
            }
            return youngsModulus;
        }
        /// <summary>
        /// The outward unit normal of each node of a surface, the mean of the normals of its faces by their areas,
        /// and the share of the face areas of each node.
        /// </summary>
        private static Dictionary<int, double[]> GetNodeNormals(string surfaceName, FeModel model,
                                                                out Dictionary<int, double> nodeIdArea)
        {
            nodeIdArea = new Dictionary<int, double>();
            Dictionary<int, double[]> nodeIdNormal = new Dictionary<int, double[]>();
            List<double[]> faceNormals = GetFaceNormals(surfaceName, model, out List<int[]> faceNodes);
            for (int i = 0; i < faceNormals.Count; i++)
            {
                foreach (int nodeId in faceNodes[i])
                {
                    if (!nodeIdNormal.TryGetValue(nodeId, out double[] normal)) nodeIdNormal.Add(nodeId, normal = new double[3]);
                    // Face normals carry their area, so the sum is area-weighted before it is
                    // normalized below.
                    for (int j = 0; j < 3; j++) normal[j] += faceNormals[i][j];
                    nodeIdArea.TryGetValue(nodeId, out double area);
                    // Each face shares its area equally among its nodes: a quadrilateral of area 4
                    // gives 1 to each corner.
                    nodeIdArea[nodeId] = area + faceNormals[i][3] / faceNodes[i].Length;
                }
            }
            foreach (double[] normal in nodeIdNormal.Values)
            {
                double length = Math.Sqrt(normal.Sum(value => value * value));
                for (int j = 0; j < 3; j++) normal[j] /= length;
            }
            return nodeIdNormal;
        }
        /// <summary>
        /// The outward normal of each face of a surface times its area, and the area as the fourth value; the node ids
        /// of each face.
        /// </summary>
        private static List<double[]> GetFaceNormals(string surfaceName, FeModel model, out List<int[]> faceNodeIds)
        {
            List<double[]> faceNormals = new List<double[]>();
            faceNodeIds = new List<int[]>();
            // A missing mesh, name, surface or face list gives empty lists.
            if (model.Mesh == null || surfaceName == null || !model.Mesh.Surfaces.TryGetValue(surfaceName, out FeSurface surface) ||
                surface.FaceIds == null) return faceNormals;
            foreach (int faceId in surface.FaceIds)
            {
                int elementId = FeSurface.GetElementIdFromFaceId(faceId);
                int[] nodeIds = model.Mesh.GetElementFaceNodeIds(elementId, FeSurface.GetFaceNameFromFaceId(faceId));
                double area = model.Mesh.GetCellAreaAndNormal(nodeIds, out double[] normal);
                // The normal points away from the center of the element
                double[] elementCenter = GetCenter(model.Mesh.Elements[elementId].NodeIds, model);
                double[] faceCenter = GetCenter(nodeIds, model);
                // The normal is flipped when it points toward the element's center, so every face
                // normal points out of its element.
                double sign = Enumerable.Range(0, 3).Sum(i => normal[i] * (faceCenter[i] - elementCenter[i])) < 0 ? -1 : 1;
                faceNormals.Add(new[] { sign * normal[0] * area, sign * normal[1] * area, sign * normal[2] * area, area });
                faceNodeIds.Add(nodeIds);
            }
            return faceNormals;
        }
        private static double[] GetCenter(int[] nodeIds, FeModel model)
        {
            double[] center = new double[3];
            foreach (int nodeId in nodeIds)
            {
                for (int i = 0; i < 3; i++) center[i] += model.Mesh.Nodes[nodeId].Coor[i] / nodeIds.Length;
            }
            return center;
        }
        private static CalculixKeyword GetSurfaceInteraction(SurfaceInteraction surfaceInteraction)
        {
            string nl = Environment.NewLine;
            CalKeyword keyword = new CalKeyword("*Surface interaction, Name=" + surfaceInteraction.Name + nl, "");
            foreach (SurfaceInteractionProperty property in surfaceInteraction.Properties)
            {
                switch (property)
                {
                    case SurfaceBehavior behavior:
                        // The pressure-overclosure parameter is the enum name.
                        string type = behavior.PressureOverclosureType.ToString();
                        string data = "";
                        // Each type writes its own data line; any other type writes the keyword
                        // with no data.
                        if (behavior.PressureOverclosureType == PressureOverclosureEnum.Linear)
                            data = GetLine(behavior.K, behavior.Sinf, behavior.C0);
                        else if (behavior.PressureOverclosureType == PressureOverclosureEnum.Exponential)
                            data = GetLine(behavior.C0, behavior.P0);
                        else if (behavior.PressureOverclosureType == PressureOverclosureEnum.Tied)
                            data = GetLine(behavior.K);
                        else if (behavior.PressureOverclosureType == PressureOverclosureEnum.Tabular)
                            data = string.Concat(behavior.PressureOverclosure.Select(row => GetLine(row)));
                        keyword.Keywords.Add(new CalKeyword("*Surface behavior, Pressure-overclosure=" + type + nl, data));
                        break;
                    case Friction friction:
                        keyword.Keywords.Add(new CalKeyword("*Friction" + nl, GetLine(friction.Coefficient, friction.StickSlope)));
                        break;
                    case GapConductance gapConductance:
                        keyword.Keywords.Add(new CalKeyword("*Gap conductance" + nl,
                            string.Concat(gapConductance.ConductnancePressureTemp.Select(row => GetLine(row)))));
                        break;
                }
            }
            return keyword;
        }
        private static CalculixKeyword GetContactPair(ContactPair contactPair)
        {
            // The two named methods are spelled with spaces; any other method is written as its
            // enum name.
            string type = contactPair.Method == ContactPairMethod.NodeToSurface ? "Node to surface" :
                          contactPair.Method == ContactPairMethod.SurfaceToSurface ? "Surface to surface" :
                          contactPair.Method.ToString();
            // The adjust parameter is written only when adjustment is on.
            string adjust = contactPair.Adjust ? GetParameter("Adjust", contactPair.AdjustmentSize) : "";
            return new CalKeyword("*Contact pair, Interaction=" + contactPair.SurfaceInteractionName + ", Type=" + type +
                                  (contactPair.SmallSliding ? ", Small sliding" : "") + adjust + Environment.NewLine,
                                  contactPair.SlaveRegionName + ", " + contactPair.MasterRegionName + Environment.NewLine);
        }

        #endregion
    }
}
