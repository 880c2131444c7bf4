/*
 * Firmware update routines that flash a controller or display image over the current port. Each
 * routine splits the image into 1024-byte packets and puts the device into its bootloader. It then
 * sends a header, streams the numbered packets and checks that every reply echoes the packet
 * number. The Ananda routines finish with an exit command. Any null or unexpected reply makes the
 * routine return false at once, and exceptions are logged and also turned into false. The
 * single-argument display overload chooses the Ananda or BAFANG path and reports the outcome
 * through a message box, using the shared progress2, cancelTokenSource and myEbikeCommands2
 * members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TorvaVex.Functions;
using UserControl = System.Windows.Controls.UserControl;
using Newtonsoft.Json.Linq;

using Microsoft.Win32;



namespace TorvaVex
{
  /// <summary>
  /// MainWindow.xaml에 대한 상호 작용 논리
  /// </summary>
  public partial class MainWindow : Window
  {
    #region  Firmware Update

    /// <summary>
    /// Runs enter bootloader, size/CRC header, numbered packets and exit bootloader in that order.
    /// It returns true only if every step gets the expected reply.
    /// </summary>
    public async Task<Boolean> RunUpdateAnandaControl(byte[] buffer, ProgressHandler progress, System.Threading.CancellationToken cancelToken)
    {

      try
      {
        // Packet count is the number of whole 1024-byte blocks plus one for any remainder. For
        // example, 2500 bytes gives 2 full blocks and a remainder of 452, so DataIndex is 3.
        UInt32 PackageLengths = Convert.ToUInt32(buffer.Length / 1024);
        Int32 remainder = buffer.Length % 1024;
        UInt32 tempUint = (remainder == 0) ? PackageLengths : PackageLengths + 1;
        UInt32 DataIndex = tempUint;
        if (progress != null)
        {
          progress.Reset(1, "");
          // Progress is split into one step per Report call: two bootloader reports, the header
          // report, the exit report, and one report per packet.
          progress.SplitByCountPlusInit(4 + (int)DataIndex);
        }

        progress.Report("ControlBootLoader");

        #region 

        byte[] tempResult = null;
        // A null reply or a first byte of 0 means the device did not enter the bootloader.
        tempResult = await myEbikeCommands2.ControlBT(progress, cancelToken);
        if (tempResult == null)
          return false;
        else if (tempResult[0] == (byte)0)
          return false;
        progress.Report("ControlBootLoader");
        #endregion

        // The header carries only the three low-order bytes of the length as BitConverter lays
        // them out, followed by the CRC bytes from Util.GetCRC16Str.
        byte[] ConvSize = BitConverter.GetBytes(buffer.Length);
        List<byte> listbyets = new List<byte>();
        listbyets.Add(ConvSize[0]);
        listbyets.Add(ConvSize[1]);
        listbyets.Add(ConvSize[2]);
        listbyets.AddRange(BitConverter.GetBytes(Util.GetCRC16Str(buffer))); //파일 사이즈, crc를 바이트타입으로 port
        var temp5 = listbyets.ToArray(); //파일 사이즈, crc를 port
        // The device must answer with a first byte of 1 to accept the header.
        tempResult = await myEbikeCommands2.ToControlBT(temp5, progress, cancelToken);  //파일 사이즈, crc 받음

        if (tempResult == null) return false;
        else if (tempResult[0] != (byte)1) return false; //Finish Update Info Data Rx

        progress.Report("ToBootLoader");
        #region 명령어 Data, TAG, Date 쓰기 시작 및 확인


        int SelectedIndex = 0;
        for (uint i = 1; i <= DataIndex; i++)
        {
          // Only the last packet can be shorter. In the 2500-byte example, packet 3 carries 452
          // bytes.
          int length = ((i == DataIndex) && (remainder != 0)) ? remainder : 1024;
          byte[] tempArray = new byte[length];
          System.Buffer.BlockCopy(buffer, SelectedIndex, tempArray, 0, length);
          SelectedIndex += length;
          // Each packet is prefixed with its index as a single byte. The reply's first byte must
          // equal that byte, so indexes above 255 wrap in both places.
          tempResult = await myEbikeCommands2.ControlBTData(TestFunction.copybyte(new byte[] { (byte)i }, tempArray), progress, cancelToken);
          if (tempResult == null) return false;
          else if (tempResult[0] != (byte)i) return false;
          progress.Report("TX_DATA" + i);
        }
        #endregion
        // A first reply byte of 0 means the device refused to leave the bootloader.
        tempResult = await myEbikeCommands2.ExitControlBT(progress, cancelToken);
        if (tempResult == null) return false;
        else if (tempResult[0] == 0) return false;
        progress.Report("ExitControlBootLoader");
        progress.FullReset("");
        
      }
      catch (Exception e)
      {
        // Errors are written to the log and reported to the caller only as false.
        Util.ErrorLogTxt(e);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Same sequence as the controller routine but with the display commands, and a progress split
    /// of 7 plus the packet count.
    /// </summary>
    public async Task<Boolean> RunUpdateAnandaDisplay(byte[] buffer, ProgressHandler progress, System.Threading.CancellationToken cancelToken)
    {

      try
      {
        UInt32 PackageLengths = Convert.ToUInt32(buffer.Length / 1024);
        Int32 remainder = buffer.Length % 1024;
        UInt32 tempUint = (remainder == 0) ? PackageLengths : PackageLengths + 1;
        UInt32 DataIndex = tempUint;
        if (progress != null)
        {
          progress.Reset(1, "");
          progress.SplitByCountPlusInit(7 + (int)DataIndex);
        }

        progress.Report("DisplayBootLoader");

        #region 

        byte[] tempResult = null;
        tempResult = await myEbikeCommands2.DisplayBT(progress, cancelToken);
        if (tempResult == null)
          return false;
        else if (tempResult[0] == (byte)0)
          return false;
        progress.Report("DisplayBootLoader");
        #endregion

        byte[] ConvSize = BitConverter.GetBytes(buffer.Length);
        List<byte> listbyets = new List<byte>();
        listbyets.Add(ConvSize[0]);
        listbyets.Add(ConvSize[1]);
        listbyets.Add(ConvSize[2]);
        listbyets.AddRange(BitConverter.GetBytes(Util.GetCRC16Str(buffer))); //파일 사이즈, crc를 바이트타입으로 port
        var temp5 = listbyets.ToArray(); //파일 사이즈, crc를 port
        tempResult = await myEbikeCommands2.ToDisplayBT(temp5, progress, cancelToken);  //파일 사이즈, crc 받음

        if (tempResult == null) return false;
        else if (tempResult[0] != (byte)1) return false; //Finish Update Info Data Rx

        progress.Report("ToBootLoader");
        #region 명령어 Data, TAG, Date 쓰기 시작 및 확인


        int SelectedIndex = 0;
        for (uint i = 1; i <= DataIndex; i++)
        {
          int length = ((i == DataIndex) && (remainder != 0)) ? remainder : 1024;
          byte[] tempArray = new byte[length];
          System.Buffer.BlockCopy(buffer, SelectedIndex, tempArray, 0, length);
          SelectedIndex += length;
          tempResult = await myEbikeCommands2.DisplayBTData(TestFunction.copybyte(new byte[] { (byte)i }, tempArray), progress, cancelToken);
          if (tempResult == null) return false;
          else if (tempResult[0] != (byte)i) return false;
          progress.Report("TX_DATA" + i);
        }
        #endregion
        tempResult = await myEbikeCommands2.ExitDisplayBT(progress, cancelToken);
        if (tempResult == null) return false;
        else if (tempResult[0] == 0) return false;
        progress.Report("ExitDisplayBootLoader");
        progress.FullReset("");
        // The display version is blanked after a successful flash, and the wrapper overload then
        // copies it into lblCurrentVersion.
        OtherValues.DisplayVersion = "";
      }
      catch (Exception e)
      {
        Util.ErrorLogTxt(e);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Always returns true. Success or failure reaches the user only through a message box, and an
    /// unsupported file adds the "Wrong file!" text to the error.
    /// </summary>
    public async Task<Boolean> RunUpdateAnandaDisplay(byte[] buffer)
    {

      string tempstring = string.Empty;
      ProgressBar2.IsEnabled = true; 
      bool tempresult = false;
      // The port type is compared with the enum value parsed from the name "Ananda".
      if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"))
      {
        // If the image ends with this fixed six-byte trailer, the trailer is cut off before
        // flashing.
        if (buffer.Skip(buffer.Length - 6).Take(6).ToArray().SequenceEqual(new byte[] { 76, 111, 99, 107, 101, 100 }))
        {
          tempresult = await RunUpdateAnandaDisplay(buffer.Take(buffer.Length - 6).ToArray(), progress2, cancelTokenSource.Token);
        }
        else tempresult = await RunUpdateAnandaDisplay(buffer, progress2, cancelTokenSource.Token);
      }
      else
      {
        // For the non-Ananda path, the first 16 bytes are treated as a header and only the rest is
        // flashed.
        byte[] ArrayBuffer = new byte[buffer.Length - 16];
        Buffer.BlockCopy(buffer, 16, ArrayBuffer, 0, ArrayBuffer.Length);
        // Only a header whose third byte has a low nibble of 3 is accepted as a BAFANG display
        // file. Otherwise no update runs and tempresult stays false.
        if ((byte)(buffer[2] & 0x0f) == (byte)(3))
        {
          tempresult = await RunUpdateBAFANGDisplay(buffer, ArrayBuffer, progress2, cancelTokenSource.Token);
        }
        else
        {
          tempstring = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
        }
      }
      if (tempresult == false)
      {
        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "UpdateError", "Fail to Firmware Update") + tempstring, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        // The progress bar is reset so that a failed run leaves no partial progress.
        progress2.Reset(1, "");
      }
      else
      {
        lblCurrentVersion.Content = OtherValues.DisplayVersion;
        MessageBox.Show("File Successfully Updated");
      }


      return true;
    }


    /// <summary>
    /// The BAFANG controller routine uses the header bytes in buffer to build the bootloader entry
    /// command and flashes only ArrayToFlash. It has no exit step.
    /// </summary>
    public async Task<Boolean> RunUpdateBAFANGControl(byte[] buffer,byte[] ArrayToFlash, ProgressHandler progress, System.Threading.CancellationToken cancelToken)
    {


      try
      {
        // The Bafang flag is set true here, and the entry loop below keeps retrying only while the
        // flag stays true.
        Bafang = true;
        UInt32 PackageLengths = Convert.ToUInt32(ArrayToFlash.Length / 1024);


        Int32 remainder = ArrayToFlash.Length % 1024;
        UInt32 tempUint = (remainder == 0) ? PackageLengths : PackageLengths + 1;
        UInt32 DataIndex = tempUint;
        if (progress != null)
        {
          progress.Reset(1, "");
          progress.SplitByCountPlusInit(7 + (int)DataIndex);
        }

        progress.Report("ControlBootLoader");

        #region 
        byte[] tempResult = null;
        // Retries until a non-null reply arrives or Bafang becomes false. Without a reply this
        // loop never ends on its own.
        while (tempResult == null) // Bafang Control Bootloader
        {
          // The entry command carries the first two header bytes, the low nibble of the third and
          // a trailing zero.
          tempResult = await myEbikeCommands2.BafangControlBT(new byte[] { buffer[0], buffer[1], (byte)(buffer[2] & 0x0f), 0 }, progress, cancelToken);
          // Thread.Sleep blocks the calling thread for 100 ms between attempts rather than
          // yielding.
          System.Threading.Thread.Sleep(100);
          if (Bafang == false)
            break;
        }
        if (tempResult == null)
          return false;
        else if (tempResult[0] == (byte)0)
          return false;
        progress.Report("ControlBootLoader");
        #endregion

        // The image length is sent as its hexadecimal text converted back to bytes. For example,
        // 2500 becomes the text 9c4 before conversion.
        tempResult = await myEbikeCommands2.ToBafangControlBT(Util.HexStringToByteArray(Convert.ToString(ArrayToFlash.Length, 16)), progress, cancelToken);

        if (tempResult == null) return false;
        else if (tempResult[0] != (byte)1) return false; //Finish Update Info Data Rx

        progress.Report("Send DataLength");
        #region 명령어 Data, TAG, Date 쓰기 시작 및 확인

        int SelectedIndex = 0;
        for (uint i = 1; i <= DataIndex; i++)
        {
          int length = ((i == DataIndex) && (remainder != 0)) ? remainder : 1024;
          byte[] tempArray = new byte[length];
          System.Buffer.BlockCopy(ArrayToFlash, SelectedIndex, tempArray, 0, length);
          SelectedIndex += length;
          // The packet index is passed both as its own argument and as the first byte of the
          // packet.
          tempResult = await myEbikeCommands2.BafangControlBTData((byte)i, TestFunction.copybyte(new byte[] { (byte)i }, tempArray), progress, cancelToken);
          if (tempResult == null) return false;
          else if (tempResult[0] != (byte)i) return false;
          progress.Report("TX_DATA" + i);
        }
        #endregion
        // The progress bar is reset once the last packet is acknowledged.
        progress.FullReset("");
      }
      catch (Exception e)
      {
        Util.ErrorLogTxt(e);
        return false;
      }
      return true;
    }
    #endregion
  }
}
