using System;

namespace PrivoTia
{
    /// <summary>
    /// Part of the configuration code you will need to write is a class derived from
    /// this interface.  All methods and properties declared below are optional,
    /// but if you do none of the work, the chip will appear unresponsive to the user.
    /// </summary>
    public interface IUgiConfigurationDelegate
    {
        /// <summary>
        /// If you would like to use the headphone audio device, set this property
        /// to true.  If you are using the phone's audio, set this property to false.
        ///
        /// This property MUST be set before version information is read by the SDK.
        /// At that time it is too late to change this value.
        /// </summary>
        bool UseHeadphoneAudioDevice
        {
            // The value is read when version information is read, so a setter that runs later has
            // no effect on the audio device in use.
            get;
            // Set this from the constructor or before connecting, not in response to a later
            // callback.
            set;
        }
        /// <summary>
        /// Set this property to true if you would like the chip to prompt
        /// the user if we know there is a firmware update available.
        /// </summary>
        bool DoAutomaticFirmwareUpdate
        {
            // When this stays false, the update check does not begin, and none of the firmware
            // update callbacks below will be reached.
            get;
            // Setting it after the version has been requested may be too late for that
            // connection's update check.
            set;
        }
        /// <summary>
        /// Method called if there is a new update available for the firmware.
        /// This may happen asynchronously, so long after the version is first
        /// requested; you should make sure that you set DoAutomaticFirmwareUpdate
        /// to true so that the UI code knows to begin checking for updates.  Once
        /// the firmware update URL has been requested and downloaded, if a new
        /// firmware image is available, this method will be invoked; it will not
        /// be invoked if the firmware is already up-to-date.
        ///
        /// To perform or abort the update, call either the updateDelegate or the
        /// skipDelegate, respectively.
        /// </summary>
        /// <param name="info">
        /// Update information; see <see cref="UgiFirmwareUpdateInfo"/> for details.
        /// </param>
        /// <param name="updateDelegate">
        /// The main configuration class's
        /// <see cref="UgiConfiguration.PerformFirmwareUpdate"/> method; call that method
        /// to proceed with the update.
        /// </param>
        /// <param name="cancelDelegate">
        /// The main configuration class's
        /// <see cref="UgiConfiguration.DeclineFirmwareUpdate"/> method; call that method
        /// if the user chooses to not begin the update.
        /// </param>
        /// <param name="postponeDelegate">
        /// The main configuration class's
        /// <see cref="UgiConfiguration.PostponeFirmwareUpdate"/> method; call that method
        /// if the user chooses to not begin the update but to be reminded (possibly much later)
        /// that the update is still available.
        /// </param>
        void PromptForFirmwareUpdate(UgiFirmwareUpdateInfo info, Action updateDelegate, Action cancelDelegate, Action postponeDelegate);
        /// <summary>
        /// Method called if there was an error attempting to check for a new firmware update
        /// because of a communication problem with the update server.  You might queue another
        /// attempt later to check for updates.
        ///
        /// If you would like to retry immediately, invoke the delegate parameter.
        /// </summary>
        /// <param name="del">
        /// The main configuration class's
        /// <see cref="UgiConfiguration.CheckForFirmwareUpdate"/> method; call that method
        /// to try to re-load the firmware update URL.
        /// </param>
        void NotifyFirmwareUpdateErrorLoadingUpdate(Action del);
        /// <summary>
        /// Method called if there was an error attempting to begin a firmware update
        /// because of a communication problem with the update server.  You might queue another
        /// attempt later to check for updates.
        /// </summary>
        /// <param name="del">
        /// The main configuration class's
        /// <see cref="UgiConfiguration.PerformFirmwareUpdate"/> method; call that method
        /// to try to re-start a firmware update.
        /// </param>
        void NotifyFirmwareUpdateErrorStartingUpdate(Action del);
        /// <summary>
        /// Method called once a firmware update has begun.
        /// Use this method to notify the user that the chip is being upgraded.  Until the
        /// the update is either completed or fails, you will receive calls to
        /// UpdateFirmwareUpdateProgress(), followed by NotifyFirmwareUpdateSuccess() or
        /// NotifyFirmwareUpdateFailure().
        /// </summary>
        /// <param name="cancelDelegate">
        /// If you would like to try to stop the update, invoke this delegate.  It may
        /// prove impossible to stop the update.
        /// </param>
        void DisplayFirmwareUpdateProgress(Action cancelDelegate);
        /// <summary>
        /// Method called to offer an estimate to the UI of how much of the firmware update
        /// has been uploaded to the chip.
        /// </summary>
        /// <param name="amountDone">
        /// Amount uploaded to the chip so far.
        /// </param>
        /// <param name="amountTotal">
        /// Total amount to upload; amountDone/amountTotal should be used by the UI
        /// code to show a "progress bar" to the user.
        /// </param>
        /// <param name="canCancel">
        /// Indicates whether the firmware update can be cancelled at the current time.
        /// </param>
        void UpdateFirmwareUpdateProgress(int amountDone, int amountTotal, bool canCancel);
        /// <summary>
        /// Method called when the firmware update has completed successfully.
        /// </summary>
        /// <param name="seconds">
        /// Number of seconds reported with the notification.
        /// </param>
        /// <param name="del">
        /// Delegate to invoke once the notification has been handled.
        /// </param>
        void NotifyFirmwareUpdateSuccess(int seconds, Action del);
        /// <summary>
        /// Method called if the firmware update was not successful.
        /// </summary>
        /// <param name="mustRetry">
        /// Indicates whether the firmware update must be retried for the RFID chip to
        /// become usable.
        /// </param>
        /// <param name="retryDelegate">
        /// Call this delegate to retry updating the firmware.  Before invoking this delegate,
        /// clear any notifications displayed in the UI since all that UI code is appropriate
        /// only to the firmware update which is now in progress again.
        /// </param>
        /// <param name="cancelDelegate">
        /// Call this delegate to stop attempting to update the firmware.
        /// </param>
        void NotifyFirmwareUpdateFailure(bool mustRetry, Action retryDelegate, Action cancelDelegate);
        /// <summary>
        /// Method called if a firmware update has been notified to the user via
        /// PromptForFirmwareUpdate() but the communications channel with the RFID chip
        /// was broken before the user could decide whether or not to begin the update.
        ///
        /// Any UI you put into place while you are waiting for PromptForFirmwareUpdate()
        /// to be called again should be taken down.
        /// </summary>
        void AbortFirmwareUpdateInteraction();
        /// <summary>
        /// Method called after a firmware update (or attempt), or if no firmware update
        /// is required, to indicate that the initial configuration activities have completed.
        /// You can try to utilize the RFID chip at this point.
        /// </summary>
        /// <param name="updated">
        /// True if a firmware update was performed, false otherwise.
        /// </param>
        void AfterFirmwareUpdate(bool updated);
        /// <summary>
        /// Method called when an attempt to load the region list fails.
        /// </summary>
        /// <param name="retryDelegate">
        /// Call the method indicated by this delegate to try retrieving the
        /// region list again.
        /// </param>
        void NotifyLoadRegionFailureWithDelegate(Action retryDelegate);

