using System;
using CaeMesh;

namespace PrePoMax.Forms
{
    // Everything that differs per mesh setup item type as it appears in the list of mesh setup items
    class MeshSetupItemType
    {
        public string DisplayName;
        public string DefaultNameRoot;
        public bool AvailableInTwoD;
        public Type ItemType;          // The type of the mesh setup item
        public Type ViewType;          // The type of its view
        public Func<Controller, string, ViewMeshSetupItem> CreateDefaultView;
        public Func<Controller, MeshSetupItem, ViewMeshSetupItem> CreateView;
    }
}
