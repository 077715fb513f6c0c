namespace CaeMesh
{
    /// <summary>
    /// What a row of an interval problem asks of the counts of its curves (see IntervalRow).
    /// </summary>
    public enum IntervalRowKindEnum
    {
        EqualSums,
        EvenSum,
        AtLeastSum,
        ThreeSided
    }
}
