using System;
using System.Collections.Generic;

namespace PrivoTia
{
	/** This class handles scanning for RFID tags. It is created with UGI.StartInventory() and ended with StopInventory(). Attempting to start another Inventory with another call to UGI.StartInventory automatically stops this one if it is running.
	 * 
	 * Requires a UgiInventoryDelegate to get results from the inventory activity.
	 * 
	 * An inventory may be restarted by resumeInventory(), which return to active scanning via the previously set delegate.
	 * 
	 * The readers available to UGI typically have two antennas, which switch back and forth about three times per second. At this switching rate the inventory will report finding a tag when either antenna sees it, but the RSSI will be reported with respect to the true power level over time. So, a tag that is right in front of one antenna but far away from the second antenna will appear to have a very low RSSI, even though it is receiving very strong power from one of the antennas.
	 * 
	 * Tags only report on their RSSI once when they come into range and become visible. If they stay in range they will not update their RSSI. However, there are two ways to get information about comparative power levels. First, set rfidConfiguration::detailedPerReadData = true. This causes the library to collect the RSSI for a number of successful finds (given by rfidConfiguration::detailedPerReadNumReads), which will appear incrementally in the tag's UgiDetailedPerReadData corrected for the antenna RSSI offsets given there. And second, by setting rfidConfiguration::reportSubsequentFinds tag : This causes tags which are already visbile to be periodically rechecked. The delegate method inventoryDidFindTag() will report the tag with the number of reads since becoming visibile in numReads.
	 * 
	 * !Note: for the second antenna to be taken into account, you must set rfidConfiguration::continual tag : Continual inventory has to be used to determine RSSI for both antennas.
	 */
	public class UgiInventory
	{
		public const int NO_PASSWORD = 0; //!< Used with ProgramTag() to indicate an access point on a tag does not have a password

		/** This enum indicates the results of an inventory activity, o be returned to a UgiInventory::UgiInventoryDelegate with inventoryDidStop() */
		public enum InventoryResults
		{
			Ok,					//!< The inventory completed successfully
			ErrorSending,		//!< The device or communication API failed while sending back inventory results
			LostConnection,		//!< Connection to the device was lost
			HardwareError,		//!< The reader produced a nonspecific error
			BatteryTooLow,		//!< The battery is nearly dead
			TemperatureTooHigh,	//!< The reader is too hot and cannot operate
			NotProvisioned,		//!< The reader is not ready to perform a task
			RegionNotSet		//!< A region must be set on some device types before performing a task
		};

		/* This enum indicates the results of an access to a tag's memory banks (e.g. ProgramTag, WriteTag, etc.).
		 * These are returned as parameters to the delegate methods. */
		public enum TagAccessReturnValues
		{
			Ok,						//!< The operation completed successfully */
			WrongPassword,			//!< The provided password did not match any password on the tag that reported being lockable
			PasswordRequired,		//!< A tag was lockable, but a 0 password was provided (where locks obviously can't be undone).
			MemoryOverrun,			//!< A write caused a limited size memory area to overflow (such as the 96-bit or 128-bit EPC) where the rest of memory is unavailable for writing data
			TagNotFound,			//!< The tag was out of range
			GeneralError,			//!< A general error, such as the antenna currently being off, more than one inventory being active at a time, the current region doesn't allow the requested command, etc.
		};

		/** This enum indicates the bit values for masks and actions for Ugi::LockUnlockTag. Because we have selected to use the default 32-bit unlock passcode on the tag and because the reader sends 4 bits at a time, the mask and action are shifted left four bits to left justify them in the Lock command. Thus the access password mask is 0100 rather than the datasheet's 0001, etc. Also note that in addition to the bit arrangement described here, which supports 5 different memory bank locks with a write action, that additional access passwords and right action settings can be provided to run a full eight memory bank lock, which will then generate two commands to the tag, one for each group of four memory banks. All groups of four use the same passowrd, however. */
		public static class LockUnlockMaskAndAction
		{
			public const int KILL_PASSWORD_MASK_BIT_OFFSET = 18; //!< The bit offset in the LockUnlockMaskAndAction of the killPassword
			public const int ACCESS_PASSWORD_MASK_BIT_OFFSET = 16; //!< The bit offset in the LockUnlockMaskAndAction of the accessPassword
			public const int EPC_MASK_BIT_OFFSET = 14; //!< The bit offset in the LockUnlockMaskAndAction of the EPC
			public const int TID_MASK_BIT_OFFSET = 12; //!< The bit offset in the LockUnlockMaskAndAction of the TID
			public const int USER_MASK_BIT_OFFSET = 10; //!< The bit offset in the LockUnlockMaskAndAction of the User Memory

