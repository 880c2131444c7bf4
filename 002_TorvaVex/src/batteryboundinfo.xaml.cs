/*
 * Shows which controller serials are bound to one battery and lets the user unbind them over a
 * serial link. On load, the device's bind list fills up to eight numbered slots, each a DockPanel
 * holding a serial Label, and dic records whether each shown serial was read as 8 ASCII bytes or 4
 * hex bytes. The unbind handlers send an unbind command through EbikeCommands and treat a reply
 * whose first byte is 0 as success. They then write the change to the database through
 * UniversalBinding and hide the slot. Progress from device calls reaches the progress bar through
 * OnProgress.
 */
using TorvaVex.Functions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorvaVex;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Xml.Linq;
using System.Collections;
using Microsoft.Win32;

namespace TorvaVex {
	/// <summary>
	/// batteryboundinfo.xaml 的交互逻辑
	/// </summary>
	public partial class BatteryBoundInfo : Window {
		/// <summary>
		/// Battery serial passed to every database write as the battery side of the binding.
		/// </summary>
		private string batterySN = "";
		/// <summary>
		/// Maps each shown controller serial to how it was read: 8 for ASCII text, 4 for hex. The
		/// single-unbind handler uses this to turn the label text back into bytes. It is rebuilt on
		/// load and replaced with an empty list after a successful unbind-all.
		/// </summary>
		private SortedList<string, int> dic;
		private string Account = "";
		private EbikeCommands myEbikeCommands;
		private ProgressHandler progress;
		private CancellationTokenSource cancelTokenSource;
		private UniversalBinding TheUniversalBinding;
		private CommunicationPortFunctions thePortFunction;
		public BatteryBoundInfo(CommunicationPortFunctions PortFunction, string SN, string account) {
			InitializeComponent();
			//創建實例並傳參
			thePortFunction = PortFunction;
			myEbikeCommands = new EbikeCommands(thePortFunction.mySerialPort);
			batterySN = SN;
			Account = account;
			progress = new ProgressHandler(OnProgress);
			// One token source is shared by every device call this window makes.
			cancelTokenSource = new CancellationTokenSource();
			TheUniversalBinding = new UniversalBinding();
		}
		private void OnProgress(ProgressArg obj) {
			// Device calls may report progress from another thread, so this re-enters the method
			// on the UI thread through Dispatcher.Invoke before touching the progress bar.
			if (!CheckAccess()) {
				Dispatcher.Invoke(() => OnProgress(obj));
				return;
			}

			ProgressBar.Value = obj.ProgressPercentage;

		}
		/// <summary>
		/// (Slave) Unbind control
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		async private void btnUnBindAll_Click(object sender, RoutedEventArgs e) {
			string log = string.Empty;
			bool unbindOK = false;
			byte[] ret;

			stackProgressBar.Visibility = Visibility.Visible;
			if (progress != null) {
				progress.Reset(1);
				progress.SplitByCountPlusInit(1);
			}
			progress.Report("ControlUnBind");
			// A one-byte zero payload is sent here, unlike the single unbind, which sends the
			// controller's serial bytes.
			ret = await myEbikeCommands.SetUnbindSystemIDAsync(new byte[1], progress, cancelTokenSource.Token);
			if (ret != null) {
				if (ret[0] == 0) {
					unbindOK = true;
					dic = new SortedList<string, int>();
				}
			}
			// The loop is the body of this if, so no database record is written when the device
			// reply fails. Each slot whose label has content gets a database unbind record and is
			// hidden. Any failed write turns the result into an error, which also skips the
			// operation record below.
			if (unbindOK)
			for (int i = 0; i < 8; i++) {
				var LABEL = dckControl.FindName("ControlSNBinding" + (i + 1)) as Label;
				if (LABEL != null) {
					if (LABEL.Content != null) {
						if (!TheUniversalBinding.WriteBindingBatteryIntoDatabase("", LABEL.Content.ToString(), "", batterySN, false, out log)) {
							unbindOK = false;
						}
						var UIdck = dckControl.FindName("dckControl" + (i + 1)) as DockPanel;
						UIdck.Visibility = Visibility.Hidden;
					}
				}
			}
			if (!unbindOK) {
				MessageBox.Show("Unbind Error", "", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else {
				progress.Report("ControlUnBind");
				// A failed operation record shows its log, but the success box still follows.
				if (!TheUniversalBinding.WriteBindingOperationIntoDatabase(Account, UniversalBinding.Type.UnBind, UniversalBinding.Operation.BindControl, out log)) {
					MessageBox.Show(log, "Unbind Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				MessageBox.Show("Unbind OK!", "Unbind", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
		/// <summary>
		/// 開啟界面後 在背景自動抓取mac位置上綁定資訊
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		async private void Window_Loaded(object sender, RoutedEventArgs e) {
			try {
				dic = new SortedList<string, int>();
				// Any exception from here on is swallowed by the empty catch, leaving the slots as
				// they were.
				var barr = await myEbikeCommands.GetBatteryBindInfoAsync(progress, cancelTokenSource.Token);
				if (barr != null) {
					if (barr.Count != 0) {
						dckControl.Visibility = Visibility.Visible;
						for (int i = 0; i < barr.Count; i++) {
							var dck = dckControl.FindName("dckControl" + (i + 1)) as DockPanel;
							if (dck != null) dck.Visibility = Visibility.Visible;//controlbinding視窗 一個轉盤有出現就visibility
							var SNLabel = dckControl.FindName("ControlSNBinding" + (i + 1)) as Label;
							if (SNLabel != null) {
								// For an 8-byte entry the Skip/Take keeps the whole array, which
								// is shown as ASCII text. A 4-byte entry is shown as hex instead.
								if (barr[i].Length == 8) {
									SNLabel.Content = Encoding.ASCII.GetString(barr[i].Skip(barr[i].Length - 8).Take(8).ToArray());
									// A repeated serial shares one entry.
									dic[SNLabel.Content.ToString()] = 8;
								}
								else if (barr[i].Length == 4) {
									SNLabel.Content = Util.ByteArrayToHexString(barr[i].Skip(barr[i].Length - 4).Take(4).ToArray());
									dic[SNLabel.Content.ToString()] = 4;
								}
							}
							var LINE = dckControl.FindName("LineControl" + (i + 1)) as TextBlock;
							LINE.Visibility = Visibility.Visible;
						}
						//以下兩行是把沒有顯示綁定的config藏起來
						for (int i = barr.Count + 1; i <= 8; i++) {
							var dck = dckControl.FindName("dckControl" + i) as DockPanel;
							dck.Visibility = Visibility.Hidden;
						}
					}
					else {
						dckControl.Visibility = Visibility.Hidden;
					}
				}
				else dckControl.Visibility = Visibility.Hidden;
			}
			catch (Exception) { }
		}
		/// <summary>
		/// (slave端) 解綁單一mac位置的車控
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		async private void btnControlUnbind_MouseDown(object sender, MouseButtonEventArgs e) {
			string log = string.Empty;
			TextBlock theTextBlockInSender = sender as TextBlock;
			// Keeps only the digits of the clicked TextBlock's name. For example, a name ending in
			// 3 gives "3", which picks the matching label and panel.
			string num = Regex.Replace(theTextBlockInSender.Name, "[^0-9]+", ""); //先把I++的I值蒐集好
			var SNLabel = dckControl.FindName("ControlSNBinding" + num) as Label;

			bool exist = false;
			byte[] SNbyte = null;
			// SNbyte stays null when the shown serial has no dic entry; nothing is sent then.
			foreach (var item in dic) {
				if (item.Key.Equals(SNLabel.Content)) {
					if (item.Value == 4) SNbyte = Util.HexStringToByteArray(SNLabel.Content.ToString()); //解析
					else if (item.Value == 8) SNbyte = Encoding.ASCII.GetBytes(SNLabel.Content.ToString()); //解析
					else log = "Unbind Error!";
				}
			}
			if (SNbyte == null) {
				MessageBox.Show("Unbind Error!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			stackProgressBar.Visibility = Visibility.Visible;
			if (progress != null) {
				progress.Reset(1);
				progress.SplitByCountPlusInit(1);
			}
			progress.Report("ControlUnBind");//設置progressbar正反饋
			byte[] ret = await myEbikeCommands.SetUnbindSystemIDAsync(SNbyte, progress, cancelTokenSource.Token);
			// As with unbind-all, only a reply whose first byte is 0 counts as success.
			if (ret != null && ret[0] == 0) {
				exist = true;
				// Once the entry is removed, a later lookup for this serial finds no encoding and
				// stops with an error before anything is sent.
				dic.Remove(SNLabel.Content.ToString());
			}
			else {
				log = "Unbind Error!";
			}
			if (!exist) {
				MessageBox.Show(log, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else {
				progress.Report("ControlUnBind");//設置progressbar正反饋
				// The device unbind has already succeeded at this point, so a database failure is
				// only shown, and the slot is still hidden below.
				if (!TheUniversalBinding.WriteBindingBatteryIntoDatabase("", SNLabel.Content.ToString(), "", batterySN, false, out log)) {
					MessageBox.Show(log, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}

				if (!TheUniversalBinding.WriteBindingOperationIntoDatabase(Account, UniversalBinding.Type.UnBind, UniversalBinding.Operation.BindControl, out log)) {
					MessageBox.Show(log, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				var dck = dckControl.FindName("dckControl" + num) as DockPanel;
				dck.Visibility = Visibility.Hidden;
			}
		}
		private void Window_Closed(object sender, EventArgs e) {
			// Closes the port owned by the CommunicationPortFunctions passed in, so it stays
			// closed for the caller after this window goes.
			thePortFunction.mySerialPort.Close();
		}
	}
}
