/*
 * Implements the configuration delegate interface with simple modal dialogs for firmware updates
 * and region setting, and passes every dialog call on to UgiUiUtil through the static wrappers at
 * the end of the class. Two one-element arrays hold the currently shown dialog. fuAlertDialog
 * holds firmware prompt, progress and failure dialogs, and srAlertDialog holds region dialogs.
 * Prompt, progress and failure dialogs first close whatever fuAlertDialog holds, while progress
 * updates rewrite that dialog's text in place. Region callbacks clear srAlertDialog before calling
 * back, so SetRegionCancelled closes only a dialog that is still open.
 */
using System;
using System.Windows.Forms;
using System.Media;

namespace PrivoTia
{
	// give this to Ugi.Singleton().ConfigurationDelegate to have firmware update and region setting handled automatically, w a very simple UI
	public class UgiDefaultConfigurationUi : PrivoTia.IUgiConfigurationDelegate
	{
		private const string DEFAULT_BUTTON_TEXT = "";

		/// <summary>
		/// Both options start enabled, and callers can change them after construction.
		/// </summary>
		public UgiDefaultConfigurationUi()
		{
			this.UseHeadphoneAudioDevice = true;

			this.DoAutomaticFirmwareUpdate = true;
		}

		public bool UseHeadphoneAudioDevice { get; set; }

		public bool DoAutomaticFirmwareUpdate { get; set; }

		/// <summary>
		/// Closes the tracked firmware dialog without running its callbacks, then nulls the slot so
		/// a repeated call does nothing.
		/// </summary>
		private void HideFirmwareUpdateAlert()
		{
			if (this.fuAlertDialog[0] != null)
			{
				CloseDialogWithoutCallingCompletion(this.fuAlertDialog[0]);
				this.fuAlertDialog[0] = null;
			}
		}

		public void PromptForFirmwareUpdate(UgiFirmwareUpdateInfo info, Action updateDelegate, Action cancelDelegate, Action postponeDelegate)
		{
			this.HideFirmwareUpdateAlert();
			// The version is built as major.minor.build, so parts 1, 4 and 12 give "Version:
			// 1.4.12", and the notes follow on a new line.
			ShowOkCancel("grokker update", "An update is available\nVersion: " + info.SoftwareVersionMajor + "." + info.SoftwareVersionMinor + "." + info.SoftwareVersionBuild + "\n" + info.Notes, "update", "later", updateDelegate, cancelDelegate, fuAlertDialog);
		}


		public void NotifyFirmwareUpdateErrorLoadingUpdate(Action del)
		{
			// Error dialogs get a null reference, so they are not tracked in fuAlertDialog and
			// HideFirmwareUpdateAlert will not close them.
			ShowOk("grokker update", "can't load update", DEFAULT_BUTTON_TEXT, del, null);
		}

		public void NotifyFirmwareUpdateErrorStartingUpdate(Action del)
		{
			ShowOk("grokker update", "error starting update", DEFAULT_BUTTON_TEXT, del, null);
		}


		public void DisplayFirmwareUpdateProgress(Action cancelDelegate)
		{
			this.ShowProgressAlert("starting update...", cancelDelegate);
		}

		void ShowProgressAlert(string initialMessage, Action cancelDelegate)
		{
			this.HideFirmwareUpdateAlert();
			// Records whether this progress dialog offers cancel, so UpdateFirmwareUpdateProgress
			// can tell when the dialog must be rebuilt.
			this.fuAlertViewHasCancel = (cancelDelegate != null);
			// The OK title is null, and a cancel title is passed only when a cancel delegate
			// exists.
			ShowOkCancel("grokker update", initialMessage, null, cancelDelegate != null ? "" : null, null, cancelDelegate, fuAlertDialog);
		}

		private bool fuAlertViewHasCancel = false;
		private object[] fuAlertDialog = new object[] { null };

		public void UpdateFirmwareUpdateProgress(int amountDone, int amountTotal, bool canCancel)
		{
			// Integer percent, truncated: 37 of 200 gives 3700 / 200 = 18, shown as "18%";
			// amountTotal must be nonzero.
			string message = (amountDone * 100 / amountTotal) + "%";
			// Once cancelling is no longer allowed, a dialog still showing cancel is replaced
			// through ShowProgressAlert, which closes the old one first. In every other case only
			// the message text of the tracked dialog changes.
			if (!canCancel && fuAlertViewHasCancel)
			{
				ShowProgressAlert(message, null);
			}
			else
			{
				UpdateDialogMessage(fuAlertDialog[0], message);
			}
		}

		public void NotifyFirmwareUpdateSuccess(int seconds, Action del)
		{
			this.HideFirmwareUpdateAlert();

			// The version is read from the Ugi singleton after the update, so it shows the
			// firmware the device now reports.
			string msg = "update successful\n" + seconds + " seconds\nversion: " + Ugi.Singleton().FirmwareVersionMajor + "." + Ugi.Singleton().FirmwareVersionMinor + "." + Ugi.Singleton().FirmwareVersionBuild;
			ShowOk("grokker update", msg, DEFAULT_BUTTON_TEXT, del, null);
		}

		public void NotifyFirmwareUpdateFailure(bool mustRetry, Action retryDelegate, Action cancelDelegate)
		{
			this.HideFirmwareUpdateAlert();
			// A retry button appears only when retryDelegate is given, and mustRetry turns the
			// cancel title into null.
			ShowOkCancel("grokker update", "update failed", (retryDelegate != null) ? "try again" : null, mustRetry ? null : "", retryDelegate, cancelDelegate, fuAlertDialog);
		}

