using GmshCommon;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace CaeMesh.Tests
{
    // gmsh is one session per process: the tests that use it run one after another in it.
    public class GmshFixture : IDisposable
    {
        /// <summary>
        /// The gmsh C entry point, called directly. A nonzero ierr means the file did not open.
        /// </summary>
        [DllImport("gmsh")]
        private static extern void gmshOpen(string fileName, out int ierr);

        public GmshFixture()
        {
            Gmsh.Initialize();
            // Stops gmsh printing to the console.
            Gmsh.Option.SetNumber("General.Terminal", 0);
        }

        // Opens a geometry written in gmsh's .geo language as the current model.
        public void OpenGeo(string name, string geo)
        {
            // The name keeps each test's .geo file separate.
            string fileName = Path.Combine(Path.GetTempPath(), "CaeMesh.Tests." + name + ".geo");
            File.WriteAllText(fileName, geo);
            gmshOpen(fileName, out int ierr);
            Assert.Equal(0, ierr);
        }

        public void Dispose()
        {
            // Runs once, after every test in the "gmsh" collection.
            Gmsh.Finalize();
        }
    }

    /// <summary>
    /// The name must match [Collection("gmsh")] on each test class.
    /// </summary>
    [CollectionDefinition("gmsh")]
    public class GmshCollection : ICollectionFixture<GmshFixture>
    {
    }
}
