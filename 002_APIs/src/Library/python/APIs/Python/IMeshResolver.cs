/*
 * Contract for looking up an FeMesh by view and result name.
 */
using CaeMesh;

namespace APIs.Python
{
    internal interface IMeshResolver
    {
        FeMesh GetMesh(string view, string resultName);
    }
}
