/*
 * Serves files by path over HTTP on a free loopback port. The constructor takes a port by binding
 * a TcpListener to port 0 and releasing it. It loads setup.msi and update.zip from the repository
 * folder beside the test binaries, writes repository.json for the one app, then starts the
 * listener and runs Serve in the background. Serve answers each request from Files, so later
 * changes to Files change what is served; Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Quadatec.RepositoryConnector.Tests
{
    /// <summary>
    /// Serves on 127.0.0.1 a repository.json with one app, the stand-in repository's setup.msi and update.zip, else 404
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
            if (update != "nolink") update = Url + update;
            Files["repository.json"] = Encoding.UTF8.GetBytes(
                $"{{\"{app}\": {{\"version\": \"2.0.0\", \"link\": \"{Url}setup.msi\", \"update\": \"{update}\", \"message\": \"Faster.\"}}}}");
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Disposing the response sends it, and the path's leading slash is trimmed, so a
                // request for /setup.msi looks up setup.msi.
                using (var response = context.Response)
                    if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                        response.OutputStream.Write(body, 0, body.Length);
                    else
                        response.StatusCode = 404;
            }
        }

        public void Dispose() => listener.Close();

        /// <summary>The task's result; fails the test when it takes longer than the seconds given</summary>
        public static async Task<T> Within<T>(Task<T> task, int seconds)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(seconds * 1000)));
            return await task;
        }
    }
}
