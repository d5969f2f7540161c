/*
 * Carries one block's highest and lowest sample to MaximumCalculated handlers; the constructor
 * takes the lowest first.
 */
using System;

namespace Speech_Recog
{
    public class MaxSampleEventArgs : EventArgs
    {
        public MaxSampleEventArgs(float minValue, float maxValue)
        {
            MaxSample = maxValue;
            MinSample = minValue;
        }

        public float MaxSample { get; private set; }
        public float MinSample { get; private set; }
    }
}
