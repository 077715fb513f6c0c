/*
 * Builds a two-shell plate model through one exec script, runs it with ccx and opens its results.
 * It then adds three derived field outputs (material axes, shell in-plane state and MaxStress
 * composite failure). One rounded component of each is printed from the first increment of step 1,
 * and the answer is checked as the exact output of that script.
 */
using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // A plate of two S4 shells 2 x 1, 0.1 thick, its material axis 1 along y, pulled by 10 N along x (100 MPa), built through
    // pmx in a session of the program and solved by ccx, which expands the shells; the shell outputs come from its results
    // opened with the model.
    public class ShellResultsSessionTests
    {
        [Fact]
        public void MaterialAxesInPlaneStressAndCompositeFailureOfAPlateUnderTension()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-shell-results-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The nodes run x 0 to 2 and y 0 to 1. Left is the edge x = 0, Right is the edge x =
            // 2, and Corner is node 1 alone.
            File.WriteAllText(Path.Combine(folder, "plate.inp"),
                "*NODE\n1, 0, 0, 0\n2, 1, 0, 0\n3, 2, 0, 0\n4, 0, 1, 0\n5, 1, 1, 0\n6, 2, 1, 0\n" +
                "*ELEMENT, TYPE=S4, ELSET=Plate\n1, 1, 2, 5, 4\n2, 2, 3, 6, 5\n" +
                "*NSET, NSET=Left\n1, 4\n*NSET, NSET=Right\n3, 6\n*NSET, NSET=Corner\n1\n");
            // Left holds u1 and u3, and only Corner holds u2. The two Right nodes take 5 each, so
            // 10 N acts over a 1 x 0.1 cross-section, which gives 100 MPa. The element output S is
            // requested because all three added fields are derived from STRESS.
            string script = string.Join("\n",
                "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                "pmx.import_file(r'" + Path.Combine(folder, "plate.inp") + "')",
                "pmx.model.materials.add('Ply', [pmx.create.elastic(210000, 0), " +
                "pmx.create.composite_strength(1000, 800, 50, 100, 40, 30, -0.5)])",
                "pmx.model.sections.add_shell('Sec-1', 'Ply', pmx.create.region('ElementSetName', 'Plate'), thickness=0.1)",
                "pmx.model.material_orientations.add('Ori-1', pmx.create.region('ElementSetName', 'Plate'), reference_axis='Y')",
                "pmx.model.steps.add_static('Step-1')",
                "step = pmx.model.steps['Step-1']",
                "region = lambda name: pmx.create.region('NodeSetName', name)",
                "step.bcs.add_displacement_rotation('X', region('Left'), u1=0, u3=0)",
                "step.bcs.add_displacement_rotation('Y', region('Corner'), u2=0)",
                "step.loads.add_concentrated_force('F', region('Right'), f1=5)",
                "step.field_outputs.add_element('EF', ['S'])",
                "pmx.jobs.add('Plate').run()",
                "pmx.jobs.open_results('Plate')",
                "outputs = pmx.results.current.field_outputs",
                "outputs.add_material_axes('MA', 'STRESS')",
                "outputs.add_shell_in_plane_state('IP', 'STRESS')",
                "outputs.add_composite_failure('CF', 'STRESS', 'MaxStress')",
                "fields = pmx.results.current.steps[1].increments[1].fields",
                "value = lambda field, component: round(fields[field].components[component].get_value(10), 1)",
                "print(value('MA', 'S22'), value('IP', 'S22'), value('IP', 'PRINCIPAL_MAX'),",
                "      value('CF', 'FAILURE_INDEX'), value('CF', 'MODE'))");
            try
            {
                using (Session session = new Session(folder))
                {
                    // The 100 MPa pull along x appears as S22 once axis 1 lies along y, and the
                    // in-plane S22 and maximum principal value are 100 as well. The session is
                    // never exited, so disposing it kills the process.
                    Assert.Contains("\"output\":\"100.0 100.0 100.0 2.0 3.0\\n\"", session.Send(Session.Exec(1, script)));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
