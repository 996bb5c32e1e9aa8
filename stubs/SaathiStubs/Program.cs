// STAND-IN start: runs the relay, licence and update stand-ins of StubServer.cs on 127.0.0.1.
// Usage: SaathiStubs.exe [port=5080] [update version=9.9.9]
using SaathiStubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new StubServer(port, args.Length > 1 ? args[1] : "9.9.9");
server.Start();
Console.WriteLine("Stand-ins listening on " + server.BaseUrl);
Console.WriteLine($"Set SAATHI_LICENSE_URL={server.BaseUrl} and SAATHI_UPDATE_URL={server.BaseUrl} for the program.");
Console.WriteLine("Invite link (valid 5 minutes; POST " + server.BaseUrl + "/ca/invites for another):");
Console.WriteLine(server.NewInviteLink());
Thread.Sleep(Timeout.Infinite);
