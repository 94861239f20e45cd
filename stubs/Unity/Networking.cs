// Stand-in for UnityEngine.Networking's web requests. Only compiled: the one coroutine that uses them
// is never started, and the stand-in makes no web requests, so each member refuses.
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio;
        public static AudioClip GetContent(UnityWebRequest www) => throw new NotSupportedException("No web requests in the engine stand-in.");
    }

    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public DownloadHandler downloadHandler => throw new NotSupportedException("No web requests in the engine stand-in.");
        public int timeout;
        public Result result => throw new NotSupportedException("No web requests in the engine stand-in.");
        public UnityWebRequestAsyncOperation SendWebRequest() => throw new NotSupportedException("No web requests in the engine stand-in.");
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => throw new NotSupportedException("No web requests in the engine stand-in.");
    }
}
