// Part of the stand-in for the Unity engine: UnityWebRequest and its handlers, handed on to HttpClient (file paths are read from disk).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public Result result { get; private set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData)) { contentType = contentType };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), upload);
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            // In this stub the transfer runs on a thread-pool task, and isDone, result, error,
            // responseCode and the handler's data are all written from that thread as it ends.
            // Unity runs the transfer inside the engine instead.
            Task.Run(() => Run(operation));
            return operation;
        }

        private async Task Run(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);
                if (!uri.IsAbsoluteUri || uri.IsFile)
                {
                    downloadHandler?.Receive(File.ReadAllBytes(uri.IsAbsoluteUri ? uri.LocalPath : url));
                    responseCode = 200;
                    result = Result.Success;
                }
                else
                {
                    using var cancel = new CancellationTokenSource();
                    if (timeout > 0)
                    {
                        cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                    }
                    using var message = new HttpRequestMessage(new HttpMethod(method), uri);
                    if (uploadHandler != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                    }
                    foreach (var header in headers)
                    {
                        if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                        {
                            message.Content.Headers.Remove(header.Key);
                            message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    using HttpResponseMessage response = await client.SendAsync(message, cancel.Token);
                    responseCode = (long)response.StatusCode;
                    downloadHandler?.Receive(await response.Content.ReadAsByteArrayAsync(cancel.Token));
                    if (response.IsSuccessStatusCode)
                    {
                        result = Result.Success;
                    }
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            isDone = true;
            operation.isDone = true;
        }

        /// <summary>
        /// Dispose does nothing in this stub. In Unity it releases the request and, by default,
        /// also disposes its upload and download handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }

        /// <summary>
        /// The text here is always decoded as UTF-8. Unity's text honours a charset named in the
        /// response's Content-Type and only falls back to UTF-8 when none is given.
        /// </summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] bytes) => data = bytes;

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Makes a clip from the downloaded file: 16-bit PCM WAV is decoded; MPEG gives a silent clip of the audio's length; other formats a clip without samples.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;

        public DownloadHandlerAudioClip(string url, AudioType audioType) => this.audioType = audioType;

        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override void Receive(byte[] bytes)
        {
            base.Receive(bytes);
            audioClip = audioType == AudioType.WAV ? DecodeWav(bytes) : audioType == AudioType.MPEG ? ReadMpeg(bytes) : AudioClip.Create("", 0, 1, 44100, false);
        }

        private static readonly int[] mpeg1Layer3Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] mpeg2Layer3Kbps = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

        /// <summary>MPEG layer III: walks the frame headers for the sample count and rate; the samples stay silent.</summary>
        private static AudioClip ReadMpeg(byte[] bytes)
        {
            int pos = bytes.Length > 10 && Encoding.ASCII.GetString(bytes, 0, 3) == "ID3" ? 10 + (bytes[6] << 21 | bytes[7] << 14 | bytes[8] << 7 | bytes[9]) : 0;
            int samples = 0, rate = 0, channels = 1;
            while (pos + 4 <= bytes.Length)
            {
                int version = (bytes[pos + 1] >> 3) & 3, bitrate = bytes[pos + 2] >> 4, rateIndex = (bytes[pos + 2] >> 2) & 3;
                if (bytes[pos] != 0xFF || (bytes[pos + 1] & 0xE0) != 0xE0 || ((bytes[pos + 1] >> 1) & 3) != 1 || version == 1 || bitrate == 0 || bitrate == 15 || rateIndex == 3)
                {
                    pos++;
                    continue;
                }
                rate = new[] { 11025, 12000, 8000 }[rateIndex] * (version == 3 ? 4 : version == 2 ? 2 : 1);
                int frameSamples = version == 3 ? 1152 : 576;
                int kbps = (version == 3 ? mpeg1Layer3Kbps : mpeg2Layer3Kbps)[bitrate];
                channels = (bytes[pos + 3] >> 6) == 3 ? 1 : 2;
                samples += frameSamples;
                pos += frameSamples / 8 * kbps * 1000 / rate + ((bytes[pos + 2] >> 1) & 1);
            }
            return rate == 0 ? null : AudioClip.Create("", samples, channels, rate, false);
        }

        private static AudioClip DecodeWav(byte[] bytes)
        {
            int channels = 1, rate = 44100, bits = 16, pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, pos + 10);
                    rate = BitConverter.ToInt32(bytes, pos + 12);
                    bits = BitConverter.ToInt16(bytes, pos + 22);
                }
                else if (id == "data")
                {
                    size = Math.Min(size, bytes.Length - pos - 8);
                    int count = size / (bits / 8) / channels;
                    AudioClip clip = AudioClip.Create("", count, channels, rate, false);
                    // Only 16-bit samples are copied here, so an 8-, 24- or 32-bit WAV gives a
                    // silent clip of the right length. Unity decodes those bit depths too.
                    if (bits == 16)
                    {
                        float[] samples = new float[count * channels];
                        for (int i = 0; i < samples.Length; i++)
                        {
                            samples[i] = BitConverter.ToInt16(bytes, pos + 8 + i * 2) / 32768f;
                        }
                        clip.SetData(samples, 0);
                    }
                    return clip;
                }
                pos += 8 + size + (size & 1);
            }
            return null;
        }
    }
}
