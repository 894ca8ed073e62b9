using System;
using System.IO;
using Renreto.Chat;
using StandIn;
using Xunit;

// The host and the plug-in keep static state, as the game does: one server at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteRen.Tests
{
    /// <summary>A stand-in server in a folder of its own, with LanteRen loaded as the host loads it.</summary>
    internal sealed class Server : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("lanteren").FullName;
        private readonly StringWriter output = new StringWriter();

        public Host Host { get; private set; }

        /// <summary>kits: the Kit elements of Kits.xml, config and data: the insides of their files; none writes no file.</summary>
        public Server(string kits = null, string config = null, string data = null)
        {
            if (data != null) Write("Plugins/LanteRen/Data.xml", "<LanteRenData>" + data + "</LanteRenData>");
            if (kits != null) Write("Plugins/LanteRen/Kits.xml", "<KitsDatabase><Kits>" + kits + "</Kits></KitsDatabase>");
            if (config != null) Write("Plugins/LanteRen/LanteRen.configuration.xml", "<LanteRenConfiguration>" + config + "</LanteRenConfiguration>");
            Start();
        }

        public LanteRenPlugin Plugin => LanteRenPlugin.Instance;

        public string File(string path) => Path.Combine(Root, path);

        public void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File(path)));
            System.IO.File.WriteAllText(File(path), text);
        }

        public string Read(string path) => System.IO.File.ReadAllText(File(path));

        /// <summary>Console lines; what was printed since the last call, without markup or the default text colour.</summary>
        public string Run(params string[] lines) => ZChat.Strip(Raw(lines)).Replace(" {colour F8ECE0}", "");

        /// <summary>Console lines; what was printed since the last call, as it was printed.</summary>
        public string Raw(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);

            string text = output.ToString();
            output.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>Shut down and start again in the same folder.</summary>
        public void Restart()
        {
            Host.Shutdown();
            Start();
        }

        private void Start()
        {
            Host = new Host(Root, output);
            Host.Load(typeof(LanteRenPlugin).Assembly);
            Host.LoadLevel();
        }

        public void Dispose()
        {
            Host.Shutdown();
            Directory.Delete(Root, true);
        }
    }
}
