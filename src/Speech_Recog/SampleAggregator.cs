using System;

namespace Speech_Recog
{
    /// <summary>
    /// Keeps the highest and the lowest of the samples added, and every NotificationCount samples
    /// tells them through MaximumCalculated and starts afresh.
    /// </summary>
    public class SampleAggregator
    {
        public event EventHandler<MaxSampleEventArgs> MaximumCalculated;

        float maxValue;
        float minValue;
        int count;

        public int NotificationCount { get; set; }

        public void Add(float value)
        {
            maxValue = Math.Max(maxValue, value);
            minValue = Math.Min(minValue, value);
            count++;
            if (count >= NotificationCount)
            {
                MaximumCalculated?.Invoke(this, new MaxSampleEventArgs(minValue, maxValue));
                count = 0;
                // Both restart at zero, so a block's max is never below 0 and its min never above
                // 0.
                maxValue = minValue = 0;
            }
        }
    }
}
