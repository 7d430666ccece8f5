using System;

namespace Host
{
    /// <summary>
    /// Takes one typed line: a '/' command for the simulator stand-in, or the pilot's transmission
    /// (standing in for the speech recogniser's transcription). Returns false when the user quits.
    /// </summary>
    public class ConsoleInput
    {
        readonly Scene scene;

        public ConsoleInput(Scene scene)
        {
            this.scene = scene;
        }

        public bool Handle(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || !line.StartsWith("/"))
            {
                Console.WriteLine("(no receiver for transmissions yet)");
                return true;
            }

            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "/quit":
                    return false;
                case "/help":
                    Console.WriteLine("/quit  end the program");
                    return true;
                default:
                    Console.WriteLine($"Unknown command {parts[0]}; /help lists them.");
                    return true;
            }
        }
    }
}
