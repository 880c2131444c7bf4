/*
 * Handles clicks on the display, controller and battery version tiles. It marks the clicked tile
 * as selected, then shows that part's current version in lblCurrentVersion. The display and
 * battery versions come from OtherValues; the battery one is shown after GetFirmwareVersionList
 * has been awaited. The controller version is read over the port with commands that depend on the
 * port type, and is stored in OtherValues.ControlVersion before it is shown. PartVersion formats a
 * raw version reply in the same "FW:… HW:…" form.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DBLib;
using Newtonsoft.Json;
using NLog;
using PdfSharp.Xps;
using TorvaVex.Functions;
using static TorvaVex.Functions.CommunicationPortFunctions;


namespace TorvaVex
{
    /// <summary>
    /// Erweiterungslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private async void brVersion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both labels are cleared before any await, so the previous part's version does not
            // stay visible while a port read is pending.
            lblCurrentVersion.Content = "";
            lBControlName.Content = "";
            Border[] Borders = { brDisplay, brControl, brBattery };

            Border thisBorder = (Border)sender;
            // A selected tile has thickness 0, so clicking the tile that is already selected skips
            // the restyling and keeps UpdateIndex. The version for that tile is still read again
            // below.
            if (thisBorder.BorderThickness == new Thickness(1))
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Borders[i] == thisBorder)
                    {

                        // UpdateIndex is 1-based and follows the Borders order: 1 is display, 2 is
                        // controller and 3 is battery.
                        UpdateIndex = i + 1;
                        Borders[i].BorderThickness = new Thickness(0);
                        Borders[i].Background = System.Windows.Media.Brushes.Transparent;
                    }
                    else
                    {
                        Borders[i].BorderThickness = new Thickness(1);
                        Borders[i].Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF1F2944"));
                    }
                }

            }

            lBControlName.Visibility = Visibility.Collapsed;
            // The SOC group box is hidden for every tile, and only the battery branch can make it
            // visible again.
            GroupBoxSOC.Visibility = Visibility.Collapsed;
            if (UpdateIndex == 1)
            {
                lblCurrentVersion.Content = OtherValues.DisplayVersion;
            }
            else if (UpdateIndex == 2)
            {
                // Enum.Parse turns the name into the member, so this is an equality test against
                // PortTypes.Bafang; it throws if no member has that name.
                if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang"))
                {
                    lBControlName.Visibility = Visibility.Visible;
                    byte[] ControlVersion;

                    // A null reply leads to the else branch below, which clears both the stored
                    // controller version and the label.
                    ControlVersion = await myEbikeCommands2.ReadBafangFVAsync(progress, cancelTokenSource.Token);

                    if (ControlVersion != null)
                    {
                        ControlFullName = Encoding.ASCII.GetString(ControlVersion);
                        if (ControlFullName != "")
                        {
                            string controlmode = "";
                            // ControlFullName is known to be non-empty here, so Length - 1 is at
                            // least 0. Its last character picks the mode name: C, S or D.
                            if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "C")
                                controlmode = "ControlMode";
                            else if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "S")
                                controlmode = "StandardMode";
                            else if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "D")
                                controlmode = "DynamicMode";
                            // For example, "ABCD1234.V21C" shows name "1234" and "FW:V21C HW:-". A
                            // first part shorter than four characters is shown whole, and a reply
                            // without a '.' has no firmware part and shows "FW: HW:-".
                            string vv = ControlFullName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            lBControlName.Content = vv.Substring(Math.Max(vv.Length - 4, 0));
                            OtherValues.ControlVersion = "FW:" + ControlFullName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) + " HW:-";
                            lblCurrentVersion.Content = OtherValues.ControlVersion;
                        }
                        else
                        {
                            OtherValues.ControlVersion = "";
                            lblCurrentVersion.Content = OtherValues.ControlVersion;
                        }
                    }
                    else
                    {
                        OtherValues.ControlVersion = "";
                        lblCurrentVersion.Content = OtherValues.ControlVersion;
                    }
                }
                else if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"))
                {
                    string AnandaControlVersion = "";
                    AnandaHardwareType = "";
                    byte[] thisValue;
                    thisValue = await myEbikeCommands2.GetControlHW1Async(progress, cancelTokenSource.Token);

                    if (thisValue != null)
                    {
                        // Every byte outside letters and digits is removed from the reply. For
                        // example, "A1-2" followed by padding bytes becomes "A12".
                        AnandaHardwareType = Regex.Replace(Encoding.ASCII.GetString(thisValue), "[^a-zA-Z0-9]", "");
                        // The firmware is asked for only after a hardware reply arrives. If the
                        // firmware read then fails, the text is "FW: HW:" followed by the hardware
                        // type.
                        thisValue = await myEbikeCommands2.GetControlFW1Async(progress, cancelTokenSource.Token);

                        if (thisValue != null)
                        {
                            AnandaControlVersion = Regex.Replace(Encoding.ASCII.GetString(thisValue), "[^a-zA-Z0-9]", "");
                        }

                        OtherValues.ControlVersion = "FW:" + AnandaControlVersion + " HW:" + AnandaHardwareType;
                    }
                    else
                        OtherValues.ControlVersion = "";

                    lblCurrentVersion.Content = OtherValues.ControlVersion;
                }
                else
                {
                    OtherValues.ControlVersion = "";
                    lblCurrentVersion.Content = OtherValues.ControlVersion;
                }
            }
            else if (UpdateIndex == 3)
            {
                if (showGroupBoxSOC)
                    GroupBoxSOC.Visibility = Visibility.Visible;
                // The battery version is read only after this await completes, so the label shows
                // the value the call left in OtherValues.BatteryVersion.
                bool BatteryConnected = await GetFirmwareVersionList();
                lblCurrentVersion.Content = OtherValues.BatteryVersion;
            }
        }

        // A part's [ack, FW, HW] version reply, shown as the battery tile shows its version; no
        // reply gives "".
        private string PartVersion(byte[] reply)
        {
            // Each byte is printed as a decimal number. For example, the reply {1, 2, 3} gives
            // "FW:V2 HW:V3", and any reply shorter than three bytes gives "".
            return reply == null || reply.Length < 3 ? "" : "FW:V" + reply[1] + " HW:V" + reply[2];
        }
    }
}
