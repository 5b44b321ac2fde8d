namespace RenmeTix
{
    /// <summary>
    /// Values follow declaration order, from Info as 0 through Critical as 2.
    /// </summary>
    public enum ZenleRenLogType
    {
        /// <summary>
        /// Information level log.
        /// </summary>
        Info,
        /// <summary>
        /// Warning level log.
        /// </summary>
        Warning,
        /// <summary>
        /// Critical level log.
        /// </summary>
        Critical
    }
}
