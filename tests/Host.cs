using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Xunit;

namespace Sitecore.BlackbirdIntegration.Tests
{
    /// <summary>
    /// Starts the stand-in host with stubs/serve on its own port for the tests over HTTP, and
    /// stops it after them.
    /// </summary>
    public class Host : IDisposable
    {
        public const string Key = "30000000-0000-0000-0000-000000000001";
        private const string Port = "8650";
        /// <summary>
        /// FindRoot trims the trailing slash first, because GetDirectoryName of a folder path
        /// ending in a slash only drops the slash and would return the same folder again.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/api/blackbird/") };

        public Host()
        {
            Serve("start");
        }

        public void Dispose() => Serve("stop");

        public static string Log => File.ReadAllText(Path.Combine(Root, "stubs", ".run", Port, "site.log"));

        /// <summary>
        /// Sends a request with the sample key in the query string unless another key or none is
        /// given; the form goes in the body.
        /// </summary>
        public static (int Status, JToken Json) Send(HttpMethod method, string query, Dictionary<string, string> form = null, string key = Key)
        {
            // For the query Content?itemId=X this gives Content?itemId=X&apikey=KEY, and for
            // Locales it gives Locales?apikey=KEY; a null key sends the query unchanged.
            var request = new HttpRequestMessage(method, key == null ? query : $"{query}{(query.Contains("?") ? "&" : "?")}apikey={key}");
            if (form != null)
            {
                request.Content = new FormUrlEncodedContent(form);
            }

            return Send(request);
        }

        public static (int Status, JToken Json) Send(HttpRequestMessage request)
        {
            var response = Client.SendAsync(request).Result;
            return ((int)response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));
        }

        public static JToken Get(string query, string key = Key) => Send(HttpMethod.Get, query, key: key).Json;

        private static void Serve(string command)
        {
            var start = new ProcessStartInfo("bash", $"stubs/serve {command}") { WorkingDirectory = Root, UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = Port;
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // A start or stop script that fails makes the fixture fail, and with it the tests
                // of the collection.
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "BlackbirdIntegration.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }

    /// <summary>
    /// This name must match the Collection attribute on the test classes.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
