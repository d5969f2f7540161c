/*
 * Checks SampleAggregator's block reporting, AudioRecorder's byte-to-sample conversion, its state
 * and level with no device open, and that first.dat holds whole 16-bit samples. The recorder tests
 * call OnDataAvailable directly, so no WaveIn is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using Xunit;

namespace Speech_Recog.Tests
{
    public class AudioTests
    {
        [Fact]
        public void SampleAggregatorTellsEachBlocksHighestAndLowestThenStartsAfresh()
        {
            var aggregator = new SampleAggregator { NotificationCount = 3 };
            var events = new List<MaxSampleEventArgs>();
            aggregator.MaximumCalculated += (sender, e) => events.Add(e);

            // With NotificationCount 3, the first three samples fire one event (max 0.2, min
            // -0.5), and 0.3 and 0.1 begin the second block.
            foreach (float sample in new[] { 0.2f, -0.5f, 0.1f, 0.3f, 0.1f })
                aggregator.Add(sample);
            Assert.Single(events);
            // This third sample closes the second block; its bounds start from the reset zeros,
            // giving 0.3 and -0.1.
            aggregator.Add(-0.1f);

            Assert.Equal(2, events.Count);
            Assert.Equal((0.2f, -0.5f), (events[0].MaxSample, events[0].MinSample));
            Assert.Equal((0.3f, -0.1f), (events[1].MaxSample, events[1].MinSample));
        }

        [Fact]
        public void MonitoredBufferGivesTheLevelTenTimesASecond()
        {
            var recorder = new AudioRecorder();
            var events = new List<MaxSampleEventArgs>();
            recorder.SampleAggregator.MaximumCalculated += (sender, e) => events.Add(e);

            // a tenth of a second at 16 kHz, 16-bit little-endian: one loud sample each way
            var samples = new short[1600];
            // These scale to 16384/32768 = 0.5 and -8192/32768 = -0.25; 1600 samples equal
            // NotificationCount, 16000/10, so exactly one event fires.
            samples[10] = 16384;
            samples[20] = -8192;
            var buffer = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
            recorder.OnDataAvailable(null, new WaveInEventArgs(buffer, buffer.Length));

            var level = Assert.Single(events);
            Assert.Equal((0.5f, -0.25f), (level.MaxSample, level.MinSample));
        }

        [Fact]
        public void RecorderWithNoDeviceOpenIsStoppedAndKeepsTheMicrophoneLevel()
        {
            var recorder = new AudioRecorder();
            Assert.Equal(RecordingState.Stopped, recorder.RecordingState);

            recorder.MicrophoneLevel = 40;
            // With no WaveIn open, Stop only clears the volume control and sets the state, so the
            // desired level survives.
            recorder.Stop();

            Assert.Equal(40, recorder.MicrophoneLevel);
            Assert.Equal(RecordingState.Stopped, recorder.RecordingState);
        }

        [Fact]
        public void WarmUpClipShipsAsSixteenBitAudio()
        {
            // An even byte count means the clip splits into two-byte samples.
            var clip = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "first.dat"));

            Assert.NotEmpty(clip);
            Assert.Equal(0, clip.Length % 2);
        }
    }
}
