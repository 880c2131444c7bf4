/*
 * Flashes new firmware to a battery or a motor controller over the open communication port and
 * reports progress along the way. The battery path checks whether the device is already in IAP
 * mode. If it is not, it reads the PN, sends IAP_START with the page count, waits, and checks
 * again. It then streams 128-byte pages through InIAP, activates the new image, reads the version
 * back and may write SOC parameters. The controller path picks a routine by port type or file
 * header and shows the result in a message box.
 */
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsPresentation;
using Microsoft.Win32;
using Newtonsoft.Json;
using TorvaVex.Functions;
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace TorvaVex
{
	public partial class MainWindow : Window, IComponentConnector
	{
		/// <summary>
		/// Returns false as soon as a reply fails IsAckOK, an IAP status is unexpected, or a step
		/// throws (the exception is logged). Returns true only after flashing, the version read and
		/// the optional SOC write all succeed.
		/// </summary>
		private async Task<bool> UpdateBatteryFirmware(byte[] ArrayToFlash, ProgressHandler progress, CancellationToken cancelToken)
		{
			try
			{
				if (progress != null)
				{
					progress.Reset(1);
					// The progress bar gets 14 fixed steps plus one per page, because InIAP
					// reports once for each page.
					progress.SplitByCountPlusInit(14 + (int)PAGE_NUM);
				}
				bool inIap = false;
				progress.Report("CHECK_IN_IAP");
				byte[] checkResult = await myCommonCommands2.CHECK_IN_IAPAsync(progress, cancelToken);
				if (!IsAckOK(checkResult))
				{
					return false;
				}
				progress.Report("CHECK_IN_IAP");
				// The IAP status reply must be exactly two bytes long. A second byte of 1 means
				// the device is already in IAP mode, 0 means normal mode, and anything else
				// aborts.
				if (checkResult.Length == 2 && checkResult[1] == 1)
				{
					inIap = true;
				}
				else if (checkResult.Length == 2 && checkResult[1] == 0)
				{
					inIap = false;
				}
				else
				{
					return false;
				}
				await Task.Delay(1);
				if (inIap)
				{
					if (!await InIAP(ArrayToFlash, progress, cancelToken))
					{
						return false;
					}
					if (!await GetBatteryVersion(progress, cancelToken))
					{
						return false;
					}
				}
				else
				{
					byte[] pnResult = await myCommonCommands2.GET_PNAsync(progress, cancelToken);
					if (!IsAckOK(pnResult))
					{
						return false;
					}
					progress.Report("GET PN");
					// The page count goes out low byte first: PAGE_NUM 300 gives low 44 and high
					// 1. Byte 2 is 128, the page size InIAP sends, and byte 3 stays zero.
					byte pageNumHigh = (byte)(PAGE_NUM >> 8);
					byte pageNumLow = (byte)(PAGE_NUM & 0xFF);
					byte[] array = new byte[4];
					array[0] = pageNumLow;
					array[1] = pageNumHigh;
					array[2] = 128;
					byte[] startData = array;
					byte[] startResult = await myCommonCommands2.IAP_STARTAsync(startData, progress, cancelToken);
					if (!IsAckOK(startResult))
					{
						return false;
					}
					progress.Report("IAP START");
					// Blocks the thread for two seconds so the device can switch modes before the
					// second status check.
					Thread.Sleep(2000);
					byte[] recheckResult = await myCommonCommands2.CHECK_IN_IAPAsync(progress, cancelToken);
					if (!IsAckOK(recheckResult))
					{
						return false;
					}
					progress.Report("CHECK_IN_IAP");
					if (recheckResult.Length == 2 && recheckResult[1] == 1)
					{
						inIap = true;
					}
					else if (recheckResult.Length == 2 && recheckResult[1] == 0)
					{
						inIap = false;
					}
					else
					{
						return false;
					}
					if (inIap)
					{
						if (!await InIAP(ArrayToFlash, progress, cancelToken))
						{
							return false;
						}
						if (!await GetBatteryVersion(progress, cancelToken))
						{
							return false;
						}
					}
					// Still not in IAP mode after IAP_START: nothing was flashed.
					else
					{
						return false;
					}
				}
				// SOC parameters are written only when the SOC name box holds non-blank text and
				// log is set.
				if (TextBoxSOCName.Text.Trim() != "" && log != null)
				{
					if (!await writeSOCPara(log, progress, cancelToken))
					{
						return false;
					}
				}
				progress.FullReset("");
			}
			catch (Exception obj)
			{
				Util.ErrorLogTxt(obj);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends PAGE_NUM pages of 128 bytes each, in order. ArrayToFlash needs at least PAGE_NUM ×
		/// 128 bytes, or Array.Copy throws.
		/// </summary>
		private async Task<bool> InIAP(byte[] ArrayToFlash, ProgressHandler progress, CancellationToken cancelToken)
		{
			uint offset = 0u;
			for (int page = 0; page < PAGE_NUM; page++)
			{
				byte[] pageData = new byte[128];
				Array.Copy(ArrayToFlash, offset, pageData, 0, 128);
				offset += 128;
				byte pageHigh = (byte)(page >> 8);
				byte pageLow = (byte)(page & 0xFF);
				progress.Report("IAP_TX_DATA" + (page + 1));
				// Each packet is the page index, low byte first, followed by the 128 data bytes.
				// For example, page 258 is sent as 2, 1.
				byte[] txResult = await myCommonCommands2.IAP_TX_DATAAsync(TestFunction.copybyte(new byte[2]
				{
					pageLow,
					pageHigh
				}, pageData), progress, cancelToken);
				if (txResult == null)
				{
					return false;
				}
				if (!IsAckOK(txResult))
				{
					return false;
				}
			}
			Thread.Sleep(1000);
			progress.Report("IAP ACTIVE");
			byte[] activeResult = await myCommonCommands2.IAP_ACTIVEAsync(progress, cancelToken);
			if (!IsAckOK(activeResult))
			{
				return false;
			}
			// Activation counts as done only when the reply passes IsAckOK and its first byte is
			// zero.
			if (activeResult[0] != 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds OtherValues.BatteryVersion from the reply's second and third bytes. A null reply
		/// or one shorter than three bytes sets partial text and returns false.
		/// </summary>
		private async Task<bool> GetBatteryVersion(ProgressHandler progress, CancellationToken token)
		{
			try
			{
				progress.Report("GET VERSION");
				byte[] version = await myCommonCommands2.GetVersionAsync(progress, token);
				if (version == null)
				{
					OtherValues.BatteryVersion = "FW: HW:";
					return false;
				}
				if (version.Length == 1)
				{
					OtherValues.BatteryVersion = "FW: HW:";
					return false;
				}
				if (version.Length == 2)
				{
					OtherValues.BatteryVersion = "FW:" + version[1] + " HW:";
					return false;
				}
				if (version.Length >= 3)
				{
					OtherValues.BatteryVersion = "FW:V" + version[1] + " HW:V" + version[2];
				}
			}
			catch (Exception obj)
			{
				Util.ErrorLogTxt(obj);
				return false;
			}
			return true;
		}

		private async Task<bool> UpdateControlFirmware(byte[] buffer)
		{
			ProgressBar2.IsEnabled = true;
			bool updated = false;
			string errorText = string.Empty;
			// On the Ananda port the file is sent as is, except that a fixed six-byte trailer is
			// cut off first when present.
			if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"))
			{
				if (buffer.Skip(buffer.Length - 6).Take(6).ToArray()
					.SequenceEqual(new byte[6]
					{
						76,
						111,
						99,
						107,
						101,
						100
					}))
				{
					updated = await RunUpdateAnandaControl(buffer.Take(buffer.Length - 6).ToArray(), progress2, cancelTokenSource.Token);
				}
				else
				{
					updated = await RunUpdateAnandaControl(buffer, progress2, cancelTokenSource.Token);
				}
			}
			else if (buffer.Length >= 16)
			{
				byte[] firmwareData = new byte[buffer.Length - 16];
				Array.Copy(buffer, 16, firmwareData, 0, firmwareData.Length);
				if ((byte)(buffer[2] & 0xFu) == 2)
				{
					updated = await RunUpdateBAFANGControl(buffer, firmwareData, progress2, cancelTokenSource.Token);
				}
				else
				{
					errorText = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
				}
			}
			else
			{
				errorText = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
			}
			if (!updated)
			{
				System.Windows.MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "UpdateError", "Fail to Firmware Update") + errorText, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				progress2.Reset(1);
			}
			else
			{
				lblCurrentVersion.Content = OtherValues.ControlVersion;
				System.Windows.MessageBox.Show("File Successfully Updated");
			}
			// The outcome reaches the user through message boxes; this method returns true on
			// every path.
			return true;
		}
	}
}