			public const int KILL_PASSWORD_ACTION_BIT_OFFSET = 8; //!< The bit offset in the LockUnlockMaskAndAction of the killPassword action bits
			public const int ACCESS_PASSWORD_ACTION_BIT_OFFSET = 6; //!< The bit offset in the LockUnlockMaskAndAction of the accessPassword action bits
			public const int EPC_ACTION_BIT_OFFSET = 4; //!< The bit offset in the LockUnlockMaskAndAction of the EPC action bits
			public const int TID_ACTION_BIT_OFFSET = 2; //!< The bit offset in the LockUnlockMaskAndAction of the TID action bits
			public const int USER_ACTION_BIT_OFFSET = 0; //!< The bit offset in the LockUnlockMaskAndAction of the User Memory action bits

			public const int MASK_CHANGE_NONE = 0; //!< The value for a mask to allow an action to change nothing. Used with an ACTION_XXX below.
			public const int MASK_CHANGE_PERMALOCK = 1; //!< The value for a mask to allow an action to change the permalock settings of a bank. Used with an ACTION_XXX below.
			public const int MASK_CHANGE_WRITABLE = 2; //!< The value for a mask to allow an action to change whether a bank is writable or not. Used with an ACTION_XXX below.
			public const int MASK_CHANGE_WRITABLE_AND_PERMALOCK = 3; //!< The value for a mask to allow an action to change the permalock and writability of a bank. Used with an ACTION_XXX below.

			public const int ACTION_WRITABLE = 0; //!< The value for making a bank writable. Used with a MASK_XXX.
			public const int ACTION_PERMANENTLY_WRITABLE = 1; //!< The value for making a bank permanently writable. Used with a MASK_XXX.
			public const int ACTION_WRITE_RESTRICTED = 2; //!< The value for making a bank restricted writable (that is, where the access password must be given on the subsequent write for it to succeed). Used with a MASK_XXX.
			public const int ACTION_PERMANENTLY_NOT_WRITABLE = 3; //!< The value for making a bank permanently not writable. Used with a MASK_XXX.
		}

		/** Delegate for stopInventory() */
		public delegate void StopInventoryDelegate();
		/** Delegate for programTag(), writeTag(), lockUnlockTag(), etc */
		public delegate void TagAccessDelegate(UgiTag tag, TagAccessReturnValues result);
		/** Delegate for customCommandToTag() */
		public delegate void TagCustomCommandDelegate(UgiTag tag, bool headerBit, byte[] response, TagAccessReturnValues result);
		/** Delegate for readTag() */
		public delegate void TagReadDelegate(UgiTag tag, byte[] data, TagAccessReturnValues result);

		/* Delegate for changePowerLevel() */
		public delegate void ChangePowerDelegate(bool success);



		/** The configuration used for this inventory, which will either be the default deivce configuration if null was passed to startInventory(), or the configuration passed there. */
		public UgiRfidConfiguration Configuration { get; private set; }
		/** The timestamp when the scanning began */
		public DateTime StartTime { get; private set; }

		/** Look up a UGI tag from its EPC code
		 *
		 * @param epc the tag to lookup in the UgiInventory
		 * @return the UgiTag with the specified UgiEpc, or null if none
		 */
		public UgiTag TagByEpc(UgiEpc epc)
		{
			// Returns null rather than throwing when the EPC has never been recorded, so callers
			// in the tag-access callbacks must tolerate a null tag.
			return tagsByEpc.ContainsKey(epc) ? tagsByEpc[epc] : null;
		}

		/// <summary>
		/// EPCs the delegate filtered out; once added here a tag is never looked at again for the
		/// life of this inventory, even if later reads arrive.
		/// </summary>
		private ISet<UgiEpc> ignoredEpcs = new HashSet<UgiEpc>();

		/// <summary>
		/// Keyed by EPC, so ProgramTag must remove and re-add the entry when a tag's EPC changes or
		/// lookups by the new EPC will miss it.
		/// </summary>
		private Dictionary<UgiEpc, UgiTag> tagsByEpc = new Dictionary<UgiEpc, UgiTag>();