		public void AbortFirmwareUpdateInteraction()
		{
			this.HideFirmwareUpdateAlert();
		}


		public void AfterFirmwareUpdate(bool updated)
		{
		}

		public void NotifyLoadRegionFailureWithDelegate(Action retryDelegate)
		{
			// The retry callback clears srAlertDialog before retrying, so SetRegionCancelled won't
			// try to close a dialog that is already dismissed.
			ShowOk("set region", "Before using a new Grokker you must choose the region of the world for it to operate in. This requires Internet connectivity", "try again", delegate()
			{
				this.srAlertDialog[0] = null;
				retryDelegate();
			}, this.srAlertDialog);
		}

		private object[] srAlertDialog = new object[] { null };

		/// <summary>
		/// Cancel is offered only when the user is not required to set a region.
		/// </summary>
		public void ChooseRegionFromRegions(string[] regionNames, int selectedIndex, IUgiConfigurationDelegate_ChooseRegionDelegate del)
		{
			// Only the chosen name is forwarded to del, and the index is dropped. No cancel
			// delegate is passed.
			ShowChoices("Set region", "Please choose the region you are using the Grokker in", "set", Ugi.Singleton().UserMustSetRegion ? null : "", regionNames, selectedIndex, delegate(int chooseIndex, string chooseString)
			{
				this.srAlertDialog[0] = null;
				del(chooseString);
			}, null, this.srAlertDialog);
		}

		public void SetRegionCancelled()
		{
			if (this.srAlertDialog[0] != null)
			{
				CloseDialogWithoutCallingCompletion(this.srAlertDialog[0]);
				this.srAlertDialog[0] = null;
			}
		}


		public void AfterSetRegionSuccess()
		{
		}

		public void ConfirmRegion(string regionName, IUgiConfigurationDelegate_ConfirmRegionDelegate del)
		{
			// The two buttons map onto one bool callback: OK gives del(true) and cancel gives
			// del(false).
			ShowOkCancel("set region", "Setting a region other than the region you are operating in is illegal", "set region", "", delegate()
			{
				del(true);
			}, delegate()
			{
				del(false);
			}, this.srAlertDialog);
		}


		public void NotifySetRegionSuccess(string regionName, Action del)
		{
			ShowOk("set region", "Set region to " + regionName, "continue", del, this.srAlertDialog);
		}

		public void NotifySetRegionFailure(string regionName, Action del)
		{
			// Offers only a retry button, with a null cancel title and a null cancel delegate.
			ShowOkCancel("set region", "Error setting region " + regionName, "try again", null, del, null, this.srAlertDialog);
		}

		public void NotifyFirmwareDoesNotSupportSetRegion()
		{
			// Not tracked in any slot and has no completion action.
			ShowOk("set region", "This firmware version does not support region setting. Please update the firmware first.", "", null, null);
		}


		public void StartBackgroundAction(IUgiConfigurationDelegate_WaitingCauses cause)
		{
			string message = "";
			// Any cause not listed below keeps the initial message.
			if (cause == IUgiConfigurationDelegate_WaitingCauses.LoadingFirmwareUpdate)
				message = "loading update";
			else if (cause == IUgiConfigurationDelegate_WaitingCauses.LoadingRegions)
				message = "loading regions";
			else if (cause == IUgiConfigurationDelegate_WaitingCauses.SettingRegion)
				message = "setting region";
			else if (cause == IUgiConfigurationDelegate_WaitingCauses.StartingUpdate)
				message = "starting update";
			else if (cause == IUgiConfigurationDelegate_WaitingCauses.LoadingDeviceList)
				message = "loading device info";
			ShowWaiting(message);
		}

		public void FinishBackgroundAction()
		{
			HideWaiting();
		}


		/// <summary>
		/// These static wrappers pass their arguments unchanged to UgiUiUtil. The object[] argument
		/// is the slot from which this class later reads the dialog to close or update it.
		/// </summary>
		public static void ShowChoices(string title, string message, string okButtonTitle, string cancelButtonTitle, string[] choices, int initialSelectedIndex, UgiUiUtil.ChoiceDelegate choiceDelegate, Action cancelDelegate, object[] retDialogReference)
		{
			UgiUiUtil.ShowChoices(title, message, okButtonTitle, cancelButtonTitle, choices, initialSelectedIndex, choiceDelegate, cancelDelegate, retDialogReference);
		}

		public static void ShowOkCancel(string title, string message, string okButtonTitle, string cancelButtonTitle, Action okDelegate, Action cancelDelegate, object[] retDialogReference)
		{
			UgiUiUtil.ShowOkCancel(title, message, okButtonTitle, cancelButtonTitle, okDelegate, cancelDelegate, retDialogReference);
		}

		public static void ShowOk(string title, string message, string okButtonTitle, Action okDelegate, object[] retDialogReference)
		{
			UgiUiUtil.ShowOk(title, message, okButtonTitle, okDelegate, retDialogReference);
		}

		public static void CloseDialogWithoutCallingCompletion(object dialog)
		{
			UgiUiUtil.CloseDialogWithoutCallingCompletion(dialog);
		}

		public static void UpdateDialogMessage(object dialog, string message)
		{
			UgiUiUtil.UpdateDialogMessage(dialog, message);
		}

		public void ShowWaiting(string message, Action cancelDelegate)
		{
			UgiUiUtil.ShowWaiting(message, cancelDelegate);
		}

		public void ShowWaiting(string message)
		{
			UgiUiUtil.ShowWaiting(message);
		}

		public void HideWaiting()
		{
			UgiUiUtil.HideWaiting();
		}
	}
}
