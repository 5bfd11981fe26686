/*
 * Turns a tree of option objects into command-line arguments. The root is visited first, then,
 * depth first, every non-null public property whose type bears ContainsOptionsAttribute. Each
 * public instance field of those objects is paired with its value on a fresh instance of the same
 * type. ToCommandLine keeps the non-null values that differ from those defaults, naming each
 * through OptionNameFor and formatting its value through the internal ToCommandLine overload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Unity.Api.Attributes
{
    public static class OptionObjectsGraph
    {
        public static IEnumerable<object> ExtractObjectsFromGraph(object root)
        {
            yield return root;

            foreach (var optionObject in GetNestedOptionObjectsFromSingleObject(root))
            foreach (var v in ExtractObjectsFromGraph(optionObject))
                yield return v;
        }

        /// <summary>
        /// A property is followed only if its declared type carries ContainsOptionsAttribute, and
        /// null values are dropped.
        /// </summary>
        private static object[] GetNestedOptionObjectsFromSingleObject(object root)
        {
            return root.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(propertyInfo => HasContainsOptionsAttribute(propertyInfo.PropertyType))
                .Select(propertyInfo => propertyInfo.GetValue(root))
                .Where(value => value != null)
                .ToArray();
        }

        public static IEnumerable<(FieldInfo fieldInfo, Type fieldType, object value, object defaultValue)> GetValuesFromGraph(object root)
        {
            return ExtractObjectsFromGraph(root).SelectMany(GetValuesFromFields);
        }

        private static IEnumerable<(FieldInfo fieldInfo, Type fieldType, object value, object defaultValue)> GetValuesFromFields(object o)
        {
            foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                yield return (f, f.FieldType, f.GetValue(o), f.GetValue(Activator.CreateInstance(o.GetType())));
        }

        public static IEnumerable<string> ToCommandLine(object root)
        {
            foreach (var (fieldInfo, fieldType, value, defaultValue) in GetValuesFromGraph(root))
            {
                if (value == null)
                    continue;

                if (value.Equals(defaultValue))
                    continue;

                // Strings are tested before IEnumerable, since string is IEnumerable and would
                // otherwise split into one option per character.
                if (value is string || fieldType.IsEnum)
                {
                    yield return $"--{OptionNameFor(fieldInfo.Name)}={ToCommandLine(fieldInfo, value)}";
                    continue;
                }


                // Each element becomes its own option: a list {a, b} on field Defines yields
                // --defines=a and --defines=b.
                if (value is IEnumerable rawList)
                {
                    foreach (var e in rawList)
                        yield return $"--{OptionNameFor(fieldInfo.Name)}={ToCommandLine(fieldInfo, e)}";
                    continue;
                }

                // True yields a bare flag; false matches no branch and emits nothing.
                if (value is bool boolValue && boolValue)
                {
                    yield return $"--{OptionNameFor(fieldInfo.Name)}";
                    continue;
                }

                if (value is int intValue)
                {
                    yield return $"--{OptionNameFor(fieldInfo.Name)}={intValue}";
                    continue;
                }
            }
        }

        private static bool HasContainsOptionsAttribute(Type type)
        {
            return type.CustomAttributes.Any(c => c.AttributeType == typeof(ContainsOptionsAttribute));
        }

        /// <summary>
        /// Puts a hyphen before each uppercase letter after the first character and lowercases
        /// every letter: OutputDirectory gives output-directory, and IOPath gives i-o-path.
        /// </summary>
        internal static string OptionNameFor(string memberName)
        {
            var builder = new StringBuilder(memberName.Length);
            foreach (var c in memberName)
            {
                if (char.IsUpper(c) && builder.Length != 0)
                    builder.Append("-");
                builder.Append(char.ToLowerInvariant(c));
            }

            return builder.ToString();
        }

        internal static string ToCommandLine(MemberInfo memberInfo, object value)
        {
            if (value is bool booleanValue)
                return booleanValue ? "1" : "0";

            if (value is string stringValue)
            {
                // Attributes are matched by type name, not by type.
                var isPathOrQuoted = memberInfo.CustomAttributes.Any(f => f.AttributeType.Name == "IsPathAttribute") ||
                                     memberInfo.CustomAttributes.Any(f => f.AttributeType.Name == "IsQuotedAttribute");

                if (!isPathOrQuoted)
                    return stringValue;

                return $@"""{stringValue}""";
            }

            if (value is int)
                return value.ToString();

            if (value is Enum enumValue)
            {
                // For [Flags] enums, every defined member whose bits are set is joined with commas
                // in Enum.GetValues order: with A=1, B=2, C=4, the value A|C gives A,C. A
                // zero-valued member is always included, because HasFlag(0) is true.
                if (enumValue.GetType().CustomAttributes.Any(c => c.AttributeType == typeof(FlagsAttribute)))
                {
                    var values = Enum.GetValues(value.GetType()).Cast<Enum>().ToArray().Where((v) => enumValue.HasFlag(v)).Select(v => v.ToString()).ToArray();
                    return string.Join(",", values);
                }

                return enumValue.ToString();
            }

            // Other types, such as a double inside a list, throw.
            throw new NotImplementedException($"Unkown value: {value.GetType()} {value}");
        }
    }
}
