// Starts the example server: the plugin config named on the command line (default
// example/GaltaLor.json), then console and game lines from standard input.
using PelbeNex;

using var server = new ExampleServer(args.Length > 0 ? args[0] : "example/GaltaLor.json");
server.Run(Console.In);
