// A stand-in for an RD06 or TT19 device, to try the server without hardware:
// dotnet run --project stubs/Device -- HOST PORT HEX...
// connects, prints what the server sends first, then sends each hex packet and prints the reply.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

using var client = new TcpClient(args[0], Int32.Parse(args[1]));
NetworkStream netStream = client.GetStream();
netStream.ReadTimeout = 2000;

Console.WriteLine($"Received : {Receive()}");
for (Int32 i = 2; i < args.Length; i++)
{
    netStream.Write(Convert.FromHexString(args[i]));
    Console.WriteLine($"Sent : {args[i]}");
    Console.WriteLine($"Received : {Receive()}");
}

String Receive()
{
    var buffer = new Byte[1024];
    try
    {
        return Encoding.ASCII.GetString(buffer, 0, netStream.Read(buffer, 0, buffer.Length));
    }
    catch (IOException)
    {
        return "nothing within two seconds";
    }
}
