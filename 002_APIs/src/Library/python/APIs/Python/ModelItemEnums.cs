namespace APIs.Python
{
    /// <summary>
    /// Had to convert the model enums to separate string enums (like FEMSolverEnum) since
    /// enums are passed as integers through Python so __str__() returns a number instead of a
    /// string.
    /// </summary>
    
    #region FieldOutput
    
    public enum DeformationVariableEnum
    {
        /// <summary>
        /// Member order sets the integer values seen from Python, so inserting or reordering
        /// members changes them.
        /// </summary>
        Displacements,
        Forces,
        SurfaceNormals,
        WearDepths,
        MeshDeformation,
        DispDef,
        DispDefDepth
    }

    #endregion

    #region History

    // Operate On
    public enum HistoryFilterOperateOnEnum
    {
        Rows,
        Columns
    }

    // Return
    public enum HistoryFilterReturnValueEnum
    {
        Row,
        Column
    }

    #endregion
}

namespace APIs.Python.Model
{
    #region ContactSearch

    public enum ContactSearchPairTypeEnum
    {
        Tie,
        Contact
    }

    #endregion

    #region Constraint

    public enum DegreeOfFreedomEnum
    {
        /// <summary>
        /// FixedDegreeOfFreedomEnum below repeats only U1 to U3, with the same values 0 to 2.
        /// </summary>
        U1,
        U2,
        U3,
        UR1,
        UR2,
        UR3
    }

    #endregion TieConstraint

    #region BoundaryCondition

    public enum FixedDegreeOfFreedomEnum
    {
        U1,
        U2,
        U3
    }

    #endregion
}
