// A stand-in for the GmshCommon wrapper of gmsh: P/Invoke onto the C API of Debian's libgmsh
// (gmshc.h of libgmsh-dev, loaded as "gmsh", i.e. libgmsh.so), only the functions PrePoMax calls.
// The work is gmsh's. Gmsh: the session (Initialize, Finalize), the options and the native helpers.
using System;
using System.Runtime.InteropServices;

namespace GmshCommon
{
    public static partial class Gmsh
    {
        #region Variables
        internal const string _dllName = "gmsh";
        #endregion

        #region Native
        [DllImport(_dllName)]
        private static extern void gmshFree(IntPtr p);

        [DllImport(_dllName)]
        private static extern void gmshInitialize(int argc, IntPtr argv, int readConfigFiles, out int ierr);

        [DllImport(_dllName)]
        private static extern void gmshFinalize(out int ierr);

        [DllImport(_dllName)]
        private static extern void gmshLoggerGetLastError(out IntPtr error, out int ierr);

        [DllImport(_dllName)]
        private static extern void gmshOpen(string fileName, out int ierr);
        #endregion

        #region Methods
        public static void Initialize()
        {
            gmshInitialize(0, IntPtr.Zero, 0, out int ierr);
            Check(ierr);
        }

#pragma warning disable CS0465
        public static void Finalize()
        {
            gmshFinalize(out int ierr);
            Check(ierr);
        }
#pragma warning restore CS0465

        public static void Open(string fileName)
        {
            gmshOpen(fileName, out int ierr);
            Check(ierr);
        }
        #endregion

        #region Helpers
        // Throws on a nonzero error code of a gmsh call, with gmsh's last error message.
        internal static void Check(int ierr)
        {
            if (ierr != 0)
            {
                gmshLoggerGetLastError(out IntPtr error, out int lastErr);
                string message = lastErr == 0 ? TakeString(error) : null;
                throw new Exception("gmsh error " + ierr + (string.IsNullOrEmpty(message) ? "." : ": " + message));
            }
        }

        // The arrays gmsh allocates are copied and freed.
        private static T[] Take<T>(IntPtr pointer, nint length, Action<IntPtr, T[], int, int> copy)
        {
            var values = new T[length];
            if (length > 0)
            {
                copy(pointer, values, 0, (int)length);
            }
            gmshFree(pointer);
            return values;
        }

        internal static double[] TakeDoubles(IntPtr pointer, nint length)
        {
            return Take<double>(pointer, length, Marshal.Copy);
        }

        internal static int[] TakeInts(IntPtr pointer, nint length)
        {
            return Take<int>(pointer, length, Marshal.Copy);
        }

        // An array of size_t: tags and lengths.
        internal static IntPtr[] TakeSizes(IntPtr pointer, nint length)
        {
            return Take<IntPtr>(pointer, length, Marshal.Copy);
        }

        // An array of arrays of size_t, each with its length.
        internal static IntPtr[][] TakeSizeArrays(IntPtr pointers, IntPtr lengths, nint count)
        {
            IntPtr[] arrays = TakeSizes(pointers, count);
            IntPtr[] arrayLengths = TakeSizes(lengths, count);
            var values = new IntPtr[count][];
            for (int i = 0; i < count; i++)
            {
                values[i] = TakeSizes(arrays[i], arrayLengths[i]);
            }
            return values;
        }

        internal static string TakeString(IntPtr pointer)
        {
            string value = Marshal.PtrToStringAnsi(pointer);
            gmshFree(pointer);
            return value;
        }

        internal static int[] ToDimTags(Tuple<int, int>[] dimTags)
        {
            var values = new int[2 * dimTags.Length];
            for (int i = 0; i < dimTags.Length; i++)
            {
                values[2 * i] = dimTags[i].Item1;
                values[2 * i + 1] = dimTags[i].Item2;
            }
            return values;
        }
        #endregion

        public static class Option
        {
            #region Native
            [DllImport(_dllName)]
            private static extern void gmshOptionSetNumber(string name, double value, out int ierr);
            #endregion

            #region Methods
            public static void SetNumber(string name, double value)
            {
                gmshOptionSetNumber(name, value, out int ierr);
                Check(ierr);
            }
            #endregion
        }
    }
}
