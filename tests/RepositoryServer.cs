using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Quadatec.RepositoryConnector.Tests
{
    /// <summary>
    /// Serves a repository on 127.0.0.1 at a free port: repository.json with one app, the stand-in
    /// repository's setup.msi and update.zip, and 404 for any other path
    /// </summary>
    sealed class RepositoryServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public string Url { get; }
        public string RepositoryLink => Url + "repository.json";

        /// <param name="update">The app's update: a file of this server, or "nolink"</param>
        public RepositoryServer(string app, string update = "update.zip")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            foreach (var name in new[] { "setup.msi", "update.zip" })
                Files[name] = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository", name));
            var updateLink = update == "nolink" ? update : Url + update;
            Files["repository.json"] = System.Text.Encoding.UTF8.GetBytes(
                $"{{\"{app}\": {{\"version\": \"2.0.0\", \"link\": \"{Url}setup.msi\", \"update\": \"{updateLink}\", \"message\": \"Faster.\"}}}}");

            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var response = context.Response)
                {
                    if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                    {
                        response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        response.StatusCode = 404;
                }
            }
        }

        public void Dispose() => listener.Close();
    }

    static class TaskExtensions
    {
        /// <summary>The task's result, failing the test when it takes longer than the seconds given</summary>
        public static async Task<T> Within<T>(this Task<T> task, int seconds)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(seconds * 1000)));
            return await task;
        }
    }
}