        /// <summary>
        /// Method to offer a set of possible setRegion targets to the UI code to approve.
        /// </summary>
        /// <param name="regionNames">
        /// The possible new regions supported by the RFID chip.
        /// </param>
        /// <param name="selectedIndex">
        /// The suggested index in regionNames which is the current region ID.
        /// </param>
        /// <param name="del">
        /// The method to invoke if the user selects a new region to activate.
        /// </param>
        void ChooseRegionFromRegions(String[] regionNames, int selectedIndex, IUgiConfigurationDelegate_ChooseRegionDelegate del);
        /// <summary>
        /// Method called when the user closes the region selection UI without choosing
        /// a new region to activate.
        /// </summary>
        void SetRegionCancelled();
        /// <summary>
        /// Method called when a new region has been successfully activated.
        /// </summary>
        void AfterSetRegionSuccess();
        /// <summary>
        /// Method to confirm with the user that the newly selected region should be activated.
        /// </summary>
        /// <param name="regionName">
        /// Name of region proposed for activation.
        /// </param>
        /// <param name="del">
        /// Delegate method to call with the confirmation.  If passed true, the new region will
        /// be activated; if passed false, setRegion will be aborted.
        /// </param>
        void ConfirmRegion(String regionName, IUgiConfigurationDelegate_ConfirmRegionDelegate del);
        /// <summary>
        /// Method called if setting a region was successful.
        /// </summary>
        /// <param name="regionName">
        /// Name of region which is now activated.
        /// </param>
        /// <param name="del">
        /// Delegate method associated with this notification; can be null.
        /// </param>
        void NotifySetRegionSuccess(String regionName, Action del);
        /// <summary>
        /// Method called if setting a region failed.
        /// </summary>
        /// <param name="regionName">
        /// Name of the region associated with this notification.
        /// </param>
        /// <param name="del">
        /// Delegate method to call for a retry if there is
        /// an easy retry option; can be null otherwise.
        /// </param>
        void NotifySetRegionFailure(String regionName, Action del);
        /// <summary>
        /// Method called if the firmware of the RFID chip does not support setting the region.
        /// </summary>
        void NotifyFirmwareDoesNotSupportSetRegion();
        /// <summary>
        /// Method called when the SDK begins a background configuration activity.
        /// If you maintain a user interface state of your own, at this
        /// time you would probably show some kind of waiting state.
        /// </summary>
        /// <param name="cause">
        /// Constant indicating the cause of the waiting state.
        /// </param>
        void StartBackgroundAction(IUgiConfigurationDelegate_WaitingCauses cause);
        /// <summary>
        /// Method called when the SDK has stopped performing configuration activities and
        /// there is no reason to show a waiting UI.
        /// </summary>
        void FinishBackgroundAction();
    }
    /// <summary>
    /// Receives the region name, not an index, so the value passed should be one of the strings
    /// offered in regionNames rather than a position in that array. Keeping this signature
    /// unchanged matters because ChooseRegionFromRegions takes this exact delegate type.
    /// </summary>
    public delegate void IUgiConfigurationDelegate_ChooseRegionDelegate(String regionName);
    /// <summary>
    /// Passing true goes ahead with activating the proposed region; passing false aborts setRegion,
    /// as described on ConfirmRegion. Every confirmation prompt should end in exactly one call, so
    /// a closed dialog should map to false rather than to no call.
    /// </summary>
    public delegate void IUgiConfigurationDelegate_ConfirmRegionDelegate(bool confirmed);
    /// <summary>
    /// The int base and explicit values fix each cause to a stable number. Code that stores, logs
    /// or switches on the numeric value depends on these numbers staying as written.
    /// </summary>
    public enum IUgiConfigurationDelegate_WaitingCauses : int
    {
        /// <summary>
        /// Zero is the enum's default, so an uninitialised or unrecognised cause reads as Generic.
        /// Implementations should treat unknown values like this one.
        /// </summary>
        Generic = 0,
        /// <summary>
        /// Pairs with the firmware update check, whose outcome arrives later through
        /// PromptForFirmwareUpdate or NotifyFirmwareUpdateErrorLoadingUpdate.
        /// </summary>
        LoadingFirmwareUpdate = 1,
        /// <summary>
        /// Pairs with loading the region list, which ends either in ChooseRegionFromRegions or in
        /// NotifyLoadRegionFailureWithDelegate.
        /// </summary>
        LoadingRegions = 2,
        /// <summary>
        /// Pairs with activating a region, which ends in NotifySetRegionSuccess or
        /// NotifySetRegionFailure.
        /// </summary>
        SettingRegion = 3,
        /// <summary>
        /// Pairs with beginning a firmware update, whose failure to start is reported through
        /// NotifyFirmwareUpdateErrorStartingUpdate.
        /// </summary>
        StartingUpdate = 4,
        /// <summary>
        /// New causes should be appended with the next number rather than inserted, so the existing
        /// values keep their meaning.
        /// </summary>
        LoadingDeviceList = 5,
    }
}
