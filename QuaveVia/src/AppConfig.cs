using System;
using System.IO;
using QuaveVia;

/// <summary>
/// The service's settings while it runs: the printer settings, the stored service details with the
/// key data from the key server, and the files the service writes in its storage folder.
/// </summary>
internal static class AppConfig
{
    public static PrinterModelUI printerModelUI;

    /// <summary>
    /// The second part of the key server's reply; the device report carries it.
    /// </summary>
    public static string keyServerValue = string.Empty;

    public static string addressFilePath = Path.Combine(Path.GetTempPath(), "QuaveVia", "printer-address.txt");

    public static string profileFilePath = Path.Combine(Path.GetTempPath(), "QuaveVia", "printer-profile.xml");

    private static ServiceDetails serviceDetails;

    /// <summary>
    /// Null until service details are saved.
    /// </summary>
    public static ServiceDetails GetServiceConfig()
    {
        return serviceDetails;
    }

    public static void SaveServiceDetails(string accountId, string password, string serviceKey, string key, string serviceKeyGenerated, string serviceData)
    {
        serviceDetails = new ServiceDetails { accountId = accountId, password = password, serviceKey = serviceKey, key = key, serviceKeyGenerated = serviceKeyGenerated, serviceData = serviceData };
    }

    /// <summary>
    /// Keeps the service data in the details and rewrites it in the stored copy.
    /// </summary>
    public static void SaveServiceData(string data)
    {
        serviceDetails.serviceData = data;
        LogHelper.UpdateRecNumber(data);
    }

    public static string GetPrinterData()
    {
        return serviceDetails.serviceData;
    }

    /// <summary>
    /// Takes the key server's three-part reply: the key, the value the report carries, and the
    /// service data. The key and the service data are stored.
    /// </summary>
    public static void decryptKeyData(string data)
    {
        string[] parts = data.Split(':');
        serviceDetails.key = parts[0];
        LogHelper.SaveRecNumber(parts[0]);
        keyServerValue = parts[1];
        SaveServiceData(parts[2]);
    }

    /// <summary>
    /// The gateway password as stored when plain is true, else encrypted with the machine key.
    /// </summary>
    public static string GetPassword(bool plain)
    {
        return plain ? serviceDetails.password : HostUtilities.EncryptText(serviceDetails.password, false);
    }

    /// <summary>
    /// The configured printer model, or null when no printer is configured.
    /// </summary>
    public static string GetPrinterModel()
    {
        return printerModelUI == null ? null : printerModelUI.model;
    }

    /// <summary>
    /// The reset message: forgets the printer settings, the service details and the key data, in
    /// memory and in storage.
    /// </summary>
    public static void Reset()
    {
        printerModelUI = null;
        serviceDetails = null;
        keyServerValue = string.Empty;
        LogHelper.Reset();
    }
}

/// <summary>
/// The stored service details, in the order SaveServiceDetails takes them: account id, gateway
/// password, the service key that names the key server's address, the key the server gave, the
/// generated key sent as the session token, and the service data.
/// </summary>
internal sealed class ServiceDetails
{
    public string accountId;
    public string password;
    public string serviceKey;
    public string key;
    public string serviceKeyGenerated;
    public string serviceData;
}
