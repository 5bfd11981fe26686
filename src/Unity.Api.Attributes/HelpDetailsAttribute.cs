/*
 * Field attribute carrying help text: a required summary and an optional description of a custom
 * value, which stays null when omitted.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class HelpDetailsAttribute : Attribute
    {
        public string Summary { get; set; }
        public string CustomValueDescription { get; set; }

        public HelpDetailsAttribute(string summary, string customValueDescription = null)
        {
            Summary = summary;
            CustomValueDescription = customValueDescription;
        }
    }
}
