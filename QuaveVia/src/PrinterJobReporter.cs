/*
 * Builds a JSON request body that reports one printer record, and offers small key helpers used
 * around it. BuildRequestBody nests a payload under the request, filling it with record fields,
 * configuration values, host network identifiers, a UTC timestamp, the counters that are present
 * and three fixed actions. CreateEntry and CreateAction shape the individual array elements.
 * LookupValue and NormalizeKey log any exception and return null instead of throwing.
 */
using System;
using QuaveVia;
using log4net;
using Newtonsoft.Json.Linq;

internal sealed class PrinterJobReporter
{
	public static bool IsEnabled = false;
	private static readonly ILog log = LogManager.GetLogger(typeof(PrinterJobReporter));

	/// <summary>
	/// Reads the serial number of the device stored under the key. A null entry yields null through
	/// the null-conditional, and any exception from the lookup is logged and also yields null.
	/// </summary>
	public static string LookupValue(string key)
	{
		try
		{
			return MqttClientManager.Devices[key]?.SerialNumber;
		}
		catch (Exception ex)
		{
			HostUtilities.LogError(log, ex);
		}
		return null;
	}

	/// <summary>
	/// Returns the serialized request, or null when the record is null or when any step throws,
	/// because the outer catch logs the error and falls through.
	/// </summary>
	public static string BuildRequestBody(RecordState record)
	{
		try
		{
			// Declared dynamic so that Add resolves at runtime; the typed JObjects below work the
			// same way.
			dynamic request = new JObject();
			request.Add(StringLookup.cb(-1183649163), StringLookup.cb(-1183647284));
			// With a null record nothing is returned inside the try, so the method ends at the
			// final return null.
			if (record != null)
			{
				dynamic payload = new JObject();
				payload.Add(StringLookup.cb(-1183649261), record.SerialNumber);
				payload.Add(StringLookup.cb(-1183649243), AppConfig.GetServiceConfig().accountId);
				payload.Add(StringLookup.cb(-1183648178), StringLookup.cb(-1183647268));
				if (!string.IsNullOrEmpty(AppConfig.GetPrinterModel()))
				{
					payload.Add(StringLookup.cb(-1183647234), AppConfig.GetPrinterModel());
				}
				// The default source is a fixed prefix plus the serial; a non-empty configured value
				// replaces it entirely rather than being combined with it.
				string sourceValue = StringLookup.cb(-1183647346) + record.SerialNumber;
				if (!string.IsNullOrEmpty(AppConfig.GetServiceConfig().serviceKeyGenerated))
				{
					sourceValue = AppConfig.GetServiceConfig().serviceKeyGenerated;
				}
				payload.Add(StringLookup.cb(-1183647333), sourceValue);
				payload.Add(StringLookup.cb(-1183647314), AppConfig.keyServerValue);
				// Text02 and Text03 are joined by a looked-up separator, the same one NormalizeKey
				// strips out.
				payload.Add(StringLookup.cb(-1183647857), record.Text02 + StringLookup.cb(-1183649682) + record.Text03);

				// These two tags set the type field of each entry: textType for string values and
				// counterType for the numeric counters.
				string textType = StringLookup.cb(-1183647130);
				string counterType = StringLookup.cb(-1183647031);

				dynamic metrics = new JArray();
				metrics.Add(CreateEntry(StringLookup.cb(-1183646204), textType, Environment.GetEnvironmentVariable(StringLookup.cb(-1183646161))));
				metrics.Add(CreateEntry(StringLookup.cb(-1183647217), textType, HostUtilities.GetSerialNumber()));
				metrics.Add(CreateEntry(StringLookup.cb(-1183647212), textType, HostUtilities.GetMacAddress()));
				metrics.Add(CreateEntry(StringLookup.cb(-1183646150), textType, HostUtilities.GetIpv4Address()));
				metrics.Add(CreateEntry(StringLookup.cb(-1183646006), textType, HostUtilities.GetIpv6Address()));

				// The UTC time is formatted with a looked-up pattern, and every '-' is then turned
				// into '/'.
				JObject timestamp = CreateEntry(StringLookup.cb(-1183649103), textType, DateTime.UtcNow.ToString(StringLookup.cb(-1183648934)).Replace('-', '/'));
				// This second property gets its own key, so it cannot clash with the four keys
				// CreateEntry already set; JObject.Add throws on a duplicate name.
				timestamp.Add(StringLookup.cb(-1183647170), StringLookup.cb(-1183649103));
				metrics.Add(timestamp);

				// The printer address is reported only for two interface kinds, compared in lower
				// case. A null printerInterface throws here, and the whole body then comes back as
				// null.
				if (AppConfig.printerModelUI.printerInterface.ToLower().Equals(StringLookup.cb(-1183645990)) || AppConfig.printerModelUI.printerInterface.ToLower().Equals(StringLookup.cb(-1183646000)))
				{
					JObject printer = CreateEntry(StringLookup.cb(-1183645980), textType, AppConfig.printerModelUI.ipAddress);
					printer.Add(StringLookup.cb(-1183647170), StringLookup.cb(-1183645980));
					metrics.Add(printer);
				}

				// A value of -1 marks a counter as absent, and each of the 23 counters is checked
				// on its own. For example, Counter01 = 0 is added, while Counter01 = -1 is left
				// out.
				if (record.Counter01 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648926), counterType, record.Counter01));
				if (record.Counter02 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183649016), counterType, record.Counter02));
				if (record.Counter03 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648984), counterType, record.Counter03));
				if (record.Counter04 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648820), counterType, record.Counter04));
				if (record.Counter05 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648813), counterType, record.Counter05));
				if (record.Counter06 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648774), counterType, record.Counter06));
				if (record.Counter07 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648876), counterType, record.Counter07));
				if (record.Counter08 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183648843), counterType, record.Counter08));
				if (record.Counter09 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646638), counterType, record.Counter09));
				if (record.Counter10 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646598), counterType, record.Counter10));
				if (record.Counter11 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646716), counterType, record.Counter11));
				if (record.Counter12 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646679), counterType, record.Counter12));
				if (record.Counter13 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646513), counterType, record.Counter13));
				if (record.Counter14 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646511), counterType, record.Counter14));
				if (record.Counter15 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646582), counterType, record.Counter15));
				if (record.Counter16 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646556), counterType, record.Counter16));
				if (record.Counter17 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646395), counterType, record.Counter17));
				if (record.Counter18 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646361), counterType, record.Counter18));
				if (record.Counter19 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646458), counterType, record.Counter19));
				if (record.Counter20 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646427), counterType, record.Counter20));
				if (record.Counter21 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646265), counterType, record.Counter21));
				if (record.Counter22 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646230), counterType, record.Counter22));
				if (record.Counter23 != -1)
					metrics.Add(CreateEntry(StringLookup.cb(-1183646322), counterType, record.Counter23));

				// These text fields are added whether or not they are empty.
				metrics.Add(CreateEntry(StringLookup.cb(-1183646314), textType, record.Text01));
				metrics.Add(CreateEntry(StringLookup.cb(-1183646276), textType, record.Text05));
				metrics.Add(CreateEntry(StringLookup.cb(-1183646137), textType, record.Text06));
				metrics.Add(CreateEntry(StringLookup.cb(-1183646098), textType, record.Text07));
				metrics.Add(CreateEntry(StringLookup.cb(-1183646092), textType, record.Text08));

				// Three actions are added in a fixed order; none of them depends on the record.
				JArray actions = new JArray();
				actions.Add(CreateAction(StringLookup.cb(-1183645778), StringLookup.cb(-1183645778), StringLookup.cb(-1183645770), StringLookup.cb(-1183647130)));
				actions.Add(CreateAction(StringLookup.cb(-1183647667), StringLookup.cb(-1183647667), StringLookup.cb(-1183647000), StringLookup.cb(-1183646983)));
				actions.Add(CreateAction(StringLookup.cb(-1183647092), StringLookup.cb(-1183647657), StringLookup.cb(-1183647618), StringLookup.cb(-1183647081)));

				payload.Add(StringLookup.cb(-1183646050), metrics);
				payload.Add(StringLookup.cb(-1183647062), actions);
				// The payload is attached last, after its metrics and actions arrays are complete.
				request.Add(StringLookup.cb(-1183649230), payload);
				return request.ToString();
			}
		}
		catch (Exception ex)
		{
			HostUtilities.LogError(log, ex);
		}
		return null;
	}

	/// <summary>
	/// Creates a metric element with four properties: the name, a constant looked-up value, the
	/// type tag and the value.
	/// </summary>
	private static JObject CreateEntry(string name, string type, JToken value)
	{
		JObject entry = new JObject();
		entry.Add(StringLookup.cb(-1183647303), name);
		entry.Add(StringLookup.cb(-1183647155), StringLookup.cb(-1183647140));
		entry.Add(StringLookup.cb(-1183647149), type);
		entry.Add(StringLookup.cb(-1183647109), value);
		return entry;
	}

	/// <summary>
	/// Wraps one item holding the value and its type in a one-element array, then attaches that
	/// array to an object that also holds the name and title.
	/// </summary>
	private static JObject CreateAction(string name, string title, string itemValue, string itemType)
	{
		JObject item = new JObject();
		item.Add(StringLookup.cb(-1183647333), itemValue);
		item.Add(StringLookup.cb(-1183647149), itemType);
		JArray items = new JArray();
		items.Add(item);
		JObject action = new JObject();
		action.Add(StringLookup.cb(-1183647303), name);
		action.Add(StringLookup.cb(-1183647014), title);
		action.Add(StringLookup.cb(-1183645795), items);
		return action;
	}

	/// <summary>
	/// Lowers the case, trims, then removes every occurrence of two looked-up substrings. A blank
	/// key, or any exception, gives null.
	/// </summary>
	public static string NormalizeKey(string key)
	{
		try
		{
			if (!HostUtilities.IsBlank(key))
			{
				return key.ToLower().Trim().Replace(StringLookup.cb(-1183647044), string.Empty).Replace(StringLookup.cb(-1183649682), string.Empty);
			}
		}
		catch (Exception ex)
		{
			HostUtilities.LogError(log, ex);
		}
		return null;
	}

	/// <summary>
	/// Joins the device serial and the account id with a looked-up separator. If LookupValue
	/// returns null, concatenation treats it as empty, so the result starts with the separator.
	/// </summary>
	public static string FormatEntryPath(string key)
	{
		return LookupValue(key) + StringLookup.cb(-1183646901) + AppConfig.GetServiceConfig().accountId;
	}
}
