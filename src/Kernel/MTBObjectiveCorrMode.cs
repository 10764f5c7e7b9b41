namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A correction mode of an objective: its working distance and the corrections of its rings.
    /// </summary>
    public class MTBObjectiveCorrMode
    {
        private readonly double m_WorkingDistance;

        /// <summary>
        /// Creates the mode.
        /// </summary>
        /// <param name="workingDistance">The working distance in µm.</param>
        /// <param name="correction1">The correction of ring 1.</param>
        /// <param name="correction2">The correction of ring 2, NaN if the mode has none.</param>
        public MTBObjectiveCorrMode(double workingDistance, double correction1, double correction2)
        {
            m_WorkingDistance = workingDistance;
            Correction1 = correction1;
            Correction2 = correction2;
        }

        /// <summary>
        /// The correction of ring 1.
        /// </summary>
        public double Correction1 { get; private set; }

        /// <summary>
        /// The correction of ring 2, NaN if the mode has none.
        /// </summary>
        public double Correction2 { get; private set; }

        /// <summary>
        /// The working distance in µm.
        /// </summary>
        public double GetWorkingDistance()
        {
            return m_WorkingDistance;
        }
    }
}
