using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    // The attribute the compiler runs a module initializer by; .NET Framework 4.8 does not have it
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PrePoMax.ControllerTests
{
    // The tests run as the program started with -w and a work directory of their own: the default one is shared with every
    // other run of the program at the same time, which writes its files of the same names there
    internal static class TestWorkDirectory
    {
        [ModuleInitializer]
        internal static void Set()
        {
            string directory = Path.Combine(Path.GetTempPath(), "PrePoMax.Controller.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            typeof(FrmMain).Assembly.GetType("PrePoMax.Program").GetProperty("WorkDirectory").SetValue(null, directory);
        }
    }
}
