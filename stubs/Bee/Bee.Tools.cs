// Stand-in for the Bee build system's Bee.Tools, not rebuilt: hashing, quoting and collection helpers.
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.Tools
{
    public class KnuthHash
    {
        ulong _value = 3074457345618258791ul;

        public static KnuthHash Create() => new KnuthHash();

        public void Add(string value)
        {
            foreach (var c in value)
            {
                _value += c;
                _value *= 3074457345618258799ul;
            }
        }

        public void Add(IEnumerable<NPath> paths)
        {
            foreach (var path in paths)
                Add(path.ToString());
        }

        public string GetStringValue(int length) => _value.ToString("x16").Substring(0, length);
    }

    public static class CommandQuoting
    {
        public static string ShellQuote(string argument) =>
            argument.Any(c => char.IsWhiteSpace(c) || c == '"') ? $"\"{argument.Replace("\"", "\\\"")}\"" : argument;
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Append<T>(this IEnumerable<T> source, IEnumerable<T> items) => source.Concat(items);
    }
}
