/*
 * Holds one printer's model name, interface and IP address. status is static, so there is one
 * value for all instances. The four-argument constructor overwrites that shared value for every
 * instance, while the three-argument one leaves it unchanged.
 */
namespace ElmeTec
{
    using System;

    public class PrinterModel
    {
        /// <summary>
        /// Shared by all instances and initialised to "Ready..." before any instance is built.
        /// </summary>
        public static string status = "Ready...";
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PrinterModel));
        public string model;
        public string printerInterface;
        public string ipAddress;

        public PrinterModel(string model, string printerInterface, string ipAddress, string statusNew)
        {
            this.model = model;
            this.printerInterface = printerInterface;
            this.ipAddress = ipAddress;
            status = statusNew;
        }

        public PrinterModel(string model, string printerInterface, string ipAddress)
        {
            this.model = model;
            this.printerInterface = printerInterface;
            this.ipAddress = ipAddress;
        }

        public bool isValid()
        {
            try
            {
                // Also checks the shared status, so one construction with an empty or null status
                // makes isValid false for every instance.
                return !string.IsNullOrEmpty(model) && !string.IsNullOrEmpty(printerInterface) && !string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(status);
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
            return false;
        }

    }
}
