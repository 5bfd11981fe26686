/*
 * Four levels from Minimal (0) to Experimental (3); an unset LinkRequest.RuleSet holds Minimal.
 */
namespace AlreTro.Api
{
    public enum RuleSet
    {
        Minimal,
        Conservative,
        Aggressive,
        Experimental
    }
}
