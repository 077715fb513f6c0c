/*
 * Keeps one fixed table of the mesh setup item kinds the forms can offer. Each entry pairs a
 * display name, a default name root, a 2D flag, the item type and the view type with two factories
 * that build a view. GetAvailable filters the table for two-dimensional models. The GetIndex
 * overloads map an item or a view to its position in that filtered list, and CreateView finds the
 * entry matching an item and calls its factory. The table is built once in a static initializer
 * and only read afterwards; entry order fixes the indices GetIndex returns.
 */
using System;
using System.Linq;
using CaeMesh;
using CaeGlobals;


namespace PrePoMax.Forms
{
    /// <summary>
    /// Matching in every method goes by table order and Type.IsInstanceOfType, so the first entry
    /// whose type fits wins.
    /// </summary>
    static class MeshSetupItemTypes
    {
        // Static fields                                                                                                            
        private static readonly MeshSetupItemType[] _all = new MeshSetupItemType[]
        {
            new MeshSetupItemType()
            {
                // Only this entry reads the controller. CreateDefaultView starts from the
                // controller's default meshing parameters, while CreateView takes the relative
                // size from the meshing settings rather than from the item.
                DisplayName = "Meshing Parameters", DefaultNameRoot = "Meshing_Parameters", AvailableInTwoD = true,
                ItemType = typeof(MeshingParameters), ViewType = typeof(ViewMeshingParameters),
                CreateDefaultView = (controller, name) =>
                    {
                        var item = controller.GetDefaultMeshingParameters(name);
                        // The view gets the relative size of the default item it was just built
                        // from.
                        return new ViewMeshingParameters(item, item.RelativeSize);
                    },
                CreateView = (controller, item) =>
                    {
                        // The view wraps the DeepClone result, not the item passed in, and is
                        // paired with the relative size currently in the settings, not the one
                        // stored in the item.
                        return new ViewMeshingParameters(((MeshingParameters)item).DeepClone(),
                                                         controller.Settings.Meshing.MeshingParameters.RelativeSize);
                    }
            },
            new MeshSetupItemType()
            {
                DisplayName = "Local Mesh Size", DefaultNameRoot = "Local_Mesh_Size", AvailableInTwoD = true,
                ItemType = typeof(LocalMeshSize), ViewType = typeof(ViewLocalMeshSize),
                CreateDefaultView = (controller, name) => { return new ViewLocalMeshSize(new LocalMeshSize(name)); },
                CreateView = (controller, item) => { return new ViewLocalMeshSize(((LocalMeshSize)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Shell Mmg", DefaultNameRoot = "Shell_Mmg", AvailableInTwoD = true,
                ItemType = typeof(ShellMmg), ViewType = typeof(ViewShellMmg),
                CreateDefaultView = (controller, name) => { return new ViewShellMmg(new ShellMmg(name)); },
                CreateView = (controller, item) => { return new ViewShellMmg(((ShellMmg)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Shell Gmsh", DefaultNameRoot = "Shell_Gmsh", AvailableInTwoD = true,
                ItemType = typeof(ShellGmsh), ViewType = typeof(ViewShellGmsh),
                CreateDefaultView = (controller, name) => { return new ViewShellGmsh(new ShellGmsh(name)); },
                CreateView = (controller, item) => { return new ViewShellGmsh(((ShellGmsh)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Shell QuadWild", DefaultNameRoot = "Shell_QuadWild", AvailableInTwoD = true,
                ItemType = typeof(ShellQuadWild), ViewType = typeof(ViewShellQuadWild),
                CreateDefaultView = (controller, name) => { return new ViewShellQuadWild(new ShellQuadWild(name)); },
                CreateView = (controller, item) => { return new ViewShellQuadWild(((ShellQuadWild)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Thicken Shell Mesh", DefaultNameRoot = "Thicken_Shell_Mesh", AvailableInTwoD = true,
                ItemType = typeof(ThickenShellMesh), ViewType = typeof(ViewThickenShellMesh),
                CreateDefaultView = (controller, name) => { return new ViewThickenShellMesh(new ThickenShellMesh(name)); },
                CreateView = (controller, item) => { return new ViewThickenShellMesh(((ThickenShellMesh)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Netgen Mesh", DefaultNameRoot = "Netgen_Mesh", AvailableInTwoD = true,
                ItemType = typeof(NetgenMesh), ViewType = typeof(ViewNetgenMesh),
                CreateDefaultView = (controller, name) => { return new ViewNetgenMesh(new NetgenMesh(name)); },
                CreateView = (controller, item) => { return new ViewNetgenMesh(((NetgenMesh)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Tetrahedral Gmsh", DefaultNameRoot = "Tetrahedral_Gmsh", AvailableInTwoD = true,
                ItemType = typeof(TetrahedralGmsh), ViewType = typeof(ViewTetrahedralGmsh),
                CreateDefaultView = (controller, name) => { return new ViewTetrahedralGmsh(new TetrahedralGmsh(name)); },
                CreateView = (controller, item) => { return new ViewTetrahedralGmsh(((TetrahedralGmsh)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Transfinite Mesh", DefaultNameRoot = "Transfinite_Mesh", AvailableInTwoD = true,
                ItemType = typeof(TransfiniteMesh), ViewType = typeof(ViewTransfiniteMesh),
                CreateDefaultView = (controller, name) => { return new ViewTransfiniteMesh(new TransfiniteMesh(name)); },
                CreateView = (controller, item) => { return new ViewTransfiniteMesh(((TransfiniteMesh)item).DeepClone()); },
            },
            new MeshSetupItemType()
            {
                DisplayName = "Sweep Mesh", DefaultNameRoot = "Sweep_Mesh", AvailableInTwoD = false,
                ItemType = typeof(SweepMesh), ViewType = typeof(ViewSweepMesh),
                CreateDefaultView = (controller, name) => { return new ViewSweepMesh(new SweepMesh(name)); },
                CreateView = (controller, item) => { return new ViewSweepMesh(((SweepMesh)item).DeepClone()); },
            },
        };

        // Methods                                                                                                                  
        public static MeshSetupItemType[] GetAvailable(bool twoD)
        {
            // Every entry except Sweep Mesh has AvailableInTwoD set, so the 2D list holds nine
            // entries: the first nine of the table in the same order. In the other case the static
            // table itself is returned.
            if (twoD) return _all.Where(entry => entry.AvailableInTwoD).ToArray();
            else return _all;
        }
        /// <summary>
        /// Returns the position, within the list for the given dimension, of the first entry whose
        /// ItemType the item is an instance of. Derived types match too, so an earlier entry for a
        /// base type would take precedence. Example: a TransfiniteMesh lands at index 8 in both
        /// lists unless it also derives from an earlier listed type.
        /// </summary>
        public static int GetIndex(bool twoD, MeshSetupItem meshSetupItem)
        {
            var all = GetAvailable(twoD);
            for (int i = 0; i < all.Length; i++)
            {
                // With twoD true, a SweepMesh can match only if it also derives from one of the
                // nine 2D types.
                if (all[i].ItemType.IsInstanceOfType(meshSetupItem)) return i;
            }
            // Also reached for null, because IsInstanceOfType returns false for a null argument.
            throw new NotSupportedException("MeshSetupItemTypeException");
        }
        /// <summary>
        /// Same search as the item overload but against ViewType. An item and its view therefore
        /// resolve to the same index as long as neither fits an earlier entry.
        /// </summary>
        public static int GetIndex(bool twoD, ViewMeshSetupItem viewMeshSetupItem)
        {
            var all = GetAvailable(twoD);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].ViewType.IsInstanceOfType(viewMeshSetupItem)) return i;
            }
            throw new NotSupportedException("MeshSetupItemTypeException");
        }
        /// <summary>
        /// Unlike GetIndex, this takes no dimension flag.
        /// </summary>
        public static ViewMeshSetupItem CreateView(Controller controller, MeshSetupItem meshSetupItem)
        {
            // Searches the full table whatever the model dimension, so a Sweep Mesh item still
            // gets a view here. The matching entry's factory receives the item exactly as given.
            foreach (var item in _all)
            {
                if (item.ItemType.IsInstanceOfType(meshSetupItem))
                    return item.CreateView(controller, meshSetupItem);
            }
            // Any item that fits no entry ends here, including null.
            throw new NotSupportedException("MeshSetupItemTypeException");
        }
    }
}
