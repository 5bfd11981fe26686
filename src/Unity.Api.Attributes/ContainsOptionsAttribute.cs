/*
 * Marks a class whose instances OptionObjectsGraph descends into as nested option objects.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContainsOptionsAttribute : Attribute
    {
    }
}
