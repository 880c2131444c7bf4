/*
 * Builds read requests for the BMS, one method per PGN, and returns whatever bytes PenetrateAsync
 * produces for each. Every method follows the same path. It turns a PGN number into bytes and
 * packs a fixed eight-byte prefix plus the three low PGN bytes into a request list. It then builds
 * a separate four-byte address array from the BMS address, two PGN bytes and a trailing 8 or 24.
 * Finally it traces the matching Manufacturer_PF member name and awaits PenetrateAsync with the
 * caller's progress handler and cancellation token. The methods keep no state of their own beyond
 * the shared logger.
 */
using System;
using System.Collections.Generic;
using NLog;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
		/// <summary>
		/// 读取BMS累计运行时间和累计发电放电量
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_Time_And_Energy(ProgressHandler progress, CancellationToken token)
		{
			// BitConverter uses host byte order, so on a little-endian machine 65291 (0xFF0B)
			// gives 0x0B, 0xFF, 0x00, 0x00. The fourth byte is never read, and it is zero for
			// every PGN here because all of them are below 65536.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65291);
			List<byte> list = new List<byte>();
			// These eight bytes are identical in every method of this file: 2, 1, 250, the MC
			// address, the BMS address, 234, 24 and 3. Only the bytes after them vary, so a change
			// to this prefix must be copied into all nine methods.
			list.Add(2);
			list.Add(1);
			list.Add(250);
			// Convert.ToByte on the enum value throws OverflowException if its underlying number
			// exceeds 255.
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			// The low three PGN bytes are added in index order, low byte first on a little-endian
			// host. Here that appends 0x0B, 0xFF, 0x00, making an eleven-byte request.
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			// Unlike the list, this array starts with the BMS address and keeps only the first two
			// PGN bytes (0x0B, 0xFF), dropping the zero third byte. Its last value is 8 in the
			// first three methods and 24 in the remaining six.
			byte[] CommaddAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			8
			};
			// The traced text is the enum member name, here "PGN65291". It is not derived from the
			// literal above, so the two must be kept matched by hand when a method is copied.
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65291.ToString());
			// progress and token pass straight through, and the returned array is whatever
			// PenetrateAsync yields, with no checking or parsing here.
			return await this.PenetrateAsync(list.ToArray(), CommaddAddress, progress, token);
		}
		
		/// <summary>
		/// 读取BMS累积电量脉冲数
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_ImpulseCnt(ProgressHandler progress, CancellationToken token)
		{
			// 65293 is 0xFF0D, so the request ends 0x0D, 0xFF, 0x00 and the address array holds
			// 0x0D, 0xFF.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65293);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			// The trailing value stays 8, as in the previous method.
			byte[] CommaddAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			8
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65293.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommaddAddress, progress, token);
		}
		
		/// <summary>
		/// 读取BMS最后一次充放电结束时间
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_ChargeDischargeOverTime(ProgressHandler progress, CancellationToken token)
		{
			// 65296 is 0xFF10, giving trailing request bytes 0x10, 0xFF, 0x00.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65296);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			// This is the last method whose address array ends in 8.
			byte[] CommaddAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			8
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65296.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommaddAddress, progress, token);
		}
		
		/// <summary>
		/// 读取BMS SOC实时更新时间
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_SOCFlushTime(ProgressHandler progress, CancellationToken token)
		{
			// 65301 is 0xFF15, giving 0x15, 0xFF, 0x00.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65301);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			// From this method on, the address array ends in 24 instead of 8.
			byte[] CommaddAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			24
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65301.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommaddAddress, progress, token);
		}
		
		/// <summary>
		/// 读取BMS 充电次数 总放电次数 放电末SOC
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_ChargeDischargeCnt(ProgressHandler progress, CancellationToken token)
		{
			// 65302 is 0xFF16, giving trailing request bytes 0x16, 0xFF, 0x00.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65302);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			byte[] CommaddAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			24
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65302.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommaddAddress, progress, token);
		}
		
		/// <summary>
		/// 读取BMS 每日电芯温度统计信息日期年月
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_TemperatureStatisticalDate(ProgressHandler progress, CancellationToken token)
		{
			// 65303 is 0xFF17, giving 0x17, 0xFF, 0x00 and address bytes 0x17, 0xFF.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65303);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			// From here on the local is spelled CommadAddress; it plays the same role as
			// CommaddAddress above.
			byte[] CommadAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			24
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65303.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommadAddress, progress, token);
		}

		/// <summary>
		/// 读取BMS PGN65312数据
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_PGN65312(ProgressHandler progress, CancellationToken token)
		{
			// 65312 is 0xFF20, so the request ends 0x20, 0xFF, 0x00.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65312);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			byte[] CommadAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			24
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65312.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommadAddress, progress, token);
		}

		/// <summary>
		/// 读取BMS PGN65313数据
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_PGN65313(ProgressHandler progress, CancellationToken token)
		{
			// 65313 is 0xFF21, so the request ends 0x21, 0xFF, 0x00.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65313);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			byte[] CommadAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			24
			};
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65313.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommadAddress, progress, token);
		}

		/// <summary>
		/// 读取BMS PGN65314数据
		/// </summary>
		public async Task<byte[]> Read_Data_Power_On_PGN65314(ProgressHandler progress, CancellationToken token)
		{
			// 65314 is 0xFF22, so the request ends 0x22, 0xFF, 0x00, and its address array still
			// ends in 24.
			byte[] destinationAddress = BitConverter.GetBytes((uint)65314);
			List<byte> list = new List<byte>();
			list.Add(2);
			list.Add(1);
			list.Add(250);
			list.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
			list.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
			list.Add(234);
			list.Add(24);
			list.Add(3);
			list.Add(destinationAddress[0]);
			list.Add(destinationAddress[1]);
			list.Add(destinationAddress[2]);
			byte[] CommadAddress = new byte[4]
			{
			Convert.ToByte(Manufacturer_SA.BMS_0xF4),
			destinationAddress[0],
			destinationAddress[1],
			24
			};
			// As in every method, the logged member must name the same PGN as the literal used for
			// the bytes.
			EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65314.ToString());
			return await this.PenetrateAsync(list.ToArray(), CommadAddress, progress, token);
		}
	}
}
