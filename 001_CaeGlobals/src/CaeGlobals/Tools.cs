using System;
using System.IO;

namespace CaeGlobals
{
    public static class Tools
    {
        // Methods                                                                                                                  
        /// <summary>
        /// The path with its environment variables expanded; a relative path is taken from the folder of the program.
        /// </summary>
        public static string GetGlobalPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            //
            path = Environment.ExpandEnvironmentVariables(path);
            if (Path.IsPathRooted(path)) return path;
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
        /// <summary>
        /// The angle in degrees brought into [0, 360).
        /// </summary>
        public static double GetPhase360(double degrees)
        {
            double phase = degrees % 360;
            if (phase < 0) phase += 360;
            if (phase >= 360) phase -= 360;
            return phase;
        }
    }
}
