/*
 * Each test builds a model with a Python script sent to a fresh session, writes it with
 * export_to_calculix, runs ccx through subprocess in the same folder, and prints values parsed
 * from the .dat output. The C# side then matches the printed text and, in some tests, fragments of
 * the written .inp files. Run controls the flow: it writes the bar mesh to a new temporary folder,
 * prefixes the script with the subprocess import and the folder path W, asserts that the script
 * did not fail, exits the session, and hands the folder and reply to the test's check before the
 * folder is deleted. The shared fragments SteelBar, Solve and PlateScript are joined into scripts,
 * so they depend on names such as region, step and rows defined by earlier fragments.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PrePoMax.Tests
{
    // Models built through pmx in a session without a window, exported to CalculiX and solved by ccx.
    public class CalculixWriterTests
    {
        // Bars of unit square hexahedra along z: the first nodes 1-12 (two elements, Fixed at z = 0, Tip at z = 2), a
        // second bar of one element on top of the first with nodes of its own (13-20, Top at z = 3)
        private static string GetBarsInp(bool secondBar)
        {
            string nodes = "*NODE\n";
            // With the second bar, z = 2 appears twice: nodes 13 to 16 repeat the positions of
            // nodes 9 to 12 but are separate nodes, so the two bars are not joined by the mesh.
            int[] z = secondBar ? new[] { 0, 1, 2, 2, 3 } : new[] { 0, 1, 2 };
            for (int i = 0; i < z.Length * 4; i++)
                nodes += (i + 1) + ", " + (i % 4 == 1 || i % 4 == 2 ? 1 : 0) + ", " + (i % 4 >= 2 ? 1 : 0) + ", " + z[i / 4] + "\n";
            return nodes + "*ELEMENT, TYPE=C3D8, ELSET=Bar\n1, 1, 2, 3, 4, 5, 6, 7, 8\n2, 5, 6, 7, 8, 9, 10, 11, 12\n" +
                   (secondBar ? "3, 13, 14, 15, 16, 17, 18, 19, 20\n*NSET, NSET=Top\n17, 18, 19, 20\n" : "") +
                   "*NSET, NSET=Fixed\n1, 2, 3, 4\n*NSET, NSET=Tip\n9, 10, 11, 12\n";
        }
        // Runs the script on the bars written to bars.inp in a new folder W and checks the folder and the answer
        private static void Run(bool secondBar, string script, Action<string, string> check)
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-writer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "bars.inp"), GetBarsInp(secondBar));
            try
            {
                using (Session session = new Session(folder))
                {
                    // W ends with a slash, so W + 'bars.inp' forms a full path; the raw string
                    // keeps Windows backslashes literal.
                    string exec = session.Send(Session.Exec(1, "import subprocess\nW = r'" + folder + "/'\n" + script));
                    // On failure, the whole reply becomes the assertion message, so the Python
                    // error is shown.
                    Assert.True(exec.Contains("\"failed\":false"), exec);
                    // The session exits before the check runs, so the checks read the written
                    // files after the session has ended.
                    session.Exit(2);
                    check(folder, exec);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SelectionsAndParametersSolveAsNamedSetsAndARemovedSetInvalidatesItsItem()
        {
            // tip builds the same model twice, once with node sets and once with node id
            // selections, and returns the .dat rows of node 12. Pf is defined as =Emod/1000, and
            // Emod is replaced by 100000 only after the load uses Pf, so the export must evaluate
            // both from the new value. The model left afterwards is the selection-based one.
            Run(false, string.Join("\n",
                "def tip(named):",
                "    pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                "    pmx.import_file(W + 'bars.inp')",
                "    pmx.model.parameters.add('Emod', 200000)",
                "    pmx.model.parameters.add('Pf', '=Emod/1000')",
                "    pmx.model.materials.add('Steel', [pmx.create.elastic('=Emod', 0.3)])",
                "    pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                "    step = pmx.model.steps.add_static('Step-1')",
                "    ids = lambda name, ids: pmx.create.region('NodeSetName', name) if named else " +
                "pmx.create.selection_by_ids('femodel', 'nodes', 'nodes', ids)",
                "    step.bcs.add_fixed('Fix-1', ids('Fixed', [1, 2, 3, 4]))",
                "    step.loads.add_concentrated_force('Force-1', ids('Tip', [9, 10, 11, 12]), f1='=Pf')",
                "    step.history_outputs.add_nodal('NH-1', ids('Tip', [9, 10, 11, 12]), 'U')",
                "    pmx.model.parameters.replace('Emod', value=100000)",
                "    name = 'named' if named else 'selection'",
                "    pmx.export_to_calculix(W + name + '.inp')",
                "    subprocess.run(['ccx', name], cwd=W, capture_output=True)",
                "    return [line.split() for line in open(W + name + '.dat') if line.split()[:1] == ['12']]",
                "named = tip(True)",
                "print(named == tip(False), named[0][1])",
                "step = pmx.model.steps['Step-1']",
                "step.bcs.add_fixed('Fix-2', pmx.create.region('NodeSetName', 'Fixed'))",
                "pmx.model.node_sets.remove(['Fixed'])",
                "print(step.bcs['Fix-1'].valid, step.bcs['Fix-2'].valid)",
                "pmx.export_to_calculix(W + 'removed.inp')"), (folder, exec) =>
            {
                // The tip of the bar bent by 4 x 100 at E = 100000, as the two ways solve it
                Assert.Contains("True 9.49", exec);
                // Fix-1 in the last model uses a selection and stays valid. Fix-2 names the Fixed
                // set, so removing that set makes it invalid, and the export of removed.inp must
                // then leave out every reference to Fixed.
                Assert.Contains("True False", exec);
                string selection = File.ReadAllText(Path.Combine(folder, "selection.inp"));
                // A selection load is written through an internal node set named after the load,
                // with Pf evaluated as 100000 / 1000 = 100 on DOF 1.
                Assert.Contains("Internal_Selection_1_Force-1, 1, 100.", selection);
                Assert.Contains("100000., 0.3", selection);
                Assert.DoesNotContain("Fixed", File.ReadAllText(Path.Combine(folder, "removed.inp")));
            });
        }
        [Fact]
        public void LoadOnTheReferencePointOfADistributingCouplingReachesTheBar()
        {
            // RP-1 is the centre of the face at z = 2. Index 3 of the node-12 row is its z
            // displacement, matching f3. F L / (E A) = 1000 × 2 / (210000 × 1) = 9.52381e-3.
            Run(false, string.Join("\n",
                "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                "pmx.import_file(W + 'bars.inp')",
                "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0)])",
                "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                "pmx.model.reference_points.add('RP-1', [0.5, 0.5, 2])",
                "pmx.model.constraints.add_distributing_coupling('DC-1', 'RP-1', " +
                "pmx.create.selection_by_ids('femodel', 'surfaces', 'element_faces', [21]))",
                "step = pmx.model.steps.add_static('Step-1')",
                "step.bcs.add_fixed('Fix-1', pmx.create.region('NodeSetName', 'Fixed'))",
                "step.loads.add_concentrated_force('F-1', pmx.create.region('ReferencePointName', 'RP-1'), f3=1000)",
                "step.history_outputs.add_nodal('NH-1', pmx.create.region('NodeSetName', 'Tip'), 'U')",
                "pmx.export_to_calculix(W + 'rp.inp')",
                "subprocess.run(['ccx', 'rp'], cwd=W, capture_output=True)",
                "print([line.split()[3] for line in open(W + 'rp.dat') if line.split()[:1] == ['12']])"), (folder, exec) =>
            {
                // The tip of the bar pulled by 1000 at E = 210000
                Assert.Contains("['9.523810E-03']", exec);
            });
        }
        // The first bar of steel fixed at z = 0 in a static step with its total reaction; solved by Solve, which reads the
        // rows of the .dat file
        private const string SteelBar =
            "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)\npmx.import_file(W + 'bars.inp')\nregion = pmx.create.region\n" +
            "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])\n" +
            "pmx.model.sections.add_solid('Sec-1', 'Steel', region('ElementSetName', 'Bar'))\n" +
            "step = pmx.model.steps.add_static('Step-1')\nstep.bcs.add_fixed('Fix-1', region('NodeSetName', 'Fixed'))\n" +
            "step.history_outputs.add_nodal('NH-1', region('NodeSetName', 'Fixed'), ['RF'], totals_type='Only')";
        /// <summary>
        /// The export writes over bars.inp, the imported mesh file, and ccx then solves that file;
        /// rows holds every .dat line split on whitespace.
        /// </summary>
        private const string Solve = "pmx.export_to_calculix(W + 'bars.inp')\nsubprocess.run(['ccx', 'bars'], cwd=W, capture_output=True)\n" +
                                     "rows = [line.split() for line in open(W + 'bars.dat')]";
        [Fact]
        public void DistributionsScaleTheValuesAtTheNodesAndFacesTheyAreWrittenOn()
        {
            // DistZ gives 4z, which is 8 at z = 2 and 4 at z = 1. DistV scales only the third
            // traction component, by z. The filter keeps the three-field rows, which here are the
            // Step-1 total reaction, together with the rows of node 8 (z = 1) and node 12 (z = 2),
            // and prints the last field of each. Step-2 has no reaction output, so only its
            // displacement of node 8 appears.
            Run(false, string.Join("\n", SteelBar,
                "faces = lambda ids: pmx.create.selection_by_ids('femodel', 'surfaces', 'element_faces', ids)",
                "pmx.model.distributions.add_from_equation('DistZ', '=z*4')",
                "pmx.model.distributions.add_from_equation('DistV', ['=1', '=1', '=z'])",
                "pmx.model.initial_conditions.add_temperature('IC-1', region('NodeSetName', 'Tip'), 10, distribution_name='DistZ')",
                "step.loads.add_pressure('P-1', faces([21]), 5, distribution_name='DistZ')",
                "step.loads.add_surface_traction('T-1', faces([21]), p3=3, distribution_name='DistV')",
                "step.history_outputs.add_nodal('NH-2', region('NodeSetName', 'Tip'), ['NT'])",
                "step = pmx.model.steps.add_static('Step-2')",
                "step.bcs.add_fixed('Fix-2', region('NodeSetName', 'Fixed'))",
                "middle = pmx.create.selection_by_ids('femodel', 'nodes', 'nodes', [5, 6, 7, 8])",
                "step.bcs.add_displacement_rotation('D-1', middle, u3=1, distribution_name='DistZ')",
                "step.history_outputs.add_nodal('NH-3', middle, ['U'])", Solve,
                "print([row[-1] for row in rows if len(row) == 3 or row[:1] in (['8'], ['12'])])"), (folder, exec) =>
            {
                // At z = 2 the pressure 5 x 8 on the unit face less the traction 3 x 2 and the temperature 10 x 8; at z = 1
                // the displacement 1 x 4
                Assert.Contains("['3.400000E+01', '8.000000E+01', '4.000000E+00']", exec);
            });
        }
        [Fact]
        public void GravityOnAPointMassSectionLoadsItsMasses()
        {
            // SteelBar gives Steel no density, so the bar itself weighs nothing and the total
            // reaction at Fixed comes from the point masses alone.
            Run(false, string.Join("\n", SteelBar,
                "pmx.model.sections.add_point_mass('SecTipM', region('NodeSetName', 'Tip'), 0.002)",
                "step.loads.add_gravity('G-1', region('MassSection', 'SecTipM'), f3=-9810)", Solve,
                "print([row[-1] for row in rows if len(row) == 3])"), (folder, exec) =>
            {
                // The weight of the four masses, 4 x 0.002 x 9810
                Assert.Contains("['7.848000E+01']", exec);
            });
        }
        // A plate 2 x 1 of two S8R elements in the element set Plies, pulled by 6 along x at x = 2 (1, 4, 1 at its nodes)
        private const string PlateInp =
            "*NODE\n1, 0, 0, 0\n2, 0.5, 0, 0\n3, 1, 0, 0\n4, 1.5, 0, 0\n5, 2, 0, 0\n6, 0, 0.5, 0\n7, 1, 0.5, 0\n8, 2, 0.5, 0\n" +
            "9, 0, 1, 0\n10, 0.5, 1, 0\n11, 1, 1, 0\n12, 1.5, 1, 0\n13, 2, 1, 0\n" +
            "*ELEMENT, TYPE=S8R, ELSET=Plies\n1, 1, 3, 11, 9, 2, 7, 10, 6\n2, 3, 5, 13, 11, 4, 8, 12, 7\n" +
            "*NSET, NSET=Left\n1, 6, 9\n*NSET, NSET=Corner\n1\n*NSET, NSET=TipC\n5, 13\n*NSET, NSET=TipMid\n8\n" +
            "*NSET, NSET=All, GENERATE\n1, 13\n";
        // u1(layers, *orientations) solves the plate of a composite section on Plies and the orientations (region, axis, angle)
        private static readonly string PlateScript = string.Join("\n",
            "open(W + 'plate.inp', 'w').write('" + PlateInp.Replace("\n", "\\n") + "')",
            "region = pmx.create.region",
            "def u1(layers, *orientations):",
            "    pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
            "    pmx.import_file(W + 'plate.inp')",
            "    pmx.model.materials.add('Ortho', [pmx.create.elastic_engineering_constants(",
            "        [[140000, 10000, 10000, 0.3, 0.3, 0.4, 5000, 5000, 3571.4, 0]])])",
            "    pmx.model.sections.add_composite_shell('Lam', region('ElementSetName', 'Plies'), layers)",
            "    for i, (reg, axis, angle) in enumerate(orientations):",
            "        pmx.model.material_orientations.add('Ori%d' % i, reg, reference_axis=axis, rotation_angle_deg=angle)",
            "    step = pmx.model.steps.add_static('Step-1')",
            "    step.bcs.add_displacement_rotation('Left', region('NodeSetName', 'Left'), u1=0)",
            "    step.bcs.add_displacement_rotation('Corner', region('NodeSetName', 'Corner'), u2=0)",
            "    step.bcs.add_displacement_rotation('Flat', region('NodeSetName', 'All'), u3=0)",
            "    step.loads.add_concentrated_force('F1', region('NodeSetName', 'TipC'), f1=1)",
            "    step.loads.add_concentrated_force('F4', region('NodeSetName', 'TipMid'), f1=4)",
            "    step.history_outputs.add_nodal('NH-1', region('NodeSetName', 'TipMid'), 'U')",
            "    pmx.export_to_calculix(W + 'solved.inp')",
            "    subprocess.run(['ccx', 'solved'], cwd=W, capture_output=True)",
            "    return [line.split()[1] for line in open(W + 'solved.dat') if line.split()[:1] == ['8']]",
            "plies = region('ElementSetName', 'Plies')") + "\n";
        /// <summary>
        /// Four 90-degree plies of 0.025 give a thickness of 0.1 with E2 along x: 6 × 2 / 0.1 /
        /// 10000 = 1.2e-2. At 30 degrees, c² = 0.75 and s² = 0.25, so 1/E ≈ 4.018e-6 + 3.670e-5 +
        /// 6.25e-6 = 4.696e-5, and U1 = 120 × 4.696e-5 ≈ 5.636e-3. The Y axis at 0 degrees also
        /// puts E2 along x.
        /// </summary>
        [Fact]
        public void CompositePliesAndOrientationsTurnTheMaterialAxesAboutTheShellNormal()
        {
            // PlateScript writes plate.inp from Python, with the newlines of PlateInp turned into
            // the two characters \n so the Python literal stays on one line. u1 returns the second
            // field, U1, of the rows of node 8.
            Run(false, PlateScript +
                "print(u1([[0.025, 'Ortho', 90]] * 4), u1([[0.1, 'Ortho', 0]], (plies, 'X', 30)), u1([[0.1, 'Ortho', 0]], (plies, 'Y', 0)))",
                (folder, exec) =>
            {
                // U1 = 6 x 2 / (1 x 0.1) / E along x: E2 = 10000 for plies at 90 degrees and for axis 1 along y; at 30 degrees
                // 1 / E = c^4 / E1 + (1 / G12 - 2 nu12 / E1) s^2 c^2 + s^4 / E2
                Assert.Contains("['1.200000E-02'] ['5.635714E-03'] ['1.200000E-02']", exec);
                // solved.inp holds the last of the three models, and its shell elements must still
                // be written as S8R.
                Assert.Contains("*Element, Type=S8R, Elset=", File.ReadAllText(Path.Combine(folder, "solved.inp")));
            });
        }
        /// <summary>
        /// Each element is 1 long, so element 1 stretches by 60 / 10000 = 6.0e-3 and element 2 by
        /// 60 / 140000 ≈ 4.29e-4.
        /// </summary>
        [Fact]
        public void EachShellElementOfASectionTakesTheLastOrientationWhoseRegionHoldsIt()
        {
            // Both elements along y by a selection, then the second along x by the later one: U1 = 6 / 0.1 (1 / E2 + 1 / E1),
            // 6.4286E-03 but for the thickness strains of the two elements, which differ a little
            Run(false, PlateScript + "sel = lambda ids: pmx.create.selection_by_ids('femodel', 'elements', 'elements', ids)\n" +
                "print(u1([[0.1, 'Ortho', 0]], (sel([1, 2]), 'Y', 0), (sel([2]), 'X', 0)))",
                (folder, exec) => Assert.Contains("['6.43", exec));
        }
        [Fact]
        public void EveryModelItemIsWrittenAsCalculixTakesItAndSolves()
        {
            // The second bar supplies Top and the faces of element 3. One model combines a reduced
            // element type, temperature-dependent elastic and plastic rows, engineering and lamina
            // constants, a point mass, a weld joint, compression-only and tie constraints, a
            // contact behaviour, physical constants, and a fixed surface. ccx must solve it
            // without printing ERROR.
            Run(true, string.Join("\n",
                "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                "pmx.import_file(W + 'bars.inp')",
                "faces = lambda ids: pmx.create.selection_by_ids('femodel', 'surfaces', 'element_faces', ids)",
                "pmx.model.parts.set_element_type(pmx.model.parts.get_names()[0], 'linear_hexa', 'C3D8R')",
                "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3), pmx.create.density(7.8e-9)])",
                "pmx.model.materials.add('Plastic', [pmx.create.elastic([[1, 0.3, 20], [2, 0.3, 100]]),",
                "    pmx.create.plastic([[250, 0, 0], [300, 0.05, 0]], hardening='Kinematic')], temperature_dependent=True)",
                "pmx.model.materials.add('Engineering', [pmx.create.elastic_engineering_constants(",
                "    [[1e5, 1e4, 1e4, 0.3, 0.3, 0.4, 5e3, 5e3, 3571.4, 0]])])",
                "pmx.model.materials.add('Lamina', [pmx.create.elastic_lamina([[1e5, 1e4, 0.3, 5e3, 5e3, 3571.4, 0]])])",
                "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                "pmx.model.sections.add_point_mass('PM-1', pmx.create.region('NodeSetName', 'Top'), 0.001)",
                "pmx.model.constraints.add_joint('J-1', faces([21]), faces([30]), joint_type='Weld', center=[0.5, 0.5, 2])",
                "pmx.model.constraints.add_compression_only('CO-1', faces([10]))",
                "pmx.model.constraints.add_tie('Tie-1', faces([10]), faces([31]))",
                "pmx.model.surface_interactions.add('SI-1', [pmx.create.surface_behavior('Linear', k=1e6),",
                "    pmx.create.friction(0.2)])",
                "pmx.model.properties.replace(absolute_zero=-273.15, stefan_boltzmann=5.67e-11)",
                "step = pmx.model.steps.add_static('Step-1')",
                "pmx.model.surfaces.add('Bottom', faces([10]))",
                "step.bcs.add_fixed('Fix-1', pmx.create.region('SurfaceName', 'Bottom'))",
                "step.loads.add_concentrated_force('Force-1', pmx.create.region('NodeSetName', 'Top'), f1=100)",
                "pmx.export_to_calculix(W + 'bars.inp')",
                "print(subprocess.run(['ccx', 'bars'], cwd=W, capture_output=True, text=True).stdout.count('ERROR'))"), (folder, exec) =>
            {
                Assert.Contains("\"output\":\"0\\n\"", exec);
                string inp = File.ReadAllText(Path.Combine(folder, "bars.inp"));
                // A number that the writer could not evaluate would appear in the text as NaN.
                Assert.DoesNotContain("NaN", inp);
                // The elastic rows are E, nu, T, so "2., 0.3, 100." is the second temperature row.
                // Engineering constants wrap after eight values per line. The lamina material is
                // written as an engineering-constants block. The fixed surface is written through
                // an internal node set of that surface, on DOFs 1 to 3.
                string[] lines =
                {
                    "*Element, Type=C3D8R, Elset=Part-1", "*Element, Type=Mass, Elset=Internal_PM-1",
                    "*Plastic, Hardening=Kinematic\r\n250., 0., 0.\r\n300., 0.05, 0.", "2., 0.3, 100.",
                    "*Elastic, Type=Engineering constants\r\n100000., 10000., 10000., 0.3, 0.3, 0.4, 5000., 5000.,\r\n3571.4\r\n",
                    "*Material, Name=Lamina\r\n*Elastic, Type=Engineering constants\r\n100000., 10000., 10000., 0.3, 0.3, 0.4",
                    "*Rigid body, Nset=J-1_slave", "*Spring, Elset=CO-1_1, Nonlinear", "Internal_Bottom_Nodes, 1, 3",
                    "*Tie, Name=Tie-1\r\n", "*Friction\r\n0.2\r\n",
                    "*Physical constants, Absolute zero=-273.15, Stefan Boltzmann=5.67E-11"
                };
                // The fragments are written with \r\n and converted to Environment.NewLine before
                // matching, so the test expects the .inp to use the platform's line ending.
                foreach (string line in lines) Assert.Contains(line.Replace("\r\n", Environment.NewLine), inp);
            });
        }
    }
}
