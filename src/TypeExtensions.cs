namespace Melnoren;

internal static class TypeExtensions
{
    /// <summary>
    /// True when the type or one of its base types is <paramref name="baseType"/>, or a constructed
    /// form of it when <paramref name="baseType"/> is an open generic such as <c>typeof(List&lt;&gt;)</c>.
    /// </summary>
    internal static bool IsBasedOn(this Type type, Type baseType)
    {
        for (Type? current = type; current != null; current = current.BaseType)
        {
            if (current == baseType || (current.IsGenericType && current.GetGenericTypeDefinition() == baseType))
            {
                return true;
            }
        }

        return false;
    }
}
