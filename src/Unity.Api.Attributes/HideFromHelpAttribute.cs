/*
 * Defines a data-free marker attribute that may only be placed on fields.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class HideFromHelpAttribute : Attribute {}
}
