// Stand-in for the game's console: commands registered by name, a typed line run by its command,
// and the lines the commands print.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised for every line the console prints.</summary>
    public event Action<string> Printed;

    public void AddString(string text)
    {
        Console.WriteLine(text);
        Printed?.Invoke(text);
    }

    /// <summary>Runs a typed line through the command its first word names.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + words[0]);
            return;
        }
        command.RunAction(new ConsoleEventArgs(line, words, this));
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, string[] args, Terminal context)
        {
            FullLine = line;
            Args = args;
            Context = context;
        }

        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
        public int Length { get { return Args.Length; } }
        public string this[int index] { get { return Args[index]; } }
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher optionsFetcher;

        /// <summary>
        /// This stub ignores every flag argument, so a command registered as a cheat runs even with
        /// cheats off, unlike the game's console, which refuses cheat commands until cheats are
        /// enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshOptions = false, bool onlyAdmin = false, bool noHelp = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            this.optionsFetcher = optionsFetcher;
            commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }

        public void RunAction(ConsoleEventArgs args) { action(args); }

        public List<string> GetTabOptions() { return optionsFetcher?.Invoke(); }
    }
}
