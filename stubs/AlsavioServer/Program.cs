// Stands in for the Alsavio server as a console program: dotnet run --project stubs/AlsavioServer -- <port> [clientId apiKey]
namespace AlsavioServer
{
    using System;
    using System.Threading;

    using SoundFingerprinting.Alsavio.Protocol.Security;

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("Usage: AlsavioServer <port> [clientId apiKey]");
                Environment.Exit(1);
            }

            var credentials = args.Length == 3 ? new Credentials(args[1], args[2]) : null;
            using var host = new AlsavioServerHost(int.Parse(args[0]), credentials);
            Console.WriteLine($"Alsavio server stand-in listening on {host.Address}{(credentials == null ? string.Empty : ", requests signed by " + credentials.ClientId)}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
