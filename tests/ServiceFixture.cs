using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using NorveRa;
using Xunit;

namespace xMYCep.Tests
{
    /// <summary>
    /// One of the built programs (the service, or the stand-ins of stubs/) run as its own process
    /// from this test's output folder, with what it prints collected.
    /// </summary>
    public sealed class Proc : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Proc(string dll, string workDir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            // Each process runs in workDir while its code still comes from the test's build
            // output.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            // Handlers are attached after the start without losing lines, since reading only
            // begins with BeginOutputReadLine.
            process = Process.Start(start);
            // The events arrive on other threads, hence the lock that Output also takes.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public bool Exited(int seconds)
        {
            // The untimed wait afterwards also lets the asynchronous readers finish, so Output
            // holds everything printed.
            var exited = process.WaitForExit(seconds * 1000);
            process.WaitForExit();
            return exited;
        }

        public Task<bool> Printed(string text) => ServiceFixture.Until(() => Task.FromResult(Output.Contains(text)));

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            process.Dispose();
        }
    }

    /// <summary>
    /// The gateway stand-in and the service, started as the README starts them, in a folder of
    /// their own that holds web.config and the gateway's binaries.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("garnodex").FullName;
        public string Binaries => Path.Combine(Folder, "binaries");
        public int GatewayPort { get; } = FreePort();
        public int ConnsPort { get; } = FreePort();
        public Proc Gateway { get; private set; }
        public Proc Service { get; private set; }
        public HttpClient Http { get; } = new HttpClient();

        public string Url(string path) => $"https://localhost:{ConnsPort}{path}";

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(Binaries);
            File.WriteAllText(Path.Combine(Folder, "web.config"), "<configuration><appSettings><add key=\"ConfigKey\" value=\"" + CredentialManagerGarnoDex.GenerateGarnoDexKey(32) + "\" /></appSettings></configuration>");

            Gateway = new Proc("Stubs.dll", Folder, "gateway", GatewayPort.ToString(), Binaries);
            Assert.True(await Gateway.Printed("Gateway stand-in on"), Gateway.Output);
            Service = new Proc("xMYCep.dll", Folder, "--GatewayDomain", "localhost", "--GatewayPort", GatewayPort.ToString(), "--ConnsDomain", "localhost", "--ConnsPort", ConnsPort.ToString());
            // Get gives null until the service listens, so polling continues until it answers OK
            // or 30 seconds pass.
            Assert.True(await Until(async () => await Get("/api/Alive") == "OK"), Service.Output);
        }

        public Task DisposeAsync()
        {
            Service?.Dispose();
            Gateway?.Dispose();
            return Task.CompletedTask;
        }

        public async Task<string?> Get(string path)
        {
            try
            {
                // GetStringAsync throws on a non-success status as well as on a failed connection,
                // and both give null.
                return await Http.GetStringAsync(Url(path));
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        public async Task<string> Post(string path, object body)
        {
            // StringContent without a media type is sent as text/plain in UTF-8.
            var response = await Http.PostAsync(Url(path), new StringContent(JsonConvert.SerializeObject(body)));
            return await response.Content.ReadAsStringAsync();
        }

        // The caller's answer: the cExecuteResponse JSON objects one after another
        public async Task<List<cExecuteResponse>> Invoke(cExecuteRequest req)
        {
            // SupportMultipleContent lets one reader walk concatenated objects: a body of
            // {...}{...} yields two chunks.
            var reader = new JsonTextReader(new StringReader(await Post("/api/GARNODEXInvokeEndPoint", req))) { SupportMultipleContent = true };
            var chunks = new List<cExecuteResponse>();
            while (reader.Read())
            {
                // Each Deserialize consumes one whole object, so the next Read lands on the start
                // of the following one.
                chunks.Add(new JsonSerializer().Deserialize<cExecuteResponse>(reader));
            }
            return chunks;
        }

        // A worker's socket held by the test; returns once the service has registered it
        public async Task<ClientWebSocket> Connect(string uniqueId)
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("GARNODEXUniqueID", uniqueId);
            socket.Options.SetRequestHeader("MYCID", "7");
            await socket.ConnectAsync(new Uri($"wss://localhost:{ConnsPort}/ws"), CancellationToken.None);
            // Polls the service's /DumpHT text for the worker's ID and pid, padded to 25
            // characters and followed by REndp, which appears once the socket is registered.
            Assert.True(await Until(async () => (await Get("/DumpHT")).Contains(Startup.UniqueIDAndPid(uniqueId).PadRight(25) + " REndp")));
            return socket;
        }

        public static async Task<T> Receive<T>(WebSocket socket)
        {
            var message = new MemoryStream();
            var buffer = new byte[4096];
            WebSocketReceiveResult result;
            do
            {
                // Every fragment gets a new 20-second timeout, so a slow but steady message is not
                // cut off.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(20000).Token);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(message.ToArray()));
        }

        // The worker's answer to a request, as the GARNODEX client sends it
        public static Task Answer(WebSocket socket, cExecuteRequest req, int chunk, string output, bool last)
        {
            var resp = new cExecuteResponse { UniqueIndx = req.UniqueIndx, ChunkNum = chunk, Output = output, EndOfResponse = last, GARNODEXConnsTraceId = req.GARNODEXConnsTraceId, CausalityId = req.CausalityId, Context = req.Context };
            // Sent as one complete Binary message, the kind the service's Receive routes as a
            // response chunk.
            return socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resp)), WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        /// <summary>
        /// The condition is checked before any wait, so one that is already true returns at once.
        /// After the deadline, the next false result gives false.
        /// </summary>
        public static async Task<bool> Until(Func<Task<bool>> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                await Task.Delay(100);
            }
            return true;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released at once so the child
            // process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Ties the "Service" name to one ServiceFixture, created for and shared by every class in that
    /// collection; xUnit runs those classes one after another.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
