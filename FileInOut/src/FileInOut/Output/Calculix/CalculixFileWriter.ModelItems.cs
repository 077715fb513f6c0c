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
            Dictionary<string, int[]> referencePointNodeIds = GetReferencePointNodeIds(model);
            CalTitle referencePoints = new CalTitle("Reference points");
            foreach (FeReferencePoint referencePoint in model.Mesh?.ReferencePoints.Values ?? Enumerable.Empty<FeReferencePoint>())
            {
                int[] nodeIds = referencePointNodeIds[referencePoint.Name];
                string coor = ", " + string.Join(", ", referencePoint.Coor().Select(ToString)) + Environment.NewLine;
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
            keywords.Add(GetTitle("Constraints", model.Constraints.Values, constraint =>
                constraint is SpringConstraint spring ? GetSprings(spring, model, ref maxElementId) :
                GetConstraint(constraint, model, referencePointNodeIds)));
            keywords.Add(GetTitle("Surface interactions", model.SurfaceInteractions.Values, GetSurfaceInteraction));
            keywords.Add(GetTitle("Contact pairs", model.ContactPairs.Values, GetContactPair));
        }
        private static CalculixKeyword GetAmplitude(Amplitude amplitude)
        {
            StringBuilder sb = new StringBuilder();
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
                                          region + ", " + ToString(temperature.Temperature.Value) + nl);
                case InitialVelocity velocity:
                    return GetVelocity(region, velocity.V1, velocity.V2, velocity.V3);
                case InitialTranslationalVelocity velocity:
                    return GetVelocity(region, velocity.V1, velocity.V2, velocity.V3);
                case InitialAngularVelocity angular:
                    // The velocity of each node: the angular velocity about the axis through the point times the radius
                    double[] axis = { angular.N1.Value, angular.N2.Value, angular.N3.Value };
                    double axisLength = Math.Sqrt(axis.Sum(value => value * value));
                    if (axisLength == 0) return null;
                    double[] w = axis.Select(value => value / axisLength * angular.RotationalSpeed.Value).ToArray();
                    double[] center = { angular.X.Value, angular.Y.Value, angular.Z.Value };
                    StringBuilder sb = new StringBuilder();
                    foreach (int nodeId in GetRegionNodeIds(angular, model).OrderBy(id => id))
                    {
                        double[] r = model.Mesh.Nodes[nodeId].Coor.Select((value, i) => value - center[i]).ToArray();
                        double[] v = { w[1] * r[2] - w[2] * r[1], w[2] * r[0] - w[0] * r[2], w[0] * r[1] - w[1] * r[0] };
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
            for (int i = 0; i < velocities.Length; i++)
                sb.Append(region).Append(", ").Append(i + 1).Append(", ").Append(ToString(velocities[i].Value)).Append(Environment.NewLine);
            return new CalKeyword("*Initial conditions, Type=Velocity" + Environment.NewLine, sb.ToString());
        }
        /// <summary>
        /// The reference node and the rotational node of each reference point: its own or ones after the mesh nodes.
        /// </summary>
        private static Dictionary<string, int[]> GetReferencePointNodeIds(FeModel model)
        {
            Dictionary<string, int[]> nodeIds = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            if (model.Mesh == null) return nodeIds;
            int maxNodeId = model.Mesh.Nodes.Count == 0 ? 0 : model.Mesh.Nodes.Keys.Max();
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
                    tieKeyword.Keywords.Add(new CalKeyword("*Cyclic symmetry model, N=" + cyclic.NumberOfSectors + ", NGraph=" +
                                                           cyclic.NumberOfGraphSectors + ", Tie=" + cyclic.Name +
                                                           (cyclic.CheckSectorAngle ? "" : ", Check=No") + nl,
                                                           GetLine(point[0], point[1], point[2], point[0] + axis[0],
                                                                   point[1] + axis[1], point[2] + axis[2])));
                    return tieKeyword;
                case RigidBody rigidBody:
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
                if (stiffness == 0 || (spring.TwoD && dof == 3)) continue;
                foreach (var entry in nodeIdShare.OrderBy(item => item.Key))
                {
                    string elementSetName = spring.Name + "_" + dof + "_" + entry.Key;
                    keyword.Keywords.Add(new CalKeyword("*Element, Type=Spring1, Elset=" + elementSetName + nl,
                                                        ++maxElementId + ", " + entry.Key + nl));
                    keyword.Keywords.Add(new CalKeyword("*Spring, Elset=" + elementSetName + nl,
                                                        dof + nl + ToString(stiffness * entry.Value) + nl));
                }
            }
            return keyword;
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
                        string type = behavior.PressureOverclosureType.ToString();
                        string data = "";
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
            string type = contactPair.Method == ContactPairMethod.NodeToSurface ? "Node to surface" :
                          contactPair.Method == ContactPairMethod.SurfaceToSurface ? "Surface to surface" :
                          contactPair.Method.ToString();
            string adjust = contactPair.Adjust ? GetParameter("Adjust", contactPair.AdjustmentSize) : "";
            return new CalKeyword("*Contact pair, Interaction=" + contactPair.SurfaceInteractionName + ", Type=" + type +
                                  (contactPair.SmallSliding ? ", Small sliding" : "") + adjust + Environment.NewLine,
                                  contactPair.SlaveRegionName + ", " + contactPair.MasterRegionName + Environment.NewLine);
        }

        #endregion
    }
}
