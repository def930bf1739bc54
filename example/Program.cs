// The host example: the world with the plugin loaded, then one input line at a time until "quit" or the end of input.
var world = new Example.World();
while (world.Run(System.Console.ReadLine() ?? "quit")) { }
