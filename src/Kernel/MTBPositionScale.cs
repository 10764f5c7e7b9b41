using System;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Scale of a continual component's positions in a unit: a value in the unit is the AD value times the factor.
    /// </summary>
    public class MTBPositionScale
    {
        private readonly double m_Factor;

        /// <summary>
        /// Creates the scale.
        /// </summary>
        /// <param name="factor">Value in the unit of one AD step.</param>
        public MTBPositionScale(double factor)
        {
            m_Factor = factor;
        }

        /// <summary>
        /// AD value of a value in the unit, rounded.
        /// </summary>
        public int GetADValue(double value)
        {
            return (int)Math.Round(value / m_Factor);
        }

        /// <summary>
        /// Value in the unit of an AD value.
        /// </summary>
        public double GetValue(int adValue)
        {
            return adValue * m_Factor;
        }
    }
}