		/** The list of all the tags currently managed by this UgiInventory. */
		public List<UgiTag> Tags
		{
			// Returns a fresh copy so callers can enumerate while callbacks keep adding tags on
			// the main thread.
			get { return new List<UgiTag>(tagsByEpc.Values); }
		}

		/** Indicates if the inventory is temporarily stopped via a call to UgiInventory::pauseInventory() without having to determine if UGI is connected and which inventory is active. */
		public bool IsPaused
		{
			// Only the active inventory can be paused; a stale instance reports false without
			// asking the native layer.
			get { return (this == ugi.ActiveInventory) && UgiInternal._InventoryIsStoppedTemporarily(inventoryToken); }
		}

		/** Indicates if the inventory is running */
		public bool IsScanning
		{
			get { return UgiInternal._InventoryGetIsRunning(); }
		}

		/** Indicate the number of inventory rounds executed after inventory has started, even if the inventory is currently paused. */
		public int NumInventoryRounds
		{
			get { return inventoryToken == 0 ? numInventoryRoundsWhenReleased : UgiInternal._InventoryGetNumberOfInventoryCycles(inventoryToken); }
		}

		private Ugi ugi;
		private IUgiInventoryDelegate theDelegate;
		private long inventoryToken;
		/// <summary>
		/// Holds the round count captured when the native state was released, since inventoryToken
		/// is zeroed at that point.
		/// </summary>
		private int numInventoryRoundsWhenReleased;

		/// <summary>
		/// These delegate instances are kept in fields so the garbage collector does not reclaim
		/// them while native code still holds the function pointers.
		/// </summary>
		private UgiInternal.InventoryStateCallback stateCallback;
		private UgiInternal.InventoryTagChangedCallback tagChangedCallback;
		private UgiInternal.InventoryHistoryCallback historyCallback;
		private UgiInternal.InventoryReleaseStateCallback releaseStateCallback;

		/// <summary>
		/// Each pending tag operation's callback is held here until it fires, for the same reason;
		/// the callback removes itself when done.
		/// </summary>
		private HashSet<UgiInternal.InventoryProgramTagCallback> programTagCallbacks = new HashSet<UgiInternal.InventoryProgramTagCallback>();
		private HashSet<UgiInternal.InventoryWriteTagCallback> writeTagCallbacks = new HashSet<UgiInternal.InventoryWriteTagCallback>();
		private HashSet<UgiInternal.InventoryLockUnlockTagCallback> lockUnlockTagCallbacks = new HashSet<UgiInternal.InventoryLockUnlockTagCallback>();
		private HashSet<UgiInternal.InventoryReadTagCallback> readTagCallbacks = new HashSet<UgiInternal.InventoryReadTagCallback>();
		private HashSet<UgiInternal.InventoryCustomCommandToTagCallback> customCommandToTagCallbacks = new HashSet<UgiInternal.InventoryCustomCommandToTagCallback>();
		private HashSet<UgiInternal.InventoryChangePowerCallback> changePowerCallbacks = new HashSet<UgiInternal.InventoryChangePowerCallback>();

		/// <summary>
		/// After this, inventoryToken is 0, and further native calls made through this instance
		/// pass that 0 token.
		/// </summary>
		internal void ClearInventoryToken(int numInventoryRounds) { numInventoryRoundsWhenReleased = numInventoryRounds; inventoryToken = 0; }

		internal UgiInventory(Ugi ugi, UgiRfidConfiguration configuration, IUgiInventoryDelegate del)
		{
			this.ugi = ugi;
			Configuration = configuration;
			StartTime = DateTime.Now;
			theDelegate = del;
		}

