// Stand-in for the GARNODEX client, the worker that runs modules on a PC, which is not in this
// repository. It runs no module: it answers each request with one chunk per input parameter.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using NorveRa;
using TalvaRel;

namespace Stubs
{
    public static class Worker
    {
        private static readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> running = new ConcurrentDictionary<string, CancellationTokenSource>();

        public static async Task Run(string url, string uniqueId, string mycid)
        {
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("GARNODEXUniqueID", uniqueId);
            socket.Options.SetRequestHeader("MYCID", mycid);
            // The service listens with the local development certificate
            socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;

            await socket.ConnectAsync(new Uri(url), CancellationToken.None);
            Console.WriteLine("Connected: " + uniqueId);

            var ping = uniqueId + "|Stub|" + Random.Shared.Next(1, int.MaxValue);
            Console.WriteLine("Alive ping: " + ping);
            await Send(socket, ping, WebSocketMessageType.Text);

            var buffer = new byte[64 * 1024];

            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;

                try
                {
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                }
                catch (WebSocketException ex)
                {
                    // The service drops a worker that the gateway did not accept
                    Console.WriteLine("Connection lost: " + ex.Message);
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("Closed by the service: " + result.CloseStatus + " " + result.CloseStatusDescription);
                    break;
                }

                var req = JsonConvert.DeserializeObject<cExecuteRequest>(Encoding.UTF8.GetString(message.ToArray()));

                if (req.UniqueIndx == Constants.CONNECTIONALIVECODEVERIFICATION)
                {
                    Console.WriteLine("Alive reply: " + req.Context);
                }
                else if (req.UniqueIndx == Constants.CANCELLED)
                {
                    Console.WriteLine("Cancel: " + req.CausalityId);

                    if (req.CausalityId != null && running.TryGetValue(req.CausalityId, out var cancel))
                    {
                        cancel.Cancel();
                    }

                    await Answer(socket, uniqueId, req, 1, "Cancel passed on", true);
                }
                else
                {
                    Console.WriteLine("Request: " + req.Module + "; Binaries: " + (req.Binaries?.Length ?? 0) + " bytes");
                    _ = Task.Run(() => Execute(socket, uniqueId, req));
                }
            }
        }

        // One chunk per InputParm, a second apart; a cancel ends it with a cancelled chunk
        private static async Task Execute(ClientWebSocket socket, string uniqueId, cExecuteRequest req)
        {
            using var cancel = new CancellationTokenSource();
            var parms = req.InputParms is { Length: > 0 } ? req.InputParms : [""];
            var chunk = 1;

            if (req.CausalityId != null)
            {
                running[req.CausalityId] = cancel;
            }

            try
            {
                for (; chunk <= parms.Length; chunk++)
                {
                    await Task.Delay(1000, cancel.Token);
                    await Answer(socket, uniqueId, req, chunk, parms[chunk - 1], chunk == parms.Length);
                }
            }
            catch (OperationCanceledException)
            {
                await Answer(socket, uniqueId, req, chunk, "Cancelled", true);
            }
            finally
            {
                if (req.CausalityId != null)
                {
                    running.TryRemove(req.CausalityId, out _);
                }
            }
        }

        private static async Task Answer(ClientWebSocket socket, string uniqueId, cExecuteRequest req, int chunk, string output, bool last)
        {
            var resp = new cExecuteResponse
            {
                UniqueIndx = uniqueId,
                ReturnCode = 0,
                ChunkNum = chunk,
                Output = output,
                EndOfResponse = last,
                GARNODEXConnsTraceId = req.GARNODEXConnsTraceId,
                CausalityId = req.CausalityId,
                Context = req.Context,
                ClientTimeStamp = DateTime.UtcNow
            };

            Console.WriteLine("Answer: chunk " + chunk + (last ? " (end)" : ""));
            await Send(socket, JsonConvert.SerializeObject(resp), WebSocketMessageType.Binary);
        }

        private static async Task Send(ClientWebSocket socket, string text, WebSocketMessageType type)
        {
            await sendLock.WaitAsync();

            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), type, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}
