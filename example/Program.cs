// The host program: creates the plug-in as the loader does, starts the stand-in game session,
// and feeds it console lines from standard input until EOF or "quit".
using System.Reflection;
using BepInEx.Bootstrap;

GameSession session = new GameSession(args);
Chainloader.LoadPlugins(Assembly.Load("ProgressivePowers"));
session.Start();
session.Run(System.Console.In);
