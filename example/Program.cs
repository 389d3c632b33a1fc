using System;
using System.Text;
using WCF_NamedPipeEnhLib;

// "server NAME" sends each message back until the client closes;
// "client NAME TEXT..." sends each TEXT as one message and prints each reply.
static class Program
{
    static void Main(string[] args)
    {
        byte[] buffer = new byte[4096];
        int count;

        if (args[0] == "server")
        {
            using (var server = new NamedPipeServerStreamEnh(args[1], true))
            {
                server.WaitForConnection();
                while ((count = server.Read(buffer, 0, buffer.Length)) > 0)
                    server.Write(buffer, 0, count);
            }
            return;
        }
        using (var client = new NamedPipeClientStreamEnh(args[1], true))
        {
            for (int i = 2; i < args.Length; i++)
            {
                byte[] message = Encoding.UTF8.GetBytes(args[i]);
                client.Write(message, 0, message.Length);
                count = client.Read(buffer, 0, buffer.Length);
                Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, count));
            }
        }
    }
}