		/// <summary>
		/// Flattens the EPC list into one byte array plus a parallel array of lengths, because the
		/// native call takes them separately. Example: EPCs of 12 and 16 bytes give allEpcBytes of
		/// 28 bytes and lengths {12, 16}.
		/// </summary>
		internal void StartInventory(List<UgiEpc> epcs, bool epcsAreIgnoreList)
		{
			// A null list is treated the same as an empty one, and both arrays are then passed as
			// null.
			int numEpcs = epcs != null ? epcs.Count : 0;

			byte[] allEpcBytes = null;
			int[] epcByteLengthArray = null;
			if (numEpcs > 0) {
				int totalNumBytes = 0;
				for (int i = 0; i < numEpcs; i++)
					totalNumBytes += epcs[i].Bytes.Length;
				allEpcBytes = new byte[totalNumBytes];
				epcByteLengthArray = new int[numEpcs];

				// Reused as the write position into allEpcBytes during the copy pass.
				totalNumBytes = 0;
				for (int i = 0; i < numEpcs; i++) {
					byte[] bytes = epcs[i].Bytes;
					epcByteLengthArray[i] = bytes.Length;

					for (int j = 0; j < bytes.Length; j++)
						allEpcBytes[totalNumBytes++] = bytes[j];
				}
			}

			// Must be assigned to fields before _InventoryStart so the delegates outlive this
			// method call.
			stateCallback = new UgiInternal.InventoryStateCallback(StateCallback);
			tagChangedCallback = new UgiInternal.InventoryTagChangedCallback(TagChangedCallback);
			historyCallback = new UgiInternal.InventoryHistoryCallback(HistoryCallback);
			releaseStateCallback = new UgiInternal.InventoryReleaseStateCallback(ReleaseStateCallback);

			inventoryToken = UgiInternal._InventoryStart(allEpcBytes, epcByteLengthArray, numEpcs, epcsAreIgnoreList, Configuration.ToInternal(), stateCallback, tagChangedCallback, historyCallback, releaseStateCallback);
		}

		internal void StateCallback(bool starting, int completedResult, long inventoryToken)
		{
			// Native callbacks arrive on another thread; delegate calls are marshalled to the UI
			// thread.
			Util.RunInMainThread(() => {
				if (starting) {
					theDelegate.InventoryDidStart();
				} else {
					InventoryResults result;
					// Native result codes map to InventoryResults here; any code not listed
					// becomes HardwareError.
					if (completedResult == 0) {
						result = InventoryResults.Ok;
						ugi.ClearActiveInventory(); // For UgiInventory.Ok, we are responsible for doing this
					} else if (completedResult == 99) {
						result = InventoryResults.LostConnection;
					} else {
						ugi.ClearActiveInventory();
						if (completedResult == 98) {
							result = InventoryResults.ErrorSending;
						} else if (completedResult == 7) {
							result = InventoryResults.BatteryTooLow;
						} else if (completedResult == 8) {
							result = InventoryResults.TemperatureTooHigh;
						} else if (completedResult == 9) {
							result = InventoryResults.NotProvisioned;
						} else if (completedResult == 10) {
							result = InventoryResults.RegionNotSet;
						} else {
							result = InventoryResults.HardwareError;
						}
					}

					theDelegate.InventoryDidStop(result);

					// The one-shot stop delegate is called after InventoryDidStop and then
					// cleared, so it runs at most once per StopInventory call.
					if (stopInventoryDelegate != null) {
						stopInventoryDelegate();
						stopInventoryDelegate = null;
					}
				}
			});
		}

		StopInventoryDelegate stopInventoryDelegate;

		/** Stop the current inventory and return the results in a call to the delegate's inventoryDidStop() */
		public void StopInventory(StopInventoryDelegate del)
		{
			// Only the inventory that is currently active may be stopped; any other instance
			// throws.
			if (this != ugi.ActiveInventory)
				throw new Exception("stopInventory() called when not the active inventory");

			// When the native stop succeeds, completion is deferred to StateCallback, which fires
			// the stored delegate.
			if (UgiInternal._InventoryStop(inventoryToken)) {
				stopInventoryDelegate = del;
			} else {
				// No inventory was active on the device, which can happen as a result of a conjunction of connect / disconnects and background execution, generally where the state of the connection and UGI changed while the app was in the background (and there fore not processing State Change notifications).
				theDelegate.InventoryDidStop(InventoryResults.Ok);
				ugi.ClearActiveInventory(); // For UgiInventory.Ok, we are responsible for doing this
				if (del != null) {
					del();
				}
			}
		}

