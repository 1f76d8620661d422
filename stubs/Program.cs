// Starts one of the stand-ins: `gateway PORT BINARIESFOLDER` or `worker WSURL GARNODEXUniqueID MYCID`.
namespace Stubs
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "gateway")
            {
                await Gateway.Run(int.Parse(args[1]), args[2]);
            }
            else if (args.Length == 4 && args[0] == "worker")
            {
                await Worker.Run(args[1], args[2], args[3]);
            }
            else
            {
                Console.WriteLine("Usage: Stubs gateway PORT BINARIESFOLDER | Stubs worker wss://HOST:PORT/ws GARNODEXUniqueID MYCID");
            }
        }
    }
}
