namespace O365Comm.Utilities
{
    /// <summary>
    /// A time span in fractional hours, e.g. 90 minutes is 1.5; the result of subtracting
    /// <see cref="ISODateTime"/> values.
    /// </summary>
    public struct Duration
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hours">Length in hours, may be negative or fractional</param>
        public Duration(double hours)
        {
            Hours = hours;
        }

        /// <summary>
        /// Length in hours
        /// </summary>
        public double Hours { get; }
    }
}
