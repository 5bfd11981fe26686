/*
 * Named optimizations numbered from zero, with All as 0; LinkRequest lists them in four hidden
 * option lists.
 */
namespace AlreTro.Api
{
    public enum Feature
    {
        All,
        EmptyNonReturningMethodRemoval,
        EmptyScopeRemoval,
        UnreachableBranchRemoval,
        PlatformFixing,
        ArchitectureFixing,
        Inlining,
        InlineGetters,
        InlineSetters,
        ConstantCompareReduction,
        CleanupStrandedUnusedStores,
        CleanupEmptyBranches,
        CleanupUnusedLocals,
    }
}
