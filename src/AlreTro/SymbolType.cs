/*
 * Enumerates two symbol kinds, Mdb and Pdb, with Mdb as the default zero value.
 */
namespace AlreTro
{
    public enum SymbolType
    {
        Mdb,
        Pdb
    }
}
