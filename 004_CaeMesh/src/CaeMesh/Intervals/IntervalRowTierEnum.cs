namespace CaeMesh
{
    /// <summary>
    /// How firmly a row of an interval problem ties the counts of its curves: a hard row must hold
    /// (unless hard rows are relaxed), a missed structured or preferred row is punished.
    /// </summary>
    public enum IntervalRowTierEnum
    {
        Hard,
        Structured,
        Preferred
    }
}
