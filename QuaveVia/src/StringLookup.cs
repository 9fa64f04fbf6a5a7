/// <summary>
/// The lookup where the service hides its strings, under two names. It holds no text and decodes
/// nothing: each id gives a placeholder made from the id alone, the same for the same id, so that a
/// value written and read under one id still meets. Whatever needs the real text fails at that
/// point and is logged.
/// </summary>
internal static class StringLookup
{
    public static string Get(int id)
    {
        return "s" + (uint)id;
    }

    public static string cb(int id)
    {
        return Get(id);
    }
}
