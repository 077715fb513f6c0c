/*
 * Imports the bar of ModelGatewayTests and checks regions derived from its nodes in one printed
 * answer. It covers the area of a surface made from the Tip node set, the node ids inside a box,
 * and a centre-of-gravity reference point before and after the parts move 10 along z. It also
 * checks the bounding box of a translated copy.
 */
using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // Regions made from the mesh of the imported bar: a surface from a node set, a box selection and reference points
    // computed from nodes, again after the mesh is moved, and a translated copy of the part
    public class RegionTests
    {
        [Fact]
        public void SurfaceFromNodeSetBoxSelectionAndReferencePointsComeFromTheNodes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-regions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "bar.inp"), ModelGatewayTests.BarInp);
            try
            {
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + Path.Combine(folder, "bar.inp") + "')",
                    "print('area', pmx.model.surfaces.add_from_node_set('TipS', 'Tip').area)",
                    "box = pmx.create.selection_by_box('femodel', 'nodes', [-0.1, -0.1, 0.9], [1.1, 1.1, 1.1], 'Node')",
                    "print('box', sorted(pmx.model.node_sets.add('Mid', box).get_node_ids()))",
                    "rp = pmx.model.reference_points.add_from_region('RP-1', 'CenterOfGravity', 'NodeSetName', 'Tip')",
                    "print('cog', rp.get_coordinates())",
                    "pmx.model.parts.translate(pmx.model.parts.get_names(), [0, 0, 10])",
                    "print('moved', rp.get_coordinates())",
                    "pmx.model.parts.translate(['Part-1'], [2, 0, 0], number_of_copies=1)",
                    "print('copy', pmx.model.parts['Part-1-1'].get_bounding_box())");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // The Tip face at z = 2 is 1 x 1, giving area 1.0. The box spans z 0.9 to 1.1
                    // and so holds only the mid-height nodes 5 to 8. The mean of the Tip nodes is
                    // (0.5, 0.5, 2.0), and 12.0 after the move. The copy, shifted 2 along x from
                    // the moved part, spans x 2 to 3, y 0 to 1 and z 10 to 12.
                    Assert.Contains("area 1.0\\nbox [5, 6, 7, 8]\\ncog [0.5, 0.5, 2.0]\\nmoved [0.5, 0.5, 12.0]\\ncopy [2.0, 3.0, 0.0, 1.0, 10.0, 12.0]", exec);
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
