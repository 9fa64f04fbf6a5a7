/// <summary>
/// The lookup where the app hides its strings. It holds no text and decodes nothing: each id gives
/// a placeholder made from the id alone, the same for the same id, so that a value written and read
/// under one id still meets. Whatever needs the real text fails at that point and is logged.
/// </summary>
internal static class ResourceStrings
{
	public static string br(int id)
	{
		return "s" + (uint)id;
	}
}
