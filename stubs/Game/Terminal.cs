// Stand-in for the game's console (Terminal and its ConsoleCommand). Not the game: a typed line
// splits on spaces into its arguments and runs the registered command; what a command adds with
// AddString is the console's output; a command's options fetcher gives its suggestions.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_output = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ');
            Context = context;
        }

        public string[] Args { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int index] => Args[index];
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork,
            bool onlyServer, bool isSecret, bool allowInDevBuild, bool remoteCommand, ConsoleOptionsFetcher optionsFetcher,
            bool alwaysRefreshTabOptions, bool remoteCommandOnly, bool onlyAdmin)
        {
            Command = command;
            Description = description;
            Action = action;
            OptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public ConsoleEvent Action { get; }
        public ConsoleOptionsFetcher OptionsFetcher { get; }
    }

    public void AddString(string text) => m_output.Add(text);

    /// <summary>Runs a typed line; an unknown command is reported.</summary>
    public void TryRunCommand(string line)
    {
        string name = line.Split(' ')[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            AddString("Unknown command: " + name);
            return;
        }
        command.Action(new ConsoleEventArgs(line, this));
    }

    /// <summary>The suggestions for the argument after a command name.</summary>
    public List<string> GetOptions(string commandName) =>
        commands.TryGetValue(commandName.ToLowerInvariant(), out ConsoleCommand command) && command.OptionsFetcher != null
            ? command.OptionsFetcher()
            : new List<string>();
}
