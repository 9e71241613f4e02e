// The web server's part, and no more: open the database named by the settings, fill the service
// registry, and run the task manager entry the command line names.
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using EvTaskMgrManaged;
using TMMsgMsg;

class Program
{
    /// <summary>
    /// Printed to standard error, with exit code 2, when no command is given, the command is
    /// unknown or it lacks required arguments.
    /// </summary>
    const string Usage = "usage: request <TagType> <request.xml> [userId] | binary <TagType> <request.xml> [userId] | script <request.xml> | start | timezones";

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // settings.json is read from the executable's folder, not the working directory, and
        // GetProperty throws if Database or LogFolder is absent, so no command runs without both.
        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"))).RootElement;
        CV.WebServer.Host.Start(settings.GetProperty("Database").GetString(), settings.GetProperty("LogFolder").GetString());

        var control = new ControlTask();
        switch (args[0])
        {
            case "request":
            case "binary":
                // Too few arguments break out of the switch to the usage message.
                if (args.Length < 3) break;
                // Enum.Parse throws on a name that is not a TagType member.
                int messageType = (int)Enum.Parse<TagType>(args[1]);
                string xml = File.ReadAllText(args[2]);
                int userId = args.Length > 3 ? int.Parse(args[3]) : 1;
                // Local clock ticks give each run a distinct, increasing sequence number.
                long sequenceNumber = DateTime.Now.Ticks;
                // Both commands send the same file: "request" passes it as a string, "binary" as
                // its UTF-8 bytes.
                if (args[0] == "request")
                    control.ControlTaskMgr(2, 0, userId, sequenceNumber, messageType, xml, "", false, false, "", false);
                else
                    control.ControlTaskMgr(2, 0, userId, sequenceNumber, messageType, Encoding.UTF8.GetBytes(xml), "", false, false, "", false);
                Console.WriteLine(control.OutputXml);
                return 0;
            case "script":
                if (args.Length < 2) break;
                var req = new SaveAsScriptReq();
                XmlManagedMsg.XMLDecoder.ReadXml(File.ReadAllText(args[1]), req);
                Console.WriteLine(control.CreateScript(req));
                return 0;
            case "start":
                control.StartTaskMgr();
                Console.WriteLine(control.OutputXml);
                // Blocks the main thread indefinitely so the started task manager keeps running.
                Thread.Sleep(Timeout.Infinite);
                return 0;
            case "timezones":
                Console.WriteLine(new TimeZoneWrapper().BuildTimeZonesTable());
                return 0;
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
