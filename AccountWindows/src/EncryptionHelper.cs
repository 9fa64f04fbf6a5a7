using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using log4net;

internal sealed class EncryptionHelper
{
	[Serializable]
	private sealed class ServiceStopper
	{
		public static ThreadStart StopHandler;

		public static readonly ServiceStopper Instance = new ServiceStopper();

		internal void StopService()
		{
			try
			{
				TimeSpan timeout = TimeSpan.FromMilliseconds(10000.0);
				using ServiceController serviceController = new ServiceController(ResourceStrings.br(2083735922));
				serviceController.Stop();
				serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
			}
			catch (Exception exc)
			{
				LogError(Logger, exc);
			}
		}
	}

	public static string NativeSystemPath = Path.GetPathRoot(Environment.SystemDirectory) + ResourceStrings.br(2083733562);

	public static string System32Path = Path.GetPathRoot(Environment.SystemDirectory) + ResourceStrings.br(2083734015);

	public static string AppDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

	public static string[] RequiredFileNames = new string[3]
	{
		ResourceStrings.br(2083733888),
		ResourceStrings.br(2083733934),
		ResourceStrings.br(2083733850)
	};

	private static readonly ILog Logger = LogManager.GetLogger(typeof(EncryptionHelper));

	public static string Encrypt(string origin, bool useProductKey)
	{
		try
		{
			byte[] bytes = Encoding.UTF8.GetBytes(origin);
			// The product key alone is used for log lines, so logging never reads the hardware key.
			byte[] rgbKey = Encoding.ASCII.GetBytes(useProductKey ? GetProductKey() : GetMachineKey());
			byte[] rgbIV = Encoding.ASCII.GetBytes(useProductKey ? GetProductKey() : GetHardwareKey());
			ICryptoTransform transform = new DESCryptoServiceProvider().CreateEncryptor(rgbKey, rgbIV);
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			cryptoStream.Write(bytes, 0, bytes.Length);
			cryptoStream.FlushFinalBlock();
			byte[] array = new byte[memoryStream.Length];
			memoryStream.Position = 0L;
			memoryStream.Read(array, 0, array.Length);
			return Convert.ToBase64String(array);
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return null;
	}

	public static string Decrypt(string text)
	{
		try
		{
			byte[] array = Convert.FromBase64String(TrimTrailingNulls(text));
			byte[] rgbKey = Encoding.ASCII.GetBytes(GetMachineKey());
			byte[] rgbIV = Encoding.ASCII.GetBytes(GetHardwareKey());
			ICryptoTransform transform = new DESCryptoServiceProvider().CreateDecryptor(rgbKey, rgbIV);
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			cryptoStream.Write(array, 0, array.Length);
			cryptoStream.FlushFinalBlock();
			byte[] array2 = new byte[memoryStream.Length];
			memoryStream.Position = 0L;
			memoryStream.Read(array2, 0, array2.Length);
			return Encoding.UTF8.GetString(array2);
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return null;
	}

	private static string GetMachineKey()
	{
		string text = null;
		try
		{
			text = Environment.MachineName;
			while (text.Length < 8)
			{
				text += text;
			}
			return text.Substring(0, 8);
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return null;
	}

	public static string GetHardwareKey()
	{
		string text = null;
		try
		{
			text = GetHardwareSerial();
			// An empty serial is not doubled: Substring then throws and null is returned.
			while (text.Length > 0 && text.Length < 8)
			{
				text += text;
			}
			return text.Substring(0, 8);
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return null;
	}

	public static string GetHardwareSerial()
	{
		string text = string.Empty;
		try
		{
			ManagementClass managementClass = new ManagementClass(ResourceStrings.br(2083733832));
			ManagementObjectCollection instances = managementClass.GetInstances();
			bool flag = false;
			using (ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = instances.GetEnumerator())
			{
				while (managementObjectEnumerator.MoveNext())
				{
					foreach (PropertyData property in ((ManagementObject)managementObjectEnumerator.Current).Properties)
					{
						if (property.Name.Equals(ResourceStrings.br(2083733874)))
						{
							string text2 = property.Value.ToString();
							if (!string.IsNullOrWhiteSpace(text2) && !text2.Equals(ResourceStrings.br(2083733857)))
							{
								text = text2;
							}
							flag = true;
							break;
						}
					}
					if (flag)
					{
						break;
					}
				}
			}
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return text;
	}

	private static string TrimTrailingNulls(string value)
	{
		int num;
		string result = value;
		try
		{
			for (num = value.Length - 1; value[num] == '\0'; num--)
			{
				result = value.Remove(num);
			}
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return result;
	}

	public static string GetProductKey()
	{
		try
		{
			IEnumerable<AssemblyProductAttribute> customAttributes = typeof(EncryptionHelper).Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute)).OfType<AssemblyProductAttribute>();
			string text = null;
			using (IEnumerator<AssemblyProductAttribute> enumerator = customAttributes.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					AssemblyProductAttribute current = enumerator.Current;
					text = current.Product;
				}
			}
			string text2;
			for (text2 = text; text2.Length < 8; text2 += text2)
			{
			}
			return text2.Substring(0, 8);
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return null;
	}

	public static void LogInfo(ILog logger, string message)
	{
		logger.Info(Encrypt(message, useProductKey: true));
	}

	public static void LogError(ILog logger, Exception e)
	{
		logger.Error(Encrypt(e.ToString(), useProductKey: true));
	}

	public static string RunProcess(string arg, string path)
	{
		string fileName = null;
		try
		{
			if (Environment.Is64BitOperatingSystem)
			{
				fileName = NativeSystemPath;
			}
			else
			{
				fileName = System32Path;
			}
			using Process process = new Process
			{
				StartInfo = new ProcessStartInfo(fileName, arg)
				{
					WorkingDirectory = path,
					RedirectStandardOutput = true,
					CreateNoWindow = true,
					Verb = ResourceStrings.br(2083733785),
					UseShellExecute = false
				}
			};
			process.Start();
			return process.StandardOutput.ReadToEnd();
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return string.Empty;
	}

	public static bool CheckRequiredFiles()
	{
		try
		{
			bool result = true;
			string[] array = RequiredFileNames;
			for (int i = 0; i < array.Length; i++)
			{
				string text = array[i];
				if (!File.Exists(string.Format(ResourceStrings.br(2083733773) + text, AppDirectory)))
				{
					continue;
				}
				string arg = ResourceStrings.br(2083733760) + text;
				string path = AppDirectory;
				if (!RunProcess(arg, path).Contains(ResourceStrings.br(2083735252)))
				{
					result = false;
				}
			}
			return result;
		}
		catch (Exception exc)
		{
			LogError(Logger, exc);
		}
		return false;
	}

	public static void StartStopServiceThread()
	{
		new Thread(ServiceStopper.StopHandler ?? (ServiceStopper.StopHandler = ServiceStopper.Instance.StopService)).Start();
	}
}
