/*
 * Holds TLS provider type names and a predicate that matches only the get_IsSupported getter of
 * Mono.Unity.UnityTls declared in the assembly named System.
 */
using Mono.Cecil;

namespace AlreTro
{
    internal static class UnityTlsHelpers
    {
        public const string UnityTlsProviderFullTypeName = "Mono.Unity.UnityTlsProvider";
        public const string UnityTlsInterfaceStructTypeName = "unitytls_interface_struct";

        public static bool IsUnityTlsIsSupportedMethod(MethodDefinition method)
        {
            var typeDef = method.DeclaringType;
            // All four name checks are exact and case-sensitive.
            return typeDef.Module.Assembly.Name.Name == "System" &&
                   typeDef.Namespace == "Mono.Unity" &&
                   typeDef.Name == "UnityTls" &&
                   method.Name == "get_IsSupported";
        }
    }
}
