namespace LANMEREN
{
    /// <summary>
    /// Debug helpers taken in by NetworkV2.
    /// </summary>
    public static class sDebug
    {
    }
}
