/*
 * End-to-end tests against one running service shared through ServiceFixture, which also runs the
 * gateway, acts as workers over WebSockets and reads the service's /DumpHT connection table. A
 * typical test connects a worker under its own ID, starts an invoke over HTTP, reads the
 * cExecuteRequest forwarded on the socket, and answers with numbered chunks. The invoke then
 * yields the chunks the caller received. The service and its table persist across tests, so each
 * test uses a different worker ID.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using NorveRa;
using TalvaRel;
using Xunit;

namespace xMYCep.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Builds an Echo request with Context "c1" for the given worker index.
        /// </summary>
        private static cExecuteRequest Work(string uniqueIndx, params string[] parms) =>
            new cExecuteRequest { UniqueIndx = uniqueIndx, Module = "Echo", Version = 1.0f, InputParms = parms, Context = "c1" };

        [Fact]
        public async Task ConnectAndInvoke_StreamsTheWorkersTwoChunksToTheCaller()
        {
            using var worker = await service.Connect("PC1://4321>a");
            Assert.True(await service.Service.Printed("Jalnera MyCloud Connection Multiplexer"));
            Assert.True(await service.Service.Printed("Connect: PC1://4321"));
            // The table lists the ID without the part after '>', followed by the request count and
            // the connection flag.
            Assert.Matches(@"PC1://4321 +REndp\S+\tReq: 0; Connected: True", await service.Get("/DumpHT"));

            var invoke = service.Invoke(Work("PC1://4321>a", "one", "two"));
            var req = await ServiceFixture.Receive<cExecuteRequest>(worker);
            Assert.Equal(new[] { "one", "two" }, req.InputParms);
            // The count is 1 while the worker holds the request and has not yet answered.
            Assert.Matches(@"PC1://4321 +REndp\S+\tReq: 1; Connected: True", await service.Get("/DumpHT"));
            // Only the second chunk carries the end flag, and the invoke completes only after it.
            await ServiceFixture.Answer(worker, req, 1, "one", false);
            await ServiceFixture.Answer(worker, req, 2, "two", true);

            var chunks = await invoke;
            Assert.Equal(new[] { "one", "two" }, chunks.Select(c => c.Output));
            Assert.Equal(new[] { false, true }, chunks.Select(c => c.EndOfResponse));
            Assert.All(chunks, c => Assert.Equal("c1", c.Context));

            // Two requests of many frames each, sent at once, reach the worker as two whole messages
            var invokes = new[] { "A", "B" }.Select(p => service.Invoke(new cExecuteRequest { UniqueIndx = "PC1://4321>a", Module = "Echo", InputParms = [new string(p[0], 1000000)], Context = p })).ToList();
            // Each request is answered with its own Context, so each invoke's result matches its
            // own letter whichever arrives first.
            foreach (var _ in invokes)
            {
                var big = await ServiceFixture.Receive<cExecuteRequest>(worker);
                await ServiceFixture.Answer(worker, big, 1, big.Context, true);
            }
            Assert.Equal(new[] { "A", "B" }, (await Task.WhenAll(invokes)).Select(c => Assert.Single(c).Output));
        }

        [Fact]
        public async Task WebSocketAdmission_NeedsTheUniqueIDHeaderAndAnUpgrade()
        {
            using var stranger = new ClientWebSocket();
            // A socket opened without the UniqueID header is accepted and then closed with
            // PolicyViolation.
            await stranger.ConnectAsync(new Uri(service.Url("/ws").Replace("https", "wss")), CancellationToken.None);
            var result = await stranger.ReceiveAsync(new byte[64], CancellationToken.None);
            Assert.Equal(WebSocketCloseStatus.PolicyViolation, result.CloseStatus);
            Assert.Equal("Not for me", result.CloseStatusDescription);

            // A plain GET without an upgrade gets status 400.
            var plain = await service.Http.GetAsync(service.Url("/ws"));
            Assert.Equal(400, (int)plain.StatusCode);
        }

        [Fact]
        public async Task AlivePing_IsAnsweredWithItsNumber_AndABadPingIsReported()
        {
            using var worker = await service.Connect("PC2://1111>p");

            // A ping of the form index|module|number is answered with a request whose UniqueIndx
            // is the verification constant and whose Context repeats the number.
            await worker.SendAsync(Encoding.UTF8.GetBytes("PC2://1111>p|Echo|12345"), WebSocketMessageType.Text, true, CancellationToken.None);
            var reply = await ServiceFixture.Receive<cExecuteRequest>(worker);
            Assert.Equal(Constants.CONNECTIONALIVECODEVERIFICATION, reply.UniqueIndx);
            Assert.Equal("12345", reply.Context);

            await worker.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.True(await service.Service.Printed("Received message format is incorrect."));
        }

        [Fact]
        public async Task DroppedConnection_IsReportedToTheGateway()
        {
            var worker = await service.Connect("PC3://2222>d");
            // Abort skips the close handshake. The service still reports the worker to the
            // gateway, and the row stays with Connected False.
            worker.Abort();

            Assert.True(await service.Gateway.Printed("Dropped: PC3://2222>d"), service.Gateway.Output);
            Assert.Matches(@"PC3://2222 +REndp\S+\tReq: 0; Connected: False", await service.Get("/DumpHT"));
        }

        [Fact]
        public async Task ErrorAnswers_VirtualUnknownDroppedAndCrashedClients()
        {
            // A VPC index is answered without any worker, with code 0 and a number between 0 and
            // 2.
            var simulated = Assert.Single(await service.Invoke(Work("VPC://0>v", "x")));
            Assert.Equal(0, simulated.ReturnCode);
            Assert.InRange(double.Parse(simulated.Output), 0, 2);

            var empty = await service.Http.PostAsync(service.Url("/api/GARNODEXInvokeEndPoint"), new StringContent(""));
            Assert.Equal(GARNODEXGlobals.CLIENTCRASHED, Newtonsoft.Json.JsonConvert.DeserializeObject<cExecuteResponse>(await empty.Content.ReadAsStringAsync()).ReturnCode);
            // An empty body fails with CLIENTCRASHED and leaves no request counted in flight.
            Assert.True(await ServiceFixture.Until(async () => (await service.Get("/DumpHT")).Contains("Requests In Flight: 0")));

            var unknown = Assert.Single(await service.Invoke(Work("NOPC://1>x", "x")));
            Assert.Equal(GARNODEXGlobals.NORECORDOFCLIENT, unknown.ReturnCode);

            var closed = await service.Connect("PC4://3333>c");
            await closed.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            // After a normal close the row stays but shows disconnected, and a request to it gets
            // CLIENTWENTAWAY.
            Assert.True(await ServiceFixture.Until(async () => Regex.IsMatch(await service.Get("/DumpHT"), "PC4://3333 .*Connected: False")));
            var dropped = Assert.Single(await service.Invoke(Work("PC4://3333>c", "x")));
            Assert.Equal(GARNODEXGlobals.CLIENTWENTAWAY, dropped.ReturnCode);

            var crashing = await service.Connect("PC5://4444>k");
            var invoke = service.Invoke(Work("PC5://4444>k", "one", "two"));
            var req = await ServiceFixture.Receive<cExecuteRequest>(crashing);
            await ServiceFixture.Answer(crashing, req, 1, "one", false);
            // The alive ping's reply shows that the service has passed the first chunk on
            await crashing.SendAsync(Encoding.UTF8.GetBytes("PC5://4444>k|Echo|1"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal("1", (await ServiceFixture.Receive<cExecuteRequest>(crashing)).Context);
            // Aborting after one chunk leaves the caller with that chunk plus an error chunk
            // carrying CLIENTCRASHED.
            crashing.Abort();
            var chunks = await invoke;
            Assert.Equal("one", chunks[0].Output);
            Assert.Equal(GARNODEXGlobals.CLIENTCRASHED, chunks[1].ReturnCode);
            Assert.Equal("Error: Client Crashed", chunks[1].Output);
        }

        [Fact]
        public async Task Binaries_ComeFromTheGatewayThenFromTheCache_AndAMissingModuleFails()
        {
            // A fresh Guid makes the bytes unique, so a file cached by an earlier run cannot
            // match.
            var bytes = Encoding.UTF8.GetBytes("module bytes " + Guid.NewGuid());
            var served = Path.Combine(service.Binaries, "Mod.E.1.zip");
            File.WriteAllBytes(served, bytes);
            using var worker = await service.Connect("PC6://5555>b");
            var work = new cExecuteRequest { UniqueIndx = "PC6://5555>b", Module = "Mod", Version = 1, PopulateBinaries = true, InputParms = ["x"] };

            // The first round is served by the gateway. The file is then deleted, so the second
            // round can only come from the cache under the service folder.
            foreach (var round in new[] { "gateway", "cache" })
            {
                var invoke = service.Invoke(work);
                var req = await ServiceFixture.Receive<cExecuteRequest>(worker);
                Assert.Equal(bytes, req.Binaries);
                await ServiceFixture.Answer(worker, req, 1, round, true);
                Assert.Equal(round, Assert.Single(await invoke).Output);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(service.Folder, GARNODEXGlobals.gCacheDir, "Mod.E.1.zip")));
                File.Delete(served);
            }

            work.Module = "Nope";
            // A module the gateway lacks fails with CLIENTCRASHED and this message, and nothing is
            // cached.
            var missing = Assert.Single(await service.Invoke(work));
            Assert.Equal(GARNODEXGlobals.CLIENTCRASHED, missing.ReturnCode);
            Assert.Equal("MYCS doesnt have file", missing.Exception);
            Assert.False(File.Exists(Path.Combine(service.Folder, GARNODEXGlobals.gCacheDir, "Nope.E.1.zip")));
        }

        [Fact]
        public async Task Cancel_EndsTheRunningRequestOnTheWorkerStandIn()
        {
            // A separate worker process connects over wss and prints "Alive reply" once its ping
            // is answered.
            using var worker = new Proc("Stubs.dll", service.Folder, "worker", service.Url("/ws").Replace("https", "wss"), "PC7://6666>w", "7");
            Assert.True(await worker.Printed("Alive reply"), worker.Output);

            // Ten parameters leave chunks still to send when the cancel arrives, right after chunk
            // 1.
            var job = Work("PC7://6666>w", "a", "b", "c", "d", "e", "f", "g", "h", "i", "j");
            job.CausalityId = "job-1";
            var invoke = service.Invoke(job);
            Assert.True(await worker.Printed("Answer: chunk 1"));

            // The cancel targets the request by its CausalityId. Its own answer is marked
            // EndOfResponse, and the worker prints that it received it.
            var cancel = await service.Post("/api/CancelRequest", new xRequestCancel_S { RequestID = "job-1", UniqueIndx = "PC7://6666>w" });
            Assert.Contains("\"EndOfResponse\":true", cancel);
            Assert.Contains("Cancel: job-1", worker.Output);

            var chunks = await invoke;
            // At least chunk 1 plus the final "Cancelled" chunk arrive. The upper bound of 9 shows
            // the run stopped short of one chunk per parameter.
            Assert.InRange(chunks.Count, 2, 9);
            Assert.Equal("Cancelled", chunks[^1].Output);
            Assert.True(chunks[^1].EndOfResponse);
        }
    }
}
