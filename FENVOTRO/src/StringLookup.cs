/// <summary>
/// The program keeps some of its strings behind numeric keys, in a table that is not part of this
/// code; the key's digits stand in for the text.
/// </summary>
internal static class StringLookup
{
    public static string db(int key)
    {
        return key.ToString();
    }
}
