/*
 * Cuts a closed unit cube with a plane at z = 0.3 and checks two things. SectionViewCap.GetCap
 * must fill the cut with triangles whose areas add up to the unit square, and
 * SectionViewHatch.GetHatch must draw lines over that cap. The cube is built by hand as triangle
 * polygons in a vtkPolyData, and the cap's area is summed triangle by triangle.
 */
using Kitware.VTK;
using vtkControl;
using Xunit;

namespace vtkControl.Tests
{
    public class SectionViewTests
    {
        [Fact]
        public void CapOfCutCubeIsItsCrossSectionAndGetsHatched()
        {
            // Unit cube, 12 triangles oriented outwards
            vtkPoints points = vtkPoints.New();
            // Bits 0, 1 and 2 of i give x, y and z, so point 0 is (0, 0, 0), point 3 is (1, 1, 0)
            // and point 7 is (1, 1, 1).
            for (int i = 0; i < 8; i++) points.InsertNextPoint(i & 1, (i >> 1) & 1, (i >> 2) & 1);
            // There are two triangles per face. For example, {0, 2, 3} spans (0,0,0), (0,1,0),
            // (1,1,0), and its normal points to -z, out of the bottom face.
            int[][] triangles = new int[][]
            {
                new[] { 0, 2, 3 }, new[] { 0, 3, 1 }, new[] { 4, 5, 7 }, new[] { 4, 7, 6 },
                new[] { 0, 1, 5 }, new[] { 0, 5, 4 }, new[] { 2, 6, 7 }, new[] { 2, 7, 3 },
                new[] { 0, 4, 6 }, new[] { 0, 6, 2 }, new[] { 1, 3, 7 }, new[] { 1, 7, 5 }
            };
            vtkCellArray polys = vtkCellArray.New();
            foreach (int[] triangle in triangles)
            {
                vtkIdList ids = vtkIdList.New();
                foreach (int id in triangle) ids.InsertNextId(id);
                polys.InsertNextCell(ids);
            }
            vtkPolyData cube = vtkPolyData.New();
            cube.SetPoints(points);
            cube.SetPolys(polys);
            //
            vtkPlane plane = vtkPlane.New();
            // The plane, with normal +z through z = 0.3, cuts all four side faces, so the section
            // is the whole unit square.
            plane.SetOrigin(0.5, 0.5, 0.3);
            plane.SetNormal(0, 0, 1);
            vtkPolyData cap = SectionViewCap.GetCap(cube, plane);
            //
            Assert.NotNull(cap);
            double area = 0;
            // Each cell is read as a triangle by its first three points.
            for (int cellId = 0; cellId < cap.GetNumberOfCells(); cellId++)
            {
                vtkCell cell = cap.GetCell(cellId);
                double[] a = cap.GetPoint(cell.GetPointId(0));
                double[] b = cap.GetPoint(cell.GetPointId(1));
                double[] c = cap.GetPoint(cell.GetPointId(2));
                Assert.Equal(0.3, a[2], 12);
                // Half the absolute cross product of two edges in the xy plane; this holds because
                // every point lies at z = 0.3.
                area += 0.5 * System.Math.Abs((b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]));
            }
            Assert.Equal(1.0, area, 9);
            //
            vtkPolyData hatch = SectionViewHatch.GetHatch(cap, plane, 0.1, 0);
            Assert.NotNull(hatch);
            Assert.True(hatch.GetNumberOfLines() > 0);
        }
    }
}