		internal void TagChangedCallback(bool firstRead, bool visibilityChanged, int numReads, IntPtr epcPtr, int epcLength, IntPtr tidPtr, int tidLength, IntPtr userPtr, int userLength, IntPtr reservedPtr, int reservedLength, Int64 firstReadTimeTicks, int totalReads, Int64 mostRecentReadTicks, double mostRecentRssiI, double mostRecentRssiQ, bool isVisible, IntPtr readHistoryPtr, int readHistoryLength, int numDetailed, IntPtr detailed_timestamp, IntPtr detailed_frequency, IntPtr detailed_rssiI, IntPtr detailed_rssiQ, IntPtr detailed_readData1, IntPtr detailed_readData2, long inventoryToken)
		{
			// Unmarshalling happens on the calling thread, before switching threads, so the native
			// buffers are copied while they are still valid.
			byte[] epcBytes = Util.UnMarshalByteArray(epcPtr, epcLength);
			UgiEpc epc = UgiEpc.FromBytes(epcBytes);
			byte[] tidBytes = Util.UnMarshalByteArray(tidPtr, tidLength);
			byte[] userBytes = Util.UnMarshalByteArray(userPtr, userLength);
			byte[] reservedBytes = Util.UnMarshalByteArray(reservedPtr, reservedLength);
			DateTime firstReadTime = Util.LongToDateTime(firstReadTimeTicks);
			DateTime mostRecentRead = Util.LongToDateTime(mostRecentReadTicks);

			int[] readHistory = Util.UnMarshalIntArray(readHistoryPtr, readHistoryLength);

			UgiDetailedPerReadData[] perReadData = null;
			// Detailed per-read arrays are only unmarshalled when the native side reports entries;
			// otherwise perReadData stays null for the delegate.
			if (numDetailed > 0) {
				perReadData = new UgiDetailedPerReadData[numDetailed];
				long[] ms = Util.UnMarshalLongArray(detailed_timestamp, numDetailed);
				int[] fs = Util.UnMarshalIntArray(detailed_frequency, numDetailed);
				double[] I = Util.UnMarshalDoubleArray(detailed_rssiI, numDetailed);
				double[] Q = Util.UnMarshalDoubleArray(detailed_rssiQ, numDetailed);
				int[] r1 = Util.UnMarshalIntArray(detailed_readData1, numDetailed);
				int[] r2 = Util.UnMarshalIntArray(detailed_readData2, numDetailed);
				for (int i = 0; i < numDetailed; i++)
					perReadData[i] = new UgiDetailedPerReadData(Util.LongToDateTime(ms[i]), fs[i], I[i], Q[i], r1[i], r2[i]);
			}
			Util.RunInMainThread(() => {

				// By asking for a delegate, the user can ask to filter a tag out, in which case it is simply ignored. Otherwise, it would be recorded, appear, be included in intermediate and final results, etc.
				if (!ignoredEpcs.Contains(epc)) {
					UgiTag tag = TagByEpc(epc);

					if (tag != null) {
						tag.Update(tidBytes, userBytes, reservedBytes, isVisible, totalReads, mostRecentRead, mostRecentRssiI, mostRecentRssiQ, readHistory);
					} else if (theDelegate.InventoryFilter(epc)) {
						ignoredEpcs.Add(epc);
						return;
					} else {
						tag = new UgiTag(epc, tidBytes, userBytes, reservedBytes, firstReadTime);
						tag.Update(tidBytes, userBytes, reservedBytes, isVisible, totalReads, mostRecentRead, mostRecentRssiI, mostRecentRssiQ, readHistory);
						tagsByEpc.Add(epc, tag);
					}

					if (firstRead)
						theDelegate.InventoryTagFound(tag, perReadData);

					// Subsequent-find reports are only sent for non-first reads that carry a
					// nonzero read count.
					if (!firstRead && numReads != 0) {
						theDelegate.InventoryTagSubsequentFinds(tag, numReads, perReadData);
					}

					if (visibilityChanged)
						theDelegate.InventoryTagChanged(tag, firstRead);
				}
			});
		}



		internal void HistoryCallback(int numCurrentlyVisibleTags, long inventoryToken)
		{
			Util.RunInMainThread(() => {
				theDelegate.InventoryHistoryInterval();
			});
		}

		internal void ReleaseStateCallback(long cb, int numInventoryRounds, long inventoryToken)
		{
			Util.RunInMainThread(() => {
				// The native release acknowledgement is sent before the token is cleared, because
				// the call still needs the current token.
				UgiInternal._InventoryReleaseStateCallbackCallback(cb, inventoryToken);
				ClearInventoryToken(numInventoryRounds);
			});
		}

