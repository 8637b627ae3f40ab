/*
 * Lists serial port names, either every port the system reports or only those whose Plug and Play
 * entries match a fixed set of driver patterns. The filtered path queries WMI for devices whose
 * caption contains "(COM" and then cuts the port name out of that caption. Any failure is
 * swallowed, and the names gathered up to that point are returned.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using JetBrains.Annotations;

namespace SyvaZo.Services
{
    [PublicAPI]
    public static class COMTools
    {
        /// <summary>
        /// Never throws; the result may be empty or partial. With getAll set, no filtering is done.
        /// </summary>
        public static List<string> GetFTDI_COMs(bool getAll = false)
        {
            List<string> ftdiDevices = new List<string>();
            try
            {
                if (getAll)
                {
                    ftdiDevices.AddRange(SerialPort.GetPortNames().ToList());
                }
                else
                {
                    using (ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                    {
                        using (ManagementObjectCollection objs = searcher.Get())
                        {
                            foreach (ManagementBaseObject obj in objs)
                            {
                                string serialPortCaption = obj.GetPropertyValue("Caption") as string;
                                // Entries without a caption are skipped, because the port name is
                                // taken from it.
                                if (serialPortCaption == null)
                                {
                                    continue;
                                }
                                string V02USBDevice = obj.GetPropertyValue("DeviceID") as string;
                                string description = obj.GetPropertyValue("Description") as string;
                                // A device is kept when its DeviceID starts with the listed prefix
                                // or its Description contains either listed text. A null property
                                // simply fails its own test.
                                if ((V02USBDevice?.StartsWith("FTDIBUS") == true) ||     //"USB VCOM Port (in FT232R USB UART)"      //      V0.2
                                    (description?.Contains("Z-TEK") == true) ||       //"USB Serial Port"     //      V1.0, V1.1
                                    (description?.Contains("Prolific") == true))      //"Prolific USB-to-Serial Comm Port"    //      Desktop simulator
                                {
                                    // Example: the caption "USB Serial Port (COM7)" gives comIdx
                                    // 16 and endIdx 21, so Substring(17, 4) yields "COM7". comIdx
                                    // must be above 0, so a caption that starts with "(COM" is
                                    // skipped.
                                    int comIdx = serialPortCaption.IndexOf("(COM", StringComparison.InvariantCulture);
                                    int endIdx = serialPortCaption.LastIndexOf(')');
                                    if (comIdx > 0 && endIdx > comIdx)
                                    {
                                        ftdiDevices.Add(serialPortCaption.Substring(comIdx + 1, endIdx - comIdx - 1));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return ftdiDevices;
        }

    }
}
