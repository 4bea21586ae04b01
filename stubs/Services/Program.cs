// The services as a program: starts them, prints the proxy's port and the CA bundle's path, then
// either serves until stopped or runs the command given after "--" with the settings that point it
// at them (HTTPS_PROXY, HTTP_PROXY, SSL_CERT_FILE), ending when it ends.
//   dotnet run --project stubs/Services -- [--data <folder>] [--sportlyzer <e-mail> <password>] [-- <command> ...]
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Services;

var data = "services-data";
string email = null, password = null;
var i = 0;
for (; i < args.Length && args[i] != "--"; i++)
{
	if (args[i] == "--data" && i + 1 < args.Length)
		data = args[++i];
	else if (args[i] == "--sportlyzer" && i + 2 < args.Length)
	{
		email = args[++i];
		password = args[++i];
	}
	else
	{
		Console.Error.WriteLine("usage: Services [--data <folder>] [--sportlyzer <e-mail> <password>] [-- <command> ...]");
		return 2;
	}
}
var server = Server.Start(data, email, password);
Console.WriteLine("services: port " + server.Port);
Console.WriteLine("services: bundle " + server.Bundle);
if (i + 1 >= args.Length)
{
	Console.WriteLine($"services: run the app with HTTPS_PROXY={server.ProxyUrl} HTTP_PROXY={server.ProxyUrl} SSL_CERT_FILE={server.Bundle}");
	Thread.Sleep(Timeout.Infinite);
}
var start = new ProcessStartInfo(args[i + 1]);
foreach (var arg in args.Skip(i + 2))
	start.ArgumentList.Add(arg);
start.Environment["HTTPS_PROXY"] = start.Environment["HTTP_PROXY"] = server.ProxyUrl;
start.Environment["SSL_CERT_FILE"] = server.Bundle;
using var child = Process.Start(start);
child.WaitForExit();
return child.ExitCode;
