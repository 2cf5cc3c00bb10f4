/*
 * Runs a console bridge to a TCP peer: HOST and PORT fill the network configuration, status
 * changes and received bytes go to the console, and each standard-input line is sent with a
 * newline until input ends.
 */
using System;
using System.Net;
using System.Text;
using Dorrorel_Core.Interfaces.Communications;
using LanriTec;
using Serilog;
using Serilog.Events;

if (args.Length < 2) {
    Console.Error.WriteLine("usage: dotnet run --project example -- HOST PORT");
    return 2;
}

// The client takes its logger from Log.Logger when it is constructed.
Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose()
    .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose).CreateLogger();

var config = new DorrorelRemoteDeviceConfiguration.NetworkConfiguration {Port = ushort.Parse(args[1])};
// Text that parses as an IP address goes to IpAddress, any other text to Hostname.
if (IPAddress.TryParse(args[0], out _)) config.IpAddress = args[0];
else config.Hostname = args[0];

var client = new DotNetTcpClient(config);
client.StatusChanged += (_, e) => Console.Error.WriteLine($"Status: {e.Status} {client.ErrorMessage}");
client.DataReceived += (_, e) => {
    Console.Out.Write(Encoding.Latin1.GetString(e.ByteArray));
    Console.Out.Flush();
};

client.Connect();
string line;
while ((line = Console.ReadLine()) != null) {
    await client.SendAsync(line + "\n");
}

await client.DisconnectAsync();
Log.CloseAndFlush();
return 0;
