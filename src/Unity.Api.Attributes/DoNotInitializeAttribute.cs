/*
 * Defines a data-free marker attribute that may only be placed on properties.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DoNotInitializeAttribute : Attribute {}
}
