/*
 * Code-behind for a screen whose buttons each ask the vehicle's ECM object for an ECUReset with a
 * fixed group and mask byte pair. StartScreen, which overrides Base_Screen, makes the menu screen
 * the back target and copies the current vehicle description into vs_selected. Every click handler
 * follows one pattern: call ECUReset and show an error box naming the pair when it returns false.
 * If the call throws, the handler logs the exception with the pair and shows the same text. The
 * handlers share no state, so a new reset is one handler with a new pair.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using PRIVIVANData;
using PRIVIVANVehicle.Data;
using Diagnostic_Tool.Controls;
using Diagnostic_Tool.Screens;
using InTheHand.Net.Sockets;
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using Solution;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using Visiblox.Charts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace Diagnostic_Tool
{
	public partial class Reset_ECU_Screen : Base_Screen
	{
		/// <summary>
		/// InitializeComponent creates the XAML-declared controls, including vs_selected, so it
		/// must run before StartScreen touches them.
		/// </summary>
		public Reset_ECU_Screen()
		{
			this.InitializeComponent();
		}

		public override void StartScreen()
		{
			App.Log.Debug("+");
			// Back navigation from this screen always returns to the menu screen, whichever screen
			// led here.
			App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            vs_selected.Description = App.Instance.Vehicle.Description;
        }

        private void btnCANSecurity_Click(object sender, RoutedEventArgs e)
		{
			// Group 1 with mask 1. The other group 1 buttons use 4, 16 and 64, and btnMemoryLearn
			// uses group 2 with mask 1, so every button sends a distinct pair.
			byte group = 1;
			byte mask = 1;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(group, mask))
				{
					// The text is CouldNotWrite followed by group and mask in decimal, which reads
					// "1 1" here. Only this false-return path uses the Hand icon; the catch below
					// logs under the ECURESET-OPTION prefix and shows the same text with the
					// default icon.
					MessageBox.Show(Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string message = Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + group.ToString() + " " + mask.ToString(), ex);
				MessageBox.Show(message, Properties.Resources.Error);
			}
		}

		private void btnOilLife_Click(object sender, RoutedEventArgs e)
		{
			byte group = 1;
			byte mask = 4;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(group, mask))
				{
					MessageBox.Show(Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string message = Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + group.ToString() + " " + mask.ToString(), ex);
				MessageBox.Show(message, Properties.Resources.Error);
			}
		}

		private void btnFuelUse_Click(object sender, RoutedEventArgs e)
		{
			byte group = 1;
			// Mask 16 prints as "1 16" in both the error box and the log line.
			byte mask = 16;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(group, mask))
				{
					MessageBox.Show(Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string message = Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + group.ToString() + " " + mask.ToString(), ex);
				MessageBox.Show(message, Properties.Resources.Error);
			}
		}

		private void btnEngineHours_Click(object sender, RoutedEventArgs e)
		{
			byte group = 1;
			// Mask 64 is the largest value used and prints as "1 64"; a byte allows masks up to
			// 255.
			byte mask = 64;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(group, mask))
				{
					MessageBox.Show(Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string message = Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + group.ToString() + " " + mask.ToString(), ex);
				MessageBox.Show(message, Properties.Resources.Error);
			}
		}

		private void btnMemoryLearn_Click(object sender, RoutedEventArgs e)
		{
			// This is the only handler on group 2, so its message reads "2 1".
			byte group = 2;
			byte mask = 1;
			try
			{
				if (!App.Instance.Vehicle.ECM.ECUReset(group, mask))
				{
					MessageBox.Show(Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			catch (Exception ex)
			{
				string message = Properties.Resources.CouldNotWrite + " " + group.ToString() + " " + mask.ToString() + " $09 $04";
				App.Log.DebugException("ECURESET-OPTION:" + group.ToString() + " " + mask.ToString(), ex);
				MessageBox.Show(message, Properties.Resources.Error);
			}
		}
	}
}
