/*
 * Holds the connect-time steps that query the controller through CommAPI.SendReceive and map each
 * reply onto a ConnectResult. ReadIdentityAndAbout waits for the asynchronous identity load and
 * then uses a cache folder per product type and firmware version. The messages list is loaded from
 * that folder, or read from the controller first if it is missing, and the FwInfo reply is checked
 * against a cached copy. The static members probe a local TCP port for the comm server and, if
 * nothing answers, launch it and wait until the port accepts connections.
 */
using System;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Threading;
using SyvaZo.Services;
using SyvaZo.Shared;
using Environment = System.Environment;
using Microsoft.Win32;

namespace SyvaZo.InternalServices
{
	internal class ConnectHelper
	{
		private const string FwInfoFile = "FwInfo.ver";

		/// <summary>
		/// An error reply is checked before boot mode, and both are checked before the integer
		/// parse; type stays -1 on any failure.
		/// </summary>
		internal ConnectResult ReadControllerType(CommAPI api, out int type)
		{
			type = -1;
			var response = api.SendReceive(new AACommMessage("AIdentity[1]", MessageType.Regular, GetTimeout(api)));
			if (response.IsError)
			{
				return ConnectResult.FailControllerType;
			}

			if (response.IsBoot)
			{
				return ConnectResult.FailControllerInBootMode;
			}

			if (!int.TryParse(response.MsgReceived, out type))
			{
				return ConnectResult.FailControllerType;
			}

			return ConnectResult.Success;
		}

		/// <summary>
		/// Unlike the controller type, an error reply here counts as Success with type -1, and so
		/// does a non-integer reply.
		/// </summary>
		internal ConnectResult ReadCableType(CommAPI api, out int type)
		{
			type = -1;
			var response = api.SendReceive(new AACommMessage("AIdentity[22]", MessageType.Regular, GetTimeout(api)));
			if (response.IsError)
			{
				return ConnectResult.Success;
			}

			if (response.IsBoot)
			{
				return ConnectResult.FailControllerInBootMode;
			}

			if (!int.TryParse(response.MsgReceived, out type))
			{
				type = -1;
			}

			return ConnectResult.Success;
		}

		/// <summary>
		/// Sends two empty messages, the first with a 1000 ms timeout, and fails as soon as either
		/// reply starts with ERR Sync.
		/// </summary>
		internal bool ClearRS232Buffer(CommAPI api)
		{
			var resp1 = api.SendReceive(new AACommMessage("", MessageType.Regular, 1000));
			if (resp1.MsgReceived.StartsWith("ERR Sync: "))
			{
				return false;
			}

			var resp2 = api.SendReceive(new AACommMessage("", MessageType.Regular, GetTimeout(api)));
			return !resp2.MsgReceived.StartsWith("ERR Sync: ");
		}

		/// <summary>
		/// Queries indexes 1 through MACAddress.Length. A sync error fails the step. Any other
		/// error zeroes every entry and still returns Success.
		/// </summary>
		internal ConnectResult ReadMAC_Address(CommAPI api)
		{
			var macAdrs = api.IdentityContainer.MACAddress;
			for (int i = 0; i < macAdrs.Length; i++)
			{
				var response = api.SendReceive(new AACommMessage($"AEthernetMAC[{i + 1}]"));
				if (response.IsError)
				{
					if (response.MsgReceived.StartsWith("ERR Sync: "))
					{
						return ConnectResult.FailMacAddress;
					}

					for (int j = 0; j < macAdrs.Length; j++)
					{
						macAdrs[j] = 0;
					}

					return ConnectResult.Success;
				}

				// A non-numeric reply stores 0 here, because int.TryParse sets its out value to 0
				// on failure.
				int.TryParse(response.MsgReceived, out macAdrs[i]);
			}

			return ConnectResult.Success;
		}

