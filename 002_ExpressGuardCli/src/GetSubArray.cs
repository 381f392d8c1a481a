namespace System.Runtime.CompilerServices;

/// <summary>net48 lacks the helper the compiler calls for a range over an array (<c>args[1..]</c>).</summary>
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
