using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Unity.Options
{
    // Options are `--kebab-case-name=value` as OptionObjectsGraph writes them: a bool is a bare switch,
    // a [Flags] enum takes a comma list.
    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args)
        {
            // Only whole-argument matches count, so "--help=1" does not request help.
            return args.Contains("--help") || args.Contains("-h");
        }

        public static void DisplayHelp<THelp, THide>(object[] instances, Func<THelp, string> summary, Func<THelp, string> valueDescription)
            where THelp : Attribute where THide : Attribute
        {
            Console.WriteLine("Options:");
            foreach (var field in instances.SelectMany(FieldsOf))
            {
                var help = field.GetCustomAttribute<THelp>();
                if (help == null || field.GetCustomAttribute<THide>() != null)
                    continue;

                // A bool is a bare switch and shows no value placeholder. A missing value
                // description shows as "<value>".
                var value = field.FieldType == typeof(bool) ? "" : $"=<{valueDescription(help) ?? "value"}>";
                // The name and placeholder are left-aligned and padded to 36 characters so the
                // summaries line up.
                Console.WriteLine($"  {OptionsFormatter.NameFor(field.Name) + value,-36} {summary(help)}");
            }
        }

        // Sets the instances' fields from the arguments and returns the arguments it did not recognise.
        public static IEnumerable<string> PrepareInstances<TAlias>(string[] args, object[] instances, Func<TAlias, string> aliasName)
            where TAlias : Attribute
        {
            // Fields of all instances are flattened in instance order. When two instances share an
            // option name, the first one wins.
            var options = instances.SelectMany(i => FieldsOf(i).Select(f => (instance: i, field: f))).ToArray();
            var unknownArguments = new List<string>();
            foreach (var arg in args)
            {
                // The split is at the first '=', so a value may itself contain '='. For example,
                // "--define=A=B" gives name "--define" and value "A=B".
                var separator = arg.IndexOf('=');
                var name = separator < 0 ? arg : arg.Substring(0, separator);
                var (instance, field) = options.FirstOrDefault(o => NamesFor(o.field, aliasName).Contains(name));
                // A bool must be given bare and any other type with "=value". A mismatch such as
                // "--verbose=true", or a bare "--count", is returned as unknown.
                if (field == null || (separator < 0) != (field.FieldType == typeof(bool)))
                {
                    unknownArguments.Add(arg);
                    continue;
                }

                // A repeated option overwrites the earlier value. A value that does not convert
                // throws here rather than being returned as unknown.
                field.SetValue(instance, separator < 0 ? true : ValueFor(field.FieldType, arg.Substring(separator + 1)));
            }

            return unknownArguments;
        }

        /// <summary>
        /// Only public instance fields are options; properties and static fields are ignored.
        /// </summary>
        private static FieldInfo[] FieldsOf(object instance) => instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

        private static IEnumerable<string> NamesFor<TAlias>(FieldInfo field, Func<TAlias, string> aliasName) where TAlias : Attribute
        {
            // Aliases come first, then the field's own name, all with "--". "-h" is never one of
            // them.
            return field.GetCustomAttributes<TAlias>().Select(a => $"--{aliasName(a)}").Append(OptionsFormatter.NameFor(field.Name));
        }

        private static object ValueFor(Type type, string value)
        {
            // Enum.Parse accepts comma lists for [Flags] enums and is case-sensitive here. The
            // invariant culture makes "1.5" parse the same on every locale.
            return type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
