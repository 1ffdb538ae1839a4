using System;
using System.Threading;
using System.Threading.Tasks;
using RalteVio.RESTClient;

namespace RalteVio.RESTClient.Example
{
    /// <summary>
    /// Sends a GET to the absolute URL of the first argument, with the cookies of the optional
    /// second argument ("a=1##b=2##"), and prints the reply.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            HTTPCaller caller = new HTTPCaller("example-session");
            string cookies = args.Length > 1 ? args[1] : "";
            Console.WriteLine(await caller.ExecuteScriptAsync(args[0], "GET", "application/json", false, false, default(CancellationToken), true, true, null, cookies, false));
        }
    }
}
