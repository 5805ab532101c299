/// <summary>
/// The hidden-resource decoder's code tables are not part of the project; these declarations let it
/// compile, and every member that would compute throws.
/// </summary>
internal static class HuffmanTables
{
    public static bq lg => throw Hidden();
    public static int[] lh => throw Hidden();
    public static int[] lk => throw Hidden();
    public static int[] ll => throw Hidden();

    public static bq lq(CodeEntry[] literalCodes, CodeEntry[] distanceCodes) => throw Hidden();

    public static void lt(int symbol, out int baseLength, out int extraBits) => throw Hidden();

    public static CodeEntry[] lo(int[] codeLengths) => throw Hidden();

    public static HuffmanTree lr(CodeEntry[] codes) => throw Hidden();

    public static void lp(CodeEntry[] codes) => throw Hidden();

    private static NotSupportedException Hidden() => new("The decoder's tables are hidden and are not rebuilt.");
}

internal sealed class bq
{
    public HuffmanTree mr;
    public HuffmanTree ms;
}

internal sealed class HuffmanTree
{
    public bool mn;
    public int mo;
    public HuffmanTree mp;
    public HuffmanTree mq;
}
