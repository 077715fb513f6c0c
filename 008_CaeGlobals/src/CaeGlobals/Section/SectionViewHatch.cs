using Kitware.VTK;
using System;

namespace vtkControl
{
    /// <summary>
    /// Creates the line patterns that hatch section caps, so the cut material
    /// stands out from the uncut surface.
    /// </summary>
    public static class SectionViewHatch
    {
        // A very small hatch spacing would generate too many lines, so above
        // this count no hatch is created.
        private const int MaxNumberOfLines = 2000;

        /// <summary>
        /// Builds the hatch lines that cover a set of section cap faces.
        /// </summary>
        /// <param name="sectionFaces">Cap faces of the section, in model space.</param>
        /// <param name="plane">
        /// Section plane; its in-plane axes give the line direction and its
        /// origin anchors the pattern.
        /// </param>
        /// <param name="spacing">Distance between two adjacent lines.</param>
        /// <param name="hatchIndex">
        /// Index of the hatch pattern.  The line direction alternates between
        /// even and odd values and the spacing grows with the index.
        /// </param>
        public static vtkPolyData GetHatch(vtkDataSet sectionFaces, vtkPlane plane, double spacing, int hatchIndex)
        {
            if (sectionFaces == null || sectionFaces.GetNumberOfCells() == 0 || spacing <= 0.0)
            {
                return null;
            }

            //Build the line family in the plane by intersecting it with a
            //stack of parallel planes that are spacing apart along the
            //in-plane axis at angle.  The stack is anchored at the plane
            //origin.
            double angle = (hatchIndex % 2 == 0 ? 45.0 : 135.0) * Math.PI / 180.0;
            // Integer division makes the scale cycle in pairs of indices. Indices 0-1 give 1.0,
            // 2-3 give 1.5, 4-5 give 2.0, and 6-7 give 1.0 again.
            spacing *= 1.0 + (0.5 * ((hatchIndex / 2) % 3));

            double[] sectionNormal = new double[3];
            double[] sectionFirstAxis;
            double[] sectionSecondAxis;
            SectionViewCap.GetPlaneAxes(plane, out sectionFirstAxis, out sectionSecondAxis);
            for (int index = 0; index < 3; index++)
            {
                // The lines run along cos(angle) on firstAxis plus sin(angle) on secondAxis. This
                // vector is perpendicular to that direction within the plane and has unit length,
                // so it serves as the normal of the cutting planes.
                sectionNormal[index] = -Math.Sin(angle) * sectionFirstAxis[index] + Math.Cos(angle) * sectionSecondAxis[index];
            }

            double[] origin = plane.GetOrigin();
            double firstIndex = double.MaxValue;
            double lastIndex = double.MinValue;
            for (int pointId = 0; pointId < sectionFaces.GetNumberOfPoints(); pointId++)
            {
                double[] point = sectionFaces.GetPoint(pointId);
                // Signed distance of the point from the plane origin along sectionNormal. The
                // minimum and maximum bound the lines that can hit the faces.
                double index = ((point[0] - origin[0]) * sectionNormal[0]) + ((point[1] - origin[1]) * sectionNormal[1]) + ((point[2] - origin[2]) * sectionNormal[2]);
                if (index < firstIndex)
                {
                    firstIndex = index;
                }
                if (index > lastIndex)
                {
                    lastIndex = index;
                }
            }

            //The parallel planes lie on multiples of the spacing measured
            //from the origin.
            int firstLine = (int)System.Math.Ceiling(firstIndex / spacing);
            int numberOfLines = (int)System.Math.Floor(lastIndex / spacing) - firstLine + 1;
            // Zero lines means the faces fit between two adjacent planes of the pattern.
            if (numberOfLines <= 0 || numberOfLines > MaxNumberOfLines)
            {
                return null;
            }

            vtkPlane baseLine = vtkPlane.New();
            baseLine.SetOrigin(origin[0], origin[1], origin[2]);
            baseLine.SetNormal(sectionNormal[0], sectionNormal[1], sectionNormal[2]);

            vtkCutter cutter = vtkCutter.New();
            cutter.SetCutFunction(baseLine);
            cutter.SetInput(sectionFaces);
            cutter.GenerateCutScalarsOff();
            cutter.SetNumberOfContours(numberOfLines);
            for (int lineIndex = 0; lineIndex < numberOfLines; lineIndex++)
            {
                // sectionNormal has unit length, so each contour value is the distance of its
                // cutting plane from the origin.
                cutter.SetValue(lineIndex, (firstLine + lineIndex) * spacing);
            }
            cutter.Update();

            //Only the lines of the pattern are needed.
            vtkPolyData lines = vtkPolyData.New();
            // A new poly data that holds only the points and the line cells of the cutter output.
            lines.SetPoints(cutter.GetOutput().GetPoints());
            lines.SetLines(cutter.GetOutput().GetLines());

            return lines;
        }
    }
}