		/** Pause the active inventory, if it is running. Unlike stopInventory() this does not return the device to command mode over a long range communication interface. */
		public void PauseInventory()
		{
			UgiInternal._PauseInventory(inventoryToken);
		}

		/** Resume the inventory if it it has been stopped after an Ugi::StopInventory() or Ugi::PauseInventory() call. An existing Ugi::UgiInventoryDelegate must be attached to the inventory scan. */
		public void ResumeInventory()
		{
			// Passing null configuration keeps the configuration already in use.
			UgiInternal._ResumeInventory(null, inventoryToken);
		}

		/** Same as resumeInventory(), except that the new UgiRfidConfiguration is used for all future scans, rather than the existing configuration (which remains the same). 
 		 *
		 * @param configuration is a new RfidConfiguration to replace the original for all subsequent scans
		 */
		public void ResumeInventory(UgiRfidConfiguration configuration)
		{
			UgiInternal._ResumeInventory(configuration.ToInternal(), inventoryToken);
		}

		/**
		 * Write a new EPC to a tag. Repeat: Only the EPC bank (bank 1) will be overwritten, without any effect on other memory.
		 */
		public void ProgramTag(UgiEpc oldEpc, UgiEpc newEpc, int password, TagAccessDelegate completionDelegate)
		{
			UgiInternal.InventoryProgramTagCallback cb = null;
			// The callback removes itself from programTagCallbacks once it has run, so the set
			// only holds pending operations.
			cb = (IntPtr oldEpcPtr, int oldEpcLength, IntPtr newEpcPtr, int newEpcLength, int resultInt) => {
				byte[] oldEpcBytes = Util.UnMarshalByteArray(oldEpcPtr, oldEpcLength);
				byte[] newEpcBytes = Util.UnMarshalByteArray(newEpcPtr, newEpcLength);
				Util.RunInMainThread(() => {
					TagAccessReturnValues result = (TagAccessReturnValues)resultInt;
					UgiEpc.FromBytes(oldEpcBytes);

					UgiTag tag = TagByEpc(oldEpc);
					if (result == TagAccessReturnValues.Ok && tag != null) {
						// On success the tag is re-keyed under the new EPC; on failure the map is
						// left unchanged.
						tagsByEpc.Remove(oldEpc);
						UgiEpc.FromBytes(newEpcBytes);
						tag.ChangeEpc(newEpc);
						tagsByEpc.Add(newEpc, tag);
					}

					completionDelegate(tag, result);
				});
				lock (programTagCallbacks) programTagCallbacks.Remove(cb);
			};

			lock (programTagCallbacks) programTagCallbacks.Add(cb);
			// Registered before the native call so the callback is already rooted if it fires at
			// once.
			UgiInternal._ProgramTag(oldEpc.Bytes, oldEpc.Bytes.Length, newEpc.Bytes, newEpc.Bytes.Length, password, cb, inventoryToken);
		}

		/** Write one of the memory banks of a tag by EPC code.
 		 *
		 * @param epc The EPC of the tag to write.
		 * @param memoryBank The bank selection, one of MemoryBank_Epc, MemoryBank_Tid, or MemoryBank_User.
		 * @param offset An offset into the memory bank to write, where 0 is the beginning of the memory bank.
		 * @param data Bytes to write.
		 * @param previousData Expected previous bytes, or NULL if previousData is to be ignored.
		 * @param password An access password, or NO_PASSWORD if the bank is unlocked.
		 * @param completionDelegate returns tag and result
		 */
		public void WriteTag(UgiEpc epc, UgiRfidConfiguration.MemoryBank memoryBank, int offset, byte[] data, byte[] previousData, int password, TagAccessDelegate completionDelegate)
		{
			UgiInternal.InventoryWriteTagCallback cb = null;
			cb = (epcPtr, epcLength, resultInt) => {
				byte[] epcBytes = Util.UnMarshalByteArray(epcPtr, epcLength);
				Util.RunInMainThread(() => {
					TagAccessReturnValues result = (TagAccessReturnValues)resultInt;
					UgiEpc.FromBytes(epcBytes);

					UgiTag tag = TagByEpc(epc);

					completionDelegate(tag, result);
				});
				lock (writeTagCallbacks) writeTagCallbacks.Remove(cb);
			};

			lock (writeTagCallbacks) writeTagCallbacks.Add(cb);
			// data must not be null, because its Length is read here.
			UgiInternal._WriteTag(epc.Bytes, epc.Bytes.Length, (int)memoryBank, offset, data, data.Length, previousData, password, cb, inventoryToken);
		}

