// The web server's part, and no more: open the database named by the settings, fill the service
// registry, and run the task manager entry the command line names.
using System;
using System.IO;
using System.Text.Json;
using EvTaskMgrManaged;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: timezones");
            return 2;
        }
        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"))).RootElement;
        CV.WebServer.Host.Start(settings.GetProperty("Database").GetString(), settings.GetProperty("LogFolder").GetString());

        switch (args[0])
        {
            case "timezones":
                Console.WriteLine(new TimeZoneWrapper().BuildTimeZonesTable());
                return 0;
            default:
                Console.Error.WriteLine($"unknown command {args[0]}");
                return 2;
        }
    }
}
