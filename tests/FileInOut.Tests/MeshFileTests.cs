using CaeMesh;
using FileInOut.Input;
using FileInOut.Output;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FileInOut.Tests
{
    public class MeshFileTests : IDisposable
    {
        #region Fields

        private readonly string _directory;
        // A unit cube: its corners and two triangles on each side, the normals outwards
        private static readonly double[][] _corners =
        {
            new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 1.0, 1, 0 }, new[] { 0.0, 1, 0 },
            new[] { 0.0, 0, 1 }, new[] { 1.0, 0, 1 }, new[] { 1.0, 1, 1 }, new[] { 0.0, 1, 1 }
        };
        private static readonly int[][] _triangles =
        {
            new[] { 0, 2, 1 }, new[] { 0, 3, 2 }, new[] { 4, 5, 6 }, new[] { 4, 6, 7 }, new[] { 0, 1, 5 }, new[] { 0, 5, 4 },
            new[] { 1, 2, 6 }, new[] { 1, 6, 5 }, new[] { 2, 3, 7 }, new[] { 2, 7, 6 }, new[] { 3, 0, 4 }, new[] { 3, 4, 7 }
        };

        #endregion

        #region Constructors

        public MeshFileTests()
        {
            _directory = Path.Combine(Path.GetTempPath(), "FileInOut.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_directory);
        }
        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        #endregion

        #region Tests

        [Fact]
        public void BinaryAndAsciiStlOfACubeReadAsOneSurfaceOfMergedNodes()
        {
            foreach (string fileName in new[] { WriteBinaryStl(), WriteAsciiStl() })
            {
                FeMesh mesh = StlFileReader.Read(fileName);
                Assert.Equal(8, mesh.Nodes.Count);
                Assert.Equal(12, mesh.Elements.Count);
                Assert.Single(mesh.Parts);
            }
        }
        [Fact]
        public void TetrahedraOfEitherOrientationAreReadWithPositiveVolume()
        {
            string vol = "points\n4\n0 0 0\n1 0 0\n0 1 0\n0 0 1\nvolumeelements\n2\n1 4 1 3 2 4\n1 4 1 2 3 4\n";
            File.WriteAllText(Path.Combine(_directory, "tetra.vol"), vol);
            FeMesh mesh = VolFileReader.Read(Path.Combine(_directory, "tetra.vol"), MeshRepresentation.Mesh);
            foreach (FeElement element in mesh.Elements.Values) Assert.Equal(new[] { 1, 2, 3, 4 }, element.NodeIds);
        }
        [Fact]
        public void QuadWildInputOfACubeMarksEveryCubeEdgeSharp()
        {
            FeMesh mesh = StlFileReader.Read(WriteAsciiStl());
            BasePart part = mesh.Parts.Values.First();
            string obj = Path.Combine(_directory, "input.obj");
            string sharp = Path.Combine(_directory, "input.sharp");
            string cnodes = Path.Combine(_directory, "input.cnodes");
            QuadWildInputFileInfo info = QuadWildInputWriter.Write(obj, sharp, cnodes, mesh, part.Name, true);
            //
            Assert.Equal(part.Visualization.EdgeCount, info.ModelEdges.Length);
            Assert.Equal(12, info.SharpEdgeCount);
            Assert.Equal(0, info.SeamEdgeCount);
            Assert.Equal("12", File.ReadAllLines(sharp)[0]);
            Assert.All(File.ReadAllLines(sharp).Skip(1), line => Assert.StartsWith("1,", line));
            Assert.Equal(12, File.ReadAllLines(obj).Count(line => line.StartsWith("f ")));
        }

        [Fact]
        public void CubeExportedAsStlMmgAndObjIsReadBackWithTheSameTriangles()
        {
            FeMesh mesh = StlFileReader.Read(WriteAsciiStl());
            string[] partNames = mesh.Parts.Keys.ToArray();
            string stl = Path.Combine(_directory, "export.stl");
            string mmg = Path.Combine(_directory, "export.mesh");
            MeshFileWriter.Write(stl, mesh, partNames, MeshExportFormatEnum.STL);
            MeshFileWriter.Write(mmg, mesh, partNames, MeshExportFormatEnum.MMG);
            File.WriteAllText(Path.Combine(_directory, "export.obj"),
                              string.Concat(mesh.Nodes.Values.OrderBy(node => node.Id).Select(node =>
                                  "v " + string.Join(" ", node.Coor.Select(v => v.ToString(CultureInfo.InvariantCulture))) + "\n")) +
                              string.Concat(mesh.Elements.Values.Select(element => "f " + string.Join(" ", element.NodeIds) + "\n")));
            //
            foreach (FeMesh read in new[] { StlFileReader.Read(stl), MmgFileReader.Read(mmg, MeshRepresentation.Geometry),
                                            ObjFileReader.Read(Path.Combine(_directory, "export.obj"), true) })
            {
                Assert.Equal(8, read.Nodes.Count);
                Assert.Equal(12, read.Elements.Count);
                Assert.All(read.Elements.Values, element => Assert.IsType<LinearTriangleElement>(element));
            }
        }
        [Fact]
        public void HexahedronExportedAsMmgIsReadBack()
        {
            string hexahedron = Path.Combine(_directory, "hexahedron.mesh");
            File.WriteAllText(hexahedron, "MeshVersionFormatted 2\nDimension 3\n# the corners of a unit cube\nVertices\n8\n" +
                              string.Concat(_corners.Select(corner => string.Join(" ", corner) + " 0\n")) + "Hexahedra\n1\n1 2 3 4 5 6 7 8 1\nEnd\n");
            FeMesh mesh = MmgFileReader.Read(hexahedron, MeshRepresentation.Mesh);
            string mmg = Path.Combine(_directory, "export.mesh");
            MeshFileWriter.Write(mmg, mesh, mesh.Parts.Keys.ToArray(), MeshExportFormatEnum.MMG);
            //
            FeElement element = Assert.Single(MmgFileReader.Read(mmg, MeshRepresentation.Mesh).Elements.Values);
            Assert.IsType<LinearHexaElement>(element);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, element.NodeIds);
        }
        [Fact]
        public void PrismsExportedAsMmgAreReadBackWithTheCubesVolume()
        {
            string prisms = Path.Combine(_directory, "prisms.mesh");
            File.WriteAllText(prisms, "MeshVersionFormatted 2\nDimension 3\nVertices\n8\n" + string.Concat(_corners.Select(corner =>
                              string.Join(" ", corner) + " 0\n")) + "Prisms\n2\n1 2 3 5 6 7 1\n1 4 3 5 8 7 1\nEnd\n");
            FeMesh mesh = MmgFileReader.Read(prisms, MeshRepresentation.Mesh);
            string mmg = Path.Combine(_directory, "export.mesh");
            MeshFileWriter.Write(mmg, mesh, mesh.Parts.Keys.ToArray(), MeshExportFormatEnum.MMG);
            //
            FeMesh read = MmgFileReader.Read(mmg, MeshRepresentation.Mesh);
            Assert.All(read.Elements.Values, element => Assert.IsType<LinearWedgeElement>(element));
            Assert.Equal(1.0, read.Parts.Values.Single().MassProperties.Volume, 12);
        }

        #endregion

        #region Methods

        private string WriteBinaryStl()
        {
            string fileName = Path.Combine(_directory, "binary.stl");
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(new byte[80]);
                writer.Write((uint)_triangles.Length);
                foreach (int[] triangle in _triangles)
                {
                    for (int i = 0; i < 3; i++) writer.Write(0f);
                    foreach (int corner in triangle)
                        foreach (double value in _corners[corner]) writer.Write((float)value);
                    writer.Write((ushort)0);
                }
            }
            return fileName;
        }
        private string WriteAsciiStl()
        {
            StringBuilder sb = new StringBuilder("solid cube\n");
            foreach (int[] triangle in _triangles)
            {
                sb.Append("facet normal 0 0 0\nouter loop\n");
                foreach (int corner in triangle)
                    sb.Append("vertex ").Append(string.Join(" ", _corners[corner].Select(v => v.ToString(CultureInfo.InvariantCulture))))
                      .Append("\n");
                sb.Append("endloop\nendfacet\n");
            }
            sb.Append("endsolid cube\n");
            string fileName = Path.Combine(_directory, "ascii.stl");
            File.WriteAllText(fileName, sb.ToString());
            return fileName;
        }

        #endregion
    }
}
