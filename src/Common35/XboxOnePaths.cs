/*
 * Gives the Xbox One plugin project path, recomputed on every read: inside the Unity source tree
 * when it is available, otherwise in an il2cpp-xboxone folder beside the IL2CPP root.
 */
using Unity.IL2CPP.Common;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public static class XboxOnePaths
    {
        public static NPath PluginProjectPath
        {
            get
            {
                if (!UnitySourceCode.Available)
                {
                    return CommonPaths.Il2CppRoot.Parent.Combine("il2cpp-xboxone/plugin/il2cpp-xboxone.csproj");
                }

                return UnitySourceCode.Paths.UnityRoot.Combine("PlatformDependent/XboxOne/Tools/il2cpp/plugin/il2cpp-xboxone.csproj");
            }
        }
    }
}
