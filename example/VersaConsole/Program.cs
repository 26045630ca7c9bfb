using System;
using VersaUSB;

namespace VersaConsole
{
    /// <summary>
    /// Example caller of VersaHub. Prints connects and disconnects as they happen, then reads
    /// standard input: "ID TEXT" sends TEXT to module ID, "ID" alone prints its reply.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            VersaHub hub = new VersaHub();
            hub.OnVersaConnect += (sender, e) => Console.WriteLine("Connected: " + e.moduleID);
            hub.OnVersaDisconnect += (sender, e) => Console.WriteLine("Disconnected: " + e.moduleID);
            hub.InitVersaHub();
            Console.WriteLine("VersaCount: " + hub.VersaCount);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ' }, 2);
                int id;
                if (!int.TryParse(parts[0], out id))
                {
                    continue;
                }
                if (parts.Length == 2)
                {
                    hub.VersaSend(id, parts[1]);
                }
                else
                {
                    Console.WriteLine(hub.VersaGetReply(id));
                }
            }
        }
    }
}
