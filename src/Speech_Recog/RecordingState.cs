/*
 * AudioRecorder's state; a new recorder starts Stopped, the enum's default.
 */
namespace Speech_Recog
{
    public enum RecordingState
    {
        Stopped,
        Monitoring
    }
}
