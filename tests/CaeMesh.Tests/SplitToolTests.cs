/*
 * Checks that SplitByPlaneThreePoints validates its points, survives a BinaryFormatter round trip
 * with its tool type, split type and splitter ids, and derives the plane from three points plus an
 * offset. It then makes the points collinear and expects the validity message.
 */
using CaeMesh;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace CaeMesh.Tests
{
    public class SplitToolTests
    {
        [Fact]
        public void PlaneByThreePointsIsValidatedAndSerialized()
        {
            SplitByPlaneThreePoints tool = new SplitByPlaneThreePoints();
            // The points lie in z = 0; the cross product of (2,0,0) and (0,4,0) is (0,0,8), which
            // normalizes to the expected normal (0,0,1).
            tool.Points = new double[][] { new double[] { 1, 0, 0 }, new double[] { 3, 0, 0 }, new double[] { 1, 4, 0 } };
            tool.NumberOfPoints = 3;
            tool.SplitterIds = new[] { 11, 12, 13 };
            // The offset moves the origin along the normal: (1,0,0) + 2 * (0,0,1) gives the
            // expected origin (1,0,2).
            tool.Offset = 2;
            // A null message means the tool is valid.
            Assert.Null(tool.CheckValidity());
            //
            BinaryFormatter formatter = new BinaryFormatter();
            SplitByPlaneThreePoints copy;
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, tool);
                // The stream is rewound, because Deserialize reads from the current position.
                stream.Position = 0;
                copy = (SplitByPlaneThreePoints)formatter.Deserialize(stream);
            }
            Assert.Equal(SplitGeometryToolTypeEnum.Plane, copy.ToolType);
            Assert.Equal(SplitTypeEnum.Solid, copy.SplitType);
            Assert.Equal(new[] { 11, 12, 13 }, copy.SplitterIds);
            Assert.Equal(new double[] { 0, 0, 1 }, copy.GetPlaneNormal());
            Assert.Equal(new double[] { 1, 0, 2 }, copy.GetPlaneOrigin());
            // Three points on one line do not give a plane
            copy.Points[2] = new double[] { 5, 0, 0 };
            Assert.Equal("The three points of the splitting plane lie on one line.", copy.CheckValidity());
        }
    }
}
