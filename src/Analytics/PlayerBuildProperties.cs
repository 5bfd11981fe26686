/*
 * Records for one build whether IL2CPP and AlreTro were configured and whether they ran, derived
 * once through ToolStateFor.
 */
using Analytics.IBP;

namespace Analytics
{
    public class PlayerBuildProperties
    {
        public readonly ToolState Il2CppState;
        public readonly ToolState AlreTroState;

        public PlayerBuildProperties(ToolState il2CppState, ToolState alreTroState)
        {
            Il2CppState = il2CppState;
            AlreTroState = alreTroState;
        }
        
        public static PlayerBuildProperties From(IBP.IBuildPipelineDataProvider data)
        {
            // Each tool is named one way in the DAG annotations and another way in the build
            // report sections, so both names are passed.
            return new PlayerBuildProperties(data.ToolStateFor("IL2CPP_CodeGen", "il2cpp.exe"), 
                data.ToolStateFor("AlreTro", "AlreTro.exe"));
        }
    }
}
