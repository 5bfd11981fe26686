/*
 * Field attribute giving an alternative option name; AllowMultiple lets one field carry several
 * aliases.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class OptionAliasAttribute : Attribute
    {
        public string Name { get; set; }

        public OptionAliasAttribute(string name)
        {
            Name = name;
        }
    }
}
