using System;
using System.IO;
using System.Linq;

namespace PrePoMax
{
    // A folder of the work directory that holds the files of one meshing batch. It is deleted after meshing,
    // unless it is retained for debugging; a folder that cannot be deleted is deleted at the next start
    public class MeshBatchDirectory
    {
        // Variables                                                                                                                
        private const string Prefix = "Meshing_";
        private const string DeleteMarkerFileName = ".delete";
        private readonly string _path;
        private bool _retained;


        // Properties                                                                                                               
        public string Path { get { return _path; } }


        // Constructors                                                                                                             
        private MeshBatchDirectory(string path)
        {
            _path = path;
            _retained = false;
        }


        // Methods                                                                                                                  
        public static MeshBatchDirectory Create(string workDirectory)
        {
            DeleteLeftOvers(workDirectory);
            //
            string path = System.IO.Path.Combine(workDirectory, Prefix + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(path);
            return new MeshBatchDirectory(path);
        }
        public void Retain()
        {
            _retained = true;
        }
        // True when the folder is gone
        public bool Delete()
        {
            if (_retained) return true;
            try
            {
                Directory.Delete(_path, true);
                return true;
            }
            catch
            {
                try { File.WriteAllText(System.IO.Path.Combine(_path, DeleteMarkerFileName), ""); }
                catch { }
                return false;
            }
        }
        // Deletes the batch folders a previous run could not delete
        private static void DeleteLeftOvers(string workDirectory)
        {
            foreach (string directory in Directory.GetDirectories(workDirectory, Prefix + "*")
                                                  .Where(d => File.Exists(System.IO.Path.Combine(d, DeleteMarkerFileName))))
            {
                try { Directory.Delete(directory, true); }
                catch { }
            }
        }
    }
}
