using System;
using System.IO;

namespace PinballExample
{
    /// <summary>
    /// dotnet run --project example [-- [--scene NAME] [FILE]]: starts in "MainMenu" (or NAME) and reads commands from
    /// FILE or standard input, one a line, until the input ends, `quit`, or the game calls Application.Quit.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = Scenes.MainMenu, file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
                else if (file == null && !args[i].StartsWith("--")) file = args[i];
                else { Console.Error.WriteLine("usage: PinballExample [--scene MainMenu|PinballPrototype] [COMMAND-FILE]"); return 2; }
            }
            if (file != null && !File.Exists(file)) { Console.Error.WriteLine($"no such file: {file}"); return 2; }

            Host host = Host.Start(scene);
            if (host == null) { Console.Error.WriteLine($"no scene named '{scene}' (scenes: {Scenes.MainMenu}, {Scenes.Game})"); return 2; }
            using TextReader input = file != null ? File.OpenText(file) : Console.In;
            string line;
            while (host.Running && (line = input.ReadLine()) != null) host.Execute(line, Console.Out);
            return 0;
        }
    }
}