		/** Program the Access Password of a tag. This is just a convenience method which calls Ugi::WriteTag() with the appropriate parameters */
		public void SetTagAccessPassword(UgiEpc epc, int currentPassword, int newPassword, TagAccessDelegate completionDelegate)
		{
			// The password is written big-endian. Example: 0x12345678 becomes bytes 12 34 56 78.
			byte[] bytes = new byte[4];
			bytes[0] = (byte)((newPassword >> 24) & 255);
			bytes[1] = (byte)((newPassword >> 16) & 255);
			bytes[2] = (byte)((newPassword >> 8) & 255);
			bytes[3] = (byte)((newPassword >> 0) & 255);
			// The access password is written at byte offset 4 of the Reserved bank, and the kill
			// password at offset 0.
			WriteTag(epc, UgiRfidConfiguration.MemoryBank.Reserved, 4, bytes, null, currentPassword, completionDelegate);
		}

		/** Program the Kill Password of a tag. This is just a convenience method which calls Ugi::WriteTag() with the appropriate parameters */
		public void SetTagKillPassword(UgiEpc epc, int currentPassword, int killPassword, TagAccessDelegate completionDelegate)
		{
			byte[] bytes = new byte[4];
			bytes[0] = (byte)((killPassword >> 24) & 255);
			bytes[1] = (byte)((killPassword >> 16) & 255);
			bytes[2] = (byte)((killPassword >> 8) & 255);
			bytes[3] = (byte)((killPassword >> 0) & 255);
			WriteTag(epc, UgiRfidConfiguration.MemoryBank.Reserved, 0, bytes, null, currentPassword, completionDelegate);
		}

		/** Lock or unlock a tag, using a mask and action built from LockUnlockMaskAndAction */
		public void LockUnlockTag(UgiEpc epc, int maskAndAction, int password, TagAccessDelegate completionDelegate)
		{
			UgiInternal.InventoryLockUnlockTagCallback cb = null;
			cb = (epcPtr, epcLength, resultInt) => {
				byte[] epcBytes = Util.UnMarshalByteArray(epcPtr, epcLength);
				Util.RunInMainThread(() => {
					TagAccessReturnValues result = (TagAccessReturnValues)resultInt;
					UgiEpc.FromBytes(epcBytes);

					UgiTag tag = TagByEpc(epc);

					completionDelegate(tag, result);
				});
				lock (lockUnlockTagCallbacks) lockUnlockTagCallbacks.Remove(cb);
			};
			lock (lockUnlockTagCallbacks) lockUnlockTagCallbacks.Add(cb);

			UgiInternal._LockUnlockTag(epc.Bytes, epc.Bytes.Length, maskAndAction, password, cb, inventoryToken);
		}

		/** Read a specified memory bank starting at an specified offset and for a specified amount of length.
 		 *
		 * @param epc The EPC of the tag to read.
		 * @param memoryBank The bank selection, one of MemoryBank_Epc, MemoryBank_Tid, or MemoryBank_User.
		 * @param offset An offset into the memory bank to read, where 0 is the beginning of the memory bank.
		 * @param minNumBytes The minimum number of bytes to read
		 * @param maxNumBytes The maximum number of bytes to read
		 * @param completionDelegate the delegate for the results
		 */
		public void ReadTag(UgiEpc epc, UgiRfidConfiguration.MemoryBank memoryBank, int offset, int minNumBytes, int maxNumBytes, UgiInventory.TagReadDelegate completionDelegate)
		{
			UgiInternal.InventoryReadTagCallback cb = null;
			cb = (epcPtr, epcLength, dataPtr, dataLength, resultInt) => {
				// The read and custom-command callbacks unmarshal data on the native callback
				// thread; the tag lookup and the completion delegate run on the main thread.
				TagAccessReturnValues result = (TagAccessReturnValues)resultInt;

				byte[] epcBytes = Util.UnMarshalByteArray(epcPtr, epcLength);
				UgiEpc.FromBytes(epcBytes);

				byte[] data = null;

				// Data is only copied when the result is Ok, so on failure the delegate receives
				// null data.
				if (result == TagAccessReturnValues.Ok) {
					data = Util.UnMarshalByteArray(dataPtr, dataLength);
				}

				Util.RunInMainThread(() => {
					UgiTag tag = TagByEpc(epc);
					completionDelegate(tag, data, result);
				});
				lock (readTagCallbacks) readTagCallbacks.Remove(cb);
			};
			lock (readTagCallbacks) readTagCallbacks.Add(cb);

			UgiInternal._ReadTag(epc.Bytes, epc.Bytes.Length, (int)memoryBank, offset, minNumBytes, maxNumBytes, cb, inventoryToken);
		}

