/// <summary>
/// Constants that the code keeps hidden from a reader; they are not decoded here.
/// </summary>
internal static class ConstantTable
{
    public static int GetInt(int id)
    {
        throw new NotSupportedException($"Constant {id} is hidden and is not decoded.");
    }
}