		internal ConnectResult ReadIdentityAndAbout(CommAPI api, bool forceAboutData)
		{
			AutoResetEvent newIdentity = new AutoResetEvent(false);
			void AfterIdentity()
			{
				newIdentity.Set();
			}

			api.IdentityContainer.GetIdentity(api, AfterIdentity);
			// The identity callback has 20000 ms to signal before the step fails.
			if (!newIdentity.WaitOne(20000))
			{
				return ConnectResult.FailIdentity;
			}

			string aboutFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/PCSuite/ApplicationData/" +
			                     $"{api.IdentityContainer.ProductType}/{api.IdentityContainer.FirmwareVersionStr}/";
			string expectedMessagesFile = aboutFolder + "ControllerMessagesList.xml";
			string expectedFwInfoFile = aboutFolder + FwInfoFile;

			// Forcing deletes both cached files first, so the about data is read again from the
			// controller; an exception while deleting gives FailIOOperation.
			if (forceAboutData)
			{
				try
				{
					if (File.Exists(expectedMessagesFile))
					{
						File.Delete(expectedMessagesFile);
					}

					if (File.Exists(expectedFwInfoFile))
					{
						File.Delete(expectedFwInfoFile);
					}
				}
				catch (Exception)
				{
					return ConnectResult.FailIOOperation;
				}
			}

			// aboutExists is true only on this cached path, and it stops HandleFwInfo from writing
			// a new FwInfo file.
			if (File.Exists(expectedMessagesFile))
			{
				return InitFromFileAndCheck(api, expectedMessagesFile, expectedFwInfoFile, true);
			}

			var aboutRes = new AboutReader().ReadAboutData(api);
			if (aboutRes != ConnectResult.Success)
			{
				return aboutRes;
			}

			return InitFromFileAndCheck(api, expectedMessagesFile, expectedFwInfoFile, false);
		}

		/// <summary>
		/// Runs a WMI query over all PnP entities and returns true at the first one whose
		/// Description contains the fixed text.
		/// </summary>
		internal static bool IsKvaserLeafConnected()
		{
			bool isConnected = false;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
			{
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementBaseObject device in collection)
					{
						if ((device.GetPropertyValue("Description") as string)?.Contains("Kvaser Leaf") == true)
						{
							isConnected = true;
							break;
						}
					}
				}
			}

