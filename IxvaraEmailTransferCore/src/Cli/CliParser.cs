/*
 * Turns command-line arguments into a CliOptions record and builds help text from one shared
 * option table. Parse walks the getopt.net options until the parser returns -1, sets one flag for
 * each recognised short option, and then copies the arguments it did not consume into
 * RemainingArgs. Any exception during parsing is caught and its message is put in ParseError, so
 * callers must check that field rather than wait for an exception.
 */
using getopt.net;

namespace Ixvara.EmailTransfer.Core.Cli;

public sealed class CliOptions
{
    public bool ShowHelp { get; set; }
    public bool ShowVersion { get; set; }
    public bool ResetConfig { get; set; }

    public List<string> RemainingArgs { get; set; } = new();
    public string? ParseError { get; set; }
}

public static class CliParser
{
    /// <summary>
    /// This one table feeds both the short-option string and the long names for parsing and for
    /// help. A new option added here also needs a case in the switch in Parse.
    /// </summary>
    private static readonly Option[] m_options =
    [
        new("help", ArgumentType.None, 'h', "Show help and exit."),
        new("version", ArgumentType.None, 'v', "Show version and exit."),
        new("reset-cfg", ArgumentType.None, 'R', "Delete config directory and exit."),
    ];

    public static CliOptions Parse(string[] args)
    {
        var result = new CliOptions();
        try
        {
            var getOpt = new GetOpt(
                args,
                m_options.ToShortOptString(),
                m_options)
            {
                IgnoreInvalidOptions = false,
                IgnoreMissingArgument = false,
                IgnoreEmptyOptions = true,
                IgnoreEmptyAppArgs = true,
                DoubleDashStopsParsing = true
            };

            while (true)
            {
                var opt = getOpt.GetNextOpt(out _);
                if (opt == -1)
                {
                    break;
                }

                switch ((char)opt)
                {
                    case 'h':
                        result.ShowHelp = true;
                        break;
                    case 'v':
                        result.ShowVersion = true;
                        break;
                    case 'R':
                        result.ResetConfig = true;
                        break;
                }
            }

            // Copies every argument from the parser's current index onward, which are the ones it
            // left unconsumed.
            for (var i = getOpt.CurrentIndex; i < args.Length; i++)
            {
                result.RemainingArgs.Add(args[i]);
            }
        }
        catch (Exception ex)
        {
            // Flags set before the failure stay set, and RemainingArgs stays empty because the
            // copy loop never runs.
            result.ParseError = ex.Message;
        }

        return result;
    }

    public static string GetHelpText(string? appName = null, string? appVersion = null)
    {
        var config = new HelpTextConfig
        {
            ApplicationName = appName,
            ApplicationVersion = appVersion,
            FooterText = ""
        };

        // This parser gets no arguments; it exists only to render help from m_options.
        var getOpt = new GetOpt(
            Array.Empty<string>(),
            m_options.ToShortOptString(),
            m_options);

        return getOpt.GenerateHelpText(config);
    }
}
