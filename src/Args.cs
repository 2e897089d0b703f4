/*
 * Parses the installer's command line into flags and values, turns them back into arguments, and
 * quotes those arguments into one string for a new process. Parse reads the arguments in order,
 * taking the next one as the value of --language, --channel, --restarts and --log-path.
 * ToCommandLineArgs emits the same options, and EscapeArguments joins them so Windows splits them
 * back into the same strings. The Given flags record whether an option was named at all, apart
 * from its on or off value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZenleNix
{
    /// <summary>
    /// The installer's command line: the actions to run and their options. ToCommandLineArgs gives
    /// the arguments that parse back to the same Args, so a restarted installer carries them on.
    /// </summary>
    public class Args
    {
        public bool Install { get; set; }
        public bool Uninstall { get; set; }
        public bool CheckUpdate { get; set; }
        public bool ApplyUpdate { get; set; }

        public bool WholeMachine { get; set; }
        public bool SingleUser { get; set; }
        public bool GivenStartMenu { get; set; }
        /// <summary>
        /// StartMenu counts only when GivenStartMenu is true; otherwise no choice was made, and
        /// ToCommandLineArgs leaves out both --start-menu and --no-start-menu. Desktop and
        /// GivenDesktop work the same way.
        /// </summary>
        public bool StartMenu { get; set; }
        public bool GivenDesktop { get; set; }
        public bool Desktop { get; set; }
        public bool GivenLanguage { get; set; }
        public string Language { get; set; }
        public bool SetChannel { get; set; }
        public string ChannelName { get; set; }
        public bool RemoveAll { get; set; }
        public bool Continue { get; set; }
        public bool Silent { get; set; }
        public bool LaunchWhenDone { get; set; }
        /// <summary>
        /// Zero means the option was absent: ToCommandLineArgs omits --restarts at zero, and Parse
        /// leaves it at zero.
        /// </summary>
        public int Restarts { get; set; }
        public string LogPath { get; set; }

        public bool GetDeviceToken { get; set; }
        public bool Activate { get; set; }
        public List<string> GetValues { get; set; } = new List<string>();
        public List<string> SetValues { get; set; } = new List<string>();

        public bool HasAnyAction => GetActionKey() != null;

        /// <summary>
        /// Picks the first set action in the order install, uninstall, check-update, apply-update,
        /// so --install with --uninstall gives "install"; null when none is set, which is what
        /// HasAnyAction tests.
        /// </summary>
        public string GetActionKey()
        {
            if (Install) return "install";
            if (Uninstall) return "uninstall";
            if (CheckUpdate) return "check-update";
            if (ApplyUpdate) return "apply-update";
            return null;
        }

        public static Args Parse(IEnumerable<string> commandLine)
        {
            var args = new Args();
            // A queue lets an option take the following argument as its value through ValueOf; a
            // repeated option overrides the earlier one, so "--no-desktop --desktop" ends with
            // Desktop true.
            var queue = new Queue<string>(commandLine);
            while (queue.Count > 0)
            {
                var arg = queue.Dequeue();
                switch (arg)
                {
                    case "--install": args.Install = true; break;
                    case "--uninstall": args.Uninstall = true; break;
                    case "--check-update": args.CheckUpdate = true; break;
                    case "--apply-update": args.ApplyUpdate = true; break;
                    case "--whole-machine": args.WholeMachine = true; break;
                    case "--single-user": args.SingleUser = true; break;
                    case "--start-menu": args.GivenStartMenu = true; args.StartMenu = true; break;
                    case "--no-start-menu": args.GivenStartMenu = true; args.StartMenu = false; break;
                    case "--desktop": args.GivenDesktop = true; args.Desktop = true; break;
                    case "--no-desktop": args.GivenDesktop = true; args.Desktop = false; break;
                    case "--language": args.GivenLanguage = true; args.Language = ValueOf(arg, queue); break;
                    case "--channel": args.SetChannel = true; args.ChannelName = ValueOf(arg, queue); break;
                    case "--remove-all": args.RemoveAll = true; break;
                    case "--continue": args.Continue = true; break;
                    case "--silent": args.Silent = true; break;
                    case "--launch": args.LaunchWhenDone = true; break;
                    case "--restarts":
                        // NumberStyles.None accepts digits only, so "+3", " 3" and "-1" are
                        // rejected, as is a number above int.MaxValue.
                        if (!int.TryParse(ValueOf(arg, queue), NumberStyles.None, CultureInfo.InvariantCulture, out var restarts))
                        {
                            throw new ArgumentException("--restarts needs a whole number");
                        }
                        args.Restarts = restarts;
                        break;
                    case "--log-path": args.LogPath = ValueOf(arg, queue); break;
                    // An argument not listed here, including a stray value after a flag that takes
                    // none, stops parsing with an exception.
                    default: throw new ArgumentException("Unknown argument: " + arg);
                }
            }
            return args;
        }

        private static string ValueOf(string option, Queue<string> queue)
        {
            if (queue.Count == 0)
            {
                throw new ArgumentException(option + " needs a value");
            }
            return queue.Dequeue();
        }

        public IEnumerable<string> ToCommandLineArgs()
        {
            if (Install) yield return "--install";
            if (Uninstall) yield return "--uninstall";
            if (CheckUpdate) yield return "--check-update";
            if (ApplyUpdate) yield return "--apply-update";
            if (WholeMachine) yield return "--whole-machine";
            if (SingleUser) yield return "--single-user";
            if (GivenStartMenu) yield return StartMenu ? "--start-menu" : "--no-start-menu";
            if (GivenDesktop) yield return Desktop ? "--desktop" : "--no-desktop";
            if (GivenLanguage)
            {
                yield return "--language";
                // A null Language is written as an empty argument, which EscapeArgument quotes as
                // "" so it survives; parsing it back gives an empty string, not null.
                yield return Language ?? "";
            }
            if (SetChannel)
            {
                yield return "--channel";
                yield return ChannelName ?? "";
            }
            if (RemoveAll) yield return "--remove-all";
            if (Continue) yield return "--continue";
            if (Silent) yield return "--silent";
            if (LaunchWhenDone) yield return "--launch";
            if (Restarts != 0)
            {
                yield return "--restarts";
                yield return Restarts.ToString(CultureInfo.InvariantCulture);
            }
            if (LogPath != null)
            {
                yield return "--log-path";
                yield return LogPath;
            }
        }

        /// <summary>
        /// Joins arguments into one command line that Windows splits back into the same strings:
        /// an argument with white space or quotes is quoted, its quotes escaped, and the
        /// backslashes before a quote doubled.
        /// </summary>
        public static string EscapeArguments(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(EscapeArgument));
        }

        private static string EscapeArgument(string arg)
        {
            // An argument is left bare only if it is non-empty and has no space, tab, newline,
            // vertical tab or quote; backslashes alone need no quoting, so C:\x stays C:\x.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }
            var escaped = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes are written only once the next character shows what they precede:
                // before a quote each is doubled and one more escapes the quote, so a\"b becomes
                // "a\\\"b"; before anything else they stay as they are.
                escaped.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                escaped.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them: a b\
            // becomes "a b\\", where a single backslash would escape that quote.
            escaped.Append('\\', backslashes * 2);
            escaped.Append('"');
            return escaped.ToString();
        }
    }
}