			return isConnected;
		}

		/// <summary>
		/// Waits up to timeoutMs for the connect, then reports socket.Connected. Any exception
		/// counts as not running.
		/// </summary>
		internal static bool IsCommServerRunning(int timeoutMs = 100)
		{
			try
			{
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					socket.BeginConnect(CommCommons.SocketIP, CommCommons.GetOS_SpecificSocketPort(), null, null).AsyncWaitHandle.WaitOne(timeoutMs, true);
					return socket.Connected;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns an empty string when the server is already running or has started, and otherwise
		/// returns an error text instead of throwing. Outside Windows a path must be given. On
		/// Windows the current directory is tried first, then the registry install path.
		/// </summary>
		internal static string StartAACommServer(string aaCommServerFile)
		{
			if (IsCommServerRunning(100))
			{
				return "";
			}

			try
			{
				if (Environment.OSVersion.Platform != PlatformID.Win32NT && string.IsNullOrEmpty(aaCommServerFile))
				{
					throw new Exception("Auto-locating AACommServer is not supported for .NET Core target framework. Please specify the full file path manually at CommAPI.StartAACommServer() function");
				}

				if (!string.IsNullOrEmpty(aaCommServerFile))
				{
					return RunProcess(aaCommServerFile);
				}

				aaCommServerFile = Directory.GetCurrentDirectory() + "/AACommServer.exe";
				if (!File.Exists(aaCommServerFile))
				{
					aaCommServerFile = LocateAACommServer("AACommServer.exe");
				}

				return RunProcess(aaCommServerFile);
			}
			catch (Exception e)
			{
				return $"Failed running AACommServer ('{aaCommServerFile}'): {e.Message}";
			}
		}

		private static string LocateAACommServer(string aacsName)
		{
			// Throws when the registry key or the executable is missing; StartAACommServer turns
			// the exception into its returned error text.
			using (RegistryKey pcSuite = Registry.LocalMachine.OpenSubKey(@"Software\PCSuite"))
			{
				if (pcSuite == null)
				{
					throw new Exception("Failed resolving PCSuite installation directory. Please make sure PCSuite is installed");
				}

				string ret = $"{pcSuite.GetValue("InstallPath")}/{aacsName}";
				if (!File.Exists(ret))
				{
					throw new Exception($"{aacsName} is missing from PCSuite installation directory. Please reinstall PCSuite");
				}

				return ret;
			}
		}

		private static string RunProcess(string aaCommServerFile)
		{
			if (!File.Exists(aaCommServerFile))
			{
				throw new Exception("Specified file doesn't exist!");
			}

			System.Diagnostics.ProcessStartInfo processStartInfo;
			// An .exe path runs directly; any other path runs through dotnet with the path quoted
			// and its folder as the working directory.
			if (aaCommServerFile.ToLower().EndsWith(".exe"))
			{
				processStartInfo = new System.Diagnostics.ProcessStartInfo
				{
					FileName = aaCommServerFile
				};
			}
			else
			{
				processStartInfo = new System.Diagnostics.ProcessStartInfo
				{
					FileName = "dotnet",
					Arguments = "\"" + aaCommServerFile + "\"",
					UseShellExecute = false,
					WorkingDirectory = Path.GetDirectoryName(aaCommServerFile),
					CreateNoWindow = true
				};
			}

			System.Diagnostics.Process process = new System.Diagnostics.Process { StartInfo = processStartInfo };
			if (!process.Start())
			{
				throw new Exception("Failed starting process");
			}

			if (System.Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				Thread.Sleep(500); // Give the server time to start listening on non-Windows platforms
			}

			// The server must accept a connection within 5000 ms on Windows, or within 500 ms plus
			// 10000 ms on other platforms.
			if (!IsCommServerRunning(System.Environment.OSVersion.Platform == PlatformID.Win32NT ? 5000 : 10000))
			{
				throw new Exception("Process started, but failed connecting to Socket!");
			}

			return "";
		}

		private static int GetTimeout(CommAPI api)
		{
			// Returns 2000 ms for user-1 connections and 100 ms otherwise, including when there is
			// no current connection data.
			return api.CurrentConnectionData?.IsUser1 == true ? 2000 : 100;
		}

		private ConnectResult InitFromFileAndCheck(CommAPI api, string expectedMessagesFile, string expectedFwInfoFile, bool aboutExists)
		{
			// A non-empty string from InitContainerFromFile is an error. A mnemonic count that
			// differs from the identity's NumberOfMessages also marks the file as corrupt.
			if (!string.IsNullOrEmpty(api.MessagesContainer.InitContainerFromFile(expectedMessagesFile))
			    || api.IdentityContainer.NumberOfMessages != api.MessagesContainer.AllMnemonics.Count)
			{
				return ConnectResult.CorruptAboutFile;
			}

			return HandleFwInfo(api, expectedFwInfoFile, aboutExists);
		}

		private ConnectResult HandleFwInfo(CommAPI api, string expectedFwInfoFile, bool aboutExists)
		{
			var response = api.SendReceive(new AACommMessage("AFwInfo"));
			// A FATAL error fails the step. Any other error skips the FwInfo check and returns
			// Success.
			if (response.IsError)
			{
				return response.MsgReceived.Contains("!@#FATAL: ") ? ConnectResult.FailFwInfo : ConnectResult.Success;
			}

			if (File.Exists(expectedFwInfoFile))
			{
				string fwInfoOnHdd;
				try
				{
					fwInfoOnHdd = File.ReadAllText(expectedFwInfoFile);
				}
				catch (Exception)
				{
					return ConnectResult.FailIOOperation;
				}

				// The cached text must equal the reply exactly; any difference gives
				// FwInfoMismatch.
				if (fwInfoOnHdd != response.MsgReceived)
				{
					return ConnectResult.FwInfoMismatch;
				}

				return ConnectResult.Success;
			}

			if (!aboutExists)
			{
				// Only create the file if the about data was just read from the controller
				try
				{
					File.WriteAllText(expectedFwInfoFile, response.MsgReceived);
				}
				catch (Exception)
				{
					return ConnectResult.FailIOOperation;
				}
			}

			return ConnectResult.Success;
		}
	}
}
