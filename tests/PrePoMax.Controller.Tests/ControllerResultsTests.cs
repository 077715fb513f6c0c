/*
 * Solves one C3D8 cube with ccx and checks the value a node annotation shows in the results view.
 * The deck fixes the four nodes at x = 0 and pulls the four at x = 1 with 250 N each along x. With
 * E 210000 and nu 0, the expected U1 at x = 1 is 1000/210000.
 */
using System;
using System.IO;
using System.Linq;
using CaeJob;
using PrePoMax;
using Xunit;

namespace PrePoMax.ControllerTests
{
    // The results of one C3D8 cube 1 x 1 x 1 (E 210000, nu 0) pulled by 4 x 250 N at x = 1, solved by ccx
    public class ControllerResultsTests
    {
        [Fact]
        public void NodeAnnotationInTheResultsShowsThePlottedValue()
        {
            // The deck and the ccx output go to a fresh temporary directory named with a GUID.
            string directory = Path.Combine(Path.GetTempPath(), "PrePoMax.Controller.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "cube.inp"),
                "*NODE, NSET=NALL\n1, 0, 0, 0\n2, 0, 1, 0\n3, 0, 1, 1\n4, 0, 0, 1\n5, 1, 0, 0\n6, 1, 1, 0\n7, 1, 1, 1\n8, 1, 0, 1\n" +
                "*ELEMENT, TYPE=C3D8, ELSET=EALL\n1, 1, 2, 3, 4, 5, 6, 7, 8\n*MATERIAL, NAME=STEEL\n*ELASTIC\n210000, 0\n" +
                "*SOLID SECTION, ELSET=EALL, MATERIAL=STEEL\n*STEP\n*STATIC\n*BOUNDARY\n1, 1, 3\n2, 1, 3\n3, 1, 3\n4, 1, 3\n" +
                "*CLOAD\n5, 1, 250\n6, 1, 250\n7, 1, 250\n8, 1, 250\n*NODE FILE\nU\n*END STEP\n");
            // ccx at /usr/bin/ccx runs the job "cube", and the job status must be OK before the
            // results are opened.
            Assert.Equal(JobStatus.OK, new AnalysisJob("cube", "/usr/bin/ccx", "cube", directory).Run(60000));
            using (FrmMain form = new FrmMain())
            {
                Controller controller = form.Controller;
                // cube.frd is the result file ccx writes beside cube.inp.
                controller.OpenFile(Path.Combine(directory, "cube.frd"));
                // The plotted field is set to DISP component U1, so that is the value the
                // annotation shows.
                form.SetFieldData("DISP", "U1");
                // Node 7 is at (1, 1, 1), on the loaded face.
                controller.Annotations.AddNodeAnnotation(7);
                //
                string text = controller.Annotations.GetCurrentAnnotations(ViewGeometryModelResults.Results).Single().Text;
                // A 1000 N force on an area of 1 gives a stress of 1000. Over a length of 1 the
                // displacement is 1000/210000, about 0.0047619, formatted with G6 as in the
                // annotation.
                Assert.EndsWith("DISP.U1: " + (1000.0 / 210000).ToString("G6"), text);
            }
            // The temporary directory is removed after the form is disposed.
            Directory.Delete(directory, true);
        }
    }
}
