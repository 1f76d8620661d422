/*
 * Checks NorveRa and TalvaRel helpers and one Startup method directly, without starting the
 * service. Parsers get literal inputs and are compared with exact expected outputs. The instance
 * list and the tracking counters are checked for their filtering and for distinct values under
 * contention. The sample request sender runs over a WebSocket pair joined by one loopback TCP
 * connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using NorveRa;
using TalvaRel;
using Xunit;

namespace xMYCep.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void TryParseAzureErrorPage_RecognisesAStoppedWebAppPage()
        {
            // The title comes from the h1 text and the description from the p text. The expected
            // description has no surrounding spaces, so the result is trimmed.
            var page = "<html><head><title>Web App - Unavailable</title></head><body><h1 class=\"t\">Error 403 - This web app is stopped.</h1><p> The web app you have attempted to reach is currently stopped. </p></body></html>";
            Assert.True(ServiceUtils.TryParseAzureErrorPage(page, out var isAzure, out var title, out var description));
            Assert.True(isAzure);
            Assert.Equal("Error 403 - This web app is stopped.", title);
            Assert.Equal("The web app you have attempted to reach is currently stopped.", description);

            // A page without the error-page markers gives false, isAzure false and a title of ""
            // rather than null. Empty input also gives false.
            Assert.False(ServiceUtils.TryParseAzureErrorPage("<html><h1>Hello</h1><p>World</p></html>", out isAzure, out title, out _));
            Assert.False(isAzure);
            Assert.Equal("", title);
            Assert.False(ServiceUtils.TryParseAzureErrorPage("", out isAzure, out _, out _));
        }

        [Fact]
        public void ParseRawConfigParamsMYCS_FillsAValidSetAndReportsEachMistake()
        {
            // Parameter names match case-insensitively, so "--GatewayDomain" is stored under
            // "gatewaydomain". The port comes back as an int, and ConnsEP as the raw
            // comma-separated string.
            var detail = ServiceUtils.ParseRawConfigParamsMYCS(["--GatewayDomain", "gw.example", "--GatewayPort", "7001", "--ConnsEP", "localhost:7002,10.0.0.1:7003"], true, out var parameters, out var errors, out var port, out var connsEP);
            Assert.True(detail);
            Assert.Empty(errors);
            Assert.Equal("gw.example", parameters["gatewaydomain"]);
            Assert.Equal(7001, port);
            Assert.Equal("localhost:7002,10.0.0.1:7003", connsEP);

            ServiceUtils.ParseRawConfigParamsMYCS(["--GatewayDomain", "api.gw.example.com", "--GatewayPort", "7001", "--ConnsEP", "conns.gw.example.com:7002"], true, out _, out errors, out _, out _);
            Assert.Empty(errors);

            // With --minoutput the result is false while errors stay empty, so the return value
            // follows the output setting, not validity.
            Assert.False(ServiceUtils.ParseRawConfigParamsMYCS(["--minoutput", "--GatewayDomain", "gw", "--GatewayPort", "1", "--ConnsEP", "a:2"], true, out _, out errors, out _, out _));
            Assert.Empty(errors);

            // "--GatewayPort" followed by another flag counts as missing its value. The errors
            // come in this order: per-token errors, then missing required parameters, then ConnsEP
            // format errors. "localhost" is rejected because it has no port.
            ServiceUtils.ParseRawConfigParamsMYCS(["--GatewayDomain", "gw", "--GatewayPort", "--ConnsEP", "localhost", "--Bogus"], true, out _, out errors, out _, out _);
            Assert.Equal(new[]
            {
                "Missing value for --GatewayPort",
                "Unknown parameter: --Bogus",
                "Missing required parameter: --GatewayPort",
                "ConnsEP entry 'localhost' must be in format domain:port"
            }, errors);
        }

        [Fact]
        public void ConfigInstances_AddSearchAndRemove()
        {
            var instances = new GARNODEXConfigInstances();
            var service = instances.Add(new GARNODEXConfigInstanceRow(ServiceType.GARNODEXService, "k1") { UniqueMachineID = "M1", InstanceId = Guid.NewGuid() });
            var both = instances.Add(new GARNODEXConfigInstanceRow(ServiceType.GARNODEXBoth, "k1") { UniqueMachineID = "M1", InstanceId = Guid.NewGuid(), Enabled = false });
            var conns = instances.Add(new GARNODEXConfigInstanceRow(ServiceType.GARNODEXConns, "k2") { UniqueMachineID = "M2", InstanceId = Guid.NewGuid() });
            Assert.True(instances.IsDirty);

            Assert.Equal(new[] { service, both }, instances.Search("k1", null, null));
            Assert.Equal(new[] { service }, instances.Search("k1", "M1", ServiceType.GARNODEXService));
            Assert.Equal(new[] { service, both, conns }, instances.Search(null, "", ServiceType.GARNODEXBoth));
            Assert.Equal(new[] { service, conns }, instances.Search(null, null, null, enabled: true));

            // In the machine-and-type overload, a GARNODEXBoth row matches a GARNODEXConns filter,
            // while the GARNODEXService row does not.
            Assert.Equal(new[] { both }, instances.Search("M1", ServiceType.GARNODEXConns));
            Assert.Equal(new[] { service, both }, instances.Search("M1", (ServiceType?)null));
            Assert.Empty(instances.Search("M3", (ServiceType?)null));

            // Removing the same ID a second time gives false, and Count drops from 3 to 2.
            Assert.True(instances.Remove(both.InstanceId));
            Assert.False(instances.Remove(both.InstanceId));
            Assert.Equal(2, instances.Count);
        }

        [Fact]
        public void CustomInt128_RoundTripsUpTo45Utf8Bytes()
        {
            foreach (var text in new[] { "GARNODEX conns 12345", "γειά σου" })
            {
                Assert.Equal(text, CustomInt128.CustomInt128ToString(CustomInt128.StringToCustomInt128(text)));
            }

            // The limit counts UTF-8 bytes, not characters: 46 'a' are 46 bytes, and 30 'λ' are 60
            // bytes. Both exceed 45.
            Assert.Throws<ArgumentException>(() => CustomInt128.StringToCustomInt128(new string('a', 46)));
            Assert.Throws<ArgumentException>(() => CustomInt128.StringToCustomInt128(new string('λ', 30)));
        }

        [Fact]
        public void AppTracking_IncrementsFromManyThreadsReturnDistinctValues()
        {
            var tracking = new cAppTracking();
            var counters = new Func<int>[] { tracking.IncrCalls, tracking.IncrOK, tracking.IncrErrors, tracking.IncrSendErrors };

            foreach (var increment in counters)
            {
                // 4 threads × 500000 gives 2,000,000 calls per counter. A lost update would repeat
                // a returned value and fail the Distinct check.
                const int perThread = 500000;
                var values = new int[4 * perThread];
                // Select gives each lambda its own t, so each thread fills only its own slice of
                // values.
                var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                {
                    for (var i = 0; i < perThread; i++)
                    {
                        values[t * perThread + i] = increment();
                    }
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                Assert.Equal(values.Length, values.Distinct().Count());
            }
        }

        [Fact]
        public async Task SendSampleReqToPC_SendsTheWholeSampleRequest()
        {
            // Port 0 picks a free port. The listener stops after its single accept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var near = new TcpClient();
            await near.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
            using var far = await listener.AcceptTcpClientAsync();
            listener.Stop();
            // The two ends of one TCP connection become a server-side and a client-side WebSocket,
            // with no HTTP handshake.
            using var service = WebSocket.CreateFromStream(near.GetStream(), true, null, Timeout.InfiniteTimeSpan);
            using var worker = WebSocket.CreateFromStream(far.GetStream(), false, null, Timeout.InfiniteTimeSpan);

            // The read is started before sending, so it is already pending while the request is
            // written.
            var received = ServiceFixture.Receive<cExecuteRequest>(worker);
            await Startup.SendSampleReqToPC(service, "PC1://1>s");
            var req = await received;

            Assert.Equal("SampleMod", req.Module);
            Assert.Equal("PC1://1>s", req.UniqueIndx);
            // 64000 bytes of binaries span many 4 KB frames, so this checks that the message
            // arrives whole.
            Assert.Equal(64000, req.Binaries.Length);
        }
    }
}
