using Unity.IL2CPP.Common;
using AlreTro.Api;
using AlreTro.Modification;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Fixes common actions taken in Mono Runtime based on the platform. We know the platform at this point and can correct to the right operations.
    /// </summary>
    public class PlatformFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.PlatformFixing;

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            if (Context.Platform == null)
                throw new System.InvalidOperationException($"This step should not be added to the pipeline when the platform is not known");

            // Any method other than the two matched getters passes through unchanged.
            if (!IsPlatformMethodThatShouldBeFixed(method, out var value))
                return PassResult.NoneAvailable;

            var returnType = method.ReturnType.Resolve();

            if (returnType == null)
                return PassResult.NoneAvailable;

            // PlatformID is an enum, so get_Platform takes this branch with its numeric value as
            // text.
            if (returnType.IsEnum || method.ReturnType.IsInt32())
            {
                // Values in -128..127 use the short ldc.i4.s form with an sbyte operand; for
                // example, Unix gives "4". Larger values fall back to ldc.i4 with an int, and
                // int.Parse throws on text that is not a number.
                if (sbyte.TryParse(value, out var parsedInt8))
                    return FixMethodReturnValue(OpCodes.Ldc_I4_S, parsedInt8);

                return FixMethodReturnValue(OpCodes.Ldc_I4, int.Parse(value));
            }

            if (method.ReturnType.IsBool())
            {
                // "1" and "0" come from the get_IsWindows branch; the text forms "True" and
                // "False" are also accepted through bool.TryParse.
                if (value == "1")
                    return FixMethodReturnValue(OpCodes.Ldc_I4_1);
                else if (value == "0")
                    return FixMethodReturnValue(OpCodes.Ldc_I4_0);

                if (bool.TryParse(value, out var result))
                    return FixMethodReturnValue(result ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);

                throw new System.InvalidOperationException($"Invalid value `{value}` for method `{method}`");
            }

            // Return types other than enum, int32 and bool are rejected with an exception.
            throw new System.NotImplementedException($"Support for methods with return values of {returnType} has not been implemented");
        }

        /// <summary>
        /// Checks if the method is OperatingSystem.Platform or TimeZoneInfo.IsWindows
        /// </summary>
        bool IsPlatformMethodThatShouldBeFixed(MethodDefinition method, out string value)
        {
            // public static Platform Platform { get; }
            if (method.Name == "get_Platform" && method.DeclaringType.Name == "OperatingSystem" && method.DeclaringType.Namespace == "System" && method.Module.Name == "mscorlib.dll")
            {
                // A Windows target maps to Win32NT; every other platform, macOS included, maps to
                // Unix.
                if (IsTargetPlatformWindows())
                    value = ((int)System.PlatformID.Win32NT).ToString();
                else if (Context.Platform is MacOSXRuntimePlatform)
                    value = ((int)System.PlatformID.Unix).ToString();
                else
                    value = ((int)System.PlatformID.Unix).ToString();

                return true;
            }
            // public static bool IsWindows {get; }
            else if (method.Name == "get_IsWindows" && method.DeclaringType.Name == "TimeZoneInfo" && method.DeclaringType.Namespace == "System" && method.Module.Name == "mscorlib.dll")
            {
                value = (IsTargetPlatformWindows() ? 1 : 0).ToString();
                return true;
            }

            value = null;
            return false;
        }

        bool IsTargetPlatformWindows()
        {
            return Context.Platform.IsWindows;
        }

        /// <summary>
        /// Builds a fresh editor for this one replacement and applies it immediately; operand stays
        /// null for the operand-less opcodes ldc.i4.0, ldc.i4.1 and ret.
        /// </summary>
        PassResult FixMethodReturnValue(OpCode opCode, object operand = null)
        {
            using (var editor = Edit())
            {
                editor.ReplaceBody(new ReplacementInstruction(opCode, operand), new ReplacementInstruction(OpCodes.Ret));
                return editor.Apply();
            }
        }
    }
}
