using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reads the service's log lines, which it encrypts with its product key ("QuaveVia").
/// </summary>
internal static class ServiceLog
{
    private static readonly MemoryAppender memory = new MemoryAppender();

    static ServiceLog()
    {
        BasicConfigurator.Configure(memory);
    }

    /// <summary>
    /// Starts a fresh capture of what this process logs.
    /// </summary>
    public static void Clear()
    {
        memory.Clear();
    }

    public static string Captured()
    {
        return string.Join("\n", memory.GetEvents().Select(e => Decrypt(e.RenderedMessage)));
    }

    public static string Decrypt(string message)
    {
        try
        {
            byte[] key = Encoding.ASCII.GetBytes("QuaveVia");
            byte[] data = Convert.FromBase64String(message);
            return Encoding.ASCII.GetString(new DESCryptoServiceProvider().CreateDecryptor(key, key).TransformFinalBlock(data, 0, data.Length));
        }
        catch (Exception)
        {
            return message;
        }
    }

    /// <summary>
    /// Waits up to 30 seconds for a log file line that contains text; returns the file decrypted.
    /// </summary>
    public static string WaitForFile(string path, string text)
    {
        string log = string.Empty;
        for (int i = 0; i < 300 && !log.Contains(text); i++)
        {
            System.Threading.Thread.Sleep(100);
            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    log = string.Join("\n", reader.ReadToEnd().Split('\n').Select(l => Decrypt(l.Split(new[] { " - " }, StringSplitOptions.None).Last().Trim())));
                }
            }
        }
        return log;
    }
}
