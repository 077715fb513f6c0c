/*
 * Three solver choices, serializable along with the objects holding them.
 */
using System;

namespace CaeJob
{
    [Serializable]
    public enum FEMSolverEnum
    {
        Calculix,
        Abaqus,
        FEMaster
    }
}
