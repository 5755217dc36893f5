// Starts the developer portal stand-in (PortalServer) on 127.0.0.1:
//   Portal -state=DIR [-port=N] [-user=NAME -password=PASSWORD [-code=DIGITS]]
// The account, its team and everything added later are kept in DIR; the first start makes the
// account from -user and -password (with -code, signing in asks for that two-step code).
using System;
using System.Linq;
using System.Threading;

namespace DeveloperPortalStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string Option(string name) => args.Where(a => a.StartsWith("-" + name + "=")).Select(a => a.Substring(name.Length + 2)).FirstOrDefault();
            var portal = PortalServer.Start(Option("state") ?? "portal", int.Parse(Option("port") ?? "0"), Option("user"), Option("password"), Option("code"));
            Console.WriteLine($"Developer portal stand-in on {portal.Url} (DEVELOPER_PORTAL_URL), account {portal.UserName}, state in {portal.Folder}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
