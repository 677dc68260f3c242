// Stand-in for the getopt.net package, which NuGet does not serve here: only the members that
// Ixvara.EmailTransfer.Core's CliParser calls, written from that caller.
using System.Text;

namespace getopt.net;

public enum ArgumentType
{
    None
}

public sealed record Option(string Name, ArgumentType ArgumentType, char Value, string Description);

public sealed class HelpTextConfig
{
    public string? ApplicationName { get; set; }
    public string? ApplicationVersion { get; set; }
    public string? FooterText { get; set; }
}

public static class OptionExtensions
{
    /// <summary>
    /// One character per option, as classic getopt takes them; no option here takes an argument.
    /// </summary>
    public static string ToShortOptString(this Option[] options) => string.Concat(options.Select(o => o.Value));
}

/// <summary>
/// Parses "--long", "-s" and grouped "-abc" options in order; parsing ends at the first argument
/// that is not an option, or after "--".
/// </summary>
public sealed class GetOpt
{
    private readonly string[] m_args;
    private readonly string m_shortOpts;
    private readonly Option[] m_options;
    private string m_pendingShorts = "";

    public GetOpt(string[] args, string shortOpts, Option[] options)
    {
        m_args = args;
        m_shortOpts = shortOpts;
        m_options = options;
    }

    public bool IgnoreInvalidOptions { get; set; } = true;
    /// <summary>Kept for callers; no option here takes an argument, so none can be missing.</summary>
    public bool IgnoreMissingArgument { get; set; }
    public bool IgnoreEmptyOptions { get; set; } = true;
    public bool IgnoreEmptyAppArgs { get; set; } = true;
    public bool DoubleDashStopsParsing { get; set; } = true;

    /// <summary>
    /// Index of the next argument to read; once GetNextOpt returned -1, the first one not parsed.
    /// </summary>
    public int CurrentIndex { get; private set; }

    /// <summary>
    /// Returns the next option's short character, '?' for an ignored invalid option, or -1 when
    /// no options are left; optArg is always null, as no option takes an argument.
    /// </summary>
    public int GetNextOpt(out string? optArg)
    {
        optArg = null;
        if (m_pendingShorts.Length > 0)
        {
            return NextShort();
        }

        while (CurrentIndex < m_args.Length)
        {
            var arg = m_args[CurrentIndex];
            if (arg.Length == 0 && IgnoreEmptyAppArgs)
            {
                CurrentIndex++;
                continue;
            }

            if (arg == "--" && DoubleDashStopsParsing)
            {
                CurrentIndex++;
                return -1;
            }

            if (arg == "-" || arg == "--")
            {
                if (!IgnoreEmptyOptions)
                {
                    throw new ArgumentException($"Empty option '{arg}'.");
                }

                CurrentIndex++;
                continue;
            }

            if (!arg.StartsWith('-'))
            {
                return -1;
            }

            CurrentIndex++;
            if (arg.StartsWith("--"))
            {
                return NextLong(arg[2..]);
            }

            m_pendingShorts = arg[1..];
            return NextShort();
        }

        return -1;
    }

    private int NextLong(string name)
    {
        var option = m_options.FirstOrDefault(o => o.Name == name);
        return option is null ? Invalid($"--{name}") : option.Value;
    }

    private int NextShort()
    {
        var ch = m_pendingShorts[0];
        m_pendingShorts = m_pendingShorts[1..];
        return m_shortOpts.Contains(ch) ? ch : Invalid($"-{ch}");
    }

    private int Invalid(string option)
    {
        m_pendingShorts = "";
        return IgnoreInvalidOptions ? '?' : throw new ArgumentException($"Unknown option '{option}'.");
    }

    public string GenerateHelpText(HelpTextConfig config)
    {
        var name = config.ApplicationName ?? "";
        var text = new StringBuilder();
        text.AppendLine($"{name} {config.ApplicationVersion}".Trim());
        text.AppendLine();
        text.AppendLine($"Usage: {name} [options]".Replace("  ", " "));
        text.AppendLine();
        text.AppendLine("Options:");
        foreach (var option in m_options)
        {
            text.AppendLine($"  {$"-{option.Value}, --{option.Name}",-24} {option.Description}");
        }

        if (!string.IsNullOrEmpty(config.FooterText))
        {
            text.AppendLine().AppendLine(config.FooterText);
        }

        return text.ToString();
    }
}
