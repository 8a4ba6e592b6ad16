/*
 * Declares the managed side of the native UgiInternal.dll: delegate types through which native
 * code calls back into managed code, and Cdecl P/Invoke entry points for connection setup, reader
 * and region queries, inventory control, per-tag operations, firmware updates and debug switches.
 * Data crosses the boundary in a few fixed shapes: raw pointer-and-length pairs inside callbacks,
 * caller-allocated arrays sized by SizeConst, ANSI strings, and Int64 inventoryToken values taken
 * by most inventory and tag calls. UgiEpc.ToTagURI calls _UtilEpcToTagUri directly, and the
 * UnMarshal helpers in Util match the pointer-and-length shape of the callback arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace PrivoTia
{
    /// <summary>
    /// Holds only static members, and because the class is internal its public members are
    /// reachable only inside this assembly. Every import names the same DLL, which the runtime
    /// loads on the first call to any of them; if the file cannot be found that call throws
    /// DllNotFoundException, and a name the DLL does not export throws EntryPointNotFoundException
    /// on its first use.
    /// </summary>
    internal class UgiInternal
    {
        /// <summary>
        /// The native text arrives as a char pointer and the marshaler builds a new managed string
        /// from it on each call, so the handler may keep the string after it returns.
        /// </summary>
        internal delegate void PrintfCallback([MarshalAs(UnmanagedType.LPStr)] string s);
        internal delegate void ConnectionStateCallback(Int32 connectionState);
        /// <summary>
        /// SizeConst = 6 is what lets the marshaler build a six-element managed array from the
        /// incoming pointer, since a callback receives no length for it;
        /// ConnectionConfiguredCallback and _ByteProtocolGetConfigurationParams use the same
        /// six-Int32 shape.
        /// </summary>
        internal delegate void ConnectionConfigurationProgressCallback(bool isPluggedIn, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Int32[] connectionInfo, Int32 configNum, Int32 progressForConfig, Int32 totalForConfig);
        internal delegate void ConnectionConfiguredCallback(bool success, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Int32[] connectionInfo, Int32 elapsedSeconds);
        internal delegate void EnableDisableIdleTimeoutCallback(bool disable);
        /// <summary>
        /// The Boolean this handler returns goes back to native code; like every bool here without
        /// a MarshalAs override it crosses as a four-byte Win32 BOOL, not a single byte.
        /// </summary>
        internal delegate Boolean FirmwareUpdateProgressCallback(Int32 amountDone, Int32 amountTotal, bool loaderLoaded);
        internal delegate void FirmwareUpdateCompletedCallback(Int32 result, Int32 seconds);
        internal delegate void InventoryStateCallback(Boolean starting, Int32 completedResult, Int64 inventoryData);
        /// <summary>
        /// Each IntPtr followed by an Int32 is a raw address and a count, such as epcPtr with
        /// epcLength; the five detailed_ pointers have no count of their own, numDetailed being the
        /// only one beside them. Nothing in these declarations says how long that memory stays
        /// valid after the handler returns; Util.UnMarshalByteArray, UnMarshalDoubleArray and the
        /// like copy such a pair into a managed array and give null when the count is zero.
        /// </summary>
        internal delegate void InventoryTagChangedCallback(Boolean firstRead, Boolean visibilityChanged, Int32 numReads, IntPtr epcPtr, Int32 epcLength, IntPtr tidPtr, Int32 tidLength, IntPtr userPtr, Int32 userLength, IntPtr reservedPtr, Int32 reservedLength, Int64 firstReadTimeTicks, Int32 totalReads, Int64 mostRecentReadTicks, Double mostRecentRssiI, Double mostRecentRssiQ, Boolean isVisible, IntPtr readHistoryPtr, Int32 readHistoryLength, Int32 numDetailed, IntPtr detailed_timestamp, IntPtr detailed_frequency, IntPtr detailed_rssiI, IntPtr detailed_rssiQ, IntPtr detailed_readData1, IntPtr detailed_readData2, Int64 inventoryToken);
        internal delegate void InventoryHistoryCallback(Int32 numCurrentlyVisibleTags, Int64 inventoryToken);
        /// <summary>
        /// The per-tag result callbacks pass the EPC back as a pointer and length and end with an
        /// Int32 result whose codes this class does not interpret.
        /// </summary>
        internal delegate void InventoryProgramTagCallback(IntPtr oldEpcPtr, Int32 oldEpcLength, IntPtr newEpcPtr, Int32 newEpcLength, Int32 result);
        internal delegate void InventoryWriteTagCallback(IntPtr epcPtr, Int32 epcLength, Int32 result);
        internal delegate void InventoryLockUnlockTagCallback(IntPtr epcPtr, Int32 epcLength, Int32 result);
        internal delegate void InventoryReadTagCallback(IntPtr epcPtr, Int32 epcLength, IntPtr dataPtr, Int32 dataLength, Int32 result);
        internal delegate void InventoryCustomCommandToTagCallback(IntPtr epcPtr, Int32 epcLength, Boolean headerBit, IntPtr responsePtr, Int32 responseLength, Int32 result);
        internal delegate void InventoryChangePowerCallback(Int32 result);
        internal delegate void InventoryReleaseStateCallback(Int64 cb, Int32 numInventoryRounds, Int64 inventoryToken);

        /// <summary>
        /// Both delegates are converted to native function pointers for this call. The garbage
        /// collector does not see a native copy, so if the library keeps a pointer for later, the
        /// caller must hold a managed reference to the delegate, for example in a static field, for
        /// as long as it may be called; a collected delegate makes the later callback fail.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Init(PrintfCallback printfCallback, EnableDisableIdleTimeoutCallback enableDisableIdleTimeoutCallback);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _IsAnythingPluggedIntoAudioJack();

        /// <summary>
        /// Returns an Int32 status and hands over a ConnectionStateCallback; the delegate-lifetime
        /// rule noted at Init applies to it and to every other delegate parameter below.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _ByteProtocolInit(ConnectionStateCallback callback, bool useHeadphoneAudioDevice);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ByteProtocolExit();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _ByteProtocolGetConnectionState();

        /// <summary>
        /// A blittable Int32 array is pinned for the call rather than copied, so values the native
        /// side writes land in the caller's array; SizeConst neither allocates nor checks anything
        /// in this direction, so the caller must pass an array of at least six elements.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ByteProtocolGetConfigurationParams([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Int32[] configurationParams);

        /// <summary>
        /// These switches and the other SetDebug imports each take one flag and return nothing, so
        /// none of the settings can be read back from managed code.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ByteProtocolSetDebug(bool b);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ByteProtocolSetErrorDebug(bool b);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ByteProtocolSetStateDebug(bool b);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PacketProtocolSetDebug(bool b);

        /// <summary>
        /// This call returns void, so the outcome of configuration reaches managed code only
        /// through the two delegates passed with it; the numeric arguments are plain Int32 values
        /// passed by value.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _CommandOpenConnection(bool resuming, Int32 samplesPerBit, Int32 sampleRate, Int32 sampleAveragingPeriod1, Int32 sampleAveragingPeriod2, Int32 debugType, Int32 debugSampleCount, bool doAutomaticConfiguration, ConnectionConfigurationProgressCallback configurationProgressCallback, ConnectionConfiguredCallback configuredCallback);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _CommandCloseConnection(bool pausing);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _CommandGetEnforceRegionSetting();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _CommandSetDebug(bool b);

        /// <summary>
        /// The required, supported and reader protocol versions come back as three separate Int32
        /// values; nothing in this class compares them.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _RequiredProtocolVersion();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _SupportedProtocolVersion();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _ReaderProtocolVersion();

        /// <summary>
        /// For a string return value the marshaler copies the native ANSI text into a managed
        /// string and then releases the native buffer with CoTaskMemFree; the same holds for
        /// _RegionName, _SdkVersionDateTimeString, _Debug and _UtilEpcToTagUri.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern string _DeviceGetHardwareTypeName();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _ReaderHardwareRevision();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _FirmwareVersionMajor();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _FirmwareVersionMinor();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _FirmwareVersionBuild();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _ReaderSerialNumber();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 _ReaderInternalId();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern string _RegionName();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _RegionIndex();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern double _MaxPower();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _MaxSensitivity();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _SoftwareIsReader();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _UserMustSetRegion();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _UserCanSetRegion();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _DeviceInitializedSuccessfully();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern string _SdkVersionDateTimeString();

        /// <summary>
        /// Fills the caller's pinned array of doubles and returns a BOOL-marshaled flag; the array
        /// should have six elements before the call.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _GetBatteryInfo([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] double[] result);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _InventorySetDebug(bool b);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _InventoryIsStoppedTemporarily(Int64 inventoryData);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _InventoryGetIsRunning();

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 _InventoryGetNumberOfInventoryCycles(Int64 inventoryToken);

        /// <summary>
        /// The EPC list goes as one flat byte array plus a per-EPC length array and a count,
        /// because an LPArray hands native code only a pointer to contiguous elements and a jagged
        /// byte[][] cannot be passed that way. config has no SizeConst, so only its address
        /// crosses. The Int64 return value has the inventoryToken type that the stop, pause, resume
        /// and per-tag calls take.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 _InventoryStart([MarshalAs(UnmanagedType.LPArray)] Byte[] epcs, [MarshalAs(UnmanagedType.LPArray)] Int32[] epcLengths, Int32 numEpcs, bool epcsAreIgnoreList, [MarshalAs(UnmanagedType.LPArray)] double[] config, InventoryStateCallback stateCallback, InventoryTagChangedCallback tagChangedCallback, InventoryHistoryCallback historyCallback, InventoryReleaseStateCallback releaseStateCallback);

        /// <summary>
        /// Takes back an Int64 cb and token of the same types that InventoryReleaseStateCallback
        /// receives.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _InventoryReleaseStateCallbackCallback(Int64 cb, Int64 inventoryToken);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _InventoryStop(Int64 inventoryToken);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PauseInventory(Int64 inventoryToken);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ResumeInventory([MarshalAs(UnmanagedType.LPArray)] double[] config, Int64 inventoryToken);

        /// <summary>
        /// These per-tag calls return void; their outcome reaches managed code only through the
        /// callback passed with each, which receives an Int32 result. Every EPC argument is a byte
        /// array with its length passed separately, since the pointer alone carries no size.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ProgramTag([MarshalAs(UnmanagedType.LPArray)] Byte[] oldEpc, Int32 oldEpcLength, [MarshalAs(UnmanagedType.LPArray)] Byte[] newEpc, Int32 newEpcLength, Int32 password, InventoryProgramTagCallback callback, Int64 inventoryToken);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _WriteTag([MarshalAs(UnmanagedType.LPArray)] Byte[] epc, Int32 epcLength, Int32 memoryBank, Int32 writeOffset, [MarshalAs(UnmanagedType.LPArray)] Byte[] writeData, Int32 writeDataLength, [MarshalAs(UnmanagedType.LPArray)] Byte[] previousData, Int32 password, InventoryWriteTagCallback callback, Int64 inventoryToken);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _LockUnlockTag([MarshalAs(UnmanagedType.LPArray)] Byte[] epc, Int32 epcLength, Int32 maskAndAction, Int32 password, InventoryLockUnlockTagCallback callback, Int64 inventoryToken);

        /// <summary>
        /// minNumBytes and maxNumBytes are two separate Int32 bounds; the bytes read come back
        /// through the dataPtr and dataLength of InventoryReadTagCallback.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ReadTag([MarshalAs(UnmanagedType.LPArray)] Byte[] epc, Int32 epcLength, Int32 memoryBank, Int32 offset, Int32 minNumBytes, Int32 maxNumBytes, InventoryReadTagCallback callback, Int64 inventoryToken);

        /// <summary>
        /// commandBits is an Int32 separate from commandLength, and the response lengths are given
        /// in bits, once without and once with the header bit that
        /// InventoryCustomCommandToTagCallback reports back.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _CustomCommandToTag([MarshalAs(UnmanagedType.LPArray)] Byte[] epc, Int32 epcLength, Int32 commandBits, [MarshalAs(UnmanagedType.LPArray)] Byte[] command, Int32 commandLength, Int32 responseBitLengthNoHeaderBit, Int32 responseBitLengthWithHeaderBit, Int32 receiveTimeoutUsec, InventoryCustomCommandToTagCallback callback, Int64 inventoryToken);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _ChangePower(double initialPowerLevel, double minPowerLevel, double maxPowerLevel, InventoryChangePowerCallback callback, Int64 inventoryToken);

        /// <summary>
        /// The results come back through ret (8 ints) and retDateTime (20 bytes), which the caller
        /// must allocate at those sizes.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void _FirmwareCheckCompatibility([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string compatibility, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)] Int32[] ret, [MarshalAs(UnmanagedType.LPArray, SizeConst = 20)] byte[] retDateTime);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _FirmwareUpdateIsUpdateInProgress();

        /// <summary>
        /// Both strings are converted to ANSI before the call; from the native side each ends at
        /// its first NUL character, and characters the ANSI code page cannot represent are
        /// replaced. The progress callback returns a Boolean to native code each time it is
        /// invoked.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern Int32 _FirmwareUpdate([MarshalAs(UnmanagedType.LPStr)] string fileName, [MarshalAs(UnmanagedType.LPStr)] string data, bool allowDowngrade, bool allowSameVersion, FirmwareUpdateProgressCallback updateProgressCallback, FirmwareUpdateCompletedCallback updateCompletedCallback);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _FirmwareSetDebug(bool b);

        /// <summary>
        /// Both region calls use the same 71-Int32 array; here regionName travels with it as an
        /// ANSI string, and each call returns a BOOL-marshaled flag.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool _ValidateRegionEntry([MarshalAs(UnmanagedType.LPArray, SizeConst = 71)] Int32[] values, [MarshalAs(UnmanagedType.LPStr)] string regionName);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _SetRegion([MarshalAs(UnmanagedType.LPArray, SizeConst = 71)] Int32[] values);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _CommandProvisionSetUserHasSetRegion(bool newState);

        /// <summary>
        /// Fills 68 doubles of the caller's pinned array, selected by the Int32 type argument; the
        /// result has the same double[] type as the config passed to _InventoryStart and
        /// _ResumeInventory.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void _RfidConfigurationGetInventoryDefaults([MarshalAs(UnmanagedType.LPArray, SizeConst = 68)] double[] config, Int32 type);

        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern string _Debug([MarshalAs(UnmanagedType.LPStr)] string s);

        /// <summary>
        /// UgiEpc.ToTagURI calls this with a clone of its bytes and that clone's full length, and
        /// receives the converted text as a managed string.
        /// </summary>
        [DllImport("UgiInternal.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern string _UtilEpcToTagUri([MarshalAs(UnmanagedType.LPArray)] Byte[] epc, Int32 epcLength);
    }
}
