/// <summary>
/// Per-symbol entry; ReadDynamicCodes sets only length, leaving symbol at zero.
/// </summary>
internal struct CodeEntry
{
    public int symbol;
    public int length;
}
