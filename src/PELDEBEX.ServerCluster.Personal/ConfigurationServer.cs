/*
 * Opens the encrypted server channel named Configuration on the port from the ConfigurationTcpPort
 * app setting; Stop does nothing.
 */
using System;
using System.Configuration;
using PELDEBEX.ServerCluster.Channel.Encrypted;
using PELDEBEX.Utils.Common;
using System.Reflection;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PELDEBEX.ServerCluster.Personal
{
    public class ConfigurationServer
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public void Start()
        {
            try
            {
                // Convert.ToInt32 turns a missing key (null) into 0 rather than throwing.
                // Non-numeric or out-of-range text throws FormatException or OverflowException,
                // which lands in the catch.
                var configPortValue = Convert.ToInt32(ConfigurationManager.AppSettings["ConfigurationTcpPort"]);
                EncryptedServerChannel.RegisterEncryptedTcpChannel("Configuration", configPortValue);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,"Cannot start configuration server, check [ConfigurationTcpPort] in AppSetting \" + \"of config file( PELDEBEX.ServerCluster.Personal.config).");
                // The same message is logged and thrown, with the original exception kept as
                // inner.
                throw new ApplicationException("Cannot start configuration server, check [ConfigurationTcpPort] in AppSetting \" + \"of config file( PELDEBEX.ServerCluster.Personal.config).",ex);
            }
        }

        public void Stop()
        {
        }
    }
}
