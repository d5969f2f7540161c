// Stand-in for Google's Cloud Speech-to-Text client (package Google.Cloud.Speech.V1): no registry
// serves that package here and Google's service can't be reached, and no speech recognizer can be
// had, so this takes the streaming call's config and audio and answers, once the writing is
// complete, with one transcript that tells how many seconds of audio came. Only the members that
// MainWindow uses; ByteString and IAsyncStreamReader are the real Google.Protobuf and Grpc.Core.Api.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;

namespace Google.Cloud.Speech.V1
{
    public class SpeechClient
    {
        public static SpeechClient Create() => new SpeechClient();

        public StreamingRecognizeStream StreamingRecognize() => new StreamingRecognizeStream();

        public class StreamingRecognizeStream : IAsyncStreamReader<StreamingRecognizeResponse>
        {
            readonly TaskCompletionSource<bool> complete =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            readonly Queue<StreamingRecognizeResponse> responses = new Queue<StreamingRecognizeResponse>();
            readonly MemoryStream audio = new MemoryStream();
            RecognitionConfig config;

            public IAsyncStreamReader<StreamingRecognizeResponse> ResponseStream => this;

            public StreamingRecognizeResponse Current { get; private set; }

            public Task WriteAsync(StreamingRecognizeRequest request)
            {
                if (request.StreamingConfig != null)
                    config = request.StreamingConfig.Config;
                request.AudioContent?.WriteTo(audio);
                return Task.CompletedTask;
            }

            public Task WriteCompleteAsync()
            {
                if (audio.Length > 0)
                {
                    // Linear16: two bytes a sample
                    double seconds = audio.Length / (2.0 * config.SampleRateHertz);
                    var alternative = new SpeechRecognitionAlternative { Transcript = $"({seconds:0.0} s of speech)" };
                    var result = new StreamingRecognitionResult();
                    result.Alternatives.Add(alternative);
                    var response = new StreamingRecognizeResponse();
                    response.Results.Add(result);
                    responses.Enqueue(response);
                }
                complete.SetResult(true);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Waits for WriteCompleteAsync and ignores the token, unlike the real stream, which
            /// can answer while audio is still being written and can be cancelled.
            /// </summary>
            public async Task<bool> MoveNext(CancellationToken cancellationToken)
            {
                await complete.Task;
                if (responses.Count == 0)
                    return false;
                Current = responses.Dequeue();
                return true;
            }
        }
    }

    public class StreamingRecognizeRequest
    {
        public StreamingRecognitionConfig StreamingConfig { get; set; }
        public ByteString AudioContent { get; set; }
    }

    public class StreamingRecognitionConfig
    {
        public RecognitionConfig Config { get; set; }
        public bool SingleUtterance { get; set; }
    }

    public class RecognitionConfig
    {
        public Types.AudioEncoding Encoding { get; set; }
        public int SampleRateHertz { get; set; }
        public string LanguageCode { get; set; }

        public static class Types
        {
            public enum AudioEncoding { Linear16 }
        }
    }

    public class StreamingRecognizeResponse
    {
        public List<StreamingRecognitionResult> Results { get; } = new List<StreamingRecognitionResult>();
    }

    public class StreamingRecognitionResult
    {
        public List<SpeechRecognitionAlternative> Alternatives { get; } = new List<SpeechRecognitionAlternative>();
    }

    public class SpeechRecognitionAlternative
    {
        public string Transcript { get; set; }
    }
}
