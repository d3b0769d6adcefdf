// Replacement for the ParseArguments(args, options) form of an older command-line parser, which
// the served CommandLineParser no longer has: it hands on to that package's
// ParseArguments<T>(Func<T>, IEnumerable<string>), filling the options object given.
namespace CommandLine
{
    public static class ParserExtensions
    {
        /// <summary>
        /// True when the arguments parsed into options; else the parser has written help to its
        /// HelpWriter.
        /// </summary>
        public static bool ParseArguments<T>(this Parser parser, string[] args, T options) where T : class
        {
            return parser.ParseArguments(() => options, args).Tag == ParserResultType.Parsed;
        }
    }
}
