/*
 * Runs the media catalog server as a console process. Options come from arguments or environment
 * variables, and one data folder holds the persist, colour and functional log files. The process
 * then waits for Ctrl+C, process exit or the end of standard input before it stops the server and
 * then the persist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Flogi;
using Ixvera.IFace.Persisti;

namespace Ixvera.Ctlrsvc.Mcat2.Host
{
    /// <summary>The start's settings: from the command line, else the environment, else the defaults.</summary>
    public class HostOptions
    {
        /// <summary>
        /// This default lands under the user's local application data folder.
        /// </summary>
        public string DataFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mcat2");
        public string FamilyType { get; set; } = "standard";
        public List<string> Halftones { get; set; } = new List<string> { "Standard", "Fine" };

        public static HostOptions Parse(string[] args)
        {
            var options = new HostOptions();
            // Takes the argument after the flag. When the flag is missing, or is the last argument
            // with nothing after it, the environment variable is used instead. If that is unset
            // too, the result is null and the caller keeps its default.
            string Setting(string option, string variable)
            {
                int i = Array.IndexOf(args, option);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(variable);
            }
            options.DataFolder = Setting("--data", "MCAT2_DATA") ?? options.DataFolder;
            options.FamilyType = Setting("--family-type", "MCAT2_FAMILY_TYPE") ?? options.FamilyType;
            // Split on commas only, without trimming, so "Standard, Fine" gives a second name of "
            // Fine".
            options.Halftones = Setting("--halftones", "MCAT2_HALFTONES")?.Split(',').ToList() ?? options.Halftones;
            return options;
        }
    }

    /// <summary>
    /// Does what the controller's module host does for MCat2: creates the outside servers, the
    /// persist and the server, hands the persist on, starts the persist and then the server, and
    /// stops them in reverse order.
    /// </summary>
    public class McatHost
    {
        public McatServer Server { get; }
        public Mcat2Persist Persist { get; }
        public ColorServer ColorServer { get; }

        private McatHost(McatServer server, Mcat2Persist persist, ColorServer colorServer)
        {
            Server = server;
            Persist = persist;
            ColorServer = colorServer;
        }

        public static McatHost Start(HostOptions options)
        {
            // Made absolute and created, so every file below is placed in this one folder.
            var dataFolder = Path.GetFullPath(options.DataFolder);
            Directory.CreateDirectory(dataFolder);
            // Both variables are set before the persist or any server is created.
            Environment.SetEnvironmentVariable("PDL_ROOTDISK", dataFolder);
            Environment.SetEnvironmentVariable("PDLROOT", "");
            // Set before the persist is constructed and started.
            PersistConnector.DataFile = Path.Combine(dataFolder, "persist.xml");
            var colorServer = new ColorServer(Path.Combine(dataFolder, "color.xml"), options.Halftones);

            var persist = new Mcat2Persist();
            // McatServer.Init fetches the persist through Mcat2Connector, so it has to be
            // registered before server.Start.
            Mcat2Connector.SetPersist(persist);
            persist.Start();
            var server = new McatServer(options.FamilyType, options.Halftones, colorServer,
                new FunctionalLog(Path.Combine(dataFolder, "functional.log")));
            server.Start();
            return new McatHost(server, persist, colorServer);
        }

        public void Stop()
        {
            // Stops in reverse order of starting: the server first, then the persist it uses.
            Server.Stop();
            Persist.Stop();
        }

        public static void Main(string[] args)
        {
            var host = Start(HostOptions.Parse(args));
            Console.WriteLine($"MCat2 server up: {host.Server.NumberOfMedia} media in the catalogue, families: {string.Join(", ", host.Server.MediaFamilyNames)}");
            // Any one of the three triggers below releases the wait.
            var stopped = new System.Threading.ManualResetEventSlim();
            // Cancelling the event keeps the process alive, so host.Stop can run after the wait.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stopped.Set();
            // ReadToEnd returns at the end of input, so a host started with input redirected from
            // an empty file stops at once.
            System.Threading.Tasks.Task.Run(() => { Console.In.ReadToEnd(); stopped.Set(); });
            stopped.Wait();
            host.Stop();
            Console.WriteLine("MCat2 server stopped");
        }
    }
}
