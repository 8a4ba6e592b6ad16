namespace PrivoTia
{
	/** The UgiRfidConfiguration describes all of the configuration settings for the RFID reader in EPC Gen2. */
	public class UgiRfidConfiguration
	{
		/** Returns the default settings of UgiRfidConfiguration for a type of inventory.
 		 *
		 * @param type the type of RFID Configuration to create. Any type not listed otherwise gives LocateDistance.
		 */
		public static UgiRfidConfiguration ConfigWithInventoryType(InventoryTypes type)
		{
			// Maps each InventoryTypes value to the native preset number; these match the enum's
			// declared values, and anything unmatched falls back to 1 (LocateDistance).
			int intType;
			if (type == InventoryTypes.InventoryShortRange)
				intType = 2;
			else if (type == InventoryTypes.InventoryDistance)
				intType = 3;
			else if (type == InventoryTypes.LocateShortRange)
				intType = 4;
			else if (type == InventoryTypes.LocateVeryShortRange)
				intType = 5;
			else
				intType = 1;

			// Must match the 68-slot layout the native defaults call fills and FromInternal reads.
			double[] v = new double[68];
			UgiInternal._RfidConfigurationGetInventoryDefaults(v, intType);
			return UgiRfidConfiguration.FromInternal(v);
		}

		/** A power level from -11 to 31. The levels' dBm depend on the antenna gain and regulations affecting the device/device combination. The reader may cap this value. */
		public double InitialPowerLevel { get; set; }
		/** A minimum power level the inventory will scan to if inventory rounds do not yield results. */
		public double MinPowerLevel { get; set; }
		/** A maximum power level the inventory will scan to if inventory rounds do not yield results. */
		public double MaxPowerLevel { get; set; }
		/** An initial Q value that defines the matrix scanning approach EPC Gen2 uses to scan tags. Generally the larger will locate more tags, but take more time. */
		public int InitialQValue { get; set; }
		/** A minimum Q value. */
		public int MinQValue { get; set; }
		/** A maximum Q value. */
		public int MaxQValue { get; set; }
		/** A session form 0 to 3 indicating a set of measurements that will be made. Repeat: The session value is valid from 0 to 3. */
		public int Session { get; set; }
		/** The number of inventory rounds with no tags visible will cause toggling the verbose (B) bit in the query command. */
		public int RoundsWithNoFindsToToggleAB {get;set;}
		/** A decibel rating form -60 to 0 that controls reader sensitivity. Typically higher values access more tags. This value is used for ALL phases of the communication for a READ channel (Select, Query, Query Adjust, ACK). */
		public int Sensitivity { get; set; }
		/** A power level from -11 to 31 dBm to use for write tag commands. Write commands include lock, write, kill, and misc. write-like commands. This PowerLevel is used for ALL phases of the communication for a WRITE channel, except that the Select command might use a different parameter setup on some interfaces. */
		public double PowerLevelWrite { get; set; }
		/** A decibel rating from  from -60 to 0 that controls the reader sensitivity for write commands to the tags. Typically higher values access more tags. This value is used for ALL phases of the communication for write channel (Select, Authenticate, Write, ReqRN, Lock, Destroy/Kill, and Private Write). */
		public int SensitivityWrite { get; set; }
		/** Used when setting up a configuration to apply to a newly connected device. This is mostly used for internal devices and is a no-op for external devices */
		public bool SetListenBeforeTalk { get; set; }
		/** For devices where we cannot determine the region or we cannot set the device's region, this controls whether inventory obeys listen-before-talk or not. For now we only use this to avoid 900MHz on European readers. */
		public bool ListenBeforeTalk {get;set;}
		/** Limit the number of rounds per second EPC tags will be scanned to reduce tag find report overhead for the device and network. */
		public int MaxRoundsPerSecond { get; set; }
		/** A value from 0 to 14 that restricts the minimum number of TID bytes a tag must have to be visible during inventory. The setting applies to other memory bank targets and communication operations where a specified memory bank is accessed in an operation, so if an inventory were to select against the EPC (default) with minTidBytes != 0, only tags with at least this value could be selected. For all phases of communication (Select, Query, Query Adjust, ACK, RegRN, Read, Write, Kill, Lock) where applicable. */
		public int MinTidBytes { get; set; }
		/** A value from 0 to 14 that limits the maximum number of TID bytes a tag must have to be visible during inventory. If a tid were to have more memory than the specified max, it will return what was in memory up to the specified maxTidBytes count. For all phases of communication (Select, Query, Query Adjust, ACK, RegRN, Read, Write, Kill, Lock) where applicable. */
		public int MaxTidBytes { get; set; }
		/** A value from 0 to 62 that restricts the minimum number of bytes in USER memory a tag must have to be visible during inventory. For all phases of communication (Select, Query, Query Adjust, ACK, RegRN, Read, Write, Kill, Lock) where applicable. */
		public int MinUserBytes { get; set; }		
		/** A value from 0 to 62 that limits the maximum number of bytes in USER memory a tag must have to be visible during inventory. If a tid were to have more memory than the specified max, it will return what was in memory up to the specified maxUserBytes count. For all phases of communication (Select, Query, Query Adjust, ACK, RegRN, Read, Write, Kill, Lock) where applicable. */
		public int MaxUserBytes { get; set; }
		/** Reserved memory contains a 4 word kill password and access password, so this value is 8 unless there is an error. */
		public int MinReservedBytes { get; set; }
		/** Reserved memory contains a 4 word kill password and access password, so this value is 8 unless there is an error. */
		public int MaxReservedBytes { get; set; }
		/** NOT CURRENTLY SUPPORTED: A bit mask to select the specified bits against to choose to communicate with only specific tags or sets of tags. */
		public byte[] SelectMask { get; set; }
		/** NOT CURRENTLY SUPPORTED:  The number of bits in the select mask argument. */
		public int SelectMaskBitLength { get; set; }
		/** NOT CURRENTLY SUPPORTED: A bit offset into the selected memory bank to apply the select mask to. */
		public int SelectOffset { get; set; }
		/** NOT CURRENTLY SUPPORTED:  A memory bank from to apply the select mask to. */
		public MemoryBank SelectBank { get; set; }
		/** If TRUE, UGI will continually scan for tags after a round of scanning completes until the scan is stopped. */
		public bool Continual { get; set; }
		/** If TRUE, RSSI power information is recorded for each tag report. */
		public bool ReportRssi { get; set; }
		/** If TRUE, recorded RSSI power information is recorded detailed even further with timestamps for each tag find.  */
		public bool DetailedPerReadData { get; set; }
		/** The number of finds to record detailed data for when DetailedPerReadData is TRUE. */
		public int DetailedPerReadNumReads { get; set; }
		/** If greater than 0 then the first memory bank to record for each detailed data find. */
		public MemoryBank DetailedPerReadMemoryBank1 { get; set; }
		/** If greater than 0 then the word offset of the start of the first memory bank to record data */
		public int DetailedPerReadWordOffset1 { get; set; }
		/** If greater than 0 then the second memory bank to record for each detailed data find. */
		public MemoryBank DetailedPerReadMemoryBank2 { get; set; }
		/** If greater than 0 then the word offset of the start of the second memory bank to record data */
		public int DetailedPerReadWordOffset2 { get; set; }
		/** If TRUE then more than one tag report will be sent back for each inventory round */
		public bool ReportSubsequentFinds { get; set; }
		/** The type of sound to generate during inventory. */
		public SoundTypes SoundType { get; set; }
		/** The volume to play inventory sounds from. Note - this is currently unsupported on the common API wrappers. */
		public double Volume { get; set; }
		/** The interval in milliseconds between calls to the UGI_INVENTORY_HISTORY_CALLBACK during inventory. */
		public int HistoryIntervalMSec { get; set; }
		/** The depth in inventory rounds to keep track of tag history for the MRV bit, sounds, and LEDs. */
		public int HistoryDepth { get; set; }

		/** The inventory types supported by ConfigWithInventoryType */
		public enum InventoryTypes
		{
			LocateDistance = 1,
			InventoryShortRange = 2,
			InventoryDistance = 3,
			LocateShortRange = 4,
			LocateVeryShortRange = 5
		}

		/** The EPC Gen2 memory banks for addressing with tag commands */
		public enum MemoryBank
		{
			Reserved = 0,
			Epc = 1,
			Tid = 2,
			User = 3
		}

		/** Control values for the device's sound generation */
		public enum SoundTypes
		{
			None = 0, //!< no sound */
			GeigerCounter = 1,
			FirstFind = 2,
			FirstFindAndLast = 3
		}

		/// <summary>
		/// Slot layout: 0 to 35 hold the scalar settings in the order below, and 36 onward hold
		/// SelectMask bytes. Booleans are stored as nonzero meaning true.
		/// </summary>
		internal static UgiRfidConfiguration FromInternal(double[] source)
		{
			UgiRfidConfiguration rc = new UgiRfidConfiguration();

			rc.InitialPowerLevel = source[0];
			rc.MinPowerLevel = source[1];
			rc.MaxPowerLevel = source[2];
			rc.InitialQValue = (int) source[3];
			rc.MinQValue = (int) source[4];
			rc.MaxQValue = (int) source[5];
			rc.Session = (int) source[6];
			rc.RoundsWithNoFindsToToggleAB = (int) source[7];
			rc.Sensitivity = (int) source[8];
			rc.PowerLevelWrite = source[9];
			rc.SensitivityWrite = (int) source[10];
			rc.SetListenBeforeTalk = source[11] != 0.0;
			rc.ListenBeforeTalk = source[12] != 0.0;
			rc.MaxRoundsPerSecond = (int) source[13];
			rc.MinTidBytes = (int) source[14];
			rc.MaxTidBytes = (int) source[15];
			rc.MinUserBytes = (int) source[16];
			rc.MaxUserBytes = (int) source[17];
			rc.MinReservedBytes = (int) source[18];
			rc.MaxReservedBytes = (int) source[19];
			rc.Continual = source[20] != 0.0;
			rc.ReportRssi = source[21] != 0.0;
			rc.DetailedPerReadData = source[22] != 0.0;
			rc.ReportSubsequentFinds = source[23] != 0.0;
			rc.SoundType = (SoundTypes) (int) source[24];
			rc.Volume = source[25];
			rc.HistoryIntervalMSec = (int) source[26];
			rc.HistoryDepth = (int) source[27];
			rc.SelectMaskBitLength = (int) source[28];
			rc.SelectOffset = (int) source[29];
			rc.SelectBank = (MemoryBank) (int) source[30];
			rc.DetailedPerReadNumReads = (int) source[31];
			rc.DetailedPerReadMemoryBank1 = (MemoryBank) (int) source[32];
			rc.DetailedPerReadWordOffset1 = (int) source[33];
			rc.DetailedPerReadMemoryBank2 = (MemoryBank) (int) source[34];
			rc.DetailedPerReadWordOffset2 = (int) source[35];

			if (rc.SelectMaskBitLength > 0) {
				// Rounds the bit length up to whole bytes. Example: 13 bits gives (13 + 7) / 8 = 2
				// bytes.
				rc.SelectMask = new byte[(rc.SelectMaskBitLength + 7) / 8];
				for (int i = 0; i < (rc.SelectMaskBitLength + 7) / 8; i++)
					rc.SelectMask[i] = (byte) source[36 + i];
			} else
				rc.SelectMask = null;

			return rc;
		}

		internal double[] ToInternal()
		{
			// Unused slots stay 0. The array size must stay in step with FromInternal and the
			// native side.
			double[] v = new double[68];

			// SelectMask must hold at least (SelectMaskBitLength + 7) / 8 bytes when the bit
			// length is positive, or this loop throws.
			if (SelectMaskBitLength > 0) {
				for (int i = 0; i < (SelectMaskBitLength + 7) / 8; i++)
					v[i + 36] = SelectMask[i];
			}

			v[0] = InitialPowerLevel;
			v[1] = MinPowerLevel;
			v[2] = MaxPowerLevel;
			v[3] = InitialQValue;
			v[4] = MinQValue;
			v[5] = MaxQValue;
			v[6] = Session;
			v[7] = RoundsWithNoFindsToToggleAB;
			v[8] = Sensitivity;
			v[9] = PowerLevelWrite;
			v[10] = SensitivityWrite;
			// Booleans are encoded as 1 or 0, which FromInternal decodes as nonzero meaning true.
			v[11] = SetListenBeforeTalk ? 1 : 0;
			v[12] = ListenBeforeTalk ? 1 : 0;
			v[13] = MaxRoundsPerSecond;
			v[14] = MinTidBytes;
			v[15] = MaxTidBytes;
			v[16] = MinUserBytes;
			v[17] = MaxUserBytes;
			v[18] = MinReservedBytes;
			v[19] = MaxReservedBytes;
			v[20] = Continual ? 1 : 0;
			v[21] = ReportRssi ? 1 : 0;
			v[22] = DetailedPerReadData ? 1 : 0;
			v[23] = ReportSubsequentFinds ? 1 : 0;
			// Enums are stored as their integer values, so renumbering MemoryBank or SoundTypes
			// changes what the native side receives.
			v[24] = (int) SoundType;
			v[25] = Volume;
			v[26] = HistoryIntervalMSec;
			v[27] = HistoryDepth;
			v[28] = SelectMaskBitLength;
			v[29] = SelectOffset;
			v[30] = (int) SelectBank;
			v[31] = DetailedPerReadNumReads;
			v[32] = (int) DetailedPerReadMemoryBank1;
			v[33] = DetailedPerReadWordOffset1;
			v[34] = (int) DetailedPerReadMemoryBank2;
			v[35] = DetailedPerReadWordOffset2;

			return v;
		}
	}
}
