/*
 * Defines a data-free marker attribute applied to a whole assembly.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class NotPubliclyDistributed : Attribute {}
}
