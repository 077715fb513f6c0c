namespace CaeMesh
{
    public static partial class Globals
    {
        /// <summary>
        /// The start of the names of internal items: node sets, element sets and surfaces a model item creates for
        /// itself, which the model tree does not show.
        /// </summary>
        public const string InternalName = "Internal_";
        /// <summary>
        /// The start of the names of the internal items created from a selection.
        /// </summary>
        public const string InternalSelectionName = InternalName + "Selection_";
    }
}
