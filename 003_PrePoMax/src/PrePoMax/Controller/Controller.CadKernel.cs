/*
 * Runs the CAD operations of the controller on the CAD data that geometry parts carry as brep
 * text. Most operations follow the same path: WriteCadFile puts a part's data into a fixed-name
 * file in the work directory, RunCadKernel hands that file to the kernel with a keyword and
 * values, and the output brep comes back through AddCadPart, AddCompoundPart or
 * ReplacePartGeometryFromFile. When the kernel makes several solids, a ".bodies" count file and an
 * ".origins" file beside the output give the body files and the input each solid came from. Part
 * ids are held while parts are removed and added again, and are then put back with ChangePartId.
 * Each public operation has a ...Command twin that passes a command object to the history, which
 * executes and records it. SetCadPartData reads mass properties and analytic metadata from a brep
 * through gmsh, and GetRecognizedMeshType uses them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using GmshCommon;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        #region CAD kernel  ########################################################################################################

        // The exact mass properties of a CAD part and its metadata, read from its CAD data by the OpenCASCADE kernel of gmsh
        private static void SetCadPartData(BasePart part, string brepFileName)
        {
            // The metadata is filled entity by entity inside the gmsh session and only put on the
            // part once gmsh has been finalized.
            GeometryMetadata metadata = new GeometryMetadata(1, "Global Cartesian", "model");
            double volume = 0;
            double area = 0;
            // Sums mass times centroid over the solids. Dividing by the total volume at the end
            // gives the center of mass: solids of volume 2 at x = 0 and volume 6 at x = 4 give
            // (2·0 + 6·4) / 8 = 3.
            double[] center = new double[3];
            // Initialize is paired with Finalize in the finally block, so a brep that fails to
            // open, or a failing query, still ends the gmsh session.
            Gmsh.Initialize();
            try
            {
                // Turns off gmsh's own terminal output while the file is read.
                Gmsh.Option.SetNumber("General.Terminal", 0);
                Gmsh.Open(brepFileName);
                // Indexed by entity dimension: 0 vertex, 1 edge, 2 face, 3 solid. These are the
                // kind keys that ParseCadType and GetFaceAxis later look up, for example "face".
                string[] kinds = new string[] { "vertex", "edge", "face", "solid" };
                // A dimension of -1 asks for the entities of every dimension, so vertices, edges,
                // faces and solids all pass through the loop below.
                Gmsh.Model.GetEntities(out Tuple<int, int>[] dimTags, -1);
                foreach (Tuple<int, int> dimTag in dimTags)
                {
                    int dim = dimTag.Item1;
                    int tag = dimTag.Item2;
                    GeometryMetadataEntity entity = new GeometryMetadataEntity(kinds[dim], tag);
                    // Every entity gets its bounding box. For a vertex both corners are the point
                    // itself, which is why the vertex branch stores only x0, y0, z0.
                    Gmsh.Model.GetBoundingBox(dim, tag, out double x0, out double y0, out double z0, out double x1, out double y1,
                                              out double z1);
                    // A vertex has no measure, type or boundary, so it is stored with its point
                    // and the remaining queries are skipped.
                    if (dim == 0)
                    {
                        entity.Properties.Add("point", new GeometryMetadataProperty(new double[] { x0, y0, z0 }));
                        metadata.AddEntity(entity);
                        continue;
                    }
                    // The OCC mass is the length of an edge, the area of a face or the volume of a
                    // solid, depending on dim. The measure name chosen below labels it to match.
                    Gmsh.Model.OCC.GetMass(dim, tag, out double mass);
                    Gmsh.Model.OCC.GetCenterOfMass(dim, tag, out double x, out double y, out double z);
                    Gmsh.Model.GetType(dim, tag, out string type);
                    // The downward adjacencies are the boundary entities one dimension lower. The
                    // upward ones are used below to find faces that bound no solid.
                    Gmsh.Model.GetAdjacencies(dim, tag, out int[] upward, out int[] downward);
                    string measure = dim == 1 ? "length" : dim == 2 ? "area" : "volume";
                    entity.Properties.Add(measure, new GeometryMetadataProperty(new double[] { mass }));
                    // A solid's point is called center_of_mass, and that of an edge or face is
                    // called centroid, under the same x, y, z computed above.
                    entity.Properties.Add(dim == 3 ? "center_of_mass" : "centroid", new GeometryMetadataProperty(new double[] { x, y, z }));
                    entity.Properties.Add("bounding_box", new GeometryMetadataProperty(new double[] { x0, y0, z0, x1, y1, z1 }));
                    // Only edges and faces store the gmsh type name. ParseCadType reads it to set
                    // the visualization face and edge types, and AddAnalyticMetadata switches on
                    // it.
                    if (dim < 3) entity.Properties.Add("type", new GeometryMetadataProperty(new string[] { type }));
                    // Boundary tags can carry a sign for orientation, so the absolute values are
                    // stored as ids.
                    entity.Properties.Add("boundary_ids", new GeometryMetadataProperty(downward.Select(id => (double)Math.Abs(id)).ToArray()));
                    if (dim == 1)
                    {
                        // The midpoint is taken at the middle of the parameter range, not at half
                        // the arc length. An edge parameterized on [0, 2π] is evaluated at π.
                        Gmsh.Model.GetParametrizationBounds(1, tag, out double[] min, out double[] max);
                        Gmsh.Model.GetValue(1, tag, new double[] { (min[0] + max[0]) / 2 }, out double[] midpoint);
                        entity.Properties.Add("midpoint", new GeometryMetadataProperty(midpoint));
                    }
                    if (dim < 3) AddAnalyticMetadata(entity, dim, tag, type);
                    metadata.AddEntity(entity);
                    //
                    if (dim == 2 && upward.Length == 0) area += mass;
                    if (dim == 3)
                    {
                        // The faces of the solid come from its boundary, without combining,
                        // orienting or recursing. A face shared by two solids is counted once for
                        // each.
                        Gmsh.Model.GetBoundary(new Tuple<int, int>[] { dimTag }, out Tuple<int, int>[] faces, false, false, false);
                        area += faces.Sum(face => { Gmsh.Model.OCC.GetMass(2, Math.Abs(face.Item2), out double a); return a; });
                        volume += mass;
                        center[0] += mass * x;
                        center[1] += mass * y;
                        center[2] += mass * z;
                    }
                }
            }
            finally
            {
                // Runs whether the loop finished or threw, so gmsh is never left initialized after
                // this method.
                Gmsh.Finalize();
            }
            part.GeometryMetadata = metadata;
            // The faces and edges have the types of their CAD surfaces and curves
            VisualizationData visualization = part.Visualization;
            // Each visualization face has a kernel id. Its type is the enum value parsed from the
            // gmsh type of that face, and OtherSurface is used where none parses. Parts without
            // visualization or kernel ids are left as they are.
            if (visualization?.FaceKernelIds != null)
                visualization.FaceTypes = visualization.FaceKernelIds.Select(id => ParseCadType(metadata, "face", id, GeomFaceType.OtherSurface))
                                                                     .ToArray();
            if (visualization?.EdgeKernelIds != null)
                visualization.EdgeTypes = visualization.EdgeKernelIds.Select(id => ParseCadType(metadata, "edge", id, GeomCurveType.OtherCurve))
                                                                     .ToArray();
            // A closed shell without a solid is a shell part
            if (volume == 0 && part.PartType == PartType.Solid)
            {
                // No solid entity means the volume stayed 0, so a part typed Solid is only a
                // closed shell and becomes a Shell part with zero volume.
                part.PartType = PartType.Shell;
                if (part.MassProperties != null) part.MassProperties.Volume = 0;
            }
            // Mass properties are overwritten only when some volume was found, so the division
            // below never divides by zero.
            if (volume > 0 && part.MassProperties != null)
            {
                part.MassProperties.Volume = volume;
                part.MassProperties.Area = area;
                part.MassProperties.CenterOfMass = center.Select(value => value / volume).ToArray();
            }
        }
        /// <summary>
        /// Returns the enum value whose name matches the stored gmsh type. It falls back to other
        /// when the entity is missing, has no type text, or the text names no member of T.
        /// Enum.TryParse matches names exactly, with case.
        /// </summary>
        private static T ParseCadType<T>(GeometryMetadata metadata, string kind, int id, T other) where T : struct
        {
            GeometryMetadataEntity entity = metadata.GetEntity(kind, id);
            if (entity != null && entity.TryGetCanonicalText("type", out string[] type) && Enum.TryParse(type[0], out T value))
                return value;
            return other;
        }
        // The axis (a point and a direction), the center and the radii of the lines, circles, planes, cylinders, cones, spheres
        // and tori: from the circles through points of the entity gmsh samples along its parameters
        private static void AddAnalyticMetadata(GeometryMetadataEntity entity, int dim, int tag, string type)
        {
            // Sample points are given as fractions of the parameter range, so u = 0.5 is always
            // the middle of an entity whatever its bounds are.
            Gmsh.Model.GetParametrizationBounds(dim, tag, out double[] min, out double[] max);
            // For an edge only u is used and v is ignored. For a face, u and v each run from 0 to
            // 1 across their own bounds.
            Func<double, double, double[]> point = (u, v) =>
            {
                double[] parameters = dim == 1 ? new double[] { min[0] + u * (max[0] - min[0]) } :
                                                 new double[] { min[0] + u * (max[0] - min[0]), min[1] + v * (max[1] - min[1]) };
                Gmsh.Model.GetValue(dim, tag, parameters, out double[] coor);
                return coor;
            };
            Action<string, double[]> add = (name, values) => entity.Properties.Add(name, new GeometryMetadataProperty(values));
            // A line's axis is its start point followed by the unit vector from its start at u = 0
            // to its end at u = 1.
            if (type == "Line")
            {
                double[] start = point(0, 0);
                add("axis", start.Concat(Normalize(Subtract(point(1, 0), start))).ToArray());
            }
            else if (type == "Plane")
            {
                // A plane's axis is the point at the middle of its parameter range followed by its
                // unit normal there. IsAboutOneAxis uses that point to test whether the plane
                // holds an axis.
                Gmsh.Model.GetNormal(tag, new double[] { (min[0] + max[0]) / 2, (min[1] + max[1]) / 2 }, out double[] normal);
                add("axis", point(0.5, 0.5).Concat(Normalize(normal)).ToArray());
            }
            else if (type == "Circle" || type == "Cylinder" || type == "Cone" || type == "Sphere" || type == "Torus")
            {
                // The code takes u as the angle about the axis. Three points along u at v = 0.5
                // then lie on a circle around the axis, and that circle gives the center, axis
                // direction and radius. The fractions 0.1, 0.3 and 0.55 keep the points apart even
                // on a closed entity, where 0 and 1 would meet. On [0, 2π] they are the angles
                // 0.2π, 0.6π and 1.1π.
                GetCircle(point(0.1, 0.5), point(0.3, 0.5), point(0.55, 0.5), out double[] center, out double[] axis, out double radius);
                if (type == "Torus")
                {
                    // The circle of a column is the section of the tube
                    GetCircle(point(0.1, 0.2), point(0.1, 0.5), point(0.1, 0.8), out double[] tube, out _, out double minorRadius);
                    // d runs from the sampled circle's center to the tube center. Its part along
                    // the axis moves the axis point into the torus's middle plane, and the rest is
                    // the major radius. With d = (3, 0, 4) and axis z, the height is 4 and the
                    // major radius is √(25 − 16) = 3.
                    double[] d = Subtract(tube, center);
                    double height = Dot(d, axis);
                    double[] torusCenter = center.Select((value, i) => value + height * axis[i]).ToArray();
                    add("axis", torusCenter.Concat(axis).ToArray());
                    add("major_radius", new double[] { Math.Sqrt(Dot(d, d) - height * height) });
                    add("minor_radius", new double[] { minorRadius });
                }
                else if (type == "Circle" || type == "Cylinder")
                {
                    // For a circle or a cylinder, the center of the sampled circle lies on the
                    // axis, and the circle's normal is the axis direction.
                    add("axis", center.Concat(axis).ToArray());
                    add("radius", new double[] { radius });
                    if (type == "Circle") add("center", center);
                }
                else if (type == "Cone")
                {
                    // A second circle near the v = 0.9 end of the cone gives a second center along
                    // the axis. The axis points from the first center to the second.
                    GetCircle(point(0.1, 0.9), point(0.3, 0.9), point(0.55, 0.9), out double[] center2, out _, out double radius2);
                    double height = Math.Sqrt(Dot(Subtract(center2, center), Subtract(center2, center)));
                    add("axis", center.Concat(Normalize(Subtract(center2, center))).ToArray());
                    add("reference_radius", new double[] { radius });
                    // The angle comes from the change of radius over the distance between the
                    // centers. Radii 1 and 2 with centers 1 apart give atan2(1, 1) = π/4. The
                    // result is negative when the cone narrows toward v = 0.9.
                    add("semi_angle_rad", new double[] { Math.Atan2(radius2 - radius, height) });
                }
                else
                {
                    // The sphere center lies on the axis of the circle as far from it as a point of another circle is
                    double[] d = Subtract(point(0.1, 0.8), center);
                    // The center c + t·axis must be as far from the point as from the sampled
                    // circle: |d|² − 2t·(d·axis) = r². For a unit sphere, a circle at z = 0.6 with
                    // r = 0.8 and the point (0, 0.6, 0.8) give d = (0, 0.6, 0.2), so t = (0.4 −
                    // 0.64) / 0.4 = −0.6. The center is then z = 0, and the radius is √(0.64 +
                    // 0.36) = 1.
                    double t = (Dot(d, d) - radius * radius) / (2 * Dot(d, axis));
                    double[] sphereCenter = center.Select((value, i) => value + t * axis[i]).ToArray();
                    add("axis", sphereCenter.Concat(axis).ToArray());
                    add("center", sphereCenter);
                    add("radius", new double[] { Math.Sqrt(radius * radius + t * t) });
                }
            }
        }
        // The circle through three points: its center, the normal of its plane and its radius
        private static void GetCircle(double[] p1, double[] p2, double[] p3, out double[] center, out double[] normal,
                                      out double radius)
        {
            // The radius is the distance from the returned center to the first point. All three
            // points are at that distance when the center is their circumcenter.
            FeMesh.GetCircumcenter(p1, p2, p3, out center, out normal);
            double[] c = Subtract(p1, center);
            radius = Math.Sqrt(Dot(c, c));
        }
        private static double[] Subtract(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }
        private static double[] Normalize(double[] v)
        {
            double length = Math.Sqrt(Dot(v, v));
            return v.Select(value => value / length).ToArray();
        }
        // The most structured mesh the faces of the part allow: a solid of six four-sided faces is transfinite, one with two
        // parallel planar faces and walls of planes and cylinders along them sweeps, one of surfaces of revolution revolves
        public string GetRecognizedMeshType(BasePart part)
        {
            // A compound is rated by the mesh types of those of its sub parts still in the
            // geometry. Sweep together with Tetrahedral gives Sweep. Otherwise the type earliest
            // in the order list wins, so {Transfinite, Revolve} gives Revolve. A type missing from
            // the list, such as Free, has index −1 and comes before all the others.
            if (part is CompoundGeometryPart compoundPart)
            {
                string[] types = compoundPart.SubPartNames.Where(_model.Geometry.Parts.ContainsKey)
                                             .Select(name => GetRecognizedMeshType(_model.Geometry.Parts[name])).Distinct().ToArray();
                if (types.Contains("Sweep") && types.Contains("Tetrahedral")) return "Sweep";
                string[] order = new string[] { "Unknown", "Other", "Tetrahedral", "Revolve", "Sweep", "Transfinite" };
                return types.Length == 0 ? "Unknown" : types.OrderBy(type => Array.IndexOf(order, type)).First();
            }
            // Shells and wires are decided by the part type alone. Only solids go on to the face
            // tests below.
            if (part.PartType == PartType.Shell) return "Free";
            if (part.PartType == PartType.Wire) return "Other";
            if (part.PartType != PartType.Solid) return "Unknown";
            // A solid that is not a CAD part has no CAD faces to recognize, so it gets
            // Tetrahedral.
            if (!(part is GeometryPart geometryPart) || !geometryPart.IsCADPart) return "Tetrahedral";
            VisualizationData visualization = part.Visualization;
            GeomFaceType[] faceTypes = visualization?.FaceTypes;
            if (faceTypes == null) return "Unknown";
            // Six faces with four edges each is the shape of a hexahedron, the case that can be
            // meshed transfinite.
            if (visualization.FaceCount == 6 && visualization.FaceEdgeIds.All(edgeIds => edgeIds.Length == 4)) return "Transfinite";
            // Two parallel planar faces with walls of planes and cylinders
            double[][] normals = Enumerable.Range(0, visualization.FaceCount)
                                           .Select(faceId => faceTypes[faceId] == GeomFaceType.Plane ? GetFaceNormal(visualization, faceId) : null)
                                           .ToArray();
            for (int i = 0; i < normals.Length; i++)
            {
                for (int j = i + 1; j < normals.Length; j++)
                {
                    // A pair counts when its normals are parallel or opposite, that is when |cos|
                    // is within 1e-6 of 1. Each unordered pair is tried once, since j starts after
                    // i.
                    if (normals[i] == null || normals[j] == null || Math.Abs(Math.Abs(Dot(normals[i], normals[j])) - 1) > 1e-6) continue;
                    double[] direction = normals[i];
                    // Every other face must be a wall along the pair's direction: a plane
                    // perpendicular to it, a cylinder whose axis runs along it, or any surface of
                    // extrusion, which is taken without a direction check.
                    bool walls = Enumerable.Range(0, normals.Length).Where(k => k != i && k != j).All(k =>
                        (faceTypes[k] == GeomFaceType.Plane && Math.Abs(Dot(normals[k], direction)) < 1e-6) ||
                        (faceTypes[k] == GeomFaceType.Cylinder && IsAxisAlong(geometryPart, k, direction)) ||
                        faceTypes[k] == GeomFaceType.SurfaceOfExtrusion);
                    // The two caps must also have equal edge counts. The first pair of faces that
                    // passes decides Sweep.
                    if (walls && visualization.FaceEdgeIds[i].Length == visualization.FaceEdgeIds[j].Length) return "Sweep";
                }
            }
            GeomFaceType[] revolved = new GeomFaceType[] { GeomFaceType.Plane, GeomFaceType.Cylinder, GeomFaceType.Cone,
                                                           GeomFaceType.Sphere, GeomFaceType.Torus, GeomFaceType.SurfaceOfRevolution };
            // Revolve needs every face to be a surface of revolution or a plane, at least one face
            // that is not a plane, and all faces about one axis. The non-plane condition also
            // gives IsAboutOneAxis a curved face to take its axis from.
            if (faceTypes.All(revolved.Contains) && faceTypes.Any(type => type != GeomFaceType.Plane) && IsAboutOneAxis(geometryPart))
                return "Revolve";
            return "Tetrahedral";
        }
        // True for a face whose CAD axis runs along the direction, as the side of a hole along the sweep does; true without
        // the axis
        private static bool IsAxisAlong(GeometryPart part, int faceId, double[] direction)
        {
            double[] axis = GetFaceAxis(part, faceId);
            // The last three numbers of the stored axis are its direction, and they must be
            // parallel or opposite to the sweep direction. A face with no stored axis is not held
            // against the sweep.
            return axis == null || Math.Abs(Math.Abs(Dot(axis.Skip(3).ToArray(), direction)) - 1) < 1e-6;
        }
        // True when the curved faces turn about the axis of the first one and the planes lie across it or hold it
        private static bool IsAboutOneAxis(GeometryPart part)
        {
            GeomFaceType[] faceTypes = part.Visualization.FaceTypes;
            // The reference axis is that of the first face that is not a plane. The caller ensures
            // there is one.
            int first = Array.FindIndex(faceTypes, type => type != GeomFaceType.Plane);
            double[] axis = GetFaceAxis(part, first);
            if (axis == null) return true;
            double[] point = axis.Take(3).ToArray();
            double[] direction = axis.Skip(3).ToArray();
            // The distance tolerance scales with the size of the part: a bounding box diagonal of
            // 100 gives 1e-4.
            double tolerance = 1e-6 * part.BoundingBox.GetDiagonal();
            // With a unit direction, |(p − point) × direction| is the distance from p to the axis
            // line, compared here in squared form.
            Func<double[], bool> onAxis = coor => Dot(Cross(Subtract(coor, point), direction), Cross(Subtract(coor, point), direction))
                                                  < tolerance * tolerance;
            return Enumerable.Range(0, faceTypes.Length).All(faceId =>
            {
                double[] faceAxis = GetFaceAxis(part, faceId);
                if (faceAxis == null) return true;
                double[] faceDirection = faceAxis.Skip(3).ToArray();
                double cos = Math.Abs(Dot(faceDirection, direction));
                if (faceTypes[faceId] == GeomFaceType.Plane)
                    return Math.Abs(cos - 1) < 1e-6 || (cos < 1e-6 && Math.Abs(Dot(Subtract(faceAxis, point), faceDirection)) < tolerance);
                // Curved faces need their axis point on the reference line and a parallel
                // direction. A sphere needs only its center on the line, since its sampled
                // direction depends on its parameters.
                return onAxis(faceAxis) && (faceTypes[faceId] == GeomFaceType.Sphere || Math.Abs(cos - 1) < 1e-6);
            });
        }
        // The point and direction of the CAD axis of a face, null without one
        private static double[] GetFaceAxis(GeometryPart part, int faceId)
        {
            int[] kernelIds = part.Visualization.FaceKernelIds;
            // Visualization face ids differ from kernel ids: FaceKernelIds maps one to the other
            // before the metadata lookup.
            GeometryMetadataEntity entity = kernelIds == null ? null : part.GeometryMetadata?.GetEntity("face", kernelIds[faceId]);
            // Six numbers are expected: a point followed by a direction, as AddAnalyticMetadata
            // stores them.
            if (entity == null || !entity.TryGetNumbers("axis", out double[] axis) || axis.Length != 6) return null;
            return axis;
        }
        private double[] GetFaceNormal(VisualizationData visualization, int faceId)
        {
            // The normal comes from the first three nodes of the face's first cell. Its sign
            // depends on that cell's node order, which the callers drop by taking absolute values
            // of dot products.
            int[] cell = visualization.Cells[visualization.CellIdsByFace[faceId][0]];
            double[][] p = cell.Take(3).Select(nodeId => _model.Geometry.Nodes[nodeId].Coor).ToArray();
            return Normalize(Cross(Subtract(p[1], p[0]), Subtract(p[2], p[0])));
        }
        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }
        // Writes the CAD data of the part to a file of the work directory
        private string WriteCadFile(GeometryPart part, string fileName)
        {
            // The name is fixed in the work directory, so each call with the same name overwrites
            // the file of the one before.
            string brepFileName = Path.Combine(_settings.GetWorkDirectory(), fileName);
            File.WriteAllText(brepFileName, part.CADFileData);
            return brepFileName;
        }
        private static string FormatValues(IEnumerable<double> values)
        {
            // Round-trip invariant formatting lets the kernel read back exactly the same doubles
            // whatever the culture of the process.
            return string.Join(" ", values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        }
        // The file of a body the kernel wrote beside the brep file
        private static string[] GetCadBodyFileNames(string brepFileName)
        {
            // The kernel writes the number of bodies into this file. Without the file the count is
            // 0, and no body file names are returned.
            string bodiesFileName = brepFileName + ".bodies";
            int numOfBodies = File.Exists(bodiesFileName) ? int.Parse(File.ReadAllText(bodiesFileName).Trim()) : 0;
            return GetDeleteFacesPieceFileNames(brepFileName, 1, numOfBodies);
        }
        private string GetNewPartName(string name)
        {
            // Copies and new parts must not take a reserved name. The names of split sub parts
            // held by compounds are added, because mesh parts are named after them.
            HashSet<string> reservedNames = _model.GetReservedPartNames();
            // The sub parts of splits are the names of mesh parts too
            if (_model.Geometry != null)
            {
                foreach (CompoundGeometryPart compoundPart in _model.Geometry.Parts.Values.OfType<CompoundGeometryPart>())
                    reservedNames.UnionWith(compoundPart.CellSubPartNames ?? new string[0]);
            }
            string newName = name;
            // The number is always added to the base name, not to the last try: with "Part" and
            // "Part-1" taken, the result is "Part-2".
            for (int i = 1; reservedNames.Contains(newName); i++) newName = name + "-" + i;
            return newName;
        }
        // The part of the CAD model of the file added to the geometry with the name
        private GeometryPart AddCadPart(string brepFileName, string partName, Color? color)
        {
            // A brep that tessellates into several parts is merged into one, so exactly one
            // geometry part is added for the file.
            FeMesh mesh = TessellateBrepFile(brepFileName, partName);
            if (mesh.Parts.Count > 1) mesh.MergeParts(mesh.Parts.Keys.ToArray());
            // The added part may get another name from the geometry, so it is renamed and re-keyed
            // to the asked name.
            string addedName = AddGeometryParts(mesh)[0];
            GeometryPart part = (GeometryPart)_model.Geometry.Parts[addedName];
            part.Name = partName;
            _model.Geometry.Parts.Replace(addedName, partName, part);
            // Keeping the brep text on the part is what lets later operations write it out again
            // with WriteCadFile.
            part.CADFileData = File.ReadAllText(brepFileName);
            if (color != null) part.Color = color.Value;
            return part;
        }
        // A compound part of the bodies of the brep file: each body is a sub part with its name, and the compound itself, hidden,
        // holds the whole of the CAD model and is what is meshed
        private CompoundGeometryPart AddCompoundPart(string brepFileName, string compoundName, string[] subPartNames,
                                                     Color[] colors)
        {
            // Each body file is a solid of the brep. It is added as its own visible part with the
            // given name and, when colors are given, the color at the same index.
            string[] bodyFileNames = GetCadBodyFileNames(brepFileName);
            for (int i = 0; i < bodyFileNames.Length; i++) AddCadPart(bodyFileNames[i], subPartNames[i], colors?[i]);
            // The whole brep is added last as an ordinary part, then swapped for the compound, so
            // the compound holds the whole CAD model and the bodies are its sub parts.
            return ReplaceWithCompoundPart(AddCadPart(brepFileName, compoundName, null), subPartNames);
        }
        // The part, holding the whole of the sub parts, replaced by the hidden compound part of them
        private CompoundGeometryPart ReplaceWithCompoundPart(GeometryPart whole, string[] subPartNames)
        {
            // The compound takes the part's name, id, node and element labels, element types,
            // visualization, box, mass properties, metadata, CAD data and color, so it stands in
            // for the part unchanged but hidden.
            CompoundGeometryPart compoundPart = new CompoundGeometryPart(whole.Name, whole.PartId, whole.NodeLabels, whole.Labels,
                                                                         whole.ElementTypes, subPartNames);
            compoundPart.Visualization = whole.Visualization;
            compoundPart.BoundingBox = whole.BoundingBox;
            compoundPart.MassProperties = whole.MassProperties;
            compoundPart.GeometryMetadata = whole.GeometryMetadata;
            compoundPart.CADFileData = whole.CADFileData;
            compoundPart.Color = whole.Color;
            compoundPart.Visible = false;
            _model.Geometry.Parts.Replace(whole.Name, whole.Name, compoundPart);
            return compoundPart;
        }
        private void RunCadKernel(GeometryPart part, string operationName, string keyword, string[] fileNames, string values,
                                  string outputFileName)
        {
            _netgenRunner.RunCadKernel(part, operationName, keyword, fileNames, values, outputFileName);
        }

        #endregion  ################################################################################################################

        #region Copies and transforms  #############################################################################################

        public void CopyAndTransformPartsCommand(ViewGeometryModelResults view, string[] partNames, double[][] matrix,
                                                 int numberOfCopies)
        {
            // The command records the copy in the history and executes it.
            _commands.AddAndExecute(new CCopyAndTransformParts(view, partNames, matrix, numberOfCopies));
        }
        // Each copy is moved by the transformation once more than the one before it; the parts stay where they are. A copy of a
        // CAD part gets the CAD data moved by the kernel
        public void CopyAndTransformParts(ViewGeometryModelResults view, string[] partNames, double[][] matrix, int numberOfCopies)
        {
            FeMesh mesh = GetPartsMesh(view);
            // After each round the matrix is composed with itself once more, so copy k is moved by
            // the transformation k times. A translation of 10 in x with 3 copies gives copies at
            // 10, 20 and 30.
            double[][] copyMatrix = matrix;
            for (int copy = 1; copy <= numberOfCopies; copy++)
            {
                foreach (string partName in partNames)
                {
                    BasePart part = mesh.Parts[partName];
                    // Every copy of every part gets a fresh name from GetNewPartName.
                    string copyName = GetNewPartName(partName);
                    if (view == ViewGeometryModelResults.Geometry && part is CompoundGeometryPart compoundPart)
                    {
                        // A compound in the geometry view is copied through the kernel with its
                        // sub parts. A CAD part is copied by moving its brep. Any other part is
                        // copied node by node.
                        CopyCompoundPart(compoundPart, copyName, copyMatrix);
                        continue;
                    }
                    if (view == ViewGeometryModelResults.Geometry && part is GeometryPart geometryPart && geometryPart.IsCADPart)
                    {
                        string transformedFileName = TransformCadFile(geometryPart, copyMatrix);
                        AddCadPart(transformedFileName, copyName, part.Color);
                        continue;
                    }
                    // A mesh copy keeps the source's color and element types. Its face types are
                    // detected again only when the source had them.
                    BasePart addedPart = AddPartsCopy(mesh, new BasePart[] { part }, copyMatrix, copyName);
                    addedPart.Color = part.Color;
                    addedPart.SetElementTypeEnums(part.GetElementTypeEnums());
                    if (part.Visualization?.FaceTypes != null) mesh.DetectPartFaceTypes(addedPart, true);
                }
                copyMatrix = Compose(matrix, copyMatrix);
            }
            // In the model view, the element types of the mesh parts are updated once after all
            // copies are made.
            if (view == ViewGeometryModelResults.Model) _model.UpdateMeshPartsElementTypes(false);
            mesh.ComputeBoundingBox();
            UpdateAfterPartsChanged();
        }
        // The nodes and elements of the parts moved by the transformation, added to the mesh as one part with the name
        private static BasePart AddPartsCopy(FeMesh mesh, BasePart[] parts, double[][] matrix, string name)
        {
            // The copy keeps the node and element ids of the source. Node coordinates are
            // transformed, and elements are deep-copied so the source elements keep their node
            // order.
            FeMesh partMesh = new FeMesh(mesh.MeshRepresentation);
            foreach (int nodeId in parts.SelectMany(part => part.NodeLabels).Distinct())
            {
                double[] q = Transform(matrix, mesh.Nodes[nodeId].Coor);
                partMesh.Nodes.Add(nodeId, new FeNode(nodeId, q[0], q[1], q[2]));
            }
            int[] elementIds = parts.SelectMany(part => part.Labels).ToArray();
            foreach (int elementId in elementIds)
            {
                FeElement element = mesh.Elements[elementId].DeepCopy();
                // A negative determinant means the transformation mirrors. Reordering the nodes
                // keeps the copied elements from being turned inside out.
                if (Determinant(matrix) < 0) ReflectElementNodes(element);
                partMesh.Elements.Add(elementId, element);
            }
            partMesh.UpdateMaxNodeAndElementIds();
            partMesh.AddPartFromElements(name, elementIds);
            // The first part that AddMesh returns is the copy made from elementIds.
            return mesh.Parts[mesh.AddMesh(partMesh)[0]];
        }
        // The copy of a compound part is a compound of copies of its sub parts
        private void CopyCompoundPart(CompoundGeometryPart compoundPart, string copyName, double[][] matrix)
        {
            // The moved brep goes through the kernel's compound operation with one input. That
            // gives a brep with body files that AddCompoundPart can split into sub parts.
            string transformedFileName = TransformCadFile(compoundPart, matrix);
            string copyFileName = Path.Combine(_settings.GetWorkDirectory(), "compoundCopy.brep");
            RunCadKernel(compoundPart, "Copy", "BREP_COMPOUND", new string[] { copyFileName, "1", transformedFileName }, "",
                         copyFileName);
            // Every name the compound uses, sub part or cell sub part, gets one new name. The same
            // old name therefore maps to the same new name in both lists.
            Dictionary<string, string> newNames = compoundPart.SubPartNames.Concat(compoundPart.CellSubPartNames ?? new string[0])
                                                              .Distinct().ToDictionary(name => name, GetNewPartName);
            CompoundGeometryPart copy = AddCompoundPart(copyFileName, copyName, compoundPart.SubPartNames.Select(name => newNames[name]).ToArray(),
                                                        compoundPart.SubPartNames.Select(name => _model.Geometry.Parts[name].Color).ToArray());
            // The cell grouping of the source is carried over to the copy under the new names.
            copy.CellSubPartNames = compoundPart.CellSubPartNames?.Select(name => newNames[name]).ToArray();
        }
        // The CAD data of the part moved by the kernel; the file of the moved CAD model
        private string TransformCadFile(GeometryPart part, double[][] matrix)
        {
            string brepFileName = WriteCadFile(part, "transform.brep");
            string transformedFileName = Path.Combine(_settings.GetWorkDirectory(), "transformed.brep");
            // The kernel gets the 3×4 matrix as 12 numbers, row by row.
            RunCadKernel(part, "Transform", "BREP_TRANSFORM", new string[] { brepFileName, transformedFileName },
                         FormatValues(matrix.SelectMany(row => row)), transformedFileName);
            return transformedFileName;
        }
        /// <summary>
        /// Only the 3×3 linear part is used, and the translation column is ignored.
        /// </summary>
        internal static double Determinant(double[][] m)
        {
            return m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1]) - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0]) +
                   m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
        }
        // The node order of a solid element moved by a reflection, so that it is not turned inside out: the corners of the
        // tetrahedra, wedges and hexahedra and their mid nodes in the .inp order
        private static readonly Dictionary<int, int[]> _reflectedNodeOrders = new Dictionary<int, int[]>()
        {
            { 4, new int[] { 0, 2, 1, 3 } },
            { 10, new int[] { 0, 2, 1, 3, 6, 5, 4, 7, 9, 8 } },
            { 6, new int[] { 0, 2, 1, 3, 5, 4 } },
            { 15, new int[] { 0, 2, 1, 3, 5, 4, 8, 7, 6, 11, 10, 9, 12, 14, 13 } },
            { 8, new int[] { 0, 3, 2, 1, 4, 7, 6, 5 } },
            { 20, new int[] { 0, 3, 2, 1, 4, 7, 6, 5, 11, 10, 9, 8, 15, 14, 13, 12, 16, 19, 18, 17 } },
        };
        // The node order of a moved triangle or quadrilateral, so that its normal is the mirror image of the one it had
        private static readonly Dictionary<int, int[]> _reflectedShellNodeOrders = new Dictionary<int, int[]>()
        {
            { 3, new int[] { 0, 2, 1 } },
            { 6, new int[] { 0, 2, 1, 5, 4, 3 } },
            { 4, new int[] { 0, 3, 2, 1 } },
            { 8, new int[] { 0, 3, 2, 1, 7, 6, 5, 4 } },
        };
        private static void ReflectElementNodes(FeElement element)
        {
            // The permutation is chosen by element kind and node count. A tetrahedron [a, b, c, d]
            // becomes [a, c, b, d]. Other kinds and other node counts are left as they are.
            Dictionary<int, int[]> orders = element is FeElement3D ? _reflectedNodeOrders :
                                            element is FeElement2D ? _reflectedShellNodeOrders : null;
            if (orders != null && orders.TryGetValue(element.NodeIds.Length, out int[] order))
                element.NodeIds = order.Select(i => element.NodeIds[i]).ToArray();
        }
        private static double[] Transform(double[][] matrix, double[] p)
        {
            // Each row gives one coordinate: its first three entries act on the point, and the
            // fourth is the translation.
            return Enumerable.Range(0, 3).Select(i => matrix[i][0] * p[0] + matrix[i][1] * p[1] + matrix[i][2] * p[2] + matrix[i][3])
                             .ToArray();
        }
        // The transformation b followed by a
        private static double[][] Compose(double[][] a, double[][] b)
        {
            // Composes the two affine maps. The linear parts multiply, and b's translation goes
            // through a's linear part before a's own translation is added. Two translations of 10
            // in x give one of 20.
            double[][] c = new double[3][];
            for (int i = 0; i < 3; i++)
            {
                c[i] = new double[4];
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 3; k++) c[i][j] += a[i][k] * b[k][j];
                }
                c[i][3] += a[i][3];
            }
            return c;
        }

        #endregion  ################################################################################################################

        #region Compounds  #########################################################################################################

        public void CreateAndImportCompoundPartCommand(string[] partNames)
        {
            // The command records the compound creation in the history and executes it.
            _commands.AddAndExecute(new CCreateAndImportCompoundPart(partNames));
        }
        // The CAD parts are fragmented by the kernel into one compound whose solids share the faces they touch on: each solid
        // is a sub part named after the part it came from, which it replaces
        public void CreateAndImportCompoundPart(string[] partNames)
        {
            GeometryPart[] parts = partNames.Select(name => (GeometryPart)_model.Geometry.Parts[name]).ToArray();
            string compoundName = GetNewPartName("Compound");
            // The first part decides the path: when it is not a CAD part, the parts are combined
            // from their triangles instead of by the kernel.
            if (!parts[0].IsCADPart)
            {
                CreateStlCompoundPart(parts, compoundName);
                return;
            }
            // Input files are numbered from 1. The kernel gets the output file, the input count,
            // then the inputs in the order of partNames.
            string[] inputFileNames = parts.Select((part, i) => WriteCadFile(part, "compound_input" + (i + 1) + ".brep")).ToArray();
            string brepFileName = Path.Combine(_settings.GetWorkDirectory(), "compound.brep");
            RunCadKernel(parts[0], "Compound part", "BREP_COMPOUND",
                         new string[] { brepFileName, parts.Length.ToString() }.Concat(inputFileNames).ToArray(), "", brepFileName);
            // One line per solid of the result, giving the 1-based index of the input it came
            // from. A value of 0 or less names no single input: such a solid is named "Overlap"
            // and takes the color of the first part.
            int[] origins = File.ReadAllLines(brepFileName + ".origins").Select(int.Parse).ToArray();
            Color[] colors = origins.Select(origin => parts[Math.Max(origin, 1) - 1].Color).ToArray();
            int[] partIds = parts.Select(part => part.PartId).ToArray();
            // The source parts are removed before names are picked, so a solid can take back its
            // source part's name: parts A and B give sub parts A and B, not A-1 and B-1.
            RemoveGeometryParts(partNames, softDelete: false, validInvalid: false);
            string[] subPartNames = origins.Select(origin => GetNewPartName(origin > 0 ? partNames[origin - 1] : "Overlap")).ToArray();
            // Two solids from the same source get the same name from GetNewPartName, so a repeated
            // name gets the position of its solid added: origins [1, 1, 2] of parts A and B give
            // A, A-2, B.
            for (int i = 1; i < subPartNames.Length; i++)
                if (subPartNames.Take(i).Contains(subPartNames[i])) subPartNames[i] = subPartNames[i] + "-" + (i + 1);
            CompoundGeometryPart compoundPart = AddCompoundPart(brepFileName, compoundName, subPartNames, colors);
            compoundPart.CreatedFromPartNames = partNames.ToArray();
            // The sub parts keep the ids of the parts they came from
            for (int i = 0; i < subPartNames.Length; i++)
            {
                // A sub part takes back its source's id only while no part in the geometry has
                // that id. Once one sub part has taken it, the others from the same source keep
                // their new ids.
                int partId = origins[i] > 0 ? partIds[origins[i] - 1] : -1;
                if (partId > 0 && !_model.Geometry.Parts.Values.Any(part => part.PartId == partId))
                    _model.Geometry.ChangePartId(subPartNames[i], partId);
            }
            WriteDataToOutput("Compound part: " + compoundName + " of the parts " + string.Join(", ", subPartNames) + ".");
            UpdateAfterImport(".brep");
        }
        // The stl parts are the sub parts of the compound, which, hidden, holds a copy of their triangles: the mesher meshes the
        // triangles of the sub parts together
        private void CreateStlCompoundPart(GeometryPart[] parts, string compoundName)
        {
            // The identity matrix copies the triangles without moving them.
            double[][] identity = new double[][] { new double[] { 1, 0, 0, 0 }, new double[] { 0, 1, 0, 0 }, new double[] { 0, 0, 1, 0 } };
            string[] subPartNames = parts.Select(part => part.Name).ToArray();
            // The copy of all the stl parts' triangles becomes the hidden compound, and the stl
            // parts stay visible as its sub parts.
            GeometryPart whole = (GeometryPart)AddPartsCopy(_model.Geometry, parts, identity, compoundName);
            CompoundGeometryPart compoundPart = ReplaceWithCompoundPart(whole, subPartNames);
            compoundPart.CreatedFromPartNames = subPartNames;
            WriteDataToOutput("Compound part: " + compoundName + " of the parts " + string.Join(", ", subPartNames) + ".");
            UpdateAfterImport(".stl");
        }
        public void RegenerateCompoundPartsCommand(string[] compoundPartNames)
        {
            _commands.AddAndExecute(new CRegenerateCompoundParts(compoundPartNames));
        }
        // The compound is made again from the CAD data of its sub parts, or from the triangles of its stl sub parts
        public void RegenerateCompoundParts(string[] compoundPartNames)
        {
            foreach (string compoundName in compoundPartNames)
            {
                // Each compound is rebuilt from the current state of its sub parts and keeps its
                // name.
                CompoundGeometryPart compoundPart = (CompoundGeometryPart)_model.Geometry.Parts[compoundName];
                string[] subPartNames = compoundPart.SubPartNames;
                GeometryPart[] subParts = subPartNames.Select(name => (GeometryPart)_model.Geometry.Parts[name]).ToArray();
                int compoundPartId = compoundPart.PartId;
                if (!compoundPart.IsCADPart)
                {
                    // The triangles of the stl sub parts as they are now
                    _model.HoldPartIds(new int[] { compoundPartId });
                    try
                    {
                        _model.Geometry.RemoveParts(new string[] { compoundName }, out _);
                        CreateStlCompoundPart(subParts, compoundName);
                    }
                    finally { _model.ReleaseHeldPartIds(); }
                    _model.Geometry.ChangePartId(compoundName, compoundPartId);
                    continue;
                }
                // The kernel fuses the current CAD data of the sub parts again, so a change to one
                // sub part reaches the shared faces of the compound.
                string[] inputFileNames = subParts.Select((part, i) => WriteCadFile(part, "compound_input" + (i + 1) + ".brep")).ToArray();
                string brepFileName = Path.Combine(_settings.GetWorkDirectory(), "compound.brep");
                RunCadKernel(compoundPart, "Regenerate compound part", "BREP_COMPOUND",
                             new string[] { brepFileName, subParts.Length.ToString() }.Concat(inputFileNames).ToArray(), "", brepFileName);
                Color[] colors = subParts.Select(part => part.Color).ToArray();
                // The sub part ids come first and the compound's id last, matching the loop below,
                // where index i names a sub part while i is below their count and the compound
                // after that.
                int[] partIds = subParts.Select(part => part.PartId).Concat(new int[] { compoundPart.PartId }).ToArray();
                string[] createdFrom = compoundPart.CreatedFromPartNames;
                string[] cellSubPartNames = compoundPart.CellSubPartNames;
                string[] bodyFileNames = GetCadBodyFileNames(brepFileName);
                // Nothing is removed until the kernel gives one solid per sub part, since the sub
                // parts are matched to the solids by position.
                if (bodyFileNames.Length != subPartNames.Length)
                    throw new CaeException("Regenerate compound part: the compound part " + compoundName + " would get " +
                                           bodyFileNames.Length + " solids instead of " + subPartNames.Length + ".");
                _model.HoldPartIds(partIds);
                try
                {
                    RemoveGeometryParts(new string[] { compoundName }, softDelete: true, validInvalid: false);
                    // AddCompoundPart makes a new compound object, so its creation names and cell
                    // grouping are copied from the old one below.
                    compoundPart = AddCompoundPart(brepFileName, compoundName, subPartNames, colors);
                }
                finally { _model.ReleaseHeldPartIds(); }
                compoundPart.CreatedFromPartNames = createdFrom;
                compoundPart.CellSubPartNames = cellSubPartNames;
                for (int i = 0; i < partIds.Length; i++)
                    _model.Geometry.ChangePartId(i < subPartNames.Length ? subPartNames[i] : compoundName, partIds[i]);
            }
            UpdateAfterImport(".brep");
        }
        public void SwapPartGeometriesCommand(string partName1, string partName2)
        {
            _commands.AddAndExecute(new CSwapPartGeometries(partName1, partName2));
        }
        // Each part gets the CAD data of the other and keeps its name, id and color
        public void SwapPartGeometries(string partName1, string partName2)
        {
            GeometryPart part1 = (GeometryPart)_model.Geometry.Parts[partName1];
            GeometryPart part2 = (GeometryPart)_model.Geometry.Parts[partName2];
            // Only two CAD parts can swap, since the swap exchanges brep text.
            if (!part1.IsCADPart || !part2.IsCADPart) throw new CaeException("Only the geometries of two CAD parts can be swapped.");
            // Both files are written before either part is replaced, so the second file still
            // holds the second part's original data.
            string brepFileName1 = WriteCadFile(part1, "swap1.brep");
            string brepFileName2 = WriteCadFile(part2, "swap2.brep");
            ReplacePartGeometryFromFile(part1, brepFileName2, refreshMesh: false);
            ReplacePartGeometryFromFile((GeometryPart)_model.Geometry.Parts[partName2], brepFileName1, refreshMesh: false);
            CheckAndUpdateModelValidity(false);
        }

        #endregion  ################################################################################################################

        #region Shells and solids  #################################################################################################

        public void ConvertShellToSolidCommand(string[] partNames)
        {
            // toSolid true selects the shell-to-solid conversion.
            _commands.AddAndExecute(new CConvertShellSolid(partNames, true));
        }
        public void ConvertSolidToShellCommand(string[] partNames)
        {
            _commands.AddAndExecute(new CConvertShellSolid(partNames, false));
        }
        // The faces of a shell part are filled as a solid, or the solids of a part (of a compound as a whole) are left as
        // their faces; the part keeps its name, id and color
        public void ConvertShellSolid(string[] partNames, bool toSolid)
        {
            foreach (string partName in partNames)
            {
                GeometryPart part = (GeometryPart)_model.Geometry.Parts[partName];
                string brepFileName = WriteCadFile(part, "convert.brep");
                string convertedFileName = Path.Combine(_settings.GetWorkDirectory(), "converted.brep");
                RunCadKernel(part, toSolid ? "Shell to solid" : "Solid to shell", toSolid ? "BREP_SHELL_TO_SOLID" : "BREP_SOLID_TO_SHELL",
                             new string[] { brepFileName, convertedFileName }, "", convertedFileName);
                // A compound is converted as a whole and replaced by one part that keeps its name,
                // id and color. Any other part gets the converted brep in place.
                if (part is CompoundGeometryPart compoundPart)
                {
                    ReplaceCompoundWithPart(compoundPart, convertedFileName, partName, part.PartId, part.Color,
                                            "Solid to shell", new int[0]);
                }
                else ReplacePartGeometryFromFile(part, convertedFileName, refreshMesh: false);
                // The kernel can return another part type than asked for. The part keeps what it
                // returned, a message is written, and the remaining parts are still converted.
                if (_model.Geometry.Parts[partName].PartType != (toSolid ? PartType.Solid : PartType.Shell))
                    WriteDataToOutput((toSolid ? "Shell to solid" : "Solid to shell") + ": the part " + partName +
                                      " did not become a " + (toSolid ? "solid" : "shell") + " part.");
            }
            CheckAndUpdateModelValidity(false);
        }

        #endregion  ################################################################################################################

        #region Splits  ############################################################################################################

        public void SplitGeometryCommand(GeometryFeature geometryFeature)
        {
            _commands.AddAndExecute(new CSplitGeometry(geometryFeature));
        }
        // The kernel splits the solids of the parts by the tool (a part cut into pieces becomes a compound part of the pieces,
        // its cells, all of the sub part named as the part) or the selected faces (the part keeps its name). The counts are
        // the faces each part gained
        public void SplitGeometry(GeometryFeature geometryFeature)
        {
            bool solid = geometryFeature.SplitType == SplitTypeEnum.Solid;
            // For each part name, the numbers passed to the kernel: kernel face ids for a face
            // split, or 1-based solid positions in the compound for a solid split. A part that is
            // not a compound gets an empty list, and the tool cuts all of it.
            Dictionary<string, List<int>> partFaceIds = new Dictionary<string, List<int>>();
            foreach (int geometryId in geometryFeature.CreationIds)
            {
                // Each selected geometry id gives its part. Ids whose part is gone are skipped.
                BasePart part = _model.Geometry.GetPartFromId(FeMesh.GetPartIdFromGeometryId(geometryId));
                if (part == null) continue;
                // A sub part names its solid of the compound, the compound all of them; faces are split on their sub parts
                CompoundGeometryPart compound = _model.GetCompoundPartOfSubPart(part.Name);
                // In a solid split, a picked sub part sends its compound to the kernel with the
                // sub part's position: picking B in a compound with sub parts A, B gives the entry
                // C: [2].
                string partName = solid ? compound?.Name ?? part.Name : part.Name;
                if (!partFaceIds.ContainsKey(partName)) partFaceIds.Add(partName, new List<int>());
                if (!solid) partFaceIds[partName].Add(GetSplitGeometryKernelId(geometryId));
                else if (compound != null) partFaceIds[partName].Add(Array.IndexOf(compound.SubPartNames, part.Name) + 1);
            }
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            foreach (KeyValuePair<string, List<int>> entry in partFaceIds)
            {
                GeometryPart part = (GeometryPart)_model.Geometry.Parts[entry.Key];
                // The face count before the split, against which the faces added are counted.
                int numOfFaces = part.Visualization.FaceCount;
                string brepFileName = WriteCadFile(part, "split.brep");
                string splitFileName = Path.Combine(_settings.GetWorkDirectory(), "splitResult.brep");
                // The kernel values are the fuzzy value, SOLIDS or FACES, the count and the ids,
                // followed by the tool. Fuzzy 0 with kernel faces 5 and 7 gives "0 FACES 2 5 7
                // PLANE ...".
                string values = FormatValues(new double[] { geometryFeature.FuzzyValue }) + (solid ? " SOLIDS " : " FACES ") +
                                entry.Value.Count + string.Concat(entry.Value.Select(id => " " + id));
                values += " " + GetSplitToolArguments(geometryFeature, part, brepFileName);
                RunCadKernel(part, "Split", "BREP_SPLIT", new string[] { brepFileName, splitFileName }, values, splitFileName);
                //
                string[] bodyFileNames = GetCadBodyFileNames(splitFileName);
                CompoundGeometryPart oldCompound = part as CompoundGeometryPart;
                int numOfFacesAfter;
                // A face split, or a solid split that leaves a plain part in one piece, only
                // replaces the part's brep. The compound that holds the part as a sub part is then
                // regenerated so their shared faces match.
                if (!solid || (bodyFileNames.Length == 1 && oldCompound == null))
                {
                    ReplacePartGeometryFromFile(part, splitFileName, refreshMesh: true);
                    RegenerateCompoundOfSubPart(entry.Key);
                    numOfFacesAfter = _model.Geometry.Parts[entry.Key].Visualization.FaceCount;
                }
                else
                {
                    // The cells of the split part: a solid cut into pieces gives new cells of its sub part, an uncut one stays
                    string[] oldCells = oldCompound == null ? new string[] { part.Name } : oldCompound.SubPartNames;
                    string[] oldSubParts = oldCompound == null ? oldCells : oldCompound.CellSubPartNames ?? oldCells;
                    Color[] oldColors = oldCells.Select(name => _model.Geometry.Parts[name].Color).ToArray();
                    // Each solid of the result has the 1-based index of the old cell it came from.
                    // Values below 1 are taken as the first cell.
                    int[] origins = File.ReadAllLines(splitFileName + ".origins").Select(line => Math.Max(int.Parse(line), 1)).ToArray();
                    string compoundName = oldCompound?.Name ?? GetNewPartName("Compound");
                    // A compound that is split again keeps its cells' ids and its own id. For a
                    // plain part no ids are held.
                    int[] partIds = oldCompound == null ? new int[0] : oldCells.Select(name => _model.Geometry.Parts[name].PartId)
                                                                                .Concat(new int[] { oldCompound.PartId }).ToArray();
                    _model.HoldPartIds(partIds);
                    CompoundGeometryPart compoundPart;
                    string[] cellNames = new string[bodyFileNames.Length];
                    try
                    {
                        // The old part is removed before naming, so its name and its cells' names
                        // can be used again.
                        RemoveGeometryParts(new string[] { part.Name }, softDelete: false, validInvalid: false);
                        HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < cellNames.Length; i++)
                        {
                            // An old cell left in one piece keeps its name. Every piece of a cut
                            // cell is named after its sub part with the first free "-Cell-k": a
                            // plain part P cut in three gives P-Cell-1, P-Cell-2, P-Cell-3.
                            string name = origins.Count(origin => origin == origins[i]) == 1 && oldCompound != null ?
                                          oldCells[origins[i] - 1] : oldSubParts[origins[i] - 1] + "-Cell-1";
                            for (int k = 2; usedNames.Contains(name) || _model.GetReservedPartNames().Contains(name); k++)
                                name = oldSubParts[origins[i] - 1] + "-Cell-" + k;
                            usedNames.Add(name);
                            cellNames[i] = name;
                        }
                        // Each cell takes the color of the old cell it came from.
                        compoundPart = AddCompoundPart(splitFileName, compoundName, cellNames,
                                                       origins.Select(origin => oldColors[origin - 1]).ToArray());
                    }
                    finally { _model.ReleaseHeldPartIds(); }
                    // Re-splitting keeps the compound's id. A new compound keeps the id it was
                    // given when added.
                    if (oldCompound != null) _model.Geometry.ChangePartId(compoundName, oldCompound.PartId);
                    // Each new cell belongs to the sub part of the old cell it came from, so a cut
                    // sub part stays one sub part made of several cells.
                    compoundPart.CellSubPartNames = origins.Select(origin => oldSubParts[origin - 1]).ToArray();
                    compoundPart.CreatedFromPartNames = oldCompound?.CreatedFromPartNames;
                    numOfFacesAfter = compoundPart.Visualization.FaceCount;
                    WriteDataToOutput("Split: the part " + part.Name + " was cut into " + cellNames.Length + " cells of the compound part " +
                                      compoundPart.Name + ".");
                }
                // Counts the faces added. For a cut into cells, the count is against the faces of
                // the whole new compound.
                _lastGeometryOperationCounts[entry.Key] = numOfFacesAfter - numOfFaces;
            }
            WriteGeometryOperationReport("Split", "faces were added");
            UpdateAfterImport(".brep");
        }
        // The tool as the kernel takes it
        private string GetSplitToolArguments(GeometryFeature geometryFeature, GeometryPart part, string brepFileName)
        {
            BoundingBox box = part.BoundingBox;
            // The part's bounding box is what the extrusion of an edge tool is sized from.
            double[] extent = new double[] { box.MinX, box.MaxX, box.MinY, box.MaxY, box.MinZ, box.MaxZ };
            int[] splitterIds = geometryFeature.SplitterIds ?? new int[0];
            if (geometryFeature is SplitByPlaneThreePoints threePoints)
            {
                // Points that were not given are taken from the first three picks. A pick that
                // yields no point leaves the slot as it was.
                if (threePoints.NumberOfPoints < 3)
                {
                    for (int i = 0; i < Math.Min(3, splitterIds.Length); i++)
                        if (TryGetSplitGeometryPoint(splitterIds[i], out double[] point)) threePoints.Points[i] = point;
                    threePoints.NumberOfPoints = 3;
                }
                // Three points on one line give no plane normal, and the split stops before the
                // kernel is called.
                if (threePoints.GetPlaneNormal() == null) throw new CaeException("The three points of the split plane lie on one line.");
                return "PLANE " + FormatValues(threePoints.GetPlaneOrigin().Concat(threePoints.GetPlaneNormal()));
            }
            if (geometryFeature is SplitByPointAndNormal pointAndNormal)
            {
                foreach (int splitterId in splitterIds)
                {
                    // A pick on a point supplies the plane point, and the other picks supply the
                    // normal. Only the first pick of each kind is used.
                    if (pointAndNormal.Point == null && IsSplitGeometryPickOnThePoint(splitterId, new Dictionary<int, SelectionNodeMouse>(),
                                                                                       geometryFeature) &&
                        TryGetSplitGeometryPoint(splitterId, out double[] point)) pointAndNormal.Point = point;
                    else if (pointAndNormal.Normal == null && TryGetSplitGeometryDirection(splitterId, out double[] direction))
                        pointAndNormal.Normal = direction;
                }
                // Without a picked point, the plane goes through the middle of the part's bounding
                // box.
                if (pointAndNormal.Point == null)
                    pointAndNormal.Point = new double[] { (box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2 };
                return "PLANE " + FormatValues(pointAndNormal.GetPlaneOrigin().Concat(pointAndNormal.GetPlaneNormal()));
            }
            if (geometryFeature is SplitByLineTwoPoints line)
            {
                if (line.NumberOfPoints < 2)
                {
                    for (int i = 0; i < Math.Min(2, splitterIds.Length); i++)
                        if (TryGetSplitGeometryPoint(splitterIds[i], out double[] point)) line.Points[i] = point;
                }
                // A line is sent as its two end points, six numbers.
                return "LINE " + FormatValues(line.Points[0].Concat(line.Points[1]));
            }
            // The edges and faces of the tool are on one part
            GeometryPart toolPart = splitterIds.Length == 0 ? part :
                                    (GeometryPart)_model.Geometry.GetPartFromId(FeMesh.GetPartIdFromGeometryId(splitterIds[0]));
            string toolFileName = toolPart == part ? brepFileName : WriteCadFile(toolPart, "splitTool.brep");
            // The tool ids are sent as a count followed by their kernel ids.
            string ids = splitterIds.Length + string.Concat(splitterIds.Select(id => " " + GetSplitGeometryKernelId(id)));
            if (geometryFeature is SplitByExtrudedEdges extrudedEdges)
            {
                UpdateSplitGeometryExtrusionDirection(extrudedEdges);
                GetSplitGeometryExtrusion(extrudedEdges, extent, out double[] first, out double[] second);
                return "EXTRUDE \"" + toolFileName.ToUTF8() + "\" " + FormatValues(first.Concat(second)) + " " + ids;
            }
            if (geometryFeature is SplitByExtendedFace extendedFace)
                return "SURFACE \"" + toolFileName.ToUTF8() + "\" " + FormatValues(new double[] { extendedFace.Offset }) + " " + ids;
            throw new CaeException("The split tool " + geometryFeature.DisplayName + " is not known.");
        }
        /// <summary>
        /// The command records the rename in the history and executes it.
        /// </summary>
        public void RenameSplitSubPartCommand(string compoundPartName, string oldSubPartName, string newSubPartName)
        {
            _commands.AddAndExecute(new CRenameSplitSubPart(compoundPartName, oldSubPartName, newSubPartName));
        }
        // The sub part, its cells named after it and the mesh part meshed from it get the new name
        public void RenameSplitSubPart(string compoundPartName, string oldSubPartName, string newSubPartName)
        {
            CompoundGeometryPart compoundPart = (CompoundGeometryPart)_model.Geometry.Parts[compoundPartName];
            string[] cellNames = compoundPart.SubPartNames.ToArray();
            for (int i = 0; i < cellNames.Length; i++)
            {
                // Only cells grouped under the old sub part and named after it with "-Cell-" are
                // renamed. They keep their suffix: P-Cell-2 becomes Q-Cell-2.
                if (compoundPart.CellSubPartNames[i] != oldSubPartName || !cellNames[i].StartsWith(oldSubPartName + "-Cell-")) continue;
                string newCellName = newSubPartName + cellNames[i].Substring(oldSubPartName.Length);
                BasePart cell = _model.Geometry.Parts[cellNames[i]];
                cell.Name = newCellName;
                _model.Geometry.Parts.Replace(cellNames[i], newCellName, cell);
                cellNames[i] = newCellName;
            }
            // The compound's sub part names are its cell names, so the renamed cells replace them
            // in place.
            compoundPart.SubPartNames = cellNames;
            compoundPart.CellSubPartNames = compoundPart.CellSubPartNames.Select(name => name == oldSubPartName ? newSubPartName : name)
                                                                         .ToArray();
            // A mesh part meshed from the sub part carries its name, so it is renamed with it.
            if (_model.Mesh != null && _model.Mesh.Parts.TryGetValue(oldSubPartName, out BasePart meshPart))
            {
                meshPart.Name = newSubPartName;
                _model.Mesh.Parts.Replace(oldSubPartName, newSubPartName, meshPart);
            }
            UpdateAfterPartsChanged();
        }
        public string GroupSplitCellsCommand(string compoundPartName, string[] cellNames, string subPartName)
        {
            // The command object holds the name the grouping chose, which is returned to the
            // caller.
            CGroupSplitCells command = new CGroupSplitCells(compoundPartName, cellNames, subPartName);
            _commands.AddAndExecute(command);
            return command.GroupName;
        }
        // The cells are put under the sub part; without a name, under the largest sub part all of whose cells are named, or
        // else a new one named after the sub part of the first cell
        public string GroupSplitCells(string compoundPartName, string[] cellNames, string subPartName)
        {
            CompoundGeometryPart compoundPart = (CompoundGeometryPart)_model.Geometry.Parts[compoundPartName];
            // Without a grouping, each cell is its own sub part.
            string[] cellSubPartNames = compoundPart.CellSubPartNames ?? compoundPart.SubPartNames.ToArray();
            if (subPartName == null)
            {
                // An existing sub part qualifies when all of its cells are among the given cells,
                // and the one with the most cells wins. With X of cells c1, c2 and Y of c3,
                // grouping c1, c2, c3 gives X.
                subPartName = cellSubPartNames.Distinct()
                    .Where(name => compoundPart.SubPartNames.Where((cell, i) => cellSubPartNames[i] == name).All(cellNames.Contains))
                    .OrderByDescending(name => cellSubPartNames.Count(n => n == name)).FirstOrDefault();
                // When no sub part qualifies, a new name is made from the sub part of the first
                // given cell, for example X-1.
                if (subPartName == null)
                    subPartName = GetNewPartName(cellSubPartNames[Array.IndexOf(compoundPart.SubPartNames, cellNames[0])]);
            }
            // The given cells take the chosen sub part, and every other cell keeps its own.
            compoundPart.CellSubPartNames = compoundPart.SubPartNames.Select((cell, i) => cellNames.Contains(cell) ? subPartName :
                                                                                          cellSubPartNames[i]).ToArray();
            UpdateAfterPartsChanged();
            return subPartName;
        }
        public string FuseBodiesCommand(string compoundPartName, string[] bodyNames)
        {
            // The command object holds the fused body's name, which is returned to the caller.
            CFuseBodies command = new CFuseBodies(compoundPartName, bodyNames);
            _commands.AddAndExecute(command);
            return command.FusedName;
        }
        // The kernel fuses the solids of the bodies (a sub part of a split stands for its cells) into the first of them
        public string FuseBodies(string compoundPartName, string[] bodyNames)
        {
            CompoundGeometryPart compoundPart = (CompoundGeometryPart)_model.Geometry.Parts[compoundPartName];
            string[] subPartNames = compoundPart.SubPartNames;
            // A name that is a cell is taken as it is, and a sub part name stands for all its
            // cells. Duplicates are dropped.
            string[] cellNames = bodyNames.SelectMany(name => subPartNames.Contains(name) ? new string[] { name } :
                                                                                             compoundPart.GetCellNames(name)).Distinct().ToArray();
            // Solid numbers are 1-based positions among the compound's sub parts, in the order the
            // brep holds them.
            int[] solidNumbers = cellNames.Select(name => Array.IndexOf(subPartNames, name) + 1).ToArray();
            string brepFileName = WriteCadFile(compoundPart, "fuse.brep");
            string fusedFileName = Path.Combine(_settings.GetWorkDirectory(), "fused.brep");
            RunCadKernel(compoundPart, "Fuse bodies", "BREP_FUSE", new string[] { brepFileName, fusedFileName },
                         solidNumbers.Length + string.Concat(solidNumbers.Select(number => " " + number)), fusedFileName);
            // The fused solid takes the name of the first cell to fuse.
            string fusedName = cellNames[0];
            string[] keptNames = subPartNames.Where(name => !cellNames.Contains(name)).ToArray();
            string[] cellSubPartNames = compoundPart.CellSubPartNames;
            int[] partIds = subPartNames.Select(name => _model.Geometry.Parts[name].PartId).ToArray();
            Color color = _model.Geometry.Parts[fusedName].Color;
            // The centers of the cells to fuse are taken before the compound is removed. They
            // later tell the fused solid apart from the kept ones.
            double[][] fusedCenters = cellNames.Select(name => _model.Geometry.Parts[name].MassProperties.CenterOfMass).ToArray();
            string[] bodyFileNames = GetCadBodyFileNames(fusedFileName);
            // When one solid is left, the compound is replaced by a plain part with the fused name
            // and the id of the first fused cell.
            if (bodyFileNames.Length == 1)
            {
                ReplaceCompoundWithPart(compoundPart, fusedFileName, fusedName, partIds[solidNumbers[0] - 1], color, "Fuse bodies",
                                        new int[0]);
                return fusedName;
            }
            // The solids of the fused compound by the sub parts they are: the fused one where the kept ones are not
            string[] newSubPartNames = new string[bodyFileNames.Length];
            Color[] colors = new Color[bodyFileNames.Length];
            int compoundPartId = compoundPart.PartId;
            _model.HoldPartIds(partIds.Concat(new int[] { compoundPartId }).ToArray());
            try
            {
                RemoveGeometryParts(new string[] { compoundPartName }, softDelete: true, validInvalid: false);
                int keptIndex = 0;
                // Kept names are given out in order to the bodies that hold none of the fused
                // centers. Once they run out, every remaining body counts as fused. Fusing B and C
                // of cells A, B, C leaves kept [A], and the body holding B's or C's center gets
                // the name B.
                for (int i = 0; i < bodyFileNames.Length; i++)
                {
                    FeMesh body = TessellateBrepFile(bodyFileNames[i], "body");
                    // Each body is tessellated only to get its bounding box for the center test.
                    bool fused = keptIndex >= keptNames.Length || IsFusedBody(body, fusedCenters);
                    newSubPartNames[i] = fused ? fusedName : keptNames[keptIndex++];
                    colors[i] = fused ? color : compoundPart.Color;
                }
                compoundPart = AddCompoundPart(fusedFileName, compoundPartName, newSubPartNames, colors);
            }
            finally { _model.ReleaseHeldPartIds(); }
            // Every solid takes the id of the old sub part with its name, so the fused solid gets
            // the id of its first cell.
            for (int i = 0; i < newSubPartNames.Length; i++)
                _model.Geometry.ChangePartId(newSubPartNames[i], partIds[Array.IndexOf(subPartNames, newSubPartNames[i])]);
            _model.Geometry.ChangePartId(compoundPartName, compoundPartId);
            if (cellSubPartNames != null)
                compoundPart.CellSubPartNames = newSubPartNames.Select(name => cellSubPartNames[Array.IndexOf(subPartNames, name)]).ToArray();
            UpdateAfterImport(".brep");
            return fusedName;
        }
        // Whether the body holds the center of one of the fused cells
        private static bool IsFusedBody(FeMesh body, double[][] fusedCenters)
        {
            // A body is fused when its bounding box holds the center of a fused cell. Cells
            // without a center are skipped.
            return fusedCenters.Any(center =>
            {
                BoundingBox box = body.BoundingBox;
                return center != null && center[0] >= box.MinX && center[0] <= box.MaxX && center[1] >= box.MinY &&
                       center[1] <= box.MaxY && center[2] >= box.MinZ && center[2] <= box.MaxZ;
            });
        }
        /// <summary>
        /// The command records the split in the history and executes it.
        /// </summary>
        public void SplitPeriodicFacesCommand(string[] partNames, int numOfFaces)
        {
            _commands.AddAndExecute(new CSplitPeriodicFaces(partNames, numOfFaces));
        }
        // The closed faces of each part (of a compound as a whole) are split through their axes
        public void SplitPeriodicFaces(string[] partNames, int numOfFaces)
        {
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            // Compound names are replaced by their sub parts, and each part is split once even
            // when named twice.
            foreach (string partName in partNames.SelectMany(name => (_model.Geometry.Parts[name] as CompoundGeometryPart)?.SubPartNames ??
                                                                     new string[] { name }).Distinct())
            {
                GeometryPart part = (GeometryPart)_model.Geometry.Parts[partName];
                int count = part.Visualization.FaceCount;
                string brepFileName = WriteCadFile(part, "periodic.brep");
                string splitFileName = Path.Combine(_settings.GetWorkDirectory(), "periodicSplit.brep");
                // numOfFaces is the only value passed to the kernel.
                RunCadKernel(part, "Split periodic faces", "BREP_SPLIT_PERIODIC", new string[] { brepFileName, splitFileName },
                             numOfFaces.ToString(), splitFileName);
                ReplacePartGeometryFromFile(part, splitFileName, refreshMesh: true);
                RegenerateCompoundOfSubPart(partName);
                // Counts the faces the split added to each part.
                _lastGeometryOperationCounts[partName] = _model.Geometry.Parts[partName].Visualization.FaceCount - count;
            }
            WriteGeometryOperationReport("Split periodic faces", "faces were added");
            CheckAndUpdateModelValidity(false);
        }
        // The compound of a sub part whose CAD data changed shares the faces of its solids again
        private void RegenerateCompoundOfSubPart(string subPartName)
        {
            CompoundGeometryPart compoundPart = _model.GetCompoundPartOfSubPart(subPartName);
            // Parts that are not sub parts of a compound have nothing to regenerate.
            if (compoundPart != null) RegenerateCompoundParts(new string[] { compoundPart.Name });
        }
        public void CadFacesOperationCommand(string operationName, GeometrySelection geometrySelection, double value)
        {
            // The command records the face operation in the history and executes it.
            _commands.AddAndExecute(new CCadFacesOperation(operationName, geometrySelection, value));
        }
        // Flipping, defeaturing, offsetting and fusing faces are handed to the kernel with the kernel ids of the faces; the
        // offset faces of a part are a new shell part, counted under its name
        public void CadFacesOperation(string operationName, GeometrySelection geometrySelection, double value)
        {
            // The selection's creation data is replayed to get the geometry ids, which are kept on
            // the selection. The controller's selection is cleared afterwards.
            _selection = geometrySelection.CreationData.DeepCopy(true);
            geometrySelection.GeometryIds = GetSelectionIds(true);
            _selection.Clear();
            // Any operation name other than the first three selects face fusing.
            string keyword = operationName == "Flip face orientations" ? "BREP_FLIP_FACES" : operationName == "Defeature" ?
                             "BREP_DEFEATURE" : operationName == "Offset face" ? "BREP_OFFSET_FACE" : "BREP_FUSE_FACES";
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            // Only surface ids are used, grouped by part, so the kernel runs once per part with
            // that part's faces.
            foreach (IGrouping<int, int> partIds in geometrySelection.GeometryIds.Where(id =>
                         ((GeometryType)FeMesh.GetItemTypePartIdsFromGeometryId(id)[1]).IsSurface()).GroupBy(FeMesh.GetPartIdFromGeometryId))
            {
                GeometryPart part = (GeometryPart)_model.Geometry.GetPartFromId(partIds.Key);
                string brepFileName = WriteCadFile(part, "faces.brep");
                string outputFileName = Path.Combine(_settings.GetWorkDirectory(), "facesResult.brep");
                // The values are the operation's value, the face count and the faces' kernel ids.
                RunCadKernel(part, operationName, keyword, new string[] { brepFileName, outputFileName },
                             FormatValues(new double[] { value }) + " " + partIds.Count() +
                             string.Concat(partIds.Select(id => " " + GetSplitGeometryKernelId(id))), outputFileName);
                int count = part.Visualization.FaceCount;
                // Offsetting leaves the part unchanged. The offset faces become a new part named
                // after it with "-Offset", counted by all its faces.
                if (keyword == "BREP_OFFSET_FACE")
                {
                    GeometryPart offsetPart = AddCadPart(outputFileName, GetNewPartName(part.Name + "-Offset"), part.Color);
                    _lastGeometryOperationCounts[offsetPart.Name] = offsetPart.Visualization.FaceCount;
                    continue;
                }
                ReplacePartGeometryFromFile(part, outputFileName, refreshMesh: true);
                // Other operations count the faces that disappeared, before minus after, the
                // reverse of the split counts.
                _lastGeometryOperationCounts[part.Name] = count - _model.Geometry.Parts[part.Name].Visualization.FaceCount;
            }
            UpdateAfterImport(".brep");
        }

        #endregion  ################################################################################################################
    }
}
