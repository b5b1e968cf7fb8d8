// Stand-in for the 1.x API of the CommandLineParser package (the registry serves only 2.x, whose
// API differs), written from Program.cs's calls: only the members that Program.cs uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
        public string HelpText { get; set; }
    }

    public class CommandLineParserSettings
    {
        public CommandLineParserSettings(TextWriter helpWriter)
        {
            HelpWriter = helpWriter;
        }

        public TextWriter HelpWriter { get; private set; }
    }

    public class CommandLineParser
    {
        readonly CommandLineParserSettings settings;

        public CommandLineParser(CommandLineParserSettings settings)
        {
            this.settings = settings;
        }

        // Sets each option field from "-x value" or "--longName value". On an argument that names
        // no option ("--help" among them), an option without its value or a required option left
        // out, it writes the help text and returns false.
        public bool ParseArguments(string[] args, object options)
        {
            var fields = options.GetType().GetFields().Where(f => f.IsDefined(typeof(OptionAttribute))).ToList();
            var given = new HashSet<FieldInfo>();
            bool parsed = true;
            for (int i = 0; parsed && i < args.Length; i++)
            {
                var field = fields.FirstOrDefault(f => Names(f.GetCustomAttribute<OptionAttribute>()).Contains(args[i]));
                parsed = field != null && i + 1 < args.Length;
                if (parsed)
                {
                    // Every option takes the next argument and stores it as a string. The library
                    // also converts the value to the field's type and lets a bool option stand
                    // alone as a switch.
                    field.SetValue(options, args[++i]);
                    given.Add(field);
                }
            }
            parsed = parsed && fields.All(f => given.Contains(f) || !f.GetCustomAttribute<OptionAttribute>().Required);
            if (!parsed)
            {
                var help = options.GetType().GetMethods().First(m => m.IsDefined(typeof(HelpOptionAttribute)));
                settings.HelpWriter.WriteLine(help.Invoke(options, null));
            }
            return parsed;
        }

        internal static string[] Names(OptionAttribute option)
        {
            return new[] { "-" + option.ShortName, "--" + option.LongName };
        }
    }
}

namespace CommandLine.Text
{
    public class HeadingInfo
    {
        readonly string text;

        public HeadingInfo(string programName, string version)
        {
            text = programName + " " + version;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class CopyrightInfo
    {
        readonly string text;

        public CopyrightInfo(string author, int year)
        {
            text = string.Format("Copyright (C) {0} {1}", year, author);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class HelpText
    {
        readonly HeadingInfo heading;
        readonly List<string> preOptionsLines = new List<string>();
        readonly List<string> optionLines = new List<string>();

        public HelpText(HeadingInfo heading)
        {
            this.heading = heading;
        }

        public CopyrightInfo Copyright { get; set; }
        public bool AdditionalNewLineAfterOption { get; set; }

        public void AddPreOptionsLine(string line)
        {
            preOptionsLines.Add(line);
        }

        // A line for each option field and for the help option: its names, then its help text.
        public void AddOptions(object options)
        {
            foreach (var field in options.GetType().GetFields().Where(f => f.IsDefined(typeof(OptionAttribute))))
            {
                var option = field.GetCustomAttribute<OptionAttribute>();
                AddOptionLine(string.Join(", ", CommandLineParser.Names(option)), option.HelpText);
            }
            foreach (var method in options.GetType().GetMethods().Where(m => m.IsDefined(typeof(HelpOptionAttribute))))
            {
                AddOptionLine("--help", method.GetCustomAttribute<HelpOptionAttribute>().HelpText);
            }
        }

        void AddOptionLine(string names, string helpText)
        {
            optionLines.Add(string.Format("  {0,-22}{1}", names, helpText));
        }

        public override string ToString()
        {
            var lines = new List<string> { heading.ToString(), Convert.ToString(Copyright) };
            lines.AddRange(preOptionsLines);
            lines.Add("");
            lines.AddRange(optionLines.Select(line => AdditionalNewLineAfterOption ? line + Environment.NewLine : line));
            return string.Join(Environment.NewLine, lines);
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
