/// <summary>
/// The hidden-resource decoder's code tables are not part of the project; these declarations let it
/// compile, and every member that would compute throws.
/// </summary>
internal static class HuffmanTables
{
    public static HuffmanCodes FixedCodes => throw Hidden();
    public static int[] CodeLengthOrder => throw Hidden();
    public static int[] DistanceBases => throw Hidden();
    public static int[] DistanceExtraBits => throw Hidden();

    public static HuffmanCodes BuildCodes(CodeEntry[] literalCodes, CodeEntry[] distanceCodes) => throw Hidden();

    public static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw Hidden();

    public static CodeEntry[] CodesFromLengths(int[] codeLengths) => throw Hidden();

    public static HuffmanTree BuildTree(CodeEntry[] codes) => throw Hidden();

    public static void AssignCodes(CodeEntry[] codes) => throw Hidden();

    private static NotSupportedException Hidden() => new("The decoder's tables are hidden and are not rebuilt.");
}

internal sealed class HuffmanCodes
{
    public HuffmanTree LiteralTree;
    public HuffmanTree DistanceTree;
}

internal sealed class HuffmanTree
{
    public bool IsLeaf;
    public int Symbol;
    public HuffmanTree Zero;
    public HuffmanTree One;
}
