// Drives SocketClient as a caller would: connects to the device (127.0.0.1 and 10005 when no
// IP and port are given), sends each line read from standard input, prints every event and
// closes at the end of input.
using System;
using ZennoVex;

string ip = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 10005;

SocketClient client = new SocketClient(ip, port);
client.ConnectEvent += () => Console.WriteLine("Connected to " + ip + ":" + port);
client.DataArrivalEvent += data => Console.WriteLine("Received: " + data);
client.DisconnectEvent += () => Console.WriteLine("Disconnected by the device");
client.CloseEvent += () => Console.WriteLine("Closed");
client.ErrorEvent += error => Console.WriteLine("Error: " + error);

client.Socket_Connect();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!client.SendData(line))
    {
        Console.WriteLine("Not sent: " + line);
    }
}
client.Socket_Close();
