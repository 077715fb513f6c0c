namespace vtkControl
{
    // Where the range of the legend comes from: the current increment, all increments, or the user
    public enum vtkColorSpectrumMinMaxType
    {
        Current,
        AllIncrements,
        User
    }
}
