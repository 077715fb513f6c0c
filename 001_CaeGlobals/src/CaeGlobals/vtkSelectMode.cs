namespace CaeGlobals
{
    // Summary:
    //     Select Mode
    public enum vtkSelectMode
    {
        /// <summary>
        /// 不选择任何实体
        /// </summary>
        None = 0,
        /// <summary>
        /// Explicit values keep each numeric code fixed if members are reordered.
        /// </summary>
        PickNode = 1,
        PickElement = 2,
        PickResultNode = 3,
        PickResultElement = 4
    }
}
