/*
 * Starts the service in one of two modes: with the key-generation parameter first, it prints a new
 * key and exits; otherwise it parses parameters, stops after listing any errors, stores the
 * gateway and conns endpoints in shared globals, sets up logging, initializes xMYCep with a key
 * from web.config, and runs the web host. The globals must be set before CreateHostBuilder,
 * because the listening URL is built from them.
 */
#pragma warning disable IDE0305     //Collection initialization can be simplified

using NorveRa;
using TalvaRel;
using System.Xml.Linq;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using static NorveRa.GARNODEXGlobals;
#pragma warning disable CA5350
#pragma warning disable CA1055  // string instead of Uri parameters


namespace xMYCep
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var detailedOutput = true;

            if (args.Length > 0 && args[0].Equals(Constants.GENKEYPARM, StringComparison.OrdinalIgnoreCase))
            {
                var newKey       = CredentialManagerGarnoDex.GenerateGarnoDexKey(32);
                Console.WriteLine("Key is: " + newKey);
                return;
            }
            // detailedOutput starts as true and is replaced by the parser's return value.
            detailedOutput = ServiceUtils.ParseRawConfigParamsMYCC(args, detailedOutput, out var outConfig, out var outErrors, out var outGatewayPort, out var outConnsPort);

            if (outErrors.Count > 0)
            {
                Console.WriteLine("Parameter errors in Service init:");
                foreach (var error in outErrors)
                {
                    Console.WriteLine(" • " + error);
                }

                return;
            }

            gGARNODEXGatewayDomain = outConfig["GatewayDomain"];
            // int.Parse throws if the configured port is not an integer.
            gGARNODEXGatewayPort   = int.Parse(outConfig["GatewayPort"]);
            gGARNODEXConnsDomain   = outConfig["ConnsDomain"];
            gGARNODEXConnsPort     = int.Parse(outConfig["ConnsPort"]);

            Console.WriteLine($@"Gateway: {gGARNODEXGatewayDomain}:{outGatewayPort}");
            Console.WriteLine($@"Conns:   {gGARNODEXConnsDomain}:{outConnsPort}");

            xMYCep.SetupLogging();

            Serilog.Log.Information("GARNODEXConns Starting...");

            // configKey is null when no add element has key ConfigKey or that element has no value
            // attribute.
            string? configKey = XDocument.Load("web.config").Element("configuration").Element("appSettings").Elements("add").FirstOrDefault(x => x.Attribute("key")?.Value == "ConfigKey")?.Attribute("value")?.Value;

            xMYCep.configKey = configKey;
            xMYCep.Init(detailedOutput, configKey);  

            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder.UseUrls("https://"+gGARNODEXConnsDomain + ":" + gGARNODEXConnsPort.ToString());
                });        
    }
}
