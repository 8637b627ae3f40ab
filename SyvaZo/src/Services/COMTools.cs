/*
 * Lists serial port names for USB serial adapters. With getAll it returns every port name the
 * system reports. Otherwise it queries WMI for plug-and-play devices whose caption contains a COM
 * name, keeps those whose device ID or description matches one of three adapter markers, and cuts
 * the port name out of the caption. Any exception is swallowed, so the result holds whatever was
 * collected up to that point and may be empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO.Ports;
using System;

namespace SyvaZo.Services
{
    public static class COMTools
    {
        public static List<string> GetFTDI_COMs(bool getAll = false)
        {
            List<string> FTDI_COM_Ports = new List<string>();
            try
            {
                if (getAll)
                {
                    FTDI_COM_Ports.AddRange(SerialPort.GetPortNames().ToList());
                }
                else
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                    {

                        using (var ports = searcher.Get())
                        {
                            foreach (var portInfo in ports)
                            {
                                if (portInfo.GetPropertyValue("Caption") is string caption)
                                {
                                    //
                                    //  DeviceID examples: 
                                    //  - "USB\VID_0403&PID_6010&MI_00\7&1E2AD7BB&0&0000" 
                                    //  - "FTDIBUS\VID_0403"
                                    //               |
                                    //               -------> this part, FTDI Bus ID
                                    string deviceID = portInfo.GetPropertyValue("DeviceID") as string;

                                    var description = portInfo.GetPropertyValue("Description") as string;

                                    // A device qualifies by its device ID prefix or by either of
                                    // two description substrings; a null property counts as no
                                    // match.
                                    if (deviceID?.StartsWith("FTDIBUS") == true // FTDI Bus ID
                                        || description?.Contains("Z-TEK") == true  // Z-Tek Bus ID
                                        || description?.Contains("Prolific") == true  // Prolific (USB-RS232) Bus ID
                                        )
                                    {
                                        // For a caption such as "USB Serial Port (COM7)", i1
                                        // points at the opening parenthesis and i2 at the closing
                                        // one, so the substring is COM7. The checks skip captions
                                        // where the marker sits at position 0 or no closing
                                        // parenthesis follows it.
                                        int i1 = caption.IndexOf("(COM", StringComparison.InvariantCulture);
                                        int i2 = caption.LastIndexOf(')');
                                        if (i1 > 0 && i2 > i1)
                                        {
                                            FTDI_COM_Ports.Add(caption.Substring(i1 + 1, i2 - i1 - 1));
                                        }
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

            return FTDI_COM_Ports;
        }
    }
}
