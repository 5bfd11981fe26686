/*
 * Three rule set levels; Conservative is 0, so it is the default.
 */
namespace AlreTro
{
    public enum RuleSet
    {
        Conservative,
        Aggressive,
        Experimental
    }
}
