using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Where the service runs from, the system tool its start-up runs and the files its start-up check
/// covers.
/// </summary>
internal static class Global
{
    public static string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    public static string exePath64 = Environment.GetFolderPath(Environment.SpecialFolder.System);

    public static string exePath32 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

    public static string[] requiredFiles = new string[] { Path.GetFileName(Assembly.GetExecutingAssembly().Location) };
}
