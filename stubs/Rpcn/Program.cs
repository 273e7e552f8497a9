// The RPCN stand-in as a process: dotnet run --project stubs/Rpcn -- --port 31313
int at = Array.IndexOf(args, "--port");
using var server = new Rpcn.RpcnServer(at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 31313).Start();
Console.WriteLine($"RPCN stand-in on 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
