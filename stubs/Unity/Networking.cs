// Stand-in for Unity's web requests (UnityEngine.Networking): a real GET of a file:// or http(s):// URL.
// Unity cannot run here; this plain replacement lets the project's code run in the Player.
using System;
using System.IO;
using System.Net.Http;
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
            DataProcessingError,
        }

        readonly string url;

        public Result result { get; private set; } = Result.InProgress;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        /// <summary>
        /// Unity's UnityWebRequest also has public constructors. In this stub, only Get creates
        /// one.
        /// </summary>
        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    Uri uri = new Uri(url);
                    if (uri.IsFile)
                    {
                        downloadHandler.text = await File.ReadAllTextAsync(uri.LocalPath);
                        result = Result.Success;
                    }
                    else
                    {
                        using HttpClient client = new HttpClient();
                        using HttpResponseMessage response = await client.GetAsync(uri);
                        downloadHandler.text = await response.Content.ReadAsStringAsync();
                        result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    }
                }
                catch (Exception)
                {
                    result = Result.ConnectionError;
                }
                operation.isDone = true;
            });
            return operation;
        }

        // Nothing native to release in this stand-in
        public void Dispose()
        {
        }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}
