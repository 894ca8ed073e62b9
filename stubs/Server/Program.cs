// The stand-in server's console, not the game's: it loads LanteRen into the stand-in host (stubs/Unturned),
// then the level, then hands each line of standard input to the host until "shutdown" or the end of input.
using System;
using System.IO;
using System.Reflection;
using StandIn;

Host host = new Host(Directory.GetCurrentDirectory(), Console.Out);

host.Load(Assembly.Load("LanteRen"));
host.LoadLevel();

string line;

while ((line = Console.ReadLine()) != null && host.Run(line))
{
}

host.Shutdown();
