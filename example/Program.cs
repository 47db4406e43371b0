/*
 * Runs a short session against a management port and reports what it captured. Every NLog event is
 * routed into LogStorage.StoreLog. A fresh profile for the host is added to the saved config. Talk
 * then connects, echoes each received line and sends the extra arguments as commands. Finally the
 * captured log entries are printed. Talk returns 1 when nothing answers and 0 otherwise, and that
 * becomes the exit code.
 */
using System;
using System.IO;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace velnoTro.Example
{
    // Plays the connector program: keeps a profile for HOST, logs into LogStorage and talks to OpenVPN.
    // Usage: dotnet run --project example -- HOST PORT [COMMAND ...]
    public class Program
    {
        public static int Main(string[] args)
        {
            // HOST and PORT are required positional arguments; a missing one or a non-numeric port
            // throws here, before anything is configured, and Talk treats everything from index 2
            // on as commands.
            string host = args[0];
            int port = int.Parse(args[1]);

            // NLog calls the static StoreLog method by reflection, rendering the five layouts
            // below as its arguments in the order they are added, so that order must match
            // StoreLog's parameter list.
            MethodCallTarget target = new MethodCallTarget("LogStorage");
            target.ClassName = typeof(LogStorage).AssemblyQualifiedName;
            target.MethodName = "StoreLog";
            foreach (string layout in new string[] { "${longdate}", "${level}", "${logger}", "${message}", "${exception}" })
            {
                target.Parameters.Add(new MethodCallParameter(layout));
            }
            LoggingConfiguration logConfig = new LoggingConfiguration();
            // A single rule for all levels means no event is filtered out before it reaches
            // LogStorage.
            logConfig.AddRuleForAllLevels(target);
            LogManager.Configuration = logConfig;

            // Creates the config directory up front, which does nothing if it already exists,
            // before the config is loaded and saved.
            Directory.CreateDirectory(ConfigFileHandler.APPLICATION_CONFIG_DIR);
            ConfigFile config = ConfigFileHandler.LoadConfig();
            Profile profile = new Profile();
            // As the config tests expect, a free name comes back unchanged and a taken one gets a
            // counter, e.g. HOST(1), then HOST(2); so each run adds a new profile rather than
            // reusing one.
            profile.ProfileName = config.GetAvailableProfileName(host);
            config.Profiles.Add(profile);
            ConfigFileHandler.SaveConfig(config);
            Console.WriteLine("Config file: " + ConfigFileHandler.APPLICATION_CONFIG_FILE);
            foreach (Profile p in config.Profiles)
            {
                Console.WriteLine("Profile: " + p.ProfileName);
            }

            int result = Talk(host, port, args);

            Console.WriteLine("Stored log entries:");
            // Printing walks an array snapshot rather than the live collection.
            foreach (LogEntry entry in LogStorage.Logs.ToArray())
            {
                Console.WriteLine(entry.LongDate + " " + entry.Level + " " + entry.Message);
            }
            return result;
        }

        private static int Talk(string host, int port, string[] args)
        {
            AsyncManagementSocketHandler handler = new AsyncManagementSocketHandler();
            // Probing first lets a dead port end the run with exit code 1 instead of attempting a
            // session.
            if (!handler.IsAvailable(host, port))
            {
                Console.WriteLine("No management interface answers at " + host + ":" + port);
                return 1;
            }

            handler.Connect(host, port);
            // Both handlers are attached before StartReceive, so a line that arrives early still
            // finds a subscriber.
            handler.onReceived += delegate(object sender, EventArgs e)
            {
                AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs received = (AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs)e;
                // Rewrapping gives access to LogTime, which the log tests show is the local time
                // of the Unix seconds, or the current time when they are 0.
                ManagementOutputEventArgs output = new ManagementOutputEventArgs(received.Response, received.UnixTime, received.Flag, received.Message);
                Console.WriteLine(output.LogTime + " [" + output.Flag + "] " + output.Message);
            };
            handler.onDisconnected += delegate(object sender, EventArgs e)
            {
                Console.WriteLine("Disconnected: " + ((AsyncManagementSocketHandler.AsyncManagementSocketDisconnectEventArgs)e).ErrorMessage);
            };
            handler.StartReceive();

            // Each extra argument is one command, e.g. HOST 7505 state "log on" sends two
            // commands, half a second apart.
            for (int i = 2; i < args.Length; i++)
            {
                Thread.Sleep(500);
                handler.SendCommand(args[i]);
            }
            // Waits at most 50 × 100 ms = 5 seconds for trailing output, leaving early if the
            // server disconnects.
            for (int wait = 0; wait < 50 && handler.Status != AsyncManagementSocketHandler.StatusEnum.Disconnected; wait++)
            {
                Thread.Sleep(100);
            }
            handler.Close();
            return 0;
        }
    }
}
