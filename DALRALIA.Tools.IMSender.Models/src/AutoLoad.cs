/*
 * Marker attribute that can be applied only to classes and carries no data.
 */
using System;

namespace DALRALIA.Tools.IMSender.Models
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoLoad : Attribute
    {
        public AutoLoad() { }
    }
}
