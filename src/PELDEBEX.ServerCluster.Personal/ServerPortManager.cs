/*
 * Checks the ports configured for several services against the ports already in use on the machine
 * and moves any clash to a free port. It then saves each reassigned value back to the place it
 * came from. A single Config call handles, in order, the application server HTTP port, the
 * application server TCP port, the audio-visual server TCP port and the VdaTcpPort app setting.
 * Ports chosen earlier in the run are collected in one list that later checks consult, so no two
 * services are handed the same port.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Context;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal
{
    public class ServerPortManager
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IConfigurationManager _cfm;
        private readonly IPortUtilities _portUtilities;

        public ServerPortManager(IConfigurationManager cfm, IPortUtilities portUtilities)
        {
            _cfm = cfm;
            _portUtilities = portUtilities;
        }

        public void Config()
        {
            var changed = false;
            var httpPort = _cfm.ApplicationServerDB.Config.HttpPort;
            var tcpPort = _cfm.ApplicationServerDB.Config.TcpPort;

            // Taken once, so all four checks compare against the same view of the machine's ports.
            var portList = _portUtilities.GetUsedPorts();
            // Ports already assigned in this run; each chosen port is added after its check,
            // whether it moved or not.
            var portSet = new List<int>();

            if (portList.Contains(httpPort) || portSet.Contains(httpPort))
            {
                // Passes both the machine's used ports and this run's claimed ports when asking
                // for a replacement.
                httpPort = _portUtilities.GetAvailableTcpPort(portList, portSet);
                _cfm.ApplicationServerDB.Config.HttpPort = httpPort;
                changed = true;
            }

            portSet.Add(httpPort);

            if (portList.Contains(tcpPort) || portSet.Contains(tcpPort))
            {
                tcpPort = _portUtilities.GetAvailableTcpPort(portList, portSet);
                _cfm.ApplicationServerDB.Config.TcpPort = tcpPort;
                changed = true;
            }

            portSet.Add(tcpPort);

            if (changed)
            {
                // Both ports are logged whenever either one moved, so one of the two messages may
                // repeat an unchanged value.
                _cfm.ApplicationServerDB.SaveConfig();
                
                Logger.LogInformation("Change \"TcpPort\" to {0} in ApplicationServerDB", tcpPort);
                Logger.LogInformation("Change \"HttpPort\" to {0} in ApplicationServerDB", httpPort);
            }

            // Written on every call, not just on change, so the bridge file always carries the
            // current TCP and HTTP ports.
            File.WriteAllText(@"DotNetBridge2Server.dll.config", $"{{ \"Port\": {tcpPort}{Environment.NewLine},\"PubPort\" : {httpPort} }}");

            changed = false;
            tcpPort = _cfm.AudioVisualServerDB.Config.TcpPort;

            if (portList.Contains(tcpPort) || portSet.Contains(tcpPort))
            {
                tcpPort = _portUtilities.GetAvailableTcpPort(portList, portSet);
                _cfm.AudioVisualServerDB.Config.TcpPort = tcpPort;
                changed = true;
            }

            portSet.Add(tcpPort);

            if (changed)
            {
                _cfm.AudioVisualServerDB.SaveConfig();
            }

            changed = false;
            // A missing key reads as null, and Convert.ToInt32 turns null into 0, which is then
            // checked like any other port.
            tcpPort = Convert.ToInt32(ConfigurationManager.AppSettings["VdaTcpPort"]);

            if (portList.Contains(tcpPort) || portSet.Contains(tcpPort))
            {
                tcpPort = _portUtilities.GetAvailableTcpPort(portList, portSet);
                changed = true;
            }

            portSet.Add(tcpPort);

            if (changed)
            {
                // The new value is saved to the executable's config file, and the section is
                // refreshed so later AppSettings reads in this process see it.
                var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                configuration.AppSettings.Settings["VdaTcpPort"].Value = tcpPort.ToString();
                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                if (File.Exists(OutBoundXmlConfig.FileName))
                {
                    string text = File.ReadAllText(OutBoundXmlConfig.FileName);
                    // The lookbehind and lookahead keep the tags and replace only the digits. For
                    // example, with tcpPort 6001, "<vda:TcpPort>5000</vda:TcpPort>" becomes
                    // "<vda:TcpPort>6001</vda:TcpPort>", and every such element in the file is
                    // rewritten.
                    text = Regex.Replace(text, "((?<=<vda:TcpPort>)(\\d+)(?=</vda:TcpPort>))", $"{tcpPort}");
                    File.WriteAllText(OutBoundXmlConfig.FileName, text);
                }
            }
        }
    }
}
