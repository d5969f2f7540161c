/*
 * Records microphone audio in bursts triggered by loudness and sends each burst to Google's
 * streaming speech recognition, adding the transcripts to a text box. A level callback from
 * audioRecorder starts WaveInEvent capture when the peak rises above 5 and arms a 500 ms one-shot
 * timer when it falls below. Each capture chunk is appended to m_recordingBuf. When the timer
 * fires, capture stops and a copy of the bytes is queued in m_waves. A worker thread started on
 * grid load first streams a file, then sends the queued buffers oldest first. The level, capture
 * and timer callbacks are synchronized on the window instance because they share the recording
 * fields, and m_waves is also locked when it is added to or removed from.
 */
using NAudio.Wave;
using Google.Cloud.Speech.V1;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Speech_Recog
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the product name of each capture device, filled in the constructor; Button_Click_3
        /// only checks how many there are.
        /// </summary>
        List<string> recordingDevices = new List<string>();

        // for speech detecting
        AudioRecorder audioRecorder = new AudioRecorder();

        // for streaming call to speech google API
        List<byte[]> m_waves = new List<byte[]>();
        bool m_recording = false;
        /// <summary>
        /// Null unless a pending stop is armed; Timer1_Tick compares its sender with this field, so
        /// setting it to null cancels a tick that is already queued.
        /// </summary>
        System.Timers.Timer m_timer;
        BufferedWaveProvider waveBuffer;
        WaveInEvent waveIn = new WaveInEvent();
        /// <summary>
        /// At 16 kHz mono 16-bit (32000 bytes per second), 5242880 bytes hold about 163.8 seconds;
        /// audio beyond that is dropped by the Min in WaveIn_DataAvailable.
        /// </summary>
        byte[] m_recordingBuf = new byte[5 * 1024 * 1024]; // 5 megabytes of audio waves
        /// <summary>
        /// Count of valid bytes in m_recordingBuf; reset to 0 each time recording starts, so each
        /// utterance overwrites the previous one.
        /// </summary>
        int m_bufSize = 0;

        public MainWindow()
        {
            InitializeComponent();

            mp1Value.Value = 0;
            liveMic1.Value = 1.0;
            liveMic2.Value = 1.0;
            liveText1.Text = "";

            // Google speech api setup
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", "1.json");

            int waveInDevices = WaveIn.DeviceCount;

            // With no device the constructor returns before the level handler and waveIn are set
            // up, so recording can never start.
            if (waveInDevices < 1)
            {
                liveText1.Text = "No microphone! ... exiting";
                return;
            }

            audioRecorder.SampleAggregator.MaximumCalculated += OnRecorderMaximumCalculated;

            // store list of mic names
            for (int waveInDevice = 0; waveInDevice < waveInDevices; waveInDevice++)
            {
                WaveInCapabilities deviceInfo = WaveIn.GetCapabilities(waveInDevice);
                recordingDevices.Add(deviceInfo.ProductName);
            }
            // WaveIn init
            waveIn.DeviceNumber = 0;
            // 16 kHz, one channel, 16-bit PCM, which matches the Linear16 and 16000 Hz settings
            // sent to the recognizer.
            waveIn.WaveFormat = new WaveFormat(16000, 1);
            waveIn.DataAvailable += WaveIn_DataAvailable;

            waveBuffer = new BufferedWaveProvider(waveIn.WaveFormat);
            // Samples that don't fit are dropped rather than raising an error.
            waveBuffer.DiscardOnBufferOverflow = true;

            btnPlay.IsEnabled = false;
            mp1Slider.Value = audioRecorder.MicrophoneLevel;
        }

        [MethodImpl(MethodImplOptions.Synchronized)] // the timer and the recording thread share these fields
        private void OnRecorderMaximumCalculated(object sender, MaxSampleEventArgs e)
        {
            // The level is the larger sample magnitude scaled to 0–100; e.g. MaxSample 0.03 and
            // MinSample -0.08 give 8, which is above 5 and so starts or continues recording.
            float deviceLevel = Math.Max(e.MaxSample, Math.Abs(e.MinSample)) * 100.0f;
            mp1Value.Value = (int)deviceLevel;

            if (deviceLevel > 5f)
            {
                if (!m_recording)
                {
                    m_bufSize = 0;
                    waveIn.StartRecording();
                    m_recording = true;
                    Console.WriteLine("start");
                }
                else if (m_timer != null)
                {
                    // still speaking, cancel the pending stop
                    m_timer.Stop();
                    m_timer = null;
                }
            }
            else if (m_recording && m_timer == null)
            {
                // start worker timer
                m_timer = new System.Timers.Timer();
                m_timer.Interval = 500;
                m_timer.Elapsed += Timer1_Tick;
                m_timer.AutoReset = false;  // make it a oneshot
                m_timer.Start();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            waveBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

            // Clamps the copy to the space left; once the buffer is full this becomes 0 and later
            // chunks are discarded.
            int bytesReaded = Math.Min(waveBuffer.BufferedBytes, m_recordingBuf.Length - m_bufSize);
            waveBuffer.Read(m_recordingBuf, m_bufSize, bytesReaded);
            m_bufSize += bytesReaded;

            // Drops any bytes that were not copied, so the staging buffer never carries stale
            // audio into the next chunk.
            waveBuffer.ClearBuffer();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Timer1_Tick(object sender, EventArgs e)
        {
            if (sender != m_timer) return; // speech went on and cancelled this stop

            m_recording = false;

            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer = null;
            }

            waveIn.StopRecording();
            Console.WriteLine("stop");

            // An exact-size copy, so the queued array stays unchanged when the next utterance
            // overwrites m_recordingBuf.
            byte[] audioBuffer = new byte[m_bufSize];
            Buffer.BlockCopy(m_recordingBuf, 0, audioBuffer, 0, m_bufSize);

            // The worker thread removes items from this list, so adding to it takes the same lock.
            lock (m_waves)
            {
                m_waves.Add(audioBuffer);
            }
        }

        /// <summary>
        /// Runs on the worker thread and blocks: it sends the config, sends the whole buffer as one
        /// audio message, closes the send side and waits for the reader task. It returns false if
        /// either phase throws and true otherwise.
        /// </summary>
        private bool StreamBufferToGoogle(byte[] buf)
        {
            // A new client is made on every call; it finds its credentials through the
            // GOOGLE_APPLICATION_CREDENTIALS variable set in the constructor.
            var speech = SpeechClient.Create();
            var streamingCall = speech.StreamingRecognize();

            try // this might fail on call timeout?!
            {
                // send header
                streamingCall.WriteAsync(new StreamingRecognizeRequest()

                {
                    StreamingConfig = new StreamingRecognitionConfig()
                    {
                        Config = new RecognitionConfig()
                        {
                            Encoding =
                        RecognitionConfig.Types.AudioEncoding.Linear16,
                            SampleRateHertz = 16000,
                            LanguageCode = "en",
                        },
                        SingleUtterance = true,
                    }
                }).Wait();

                // The streaming protocol requires the config message first; the whole utterance
                // then follows as a single audio message.
                streamingCall.WriteAsync(new StreamingRecognizeRequest()
                {
                    AudioContent = Google.Protobuf.ByteString
                    .CopyFrom(buf, 0, buf.Length)
                }).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception:" + ex.Message);
                return false;
            }

            // Reads responses until the server ends the stream. The reader starts only after both
            // writes have finished.
            Task printResponses = Task.Run(async () =>
            {
                string saidWhat = "";
                string lastSaid = "";

                while (await streamingCall.ResponseStream.MoveNext(default(CancellationToken)))
                {
                    foreach (var result in streamingCall.ResponseStream
                        .Current.Results)
                    {
                        foreach (var alternative in result.Alternatives)
                        {
                            saidWhat = alternative.Transcript;
                            // Skips a transcript equal to the one just printed, so a repeated
                            // alternative appears once.
                            if (lastSaid != saidWhat)
                            {
                                Console.WriteLine(saidWhat);
                                lastSaid = saidWhat;
                                // The text box belongs to the UI thread, so the update is
                                // marshalled there.
                                Dispatcher.Invoke(() =>
                                {
                                    liveText1.Text += saidWhat + " \r\n";
                                    liveText1.ScrollToEnd();
                                });
                            }
                        }
                    }
                }
            });

            try
            {
                // Signals the end of the audio. Waiting on the reader afterwards means every
                // transcript is shown before the method returns.
                streamingCall.WriteCompleteAsync().Wait();
                printResponses.Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception:" + ex.Message);
                return false;
            }

            Console.WriteLine("First\n");

            // Turns back on the controls that Grid_Loaded turned off.
            Dispatcher.Invoke(() => { btnPlay.IsEnabled = true; liveText1.IsEnabled = true; });

            return true;
        }

        /// <summary>
        /// Runs the delegate and swallows any exception it throws.
        /// </summary>
        private void InvokeHelper(System.Windows.Forms.MethodInvoker invoker)
        {
            try
            {
                invoker.Invoke();
            }
            catch
            {
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void ListBoxItem_Selected(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ListBox_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {

        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {


        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Turns controls off until a recognition succeeds, then starts the loop that sends buffers
        /// to Google.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            btnPlay.IsEnabled = false;
            liveText1.IsEnabled = false;

            // start worker thread
            Thread oThread = new Thread(new ThreadStart(() =>
            {
                // The result is ignored; the queue loop starts whether or not this call succeeds.
                StreamBufferToGoogle(File.ReadAllBytes("first.dat"));

                for (;;)
                {
                    // The item is removed only after its call returns, so index 0 stays the oldest
                    // while Timer1_Tick appends new items behind it.
                    if (m_waves.Count > 0)
                    {
                        // one try each, so an utterance that fails does not hold up the rest
                        StreamBufferToGoogle(m_waves[0]);
                        lock (m_waves)
                        {
                            m_waves.RemoveAt(0);
                        }
                    }
                    else
                    {
                        // Polls every 10 ms while the queue is empty.
                        Thread.Sleep(10);
                    }
                }

            }));
            // Start the thread 
            oThread.Start();


        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // Toggles monitoring: it starts on device 0 when stopped and otherwise calls Stop.
            if (recordingDevices.Count > 0 && audioRecorder.RecordingState == RecordingState.Stopped)
            {
                audioRecorder.BeginMonitoring(0);
            }
            else
            {
                audioRecorder.Stop();
            }
        }

        private void BtnRec_Click(object sender, RoutedEventArgs e)
        {

        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Ending the process also stops the worker thread, whose loop never exits by itself.
            Environment.Exit(0);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void Mp1Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            audioRecorder.MicrophoneLevel = mp1Slider.Value;
        }
    }
}
