/*
 * Exercises the pmx mesh tools on meshed parts, one session per test. They cover quality-based
 * element sets and angle-based face detection on a cylinder, remeshing half of a plate, splitting
 * the cylinder with the plate, and growing a prism boundary layer from the end of a bar of
 * tetrahedra. Each test writes its geometry, sends one script of joined Python lines, and matches
 * the printed lines in the escaped answer against one expected string. The last test checks which
 * surfaces stay valid after these tools change the mesh beneath them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PrePoMax.Tests
{
    // The mesh tools of pmx on meshed gmsh parts: an element set from gmsh's element qualities and the faces of a model part
    // found by angle on a cylinder, the remeshing of half a plate's shell elements by the Mmg stand-in, which keeps them
    // joined to the other half, the split of the cylinder by the plate through its middle into two parts by the NetGen
    // stand-in; the prism boundary layer the NetGen stand-in grows from a face of a bar of tetrahedra, which it refuses to
    // grow again into the prisms; the surfaces on the faces these tools remove become invalid, the others stay valid
    public class MeshToolTests
    {
        [Fact]
        public void QualitySetEdgesByAngleAndRemeshingChangeTheModelMesh()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-mesh-tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The cylinder has radius 5 along z from 0 to 20. The rectangle spans x -6 to 14 and y
            // -6 to 6 at z = 10, so it covers the cylinder's whole cross-section at mid-height and
            // reaches past it on the +x side.
            foreach (string geometry in new[] { "Cylinder(1) = {0, 0, 0, 0, 0, 20, 5};", "Rectangle(1) = {-6, -6, 10, 20, 12};" })
            {
                // The first four characters, Cyli and Rect, name both the files and the parts the
                // imports make.
                string name = geometry.Substring(0, 4);
                File.WriteAllText(Path.Combine(folder, name + ".geo"), "SetFactory(\"OpenCASCADE\");\n" + geometry + "\n");
                // -0 writes the OpenCASCADE geometry as BREP without meshing, leaving the meshing
                // to pmx.
                using (Process gmsh = Process.Start(new ProcessStartInfo("gmsh", "\"" + Path.Combine(folder, name + ".geo") + "\" -0 -format brep -o \"" +
                                                                         Path.Combine(folder, name + ".brep") + "\"") { UseShellExecute = false }))
                {
                    gmsh.WaitForExit();
                }
            }
            try
            {
                // A minSICN set with bound -1, the bottom of that measure's range, must match a
                // set of all elements of part id 1, and a gamma set with bound 0.5 must not be
                // empty. At 5 degrees the faceted cylinder wall breaks into extra faces; at 60
                // degrees only the two caps and the wall remain. The remesh box, x -7 to 4, takes
                // the plate from -6 to 4, half its length of 20. With max_size 0.3 the element
                // count must exceed four times the original, while the area and edge count stay
                // the same, showing the new elements stay joined to the untouched half.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + Path.Combine(folder, "Cyli.brep") + "')",
                    "pmx.import_file(r'" + Path.Combine(folder, "Rect.brep") + "')",
                    "names = ['Cyli', 'Rect']",
                    "pmx.model.mesh.generate(names)",
                    "sets = pmx.model.element_sets",
                    "print(sets.add_from_quality('All', 'minSICN', names[0], True, -1).count == sets.add('Solid', " +
                    "pmx.create.selection_by_ids('femodel', 'elements', 'parts', [1])).count, sets.add_from_quality('Bad', 'gamma', names[0], False, 0.5).count > 0)",
                    "pmx.model.parts.find_edges_by_angle(names[0], 5)",
                    "print(pmx.model.parts[names[0]].get_face_data().count > 3)",
                    "pmx.model.parts.find_edges_by_angle(names[0], 60)",
                    "print(pmx.model.parts[names[0]].get_face_data().count)",
                    "plate = sets.add('Plate', pmx.create.selection_by_ids('femodel', 'elements', 'parts', [2])).count",
                    "edges = pmx.model.parts[names[1]].get_edge_data().count",
                    "pmx.model.mesh.remesh_elements(pmx.create.selection_by_box('femodel', 'elements', [-7, -7, 9], [4, 7, 11], 'Element', " +
                    "completely_inside=True), max_size=0.3)",
                    "print(sets.add('Remeshed', pmx.create.selection_by_ids('femodel', 'elements', 'parts', [2])).count > 4 * plate, " +
                    "round(pmx.model.parts[names[1]].surface_area, 6), pmx.model.parts[names[1]].get_edge_data().count == edges)",
                    "volume = pmx.model.parts[names[0]].volume",
                    "pmx.model.surfaces.add('Cut', pmx.create.selection_by_ids('femodel', 'surfaces', 'parts', [2]))",
                    "pmx.model.mesh.split_part_mesh_using_surface(pmx.create.region('PartName', names[0]), pmx.create.region('SurfaceName', 'Cut'))",
                    "halves = [pmx.model.parts[name].volume for name in (names[0], names[0] + '-1')]",
                    "print(round(sum(halves) / volume, 6), abs(halves[0] - halves[1]) < 0.01 * volume)");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // In order, the expected lines are both quality checks, extra faces at 5
                    // degrees, 3 faces at 60 degrees, and the remesh checks with area 20 * 12 =
                    // 240. The last line shows the split halves summing to the original volume
                    // (ratio 1.0) and differing by under 1 percent, since the plate cuts the
                    // cylinder at z = 10, its mid-height.
                    Assert.Contains("True True\\nTrue\\n3\\nTrue 240.0 True\\n1.0 True\\n", exec);
                    session.Exit(2);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
        [Fact]
        public void BoundaryLayerGrowsPrismsFromAFace()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-boundary-layer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A 10 x 2 x 2 bar along x, so its end face lies at x = 10 and its volume is 40.
            string brepFileName = Session.WriteBrep(folder, "Bar", "Box(1) = {0, 0, 0, 10, 2, 2};");
            try
            {
                // The box helper selects only what lies completely inside x from x0 to 10.1, with
                // margins in y and z, so x0 = 9.9 catches only the end face. The volume must still
                // read 40, so the layer of thickness 0.5 grows into the bar, between x = 9.5 and
                // 10. The element count in the box from 9.4 must equal the number of End faces,
                // one prism per face. The second call on the same face must raise, and the second
                // period-separated piece of its message is printed.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + brepFileName + "')",
                    "pmx.model.mesh.generate(['Bar'])",
                    "box = lambda target, by, x0: pmx.create.selection_by_box('femodel', target, [x0, -1, -1], [10.1, 3, 3], by, completely_inside=True)",
                    "end = box('geometry', 'GeometrySurface', 9.9)",
                    "pmx.model.mesh.generate_boundary_layer(end, 0.5)",
                    "faces = len(pmx.model.surfaces.add('End', box('surfaces', 'Surface', 9.9)).get_face_ids())",
                    "print(sorted(pmx.model.parts.get_element_types('Bar').values()), round(pmx.model.parts['Bar'].volume, 6), " +
                    "pmx.model.element_sets.add('Layer', box('elements', 'Element', 9.4)).count == faces > 0)",
                    "try: pmx.model.mesh.generate_boundary_layer(end, 0.5)",
                    "except Exception as e: print(str(e).split('.')[1])");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // The printed piece starts with the space that followed the first period. C3D4
                    // and C3D6 are the tetrahedra and the prisms.
                    Assert.Contains("['C3D4', 'C3D6'] 40.0 True\\n fatal error: A boundary layer is grown into tetrahedra only by the gmsh stand-in " +
                                    "of NetGen: the part has C3D6 elements", exec);
                    session.Exit(2);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
        [Fact]
        public void MeshToolsLeaveTheSurfacesOnTheirRemovedFacesInvalid()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-tool-surfaces-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The bar lies at x 20 to 30, clear of the cylinder and plate, so its end face at x =
            // 30 is the only thing in the End box.
            string[] shapes = { "Box(1) = {20, 0, 0, 10, 2, 2};", "Cylinder(1) = {0, 0, 0, 0, 0, 20, 5};", "Rectangle(1) = {-6, -6, 10, 20, 12};" };
            // Each name is paired with the shape at the same index.
            string[] brepFileNames = new[] { "Bar", "Cyli", "Rect" }.Select((name, i) => Session.WriteBrep(folder, name, shapes[i])).ToArray();
            try
            {
                // End lies on the face that takes the boundary layer, Left on the plate inside the
                // remesh box, and Side on the cylinder, which the split divides. Right covers the
                // plate from x 5.5 to 15, outside the remesh box and the cylinder's radius of 5.
                // FromNodes is built from Right's nodes, so both must keep equal, positive areas.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "for name in " + "[r'" + string.Join("', r'", brepFileNames) + "']: pmx.import_file(name)",
                    "pmx.model.mesh.generate(['Bar', 'Cyli', 'Rect'])",
                    "box = lambda target, by, a, b: pmx.create.selection_by_box('femodel', target, a, b, by, completely_inside=True)",
                    "S = pmx.model.surfaces",
                    "S.add('End', box('surfaces', 'Surface', [29.9, -1, -1], [30.1, 3, 3]))",
                    "S.add('Side', box('surfaces', 'Surface', [-6, -6, 12], [6, 6, 19]))",
                    "S.add('Left', box('surfaces', 'Surface', [-7, -7, 9.9], [4, 7, 10.1]))",
                    "S.add('Right', box('surfaces', 'Surface', [5.5, -7, 9.9], [15, 7, 10.1]))",
                    "pmx.model.node_sets.add('RightNodes', box('nodes', 'Node', [5.5, -7, 9.9], [15, 7, 10.1]))",
                    "S.add_from_node_set('FromNodes', 'RightNodes')",
                    "pmx.model.mesh.generate_boundary_layer(box('geometry', 'GeometrySurface', [29.9, -1, -1], [30.1, 3, 3]), 0.5)",
                    "pmx.model.mesh.remesh_elements(box('elements', 'Element', [-7, -7, 9], [4, 7, 11]), max_size=0.3)",
                    "S.add('Cut', pmx.create.selection_by_ids('femodel', 'surfaces', 'parts', [3]))",
                    "pmx.model.mesh.split_part_mesh_using_surface(pmx.create.region('PartName', 'Cyli'), pmx.create.region('SurfaceName', 'Cut'))",
                    "print([S[name].valid for name in ('End', 'Side', 'Left', 'Right', 'FromNodes')], S['FromNodes'].area == S['Right'].area > 0)");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // Only Right and FromNodes, on faces no tool changed, stay valid.
                    Assert.Contains("[False, False, False, True, True] True\\n", exec);
                    session.Exit(2);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