		/** Advanced method to send a custom command to a tag.
		 *
		 * @param epc the epc of the tag to send the command to.
		 * @param command 16 or fewer bytes specifying the MSB-first command code and data to transmit to the tag. If a partial byte is transmitted, it should be left justified in the last transmitted byte. 0 padding is allowed and will not affect the transmission.
		 * @param commandBits The number of actual valid bits contained in the command passed in, starting with the MSB of command[0] and using the bits in order thereafter, ignoring bits in the command array after the end of commandBits.
		 * @param responseBitLengthNoHeaderBit Any expected response with no response header bit bit length
		 * @param responseBitLengthWithHeaderBit Any expected response with response header bit bit length
		 * @param receiveTimeoutUsec How long to wait for the tag to respond to a command before giving up. Note that if both no header bit and with header bit responses are expected, it is recommended that the larger (with header bit) number be used here.
		 * @param completionDelegate the return parameters of the following values: tag The tag that was read from or null if the tag was not in range/visible; hadHeaderBit the server-side reader may have removed the header bit for the application if the tag reported it had a header bit, which is specified in the EPC Gen2 specification. This flag indicates whether one was originally specified from the tag or not; response the data received from the tag, or null if the tag was not visible; result one of TagAccessReturnResult.
		 */
		public void CustomCommandToTag(UgiEpc epc, byte[] command, int commandBits, int responseBitLengthNoHeaderBit, int responseBitLengthWithHeaderBit, int receiveTimeoutUsec, UgiInventory.TagCustomCommandDelegate completionDelegate)
		{
			UgiInternal.InventoryCustomCommandToTagCallback cb = null;
			cb = (epcPtr, epcLength, headerBit, responsePtr, responseLength, resultInt) => {
				TagAccessReturnValues result = (TagAccessReturnValues)resultInt;

				byte[] epcBytes = Util.UnMarshalByteArray(epcPtr, epcLength);
				UgiEpc.FromBytes(epcBytes);

				byte[] response = null;

				if (result == TagAccessReturnValues.Ok) {
					response = Util.UnMarshalByteArray(responsePtr, responseLength);
				}

				Util.RunInMainThread(() => {
					UgiTag tag = TagByEpc(epc);
					completionDelegate(tag, headerBit, response, result);
				});
				lock (customCommandToTagCallbacks) customCommandToTagCallbacks.Remove(cb);
			};
			lock (customCommandToTagCallbacks) customCommandToTagCallbacks.Add(cb);

			// The command array length is passed along with commandBits, so trailing bytes beyond
			// commandBits are still sent in the buffer.
			UgiInternal._CustomCommandToTag(epc.Bytes, epc.Bytes.Length, commandBits, command, command.Length, responseBitLengthNoHeaderBit, responseBitLengthWithHeaderBit, receiveTimeoutUsec, cb, inventoryToken);
		}

		/** Change the power levels used by the running inventory. */
		public void ChangePower(double initialPowerLevel, double minPowerLevel, double maxPowerLevel, UgiInventory.ChangePowerDelegate completionDelegate)
		{
			UgiInternal.InventoryChangePowerCallback cb = null;
			cb = (resultInt) => {
				Util.RunInMainThread(() => {
					// Only TagAccessReturnValues.Ok counts as success; any other code reports
					// false.
					Boolean result = (TagAccessReturnValues)resultInt == TagAccessReturnValues.Ok;
					completionDelegate(result);
				});
				lock (changePowerCallbacks) changePowerCallbacks.Remove(cb);
			};
			lock (changePowerCallbacks) changePowerCallbacks.Add(cb);

			UgiInternal._ChangePower(initialPowerLevel, minPowerLevel, maxPowerLevel, cb, inventoryToken);
		}
	}
}
