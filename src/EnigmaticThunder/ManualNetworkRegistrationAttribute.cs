/*
 * Declares two identical, empty ManualNetworkRegistrationAttribute classes, one in
 * EnigmaticThunder.Util and one in R2API.Utils. Each can be applied only to an assembly and
 * carries no data.
 */
using System;

namespace EnigmaticThunder
{
    namespace Util
    {
        [AttributeUsage(AttributeTargets.Assembly)]
        public class ManualNetworkRegistrationAttribute : Attribute
        {
            public ManualNetworkRegistrationAttribute()
            {
            }
        }
    }
}
namespace R2API
{
    namespace Utils
    {
        [AttributeUsage(AttributeTargets.Assembly)]
        public class ManualNetworkRegistrationAttribute : Attribute
        {
            public ManualNetworkRegistrationAttribute()
            {
            }
        }
    }
}
