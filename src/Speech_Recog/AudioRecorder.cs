using NAudio.Mixer;
using NAudio.Wave;

namespace Speech_Recog
{
    /// <summary>
    /// Monitors a recording device: its samples go to SampleAggregator, about ten times a second.
    /// </summary>
    public class AudioRecorder
    {
        /// <summary>
        /// 16 kHz mono; OnDataAvailable decodes buffers as 16-bit little-endian samples.
        /// </summary>
        readonly WaveFormat recordingFormat = new WaveFormat(16000, 1);
        WaveIn waveIn;
        UnsignedMixerControl volumeControl;
        double desiredVolume = 100;

        public AudioRecorder()
        {
            SampleAggregator = new SampleAggregator();
            // A tenth of the sample rate: 16000 / 10 = 1600 samples per level event, so about ten
            // a second.
            SampleAggregator.NotificationCount = recordingFormat.SampleRate / 10;
        }

        public SampleAggregator SampleAggregator { get; private set; }

        public RecordingState RecordingState { get; private set; }

        /// <summary>
        /// The recording line's volume in percent; a level set with no device open is applied when monitoring begins.
        /// </summary>
        public double MicrophoneLevel
        {
            get { return desiredVolume; }
            set
            {
                desiredVolume = value;
                if (volumeControl != null)
                {
                    volumeControl.Percent = value;
                }
            }
        }

        public void BeginMonitoring(int recordingDevice)
        {
            // WaveIn calls back through a window, so DataAvailable comes on the thread that created it
            waveIn = new WaveIn();
            waveIn.DeviceNumber = recordingDevice;
            waveIn.WaveFormat = recordingFormat;
            waveIn.DataAvailable += OnDataAvailable;
            waveIn.StartRecording();

            foreach (MixerControl control in waveIn.GetMixerLine().Controls)
            {
                if (control.ControlType == MixerControlType.Volume)
                {
                    // If that control is not an UnsignedMixerControl this gives null, and
                    // MicrophoneLevel then only stores the value.
                    volumeControl = control as UnsignedMixerControl;
                    // Going through the property pushes the level chosen before monitoring onto
                    // the new control.
                    MicrophoneLevel = desiredVolume;
                    break;
                }
            }
            RecordingState = RecordingState.Monitoring;
        }

        public void Stop()
        {
            if (waveIn != null)
            {
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }
            volumeControl = null;
            RecordingState = RecordingState.Stopped;
        }

        internal void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // Two bytes per sample; a trailing odd byte is skipped.
            for (int index = 0; index + 1 < e.BytesRecorded; index += 2)
            {
                // Low byte first; the short cast keeps the sign, and dividing by 32768 gives -1 up
                // to just under 1, e.g. 16384 gives 0.5.
                short sample = (short)(e.Buffer[index] | (e.Buffer[index + 1] << 8));
                SampleAggregator.Add(sample / 32768f);
            }
        }
    }
}
