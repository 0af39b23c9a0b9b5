using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Tools.Common
{
    /// <summary>
    /// One switch of the command line; Value is null when the switch was not given and empty when
    /// it was given without a value.
    /// </summary>
    public class CommandLineParameter
    {
        public CommandLineParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Reads "-name [value]" switches: an argument after a switch that does not start with '-' is
    /// that switch's value. Names compare without regard to case; a repeated switch keeps its
    /// last value.
    /// </summary>
    public abstract class CommandLineParserBase
    {
        private readonly Dictionary<string, CommandLineParameter> _parameters = new Dictionary<string, CommandLineParameter>(StringComparer.OrdinalIgnoreCase);

        protected CommandLineParserBase(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-", StringComparison.Ordinal))
                    continue;

                var name = args[i].TrimStart('-');
                var value = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal) ? args[++i] : string.Empty;
                _parameters[name] = new CommandLineParameter(name, value);
            }
        }

        public bool Has(string name)
        {
            return _parameters.ContainsKey(name);
        }

        public CommandLineParameter this[string name]
        {
            get { return _parameters.TryGetValue(name, out var parameter) ? parameter : new CommandLineParameter(name, null); }
        }
    }

    public class CommandLineParser : CommandLineParserBase
    {
        public CommandLineParser(string[] args) : base(args)
        {
        }
    }
}
