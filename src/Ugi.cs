/*
 * Wraps a native reader library (UgiInternal) in a single shared object and adds server-driven
 * firmware and region handling on top of it. CreateSingleton initializes the native layer, the
 * working directory and logging, and with a configuration delegate that asks for it, starts a
 * background loop that fetches the firmware list from UgiServer. Native connection-state callbacks
 * are moved to the main thread, where they reset per-reader firmware state and run a check that
 * reports a required update or offers an upgrade. Downloads are stored as .ugif files in the
 * working directory; FirmwareUpdate parses, verifies and possibly decrypts one before handing it
 * to native code with progress and completion callbacks. Region lists fetched from the server are
 * cached so SetRegion can find entries by name, and the configuration-delegate flow chains
 * prompts, downloads, updates and region choice through nested callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Net;

namespace PrivoTia
{
    /// <summary>
    /// Holds per-reader state as instance fields (firmware list cache, region cache, UI flow flags)
    /// and callback delegates as static fields. Instances are meant to come from CreateSingleton,
    /// which wires the native callbacks to the one instance it stores.
    /// </summary>
    public class Ugi
    {
        #region Check for firmware updates

        /// <summary>
        /// Channel names are sent as the channel query parameter in LoadUpdatesFromChannelInternal;
        /// configOnCreate always checks the release channel.
        /// </summary>
        public const String FIRMWARE_CHANNEL_RELEASE = "release";
        public const String FIRMWARE_CHANNEL_DEVELOPMENT = "development";

        /// <summary>
        /// Deserialization target for the firmware-info response; LoadUpdatesFromChannelInternal
        /// turns each entry into one UgiFirmwareUpdateInfo.
        /// </summary>
        private class FirmwareFile
        {
            public List<FirmwareEntry> updates { get; set; }
        }

        /// <summary>
        /// The five properties are passed in this order to the UgiFirmwareUpdateInfo constructor:
        /// name, protocol, compatibility, notes, readerSerialNumbers.
        /// </summary>
        private class FirmwareEntry
        {
            public String name { get; set; }
            public int protocol { get; set; }
            public String compatibility { get; set; }
            public String notes { get; set; }
            public HashSet<int> readerSerialNumbers {get ; set; }
        }

        /// <summary>
        /// DoFirmwareGrokkerCheck calls this with required true for a required update, where info
        /// is null if nothing usable could be found or downloaded, and with required false only for
        /// a non-null optional upgrade.
        /// </summary>
        public delegate void AutomaticCheckForFirmwareUpdateDelegate(UgiFirmwareUpdateInfo info, bool required);

        /// <summary>
        /// Reader internal id for which automaticCheckInfos was fetched. ForceFirmwareGrokkerCheck
        /// reuses the cached list only when this matches the connected reader, and
        /// ConnectionStateHandler resets both fields to 0 and null when a different reader
        /// connects.
        /// </summary>
        private long automaticCheckInternalId;
        /// <summary>
        /// Set only from a successful load that returned at least one entry, so code reading index
        /// 0 can rely on it being present; it is re-sorted in place on every check.
        /// </summary>
        private List<UgiFirmwareUpdateInfo> automaticCheckInfos = null;
        private AutomaticCheckForFirmwareUpdateDelegate automaticCheckDelegate = null;

        /// <summary>
        /// Serves both as the monitor for the wait loop and as a marker: while it is null,
        /// automatic checking has not been started and ForceFirmwareChannelReload and
        /// DoFirmwareGrokkerCheck do nothing.
        /// </summary>
        private object automaticCheckCondition = null;
        /// <summary>
        /// True from the moment a list request is sent until its callback runs; while it is set the
        /// loop does not start another request.
        /// </summary>
        private bool automaticCheckLoading;
        /// <summary>
        /// Start time of the latest request, used by ForceFirmwareChannelReload(true) to allow at
        /// most one extra reload per ten minutes.
        /// </summary>
        private DateTime automaticCheckLastLoad;
        /// <summary>
        /// The loop sleeps until this time; setting it to DateTime(0) makes the next load due at
        /// once.
        /// </summary>
        private DateTime automaticCheckNextLoad;
        private string automaticCheckChannel;

        /// <summary>
        /// The delay constants are in seconds and are multiplied by this to get ticks; for example
        /// 24 * 60 * 60 = 86,400 seconds times 10,000,000 ticks per second gives 864,000,000,000
        /// ticks.
        /// </summary>
        private const long TICKS_PER_SECOND = TimeSpan.TicksPerSecond;
        private const long DELAY_AFTER_SUCCESSFUL_FIRMWARE_FILE_READ = 24 * 60 * 60;   // seconds
        private const long DELAY_AFTER_ERROR_READING_FIRMWARE_FILE = 5 * 60;           // seconds
        private const long DELAY_BEFORE_REREADING_FIRMWARE_FILE = 10 * 60;              // seconds

        /// <summary>
        /// Resets every piece of check state before starting the loop, so lastLoad and nextLoad
        /// begin at DateTime(0) and the first pass loads at once if a reader is connected. The loop
        /// never ends, and the delegate is called later from the load callback, not from this
        /// method.
        /// </summary>
        public void AutomaticCheckForFirmwareUpdate(string channel, AutomaticCheckForFirmwareUpdateDelegate del)
        {
            automaticCheckChannel = channel;
            automaticCheckDelegate = del;
            automaticCheckCondition = new object();
            automaticCheckLoading = false;
            automaticCheckLastLoad = new DateTime(0);
            automaticCheckNextLoad = new DateTime(0);
            // Each pass waits under the lock until no load is running and the next-load time has
            // come, schedules the next load a day ahead, and then, only if connected, marks a load
            // as running and requests the list.
            Util.RunInBackground(() =>
            {
                while (true)
                {

                    Monitor.Enter(automaticCheckCondition);
                    // Monitor.Wait gives up the lock while waiting and returns on a pulse or a
                    // timeout, after which the condition is tested again. For example, with the
                    // next load three hours away the thread sleeps up to three hours unless
                    // ForceFirmwareChannelReload resets the time and pulses.
                    while (automaticCheckLoading || automaticCheckNextLoad > DateTime.Now)
                    {
                        if (automaticCheckLoading)
                        {
                            // push out the next check in case it is very long
                            automaticCheckNextLoad = new DateTime(DateTime.Now.Ticks + DELAY_AFTER_SUCCESSFUL_FIRMWARE_FILE_READ * TICKS_PER_SECOND);
                        }
                        // if check in one day, or when something pokes it
                        Monitor.Wait(automaticCheckCondition, automaticCheckNextLoad - DateTime.Now);
                    }
                    // One day is the default after a load is started; the load callback shortens
                    // it to five minutes when the list comes back empty or missing. A successful
                    // load leaves this value as it is.
                    automaticCheckNextLoad = new DateTime(DateTime.Now.Ticks + DELAY_AFTER_SUCCESSFUL_FIRMWARE_FILE_READ * TICKS_PER_SECOND);
                    Monitor.Exit(automaticCheckCondition);

                    // When no reader is connected, no request is sent and the loop waits again
                    // until the next-load time or a pulse. ConnectionStateHandler sends that pulse
                    // through ForceFirmwareChannelReload when a reader connects.
                    if (IsConnected)
                    {
                        Monitor.Enter(automaticCheckCondition);
                        // The start time and the loading flag are set under the lock so the wait
                        // loop and ForceFirmwareChannelReload see matching values.
                        automaticCheckLastLoad = DateTime.Now;
                        automaticCheckLoading = true;
                        Monitor.Exit(automaticCheckCondition);

                        // load the updates
                        LoadUpdatesFromChannelInternal(automaticCheckChannel, (List<UgiFirmwareUpdateInfo> infos) =>
                            {
                                // Only a non-empty list counts as success. It is cached together
                                // with the id of the reader it was fetched for, and then the check
                                // runs at once so the delegate hears about any required or
                                // available update.
                                if (infos != null && infos.Count > 0)
                                {
                                    automaticCheckInfos = infos;
                                    automaticCheckInternalId = ReaderInternalId;
                                    DoFirmwareGrokkerCheck();
                                }
                                else
                                {
                                    // A missing or empty list is retried after five minutes
                                    // instead of a day.
                                    automaticCheckNextLoad = new DateTime(DateTime.Now.Ticks + DELAY_AFTER_ERROR_READING_FIRMWARE_FILE * TICKS_PER_SECOND);
                                }
                                // notify that we are done
                                automaticCheckLoading = false;
                                // The pulse wakes the loop so it tests its condition again now
                                // that loading is false.
                                Monitor.Enter(automaticCheckCondition);
                                Monitor.PulseAll(automaticCheckCondition);
                                Monitor.Exit(automaticCheckCondition);
                            });
                    }
                }
            });
        }

        /// <summary>
        /// Has no effect until AutomaticCheckForFirmwareUpdate has run. With the throttle on, it
        /// returns early if the last request started under ten minutes ago. For example, with the
        /// last load at 12:00, a call at 12:07 gives whenOkayToRetry 12:10, which is later than
        /// now, so it returns; a call at 12:11 goes on. The reload itself runs on the background
        /// thread.
        /// </summary>
        public void ForceFirmwareChannelReload(bool onlyIfSomeTimeHasPassed)
        {
            if (automaticCheckCondition != null)
            {
                if (onlyIfSomeTimeHasPassed)
                {
                    // automaticCheckLastLoad starts at DateTime(0), so the first throttled call
                    // after start always passes.
                    DateTime whenOkayToRetry = new DateTime(automaticCheckLastLoad.Ticks + DELAY_BEFORE_REREADING_FIRMWARE_FILE * TICKS_PER_SECOND);
                    if (whenOkayToRetry > DateTime.Now)
                    {
                        return;
                    }
                }
                // poke the condition so the checking thread will reload the firmware list
                automaticCheckNextLoad = new DateTime(0);
                Monitor.Enter(automaticCheckCondition);
                Monitor.PulseAll(automaticCheckCondition);
                Monitor.Exit(automaticCheckCondition);
            }
        }

        /// <summary>
        /// Returns true only when the check reported something to the delegate. If the cached list
        /// is missing or belongs to another reader, it asks for a reload and returns false; the
        /// reload callback then runs the check itself.
        /// </summary>
        public bool ForceFirmwareGrokkerCheck()
        {
            if (IsConnected)
            {
                if (automaticCheckInfos != null && automaticCheckInternalId == ReaderInternalId)
                {
                    return DoFirmwareGrokkerCheck();
                }
                else
                {
                    ForceFirmwareChannelReload(false);
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless checking has started, a reader is connected, no update is running
        /// and the region is set. When an update is required it always returns true, because the
        /// delegate is told either the update or null. Otherwise it offers only a newer version,
        /// and only while no inventory runs.
        /// </summary>
        private bool DoFirmwareGrokkerCheck()
        {
            if (automaticCheckCondition != null && IsConnected && !IsUpdateInProgress && !UserMustSetRegion)
            {
                if (IsUpdateRequired)
                {
                    // look for the update file
                    String updateFile = GetUpdateFile();
                    if (updateFile != null)
                    {
                        // Keeps only the part after the last backslash, matching the
                        // backslash-joined paths built in CreateSingleton and LoadUpdateInternal;
                        // for example a path ending in "\fw.ugif" becomes "fw.ugif".
                        int lastIndex = updateFile.LastIndexOf('\\');
                        if (lastIndex != -1)
                        {
                            updateFile = updateFile.Substring(lastIndex + 1);
                        }
                        // An update file already in the directory wins over the server list. Its
                        // info is built locally, with SupportedProtocolVersion as the protocol,
                        // null compatibility, empty notes and null serial numbers, so nothing
                        // needs to be downloaded.
                        UgiFirmwareUpdateInfo info = new UgiFirmwareUpdateInfo(this, updateFile, 
                            SupportedProtocolVersion, null, "", null);
                        automaticCheckDelegate(info, true);
                    }
                    else
                    {
                        if (automaticCheckInfos != null)
                        {
                            UpdateFirmwareInfoCompatibility(automaticCheckInfos);
                            // After sorting, index 0 holds the newest compatible entry, because
                            // Invalid and Incompatible entries sort last. If index 0 is not one of
                            // the three usable values, then no entry is usable.
                            UgiFirmwareUpdateInfo info = automaticCheckInfos[0];
                            if (info.CompatibilityValue == CompatibilityValues.Upgrade ||
                                info.CompatibilityValue == CompatibilityValues.SameVersion ||
                                info.CompatibilityValue == CompatibilityValues.Downgrade)
                            {
                                // The download replaces any .ugif in the directory. The delegate
                                // gets the info on success or null on failure, and in both cases
                                // required is true.
                                LoadUpdateWithName(info.Name, (bool success) =>
                                {
                                    if (success)
                                    {
                                        automaticCheckDelegate.Invoke(info, true);
                                    }
                                    else
                                    {
                                        automaticCheckDelegate.Invoke(null, true);
                                    }
                                });
                            }
                            else
                            {
                                automaticCheckDelegate(null, true);
                            }
                        }
                        else
                        {
                            automaticCheckDelegate(null, true);
                        }
                    }
                    return true;
                }
                else if (ActiveInventory == null && automaticCheckInfos != null)
                {
                    // only if no inventory is in progress, because it may lead to downgrades
                    UpdateFirmwareInfoCompatibility(automaticCheckInfos);
                    // The debug flag picks the second-newest entry instead of the newest; the
                    // Count test below keeps a one-entry list from being indexed past its end.
                    int firstIndex = Debug_ForceFirmwareUpdateToPreviousVersion ? 1 : 0;
                    if (automaticCheckInfos.Count > firstIndex)
                    {
                        UgiFirmwareUpdateInfo info = automaticCheckInfos[firstIndex];
                        // Only an upgrade is offered here; with the debug flag a downgrade is
                        // offered too, and SameVersion never is.
                        if (info.CompatibilityValue == CompatibilityValues.Upgrade ||
                            (Debug_ForceFirmwareUpdateToPreviousVersion && info.CompatibilityValue == CompatibilityValues.Downgrade))
                        {
                            automaticCheckDelegate(info, false);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Download firmware updates
        /// <summary>
        /// Besides choosing the second-newest entry in the check, the public FirmwareUpdate
        /// overload passes this flag as both allowDowngrade and allowSameVersion.
        /// </summary>
        public bool Debug_ForceFirmwareUpdateToPreviousVersion { get; set; }

        /// <summary>
        /// Old .ugif files are deleted before the request is sent, so they are gone even if the
        /// download then fails. On any status other than OK, false is reported and nothing is
        /// written.
        /// </summary>
        private void LoadUpdateInternal(String path, String name, LoadUpdateWithNameDelegate del)
        {
            RemoveUpdatesInUgiDirectory();

            UgiServer.Singleton().ApiGeneric(path, "GET", null, null, 0, (byte[] data, HttpStatusCode responseCode) =>
                {
                    if (responseCode != HttpStatusCode.OK)
                    {
                        // error
                        del.Invoke(false);
                        return;
                    }
                    // The file is written under the entry name; GetUpdateFile only finds it later
                    // if that name ends in ".ugif".
                    File.WriteAllBytes(UgiDirectory + "\\" + name, data);
                    del.Invoke(true);
                });
        }

        public delegate void LoadUpdateWithNameDelegate(bool success);
        /// <summary>
        /// Example: name "fw.ugif", internal id 42 and serial 1001 give
        /// "/firmware/update/fw.ugif?internalId=42&amp;serialNumber=1001".
        /// </summary>
        public void LoadUpdateWithName(String name, LoadUpdateWithNameDelegate del) 
        {
            String path = "/firmware/update/" + name + "?internalId=" + ReaderInternalId + 
                "&serialNumber=" + ReaderSerialNumber;
            LoadUpdateInternal(path, name, del);
        }

        /// <summary>
        /// Uses the same case-sensitive ".ugif" test as GetUpdateFile, so the two agree on which
        /// files count as updates.
        /// </summary>
        private void RemoveUpdatesInUgiDirectory()
        {
            foreach (String file in Directory.EnumerateFiles(UgiDirectory))
            {
                if (file.EndsWith(".ugif"))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Returns the full path of the first ".ugif" match in enumeration order, or null when
        /// there is none. A name ending in ".UGIF" does not match.
        /// </summary>
        private String GetUpdateFile()
        {
            foreach (String file in Directory.EnumerateFiles(UgiDirectory))
            {
                if (file.EndsWith(".ugif"))
                {
                    return file;
                }
            }
            return null;
        }
        #endregion

        #region Do firmware update

        /// <summary>
        /// True only while the synchronous FirmwareUpdate call runs, that is, while the file is
        /// read and the native update is started. IsUpdateInProgress ORs it with the native flag,
        /// and ConfigConnectionStateChanged uses it alone.
        /// </summary>
        bool updateInProgress = false;

        /// <summary>
        /// Takes a character code as returned by StreamReader.Read, where -1 means end of stream,
        /// and returns 0 to 15. For example 'B' is 66, so 66 - 65 + 10 = 11. Any other character
        /// throws an IOException.
        /// </summary>
        private static int HexCharToNum(int c)
        {
            if (c == -1)
            {
                throw new IOException("Expected hex digit, got EOF");
            }
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            else if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }
            else if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            throw new IOException("Can't parse hex digit: " + c);
        }

        /// <summary>
        /// Reads numBytes pairs of hex digits, most significant first. Example with numBytes 2 and
        /// "1A2B": the first pass gives 0x1A, then (0x1A &lt;&lt; 8) | 0x2B = 0x1A2B = 6699.
        /// </summary>
        private static int ReadHex(StreamReader input, int numBytes)
        {
            int result = 0;
            while (numBytes-- > 0)
            {
                int a = HexCharToNum(input.Read());
                int b = HexCharToNum(input.Read());
                result = (result << 8) | (a << 4) | b;
            }
            return result;
        }

        /// <summary>
        /// Skips only '\n' before a byte, so a '\r' reaches HexCharToNum and throws. It returns -1
        /// at end of stream, also when a byte's second digit is missing. Example: "0f\n1A" yields
        /// 15, then 26, then -1.
        /// </summary>
        private static int ReadHexSkipEOL(StreamReader input)
        {
            int c;
            do
            {
                c = input.Read();
                if (c == -1)
                {
                    return -1;
                }
            }
            while (c == '\n');
            int a = HexCharToNum(c);
            c = input.Read();
            if (c == -1)
            {
                return -1;
            }
            int b = HexCharToNum(c);
            return (a << 4) | b;
        }

        /// <summary>
        /// Native integer results are cast straight to this enum in FirmwareUpdate and
        /// completedCallback, so each number must stay equal to the native code it stands for.
        /// </summary>
        public enum FirmwareUpdateReturnValues
        {
            Success = 0,
            NoFile = 100,
            BadFile = 101,
            IncompatibleHardware = 102,
            IncompatibleVersion = 103,
            CrcMismatch = 3,
            ProtocolFailure = 104,
            CantReconnect = 105,
            Cancelled = 106
        };

        /// <summary>
        /// The bool returned by the progress delegate is the cancel request; true asks the update
        /// to stop.
        /// </summary>
        public delegate bool FirmwareUpdateProgressDelegate(int amountDone, int amountTotal, bool canCancel);
        public delegate void FirmwareUpdateCompletedDelegate(FirmwareUpdateReturnValues result, int seconds);

        /// <summary>
        /// Held in fields so the delegates stay reachable as long as native code may still call
        /// them after FirmwareUpdate returns; the completion path sets both back to null.
        /// </summary>
        UgiInternal.FirmwareUpdateProgressCallback progressCallback = null;
        UgiInternal.FirmwareUpdateCompletedCallback completedCallback = null;

        private byte[] KEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] IV = new byte[16];

        /// <summary>
        /// Public entry point; the debug flag controls both whether downgrades and whether
        /// same-version installs are allowed.
        /// </summary>
        public FirmwareUpdateReturnValues FirmwareUpdate(FirmwareUpdateProgressDelegate progressDelegate, FirmwareUpdateCompletedDelegate completedDelegate) 
        {
            return FirmwareUpdate(progressDelegate, completedDelegate, Debug_ForceFirmwareUpdateToPreviousVersion,
                Debug_ForceFirmwareUpdateToPreviousVersion);
        }

        /// <summary>
        /// The first line must be a fixed prefix followed by
        /// ".e&lt;mode&gt;.f&lt;format&gt;.&lt;byte size&gt;.&lt;hex digest&gt;"; for example
        /// "….e2.f1.524288.&lt;32 hex digits&gt;" gives mode 2, format 1 and size 524288. The digit
        /// groups may be empty, and then Int32.Parse throws a FormatException, which the
        /// IOException handler below does not catch.
        /// </summary>
        private const String preamblePattern = @"^DrataNex\.e([0-9]*)\.f([0-9]*)\.([0-9]*)\.([0-9a-fA-F]*)$";

        /// <summary>
        /// The synchronous part checks and prepares the file and starts the native update; its
        /// return value is the native start code, and the real outcome arrives later through
        /// completedDelegate on the main thread. updateInProgress is reset on every exit by the
        /// finally block.
        /// </summary>
        internal FirmwareUpdateReturnValues FirmwareUpdate(FirmwareUpdateProgressDelegate progressDelegate, FirmwareUpdateCompletedDelegate completedDelegate, bool allowDowngrade,
            bool allowSameVersion)
        {
            updateInProgress = true;
            try
            {
                // read the file, and make sure it decrypts and decompresses
                String file = GetUpdateFile();
                if (file == null) return FirmwareUpdateReturnValues.NoFile;
                using (Stream fileStream = File.OpenRead(file))
                {
                    using (StreamReader fileReader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                    {

                        // read the preamble
                        String firstLine = fileReader.ReadLine();
                        Match preambleMatch = new Regex(preamblePattern).Match(firstLine);
                        if (!preambleMatch.Success)
                        {
                            return FirmwareUpdateReturnValues.BadFile;
                        }
                        // Mode picks how the body is stored: 1 is plain text read to the end, 2 is
                        // hex-encoded AES ciphertext, and any other mode is BadFile. Only format
                        // version 1 is accepted.
                        int mode = Int32.Parse(preambleMatch.Groups[1].Value);
                        int version = Int32.Parse(preambleMatch.Groups[2].Value);
                        if (version != 1)
                        {
                            return FirmwareUpdateReturnValues.BadFile;
                        }
                        int decompressedSize = Int32.Parse(preambleMatch.Groups[3].Value);
                        String md5 = preambleMatch.Groups[4].Value;
                        byte[] md5Bytes = Util.StringToByteArray(md5);

                        // decrypt/uncompress the file
                        byte[] decompressedBytes;
                        if (mode == 1)
                        {
                            // In mode 1 the rest of the text is encoded back to UTF-8 bytes, so
                            // the size and digest checks run over those bytes.
                            decompressedBytes = System.Text.Encoding.UTF8.GetBytes(fileReader.ReadToEnd());
                        }
                        else if (mode == 2)
                        {
                            // convert the file to an array of bytes
                            MemoryStream hexStream = new MemoryStream();
                            byte[] oneByte = new byte[1];
                            // Collects one byte per hex pair until ReadHexSkipEOL signals end of
                            // stream with -1. Line breaks between pairs are skipped, but a non-hex
                            // character throws an IOException.
                            while (true)
                            {
                                int b = ReadHexSkipEOL(fileReader);
                                if (b == -1)
                                {
                                    break;
                                }
                                oneByte[0] = (byte)b;
                                hexStream.Write(oneByte, 0, 1);
                            }
                            byte[] encryptedBytes = hexStream.ToArray();
                            // decrypt
                            using (AesCryptoServiceProvider csp = new AesCryptoServiceProvider())
                            {
                                csp.Key = KEY;
                                csp.IV = IV;
                                ICryptoTransform ict = csp.CreateDecryptor(csp.Key, csp.IV);
                                using (MemoryStream msDecrypt = new MemoryStream(encryptedBytes))
                                {
                                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, ict,
                                        CryptoStreamMode.Read))
                                    {
                                        decompressedBytes = Util.CopyStreamToByteArray(csDecrypt);
                                    }
                                }
                            }
                        }
                        else
                        {
                            return FirmwareUpdateReturnValues.BadFile;
                        }

                        // check size and MD5
                        if (decompressedBytes.Length != decompressedSize)
                        {
                            return FirmwareUpdateReturnValues.BadFile;
                        }

                        // The MD5 of the produced bytes is compared byte by byte with the digest
                        // from the preamble; a length mismatch or any differing byte returns
                        // BadFile.
                        using (MD5 md5Hash = MD5.Create())
                        {
                            byte[] decompressedMd5Bytes = md5Hash.ComputeHash(decompressedBytes);
                            if (md5Bytes.Length != decompressedMd5Bytes.Length)
                            {
                                return FirmwareUpdateReturnValues.BadFile;
                            }
                            for (int i = 0; i < md5Bytes.Length; i++)
                            {
                                if (md5Bytes[i] != decompressedMd5Bytes[i])
                                {
                                    return FirmwareUpdateReturnValues.BadFile;
                                }
                            }
                        }

                        // convert the decompressed bytes to a string
                        String decompressed = System.Text.Encoding.UTF8.GetString(decompressedBytes);

                        // now that we have the firmware, check the canceled value pass it back to uGI
                        Boolean cancelUpdate = false;
                        // Native code calls this, likely from a non-UI thread. It posts the
                        // caller's delegate to the main thread and returns the cancelUpdate value
                        // captured from those calls. The native loaderLoaded flag is inverted, so
                        // the caller sees canCancel true only until the loader is loaded.
                        progressCallback = (int amountDone, int amountTotal, bool loaderLoaded) =>
                        {
                            Util.RunInMainThread(() =>
                                {
                                    cancelUpdate = progressDelegate(amountDone, amountTotal, !loaderLoaded);
                                });
                            return cancelUpdate; 
                        };

                        // Casts the native result to the enum and, on the main thread, calls the
                        // caller's completion, then releases both callback fields.
                        completedCallback = (int result, int seconds) =>
                        {
                            Util.RunInMainThread(() =>
                                {
                                    completedDelegate((FirmwareUpdateReturnValues)result, seconds);
                                    progressCallback = null;
                                    completedCallback = null;
                                });
                        };

                        // Success here only means the native update was started;
                        // StartFirmwareUpdate treats any other value as a failure to start.
                        int ret = UgiInternal._FirmwareUpdate(file, decompressed, allowDowngrade, allowSameVersion, 
                            progressCallback, completedCallback);
                        return (FirmwareUpdateReturnValues)ret;
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // Besides file access errors, this also catches the IOExceptions from
                // HexCharToNum, so a malformed hex body reports NoFile rather than BadFile.
                return FirmwareUpdateReturnValues.NoFile;
            }
            finally
            {
                // Cleared even on early returns and exceptions; once this call returns,
                // IsUpdateInProgress depends only on the native flag.
                updateInProgress = false;
            }
        }

        #endregion

        #region firmware update list
        // the idea is that there is a list of firmware determined by the release/development
        // choice.  The Ugi object filters those that can work with the reader.
        // The app can also filter to get only those updates, which can't be of a newer protocol
        // version and up to date with the current firmware.

        public enum CompatibilityValues
        {
            /// <summary>
            /// Ordered from worst to best; Invalid and Incompatible are treated the same by both
            /// the channel filter and the sort. Values come from the native compatibility check as
            /// plain integers.
            /// </summary>
            Invalid = 0,
            Incompatible = 1,
            Downgrade = 2,
            SameVersion = 3,
            Upgrade = 4
        };

        /// <summary>
        /// A null list means the request failed or could not be made.
        /// </summary>
        public delegate void LoadUpdatesFromChannelDelegate(List<UgiFirmwareUpdateInfo> infos);

        /// <summary>
        /// Returns null at once when no reader is connected while an update is required. Otherwise
        /// it drops Invalid and Incompatible entries and sorts the rest newest first; for example
        /// [Upgrade 2.1, Incompatible 3.0, Downgrade 1.9] becomes [Upgrade 2.1, Downgrade 1.9].
        /// Unlike the automatic check, the result is not cached.
        /// </summary>
        public void LoadUpdatesFromChannel(String channel, LoadUpdatesFromChannelDelegate del)
        {
            if (!IsConnected && IsUpdateRequired)
            {
                // can't do anything
                del(null);
                return;
            }

            LoadUpdatesFromChannelInternal(channel, (List<UgiFirmwareUpdateInfo> infos) =>
            {
                if (infos != null)
                {
                    for (int i = 0; i < infos.Count; i++)
                    {
                        UgiFirmwareUpdateInfo info = infos[i];
                        info.UpdateCompatibility();
                        if (info.CompatibilityValue == CompatibilityValues.Invalid ||
                            info.CompatibilityValue == CompatibilityValues.Incompatible)
                        {
                            // don't get these anymore
                            infos.RemoveAt(i);
                            // Stepping back one index makes the loop look again at the entry that
                            // RemoveAt moved into position i, so no entry is skipped.
                            i--;
                        }
                    }
                    UpdateFirmwareInfoCompatibility(infos);
                }
                del(infos);
            });
        }

        /// <summary>
        /// Builds the path from the reader id, serial number and channel. A null response gives
        /// null; otherwise one info per entry, in server order, without compatibility computed yet.
        /// </summary>
        void LoadUpdatesFromChannelInternal(String channel, LoadUpdatesFromChannelDelegate del)
        {
            // load the info from UGI
            String path = "/firmware/info?internalId=" + ReaderInternalId + "&serialNumber=" + ReaderSerialNumber +
                "&channel=" + channel;
            UgiServer.Singleton().ApiGet<FirmwareFile>(path, 0, (FirmwareFile result, HttpStatusCode responseCode) =>
                {
                    if (result == null)
                    {
                        del(null);
                        return;
                    }

                    List<UgiFirmwareUpdateInfo> infos = new List<UgiFirmwareUpdateInfo>();

                    foreach (FirmwareEntry entry in result.updates)
                    {
                        UgiFirmwareUpdateInfo info = new UgiFirmwareUpdateInfo(this, entry.name,
                            entry.protocol, entry.compatibility, entry.notes, entry.readerSerialNumbers);
                        infos.Add(info);
                    }

                    del(infos);
                });
        }

        /// <summary>
        /// Recomputes compatibility for every entry, then sorts the list in place newest first by
        /// major, minor and build version and then by date, with Invalid and Incompatible entries
        /// last. For example 2.10.0 sorts before 2.3.1 because minor 10 is greater than 3.
        /// </summary>
        public void UpdateFirmwareInfoCompatibility(List<UgiFirmwareUpdateInfo> infos)
        {
            // determine the compatibility
            foreach (UgiFirmwareUpdateInfo info in infos)
            {
                info.UpdateCompatibility();
            }

            // sort the infos in descending order, with incompatible ones going last
            infos.Sort((UgiFirmwareUpdateInfo f1, UgiFirmwareUpdateInfo f2) =>
                {
                    // A positive result places f1 after f2, so an incompatible f1 moves behind any
                    // compatible f2.
                    if (f1.CompatibilityValue == CompatibilityValues.Invalid ||
                        f1.CompatibilityValue == CompatibilityValues.Incompatible)
                    {
                        // two incompatible ones compare equal, so the order stays consistent
                        return (f2.CompatibilityValue == CompatibilityValues.Invalid ||
                            f2.CompatibilityValue == CompatibilityValues.Incompatible) ? 0 : 1;
                    }
                    if (f2.CompatibilityValue == CompatibilityValues.Invalid ||
                        f2.CompatibilityValue == CompatibilityValues.Incompatible)
                    {
                        return -1;
                    }
                    if (f1.SoftwareVersionMajor != f2.SoftwareVersionMajor)
                    {
                        // Subtracting f1 from f2 sorts in descending order: f1 major 1 and f2
                        // major 2 give 1, so f1 goes after f2.
                        return f2.SoftwareVersionMajor - f1.SoftwareVersionMajor;
                    }
                    if (f1.SoftwareVersionMinor != f2.SoftwareVersionMinor)
                    {
                        return f2.SoftwareVersionMinor - f1.SoftwareVersionMinor;
                    }
                    if (f1.SoftwareVersionBuild != f2.SoftwareVersionBuild)
                    {
                        return f2.SoftwareVersionBuild - f1.SoftwareVersionBuild;
                    }
                    // Reversing CompareTo puts the later date first when all version numbers are
                    // equal.
                    return f2.SofwareVersionDate.CompareTo(f1.SofwareVersionDate);
                });
        }

        /// <summary>
        /// True while either the native layer reports an update or the managed FirmwareUpdate call
        /// is still preparing the file.
        /// </summary>
        public bool IsUpdateInProgress
        {
            get { return UgiInternal._FirmwareUpdateIsUpdateInProgress() || updateInProgress; }
        }

        /// <summary>
        /// True only during an open connection, and then only when the reader is
        /// IncompatibleReader, or when it is Connected while SoftwareIsReader is false.
        /// </summary>
        public bool IsUpdateRequired
        {
            get
            {
                return IsInOpenConnection && (ConnectionState == ConnectionStates.IncompatibleReader ||
                    (!SoftwareIsReader && ConnectionState == ConnectionStates.Connected));
            }
        }

        /// <summary>
        /// Native code fills both arrays, but only values[0] is read and cast to a compatibility
        /// value.
        /// </summary>
        public CompatibilityValues FirmwareCheckCompatibility(String filePath, String compatibility)
        {
            int[] values = new int[8];
            byte[] extra = new byte[20];
            UgiInternal._FirmwareCheckCompatibility(filePath, compatibility, values, extra);
            return (CompatibilityValues)values[0];
        }

        #endregion

        #region load the regions
        // call the completion routine with an array of region names and the index of the current
        // region, or -1

        private const bool USE_ALL_REGIONS_FOR_TESTING = false;

        /// <summary>
        /// Flattened into an int array by GetRegionValues for the native region calls.
        /// </summary>
        private class RegionEntry
        {
            public string name { get; set; }
            public int region { get; set; }
            public int revisionNumber { get; set; }
            public int frequencyBand { get; set; }
            public int[] frequencies { get; set; }
            public int maxTimePerFrequency { get; set; }
            public int minMsPerInventoryRound { get; set; }
            public bool listenBeforeTalkDefault { get; set; }
            public bool listenBeforeTalkAllowOverride { get; set; }
            public int listenBeforeTalkMS { get; set; }
            public int listenBeforeTalkThreshhold { get; set; }
            public int maxPower { get; set; }
        }

        private class RegionFile
        {
            public List<RegionEntry> regions { get; set; }
        }

        /// <summary>
        /// Failure delivers null names with index -1; success gives -1 when no entry matches the
        /// current region.
        /// </summary>
        public delegate void GetRegionNamesDelegate(string[] names, int selectedIndex);

        public void GetRegionNames(GetRegionNamesDelegate del)
        {
            GetRegionNames(del, false);
        }

        /// <summary>
        /// Layout: slots 0-9 hold the scalar fields with booleans as 1 or 0, slot 10 holds the
        /// frequency count, and the frequencies start at slot 11. For example three frequencies
        /// fill slots 11-13 and leave the rest 0; more than 60 frequencies would run past the 71
        /// slots and throw.
        /// </summary>
        private static int[] GetRegionValues(RegionEntry region)
        {
            int[] regionValues = new int[71]; // C++ REGION_INFO_ARRAY_REGION_MAX
            regionValues[0] = region.region;
            regionValues[1] = region.revisionNumber;
            regionValues[2] = region.frequencyBand;
            regionValues[3] = region.maxTimePerFrequency;
            regionValues[4] = region.minMsPerInventoryRound;
            regionValues[5] = region.listenBeforeTalkDefault ? 1 : 0;
            regionValues[6] = region.listenBeforeTalkAllowOverride ? 1 : 0;
            regionValues[7] = region.listenBeforeTalkMS;
            regionValues[8] = region.listenBeforeTalkThreshhold;
            regionValues[9] = region.maxPower;
            regionValues[10] = region.frequencies.Length;
            for (int i = 0; i < region.frequencies.Length; i++)
            {
                regionValues[11 + i] = region.frequencies[i];
            }
            return regionValues;
        }

        /// <summary>
        /// Replaced on each successful GetRegionNames; SetRegion can only match names from this
        /// list, so a region load must succeed first.
        /// </summary>
        private List<RegionEntry> lastRegionsLoaded = null;

        /// <summary>
        /// The all parameter asks the server to include entries that are not yet approved, and
        /// those entries are then each passed to native validation. The selected index is the entry
        /// whose region equals RegionIndex, but only when the user is not required to set one; if
        /// several match, the last one wins.
        /// </summary>
        private void GetRegionNames(GetRegionNamesDelegate del, bool includeNotYetApproved)
        {
            String path = "/firmware/regions?internalId=" + ReaderInternalId + "&serialNumber=" + ReaderSerialNumber +
                "&hardwareRevision=" + ReaderHardwareRevision + "&all=" + (includeNotYetApproved ? "true" : "false");
            UgiServer.Singleton().ApiGet<RegionFile>(path, 0, (RegionFile result, HttpStatusCode responseCode) =>
                {
                    if (result == null)
                    {
                        del(null, -1);
                        return;
                    }

                    lastRegionsLoaded = result.regions;         // save for SetRegion
                    String[] regionNames = new String[lastRegionsLoaded.Count];
                    int selectedIndex = -1;
                    for (int i = 0; i < lastRegionsLoaded.Count; i++)
                    {
                        RegionEntry region = lastRegionsLoaded[i];
                        if (includeNotYetApproved)
                        {
                            UgiInternal._ValidateRegionEntry(GetRegionValues(region), region.name);
                        }

                        regionNames[i] = region.name;
                        if (!UserMustSetRegion && region.region == RegionIndex)
                        {
                            selectedIndex = i;
                        }
                    }

                    del(regionNames, selectedIndex);
                });
        }

        public delegate void SetRegionDelegate(bool success);

        /// <summary>
        /// An empty cache or an unknown name fails at once on the caller's thread. For the first
        /// matching name, the native call runs on a background thread and its result is delivered
        /// on the main thread.
        /// </summary>
        public void SetRegion(String regionName, SetRegionDelegate del)
        {
            if (lastRegionsLoaded == null)
            {
                del(false);
                return;
            }

            foreach (RegionEntry regionEntry in lastRegionsLoaded)
            {
                if (regionEntry.name == regionName)
                {
                    Util.RunInBackground(() =>
                        {
                            bool success = UgiInternal._SetRegion(GetRegionValues(regionEntry));
                            Util.RunInMainThread(() =>
                                {
                                    del(success);
                                });
                        });
                    return;
                }
            }
            del(false);
        }
        #endregion

        #region debugging
        /// <summary>
        /// Clears the flag on the reader that records that the user has set a region, after which
        /// UserMustSetRegion may become true again.
        /// </summary>
        public bool Debug_UnsetRegionConfiguredFlag()
        {
            return UgiInternal._CommandProvisionSetUserHasSetRegion(false);
        }
        #endregion
        #region what we do on startup

        /// <summary>
        /// The private setter means only CreateSingleton assigns this, right after the instance is
        /// built.
        /// </summary>
        private IUgiConfigurationDelegate configurationDelegate;

        public IUgiConfigurationDelegate ConfigurationDelegate { 
            get { return configurationDelegate; }
            private set { configurationDelegate = value; }
        }

        /// <summary>
        /// Null until CreateSingleton runs; a second CreateSingleton call replaces it.
        /// </summary>
        private static Ugi singleton;

        public static Ugi Singleton()
        {
            return singleton;
        }

        private String _ugiDirectory;

        internal String UgiDirectory
        {
            set { _ugiDirectory = value; }
            get {return _ugiDirectory; }
        }

        /// <summary>
        /// Uses the built-in UgiDefaultConfigurationUi as the delegate, which brings in the
        /// automatic update and region flows.
        /// </summary>
        public static void CreateSingleton()
        {
            CreateSingleton(new UgiDefaultConfigurationUi());
        }

        /// <summary>
        /// The order matters: native callbacks are stored in static fields before Init so they stay
        /// reachable, then the instance, its working directory and its logging are set up. The byte
        /// protocol is initialized with the connection-state handler and returns the sample rate
        /// that later connections use, and only then does the delegate setup run.
        /// </summary>
        public static void CreateSingleton(IUgiConfigurationDelegate configurationDelegate)
        {
            thePrintfCallback = PrintfHandler;
            theEnableDisableIdleTimeoutCallback = EnableDisableIdleTimeoutHandler;
            UgiInternal.Init(thePrintfCallback, theEnableDisableIdleTimeoutCallback);
            singleton = new Ugi();
            singleton.ConfigurationDelegate = configurationDelegate;
            singleton.UgiDirectory = System.IO.Directory.GetCurrentDirectory() + "\\_DrataNexSDK";
            if (!Directory.Exists(singleton.UgiDirectory))
            {
                Directory.CreateDirectory(singleton.UgiDirectory);
            }

            // Turns on State logging only, so the setter switches every internal native debug flag
            // off.
            singleton.LoggingStatus = LoggingTypes.State;

            // The handler is an instance method of the new singleton, held statically so the
            // native layer can keep calling it.
            theConnectionStateCallback = singleton.ConnectionStateHandler;
            // initialize this single
            samplesPerSecond = UgiInternal._ByteProtocolInit(theConnectionStateCallback,
                singleton.ConfigurationDelegate != null ? singleton.ConfigurationDelegate.UseHeadphoneAudioDevice : true);

            if (singleton.ConfigurationDelegate != null)
            {
                singleton.configOnCreate();
            }
        }

        /// <summary>
        /// Returned by _ByteProtocolInit and passed to every open-connection command.
        /// </summary>
        private static int samplesPerSecond;
        static UgiInternal.PrintfCallback thePrintfCallback;
        static UgiInternal.EnableDisableIdleTimeoutCallback theEnableDisableIdleTimeoutCallback;
        static UgiInternal.ConnectionStateCallback theConnectionStateCallback;

        /// <summary>
        /// Native log lines passed here are dropped.
        /// </summary>
        private static void PrintfHandler(String s)
        {
        }

        /// <summary>
        /// Native idle-timeout requests are accepted and ignored.
        /// </summary>
        private static void EnableDisableIdleTimeoutHandler(bool disable)
        {
        }
        #endregion

        #region normal open/close connection
        internal delegate void OpenConnectionConfigurationProgressCompletion(bool isPluggedIn, int configNum,
            int progressForConfig, int totalForConfig);

        internal delegate void OpenConnectionConfigurationCompletion(bool success, int elapsedSeconds);

        /// <summary>
        /// Passed with samplesPerSecond to the native open command.
        /// </summary>
        private const int SAMPLES_PER_BIT = 8;

        // called in the low-level routines
        UgiInternal.ConnectionConfigurationProgressCallback theConnectionConfigurationProgressCallback;
        UgiInternal.ConnectionConfiguredCallback theConnectionConfiguredCallback;

        /// <summary>
        /// Wraps the stored completions in native-shaped callbacks that ignore the extra int array.
        /// The final boolean tells native code whether a progress completion exists, and the
        /// configured callback checks for null because the public OpenConnection passes none.
        /// </summary>
        private void LowLevelOpenConnection(bool resuming)
        {
            theConnectionConfigurationProgressCallback = (bool isPluggedIn, int[] unused, int configNum,
                int progressForConfig, int totalForConfig) =>
            {
                openConnectionProgressCompletion(isPluggedIn, configNum, progressForConfig, totalForConfig);
            };
            theConnectionConfiguredCallback = (bool success, int[] unused, int elapsedSeconds) =>
            {
                if (openConnectionCompletion != null)
                {
                    openConnectionCompletion(success, elapsedSeconds);
                }
            };

            UgiInternal._CommandOpenConnection(resuming, SAMPLES_PER_BIT, samplesPerSecond, 1, 1, 0, 0,
                 openConnectionProgressCompletion != null, theConnectionConfigurationProgressCallback, theConnectionConfiguredCallback);
        }

        private void LowLevelCloseConnection(bool pausing)
        {
            UgiInternal._CommandCloseConnection(pausing);
        }

        OpenConnectionConfigurationProgressCompletion openConnectionProgressCompletion = null;
        OpenConnectionConfigurationCompletion openConnectionCompletion;

        /// <summary>
        /// Sets IsInOpenConnection before the command is sent, which IsUpdateRequired needs in
        /// order to return true.
        /// </summary>
        private void OpenConnection(OpenConnectionConfigurationProgressCompletion progressCompletion,
            OpenConnectionConfigurationCompletion completion)
        {
            IsInOpenConnection = true;

            // setup the notification callbacks
            openConnectionProgressCompletion = progressCompletion;  // may be null
            openConnectionCompletion = completion;
            LowLevelOpenConnection(false);
        }

        public void OpenConnection()
        {
            OpenConnection(null, null);
        }

        /// <summary>
        /// Sends a full close rather than a pause.
        /// </summary>
        public void CloseConnection()
        {
            LowLevelCloseConnection(false);
        }

        public Boolean IsInOpenConnection { get; private set;}

        #endregion

        #region low-level hardware connect/disconnect

        // return whether the headphone audio is plugged in, may or may not reflect uGI connection state
        // poll this continuously when a connection is not open because it takes a long time
        public bool IsAnythingPluggedIntoAudioJack
        {
            get
            {
                return UgiInternal._IsAnythingPluggedIntoAudioJack();
            }
        }

        /// <summary>
        /// Native code calls this with a raw state number; all work is moved to the main thread.
        /// When a reader connects, the cached firmware list is kept only for the same reader, and
        /// then the delegate flow, the app event and the firmware check run in that order.
        /// </summary>
        private void ConnectionStateHandler(int connectionState)
        {
            ConnectionStates state = (ConnectionStates)connectionState;
            Util.RunInMainThread(() =>
                {
                    if ((singleton.LoggingStatus & LoggingTypes.State) != 0)
                    {
                        if (state == ConnectionStates.Connected || state == ConnectionStates.IncompatibleReader)
                        {
                            // Reads the negotiated configuration, where slot 0 is samples per bit
                            // and slot 1 is samples per second, to build a description of the
                            // connection.
                            int[] configurationParams = new int[6];
                            UgiInternal._ByteProtocolGetConfigurationParams(configurationParams);
                            String lrConfigString;
                            if (UgiInternal._CommandGetEnforceRegionSetting())
                            {
                                lrConfigString = "";
                            }
                            else
                            {
                                lrConfigString = ", region setting not enforced";
                            }
                            String res = " at " + configurationParams[0] + " samples/bit, " + configurationParams[1] +
                                " samples/second: " + ReaderDescription + lrConfigString;
                        }
                    }
                    if (state == ConnectionStates.Connected)
                    {
                        // just in case the user changed readers
                        bool wasDifferent = ReaderInternalId != automaticCheckInternalId;
                        if (wasDifferent)
                        {
                            automaticCheckInfos = null;
                            automaticCheckInternalId = 0;
                        }
                        ForceFirmwareChannelReload(!wasDifferent);
                    }
                    if (ConfigurationDelegate != null)
                    {
                        ConfigConnectionStateChanged(state);
                    }
                    if (singleton.ConnectionStateChanged != null)
                    {
                        singleton.ConnectionStateChanged(state);
                    }

                    ForceFirmwareGrokkerCheck();
                });
        }

        /// <summary>
        /// Native state numbers are cast to this enum, so the values must match native codes.
        /// </summary>
        public enum ConnectionStates
        {
            NotConnected = 0,
            Connecting = 1,
            IncompatibleReader = 2,
            Connected = 3
        };

        // poll this for information when a connection is open
        public ConnectionStates ConnectionState
        {
            // Asks the native layer on each read, so two reads in a row can differ.
            get { return (ConnectionStates)UgiInternal._ByteProtocolGetConnectionState(); }
        }

        public bool IsConnected
        {
            get { return ConnectionState == ConnectionStates.Connected; }
        }

        public delegate void ConnectionStateDelegate(ConnectionStates state);

        /// <summary>
        /// Public field for the app; ConnectionStateHandler calls it on the main thread after the
        /// configuration delegate has handled the change.
        /// </summary>
        public ConnectionStateDelegate ConnectionStateChanged = null;
        #endregion

        #region inventory

        /// <summary>
        /// At most one inventory runs at a time; the optional firmware offer in
        /// DoFirmwareGrokkerCheck waits until this is null.
        /// </summary>
        public UgiInventory ActiveInventory { get; private set; }

        internal void ClearActiveInventory()
        {
            ActiveInventory = null;
        }

        /// <summary>
        /// Throws if an inventory is already running. ActiveInventory is assigned before
        /// StartInventory is called on it, so it is already set while that inventory starts.
        /// </summary>
        private UgiInventory StartInventory(IUgiInventoryDelegate inventoryDelegate,
            UgiRfidConfiguration configuration, List<UgiEpc> epcs, bool epcsAreIgnoreList)
        {
            if (ActiveInventory != null)
            {
                throw new Exception("Can't start an inventory when one is running");
            }
            ActiveInventory = new UgiInventory(this, configuration, inventoryDelegate);
            ActiveInventory.StartInventory(epcs, epcsAreIgnoreList);
            return ActiveInventory;
        }

        public UgiInventory StartInventory(IUgiInventoryDelegate inventoryDelegate, UgiRfidConfiguration configuration,
            List<UgiEpc> epcs)
        {
            // The list is passed as EPCs to look for; StartInventoryIgnoringEpcs passes it as EPCs
            // to skip instead.
            return StartInventory(inventoryDelegate, configuration, epcs, false);
        }

        public UgiInventory StartInventoryIgnoringEpcs(IUgiInventoryDelegate inventoryDelegate,
            UgiRfidConfiguration configuration, List<UgiEpc> epcsToIgnore)
        {
            return StartInventory(inventoryDelegate, configuration, epcsToIgnore, true);
        }

        public UgiInventory StartInventory(IUgiInventoryDelegate inventoryDelegate, UgiRfidConfiguration configuration)
        {
            return StartInventory(inventoryDelegate, configuration, null, false);
        }

        /// Start an inventory scan for a single EPC. The C++ SDK supports multiple specific EPCs, but in the .NET, it 
        /// is limited to a single epc because getting the right data for multiple epcs in the C# interface is more
        /// trouble than it is worth.
        /// 
        /// @return the inventory that was started
        public UgiInventory StartInventory(IUgiInventoryDelegate inventoryDelegate, UgiRfidConfiguration configuration,
            UgiEpc epc)
        {
            // Wraps the single EPC in a one-item list and uses the include mode.
            List<UgiEpc> epcs = new List<UgiEpc>();
            epcs.Add(epc);
            return StartInventory(inventoryDelegate, configuration, epcs, false);
        }

        #endregion

        #region attributes of the connection
        // drataNex device attributes

        public int RequiredProtocolVersion
        {
            get { return UgiInternal._RequiredProtocolVersion(); }
        }

        public int SupportedProtocolVersion
        {
            get { return UgiInternal._SupportedProtocolVersion(); }
        }

        public int ReaderProtocolVersion
        {
            get { return UgiInternal._ReaderProtocolVersion(); }
        }

        /// <summary>
        /// The revision in the name is capped at 5; for example type name "X" with revision 7 gives
        /// "X.5-915".
        /// </summary>
        public string ReaderHardwareModel
        {
            get
            {
                int hardwareRevision = ReaderHardwareRevision;
                if (hardwareRevision > 5)
                {
                    hardwareRevision = 5;
                }
                return UgiInternal._DeviceGetHardwareTypeName() + '.' + hardwareRevision + "-915";
            }
        }

        public int ReaderHardwareRevision
        {
            get { return UgiInternal._ReaderHardwareRevision(); }
        }

        public int FirmwareVersionMajor
        {
            get { return UgiInternal._FirmwareVersionMajor(); }
        }

        public int FirmwareVersionMinor
        {
            get { return UgiInternal._FirmwareVersionMinor(); }
        }

        public int FirmwareVersionBuild
        {
            get { return UgiInternal._FirmwareVersionBuild(); }
        }

        public int ReaderSerialNumber
        {
            get { return UgiInternal._ReaderSerialNumber(); }
        }

        internal long ReaderInternalId
        {
            get { return UgiInternal._ReaderInternalId(); }
        }

        // region name downloaded during the session
        public String RegionName
        {
            get { return UgiInternal._RegionName(); }
        }

        internal int RegionIndex
        {
            get { return UgiInternal._RegionIndex(); }
        }

        public double MaxPower
        {
            get { return UgiInternal._MaxPower(); }
        }

        public int MaxSensitivity
        {
            get { return UgiInternal._MaxSensitivity(); }
        }

        internal bool SoftwareIsReader
        {
            get { return UgiInternal._SoftwareIsReader(); }
        }

        public bool UserMustSetRegion
        {
            get { return UgiInternal._UserMustSetRegion();}
        }

        public bool UserCanSetRegion
        {
            get { return UgiInternal._UserCanSetRegion(); }
        }

        public bool DeviceInitializedSuccessfully
        {
            get { return UgiInternal._DeviceInitializedSuccessfully(); }
        }

        /// <summary>
        /// Builds its parts from separate native reads, such as "&lt;model&gt;, S/N 1001, protocol
        /// 5, SW 1.2.3, region &lt;name&gt;".
        /// </summary>
        public String ReaderDescription
        {
            get
            {
                if (!IsConnected)
                {
                    return "Not connected";
                }
                return ReaderHardwareModel + ", S/N " + ReaderSerialNumber + ", protocol " +
                     ReaderProtocolVersion + ", SW " + FirmwareVersionMajor + "." + FirmwareVersionMinor + "." + FirmwareVersionBuild +
                     ", region " + RegionName;
            }
        }

        /// <summary>
        /// Filled from the six doubles returned by the native battery query.
        /// </summary>
        public class BatteryInfo
        {
            public bool CanScan;
            public bool ExternalPowerIsConnected;
            public bool IsCharging;
            public int MinutesRemaining;
            public int PercentRemaining;
            public double Voltage;
        }

        /// <summary>
        /// Returns null when the native query fails. Any nonzero flag becomes true, and minutes and
        /// percent are truncated, so 42.9 becomes 42.
        /// </summary>
        public BatteryInfo GetBatteryInfo()
        {
            double[] values = new double[6];
            if (UgiInternal._GetBatteryInfo(values))
            {
                return new BatteryInfo() { 
                    CanScan = values[0] != 0,
                    ExternalPowerIsConnected = values[1] != 0,
                    IsCharging = values[2] != 0,
                    MinutesRemaining = (int)values[3],
                    PercentRemaining = (int)values[4],
                    Voltage = values[5]
                };
            }
            return null;
        }

        // logging
        [Flags]
        // use like this: switch (ugi.LoggingStatus & LoggingTypes.InternalByteProtocol) case LoggingTypes.InternalByteProtocol: ...
        public enum LoggingTypes
        {
            /// <summary>
            /// Bits 1 to 64 switch native debug output through the LoggingStatus setter.
            /// </summary>
            InternalByteProtocol = 1,
            InternalConnectionErrors = 2,
            InternalConnectionState = 4,
            InternalPacketProtocol = 8,
            InternalCommand = 16,
            InternalInventory = 32,
            InternalFirmwareUpdate = 64,
            /// <summary>
            /// Bits 4096, 8192 and 16384 are kept on the managed side only; ConnectionStateHandler
            /// tests State.
            /// </summary>
            State = (1 << 12),
            Inventory = (1 << 13),
            InventoryDetail = (1 << 14),
        };

        private LoggingTypes _loggingStatus;

        public LoggingTypes LoggingStatus
        {
            get { return _loggingStatus; }
            set {
                _loggingStatus = value;
                // Every assignment pushes each internal bit to its native switch, so setting only
                // State turns all native debug output off.
                UgiInternal._ByteProtocolSetDebug((value & LoggingTypes.InternalByteProtocol) == LoggingTypes.InternalByteProtocol);
                UgiInternal._ByteProtocolSetErrorDebug((value & LoggingTypes.InternalConnectionErrors) == LoggingTypes.InternalConnectionErrors);
                UgiInternal._ByteProtocolSetStateDebug((value & LoggingTypes.InternalConnectionState) == LoggingTypes.InternalConnectionState);
                UgiInternal._PacketProtocolSetDebug((value & LoggingTypes.InternalPacketProtocol) == LoggingTypes.InternalPacketProtocol);
                UgiInternal._CommandSetDebug((value & LoggingTypes.InternalCommand) == LoggingTypes.InternalCommand);
                UgiInternal._InventorySetDebug((value & LoggingTypes.InternalInventory) == LoggingTypes.InternalInventory);
                UgiInternal._FirmwareSetDebug((value & LoggingTypes.InternalFirmwareUpdate) == LoggingTypes.InternalFirmwareUpdate);
            }
        }

        /// <summary>
        /// Passes the type string to native code and returns its text unchanged.
        /// </summary>
        public string Windows_Debug(string type)
        {
            return UgiInternal._Debug(type);
        }

        // information about the host
        public int SdkVersionMajor
        {
            // The SDK version numbers are fixed here and do not come from native code.
            get { return 1; }
        }

        public int SdkVersionMinor
        {
            get { return 7; }
        }

        public int SdkVersionBuild
        {
            get { return 7; }
        }

        public DateTime SdkVersionDateTime
        {
            get
            {
                // C++ returns something like this: "Jul 31 2015  17:43:49"
                String str = UgiInternal._SdkVersionDateTimeString();
                // Collapsing double spaces lets the single-space pattern with "d" accept both one-
                // and two-digit days. The en-US culture fixes English month names, and any other
                // layout throws a FormatException.
                str = str.Replace("  ", " ");
                return DateTime.ParseExact(str, "MMM d yyyy HH:mm:ss",
                    System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
            }
        }
        #endregion

        #region things for the default configuration delegate
        /// <summary>
        /// Runs only when the delegate asks for automatic updates. A required update that is
        /// present starts at once, a required update that could not be found or loaded reports an
        /// error, and an optional upgrade prompts the user unless this reader's serial was declined
        /// before.
        /// </summary>
        private void configOnCreate()
        {
            // check for automatic updates
            if (ConfigurationDelegate.DoAutomaticFirmwareUpdate)
            {
                AutomaticCheckForFirmwareUpdate(FIRMWARE_CHANNEL_RELEASE, (UgiFirmwareUpdateInfo info, bool required) =>
                    {
                        // DoFirmwareGrokkerCheck sends null only with required true, so this
                        // branch covers every required result and every null.
                        if (info == null || required)
                        {
                            // only one that is automatic for now
                            if (info != null)
                            {
                                // The required update is already on disk, either as a local file
                                // or through a successful download, so the update starts without
                                // asking.
                                StartFirmwareUpdate();
                            }
                            else
                            {
                                // The flow ends here; closing the error notification sends
                                // AfterFirmwareUpdate(false).
                                firmwareUpdateInProgress = false;
                                ConfigurationDelegate.NotifyFirmwareUpdateErrorLoadingUpdate(() =>
                                    {
                                        SendAfterFirmwareUpdate(false);
                                    });
                            }
                        }
                        else if (!firmwareUpdateReaderIdsCancelled.Contains(ReaderSerialNumber))
                        {
                            // ask the question
                            firmwareUpdateInProgress = true;
                            // The prompt has three choices: yes downloads the file and then
                            // updates, later remembers this serial so it is not offered again in
                            // this session, and the third simply ends the flow.
                            ConfigurationDelegate.PromptForFirmwareUpdate(info, () =>
                            {
                                // yes
                                ConfigurationDelegate.StartBackgroundAction(IUgiConfigurationDelegate_WaitingCauses.LoadingFirmwareUpdate);
                                LoadUpdateWithName(info.Name, (bool success) =>
                                    {
                                        //load update completion handler
                                        ConfigurationDelegate.FinishBackgroundAction();
                                        firmwareUpdateInProgress = false;
                                        if (success)
                                        {
                                            StartFirmwareUpdate();
                                        }
                                        else
                                        {
                                            ConfigurationDelegate.NotifyFirmwareUpdateErrorLoadingUpdate(() =>
                                                {
                                                    SendAfterFirmwareUpdate(false);
                                                });
                                        }
                                    });
                            },
                            () =>
                            {
                                // ask me later
                                firmwareUpdateReaderIdsCancelled.Add(ReaderSerialNumber);
                                // Added to the set before the flow ends, so
                                // RepromptForAutomaticFirmwareUpdateIfAvailable and this prompt
                                // both skip this reader from now on.
                                SendAfterFirmwareUpdate(false);
                            },
                            () =>
                            {
                                // choose
                                SendAfterFirmwareUpdate(false);
                            });
                        }
                    }
                    );
            }
        }

        /// <summary>
        /// Every ending of the update flow passes through here, so the flow flag is cleared before
        /// the delegate hears the result.
        /// </summary>
        private void SendAfterFirmwareUpdate(bool updated)
        {
            firmwareUpdateInProgress = false;
            ConfigurationDelegate.AfterFirmwareUpdate(updated);
        }

        /// <summary>
        /// Does nothing for readers the user chose to skip; entries are never removed from that
        /// set, so the choice lasts as long as this object.
        /// </summary>
        public void RepromptForAutomaticFirmwareUpdateIfAvailable()
        {
            if (!firmwareUpdateReaderIdsCancelled.Contains(ReaderSerialNumber))
            {
                // clear the true/false result in case this is called in the middle of an update
                ForceFirmwareGrokkerCheck();
            }
        }

        /// <summary>
        /// Serial numbers of readers whose optional update the user put off.
        /// </summary>
        private HashSet<int> firmwareUpdateReaderIdsCancelled = new HashSet<int>();

#pragma warning disable 0414
        /// <summary>
        /// Marks that the update UI flow is active, from the prompt through the update;
        /// ConfigConnectionStateChanged aborts that UI when this is set while no file-level update
        /// is running.
        /// </summary>
        private Boolean firmwareUpdateInProgress = false;
#pragma warning restore 0414

        /// <summary>
        /// Set by the cancel button shown in DisplayFirmwareUpdateProgress and returned from every
        /// progress call. Reset on each start so a cancel from an earlier run does not carry over.
        /// </summary>
        private bool cancelUpdate;

        /// <summary>
        /// Runs FirmwareUpdate on a background thread. Once its synchronous part returns, the main
        /// thread closes the busy indicator and either reports a start error or shows progress,
        /// with a cancel button only when the update is not required. The final outcome arrives
        /// later through the completion delegate.
        /// </summary>
        private void StartFirmwareUpdate()
        {
            firmwareUpdateInProgress = true;
            cancelUpdate = false;

            ConfigurationDelegate.StartBackgroundAction(IUgiConfigurationDelegate_WaitingCauses.StartingUpdate);
            Util.RunInBackground(() =>
            {
                // this takes a while, primarily because it has to upload a firmware loader to the reader, then
                // have the reader recalculate the crc
                FirmwareUpdateReturnValues result = FirmwareUpdate(
                // This is called every 16k between making sure the loader is loaded, and cleaning the memory, and every 512 bytes during the update.
                // it is in the background thread
                (int amountDone, int amountTotal, bool canCancel) =>
                    {
                        // these are all asynchronous
                        ConfigurationDelegate.UpdateFirmwareUpdateProgress(amountDone, amountTotal, canCancel);
                        // Returning true asks the running update to stop.
                        return cancelUpdate;
                    },
                // called at the end - in the background thread
                (FirmwareUpdateReturnValues result2, int seconds) =>
                    {
                        // Cancelled and failure both end with AfterFirmwareUpdate(false); success
                        // does so with true, after the success notice is closed.
                        firmwareUpdateInProgress = false;
                        if (result2 == FirmwareUpdateReturnValues.Cancelled)
                        {
                            // cancelled
                            SendAfterFirmwareUpdate(false);
                        }
                        else if (result2 == FirmwareUpdateReturnValues.Success)
                        {
                            // done
                            ConfigurationDelegate.NotifyFirmwareUpdateSuccess(seconds, () =>
                                {
                                    SendAfterFirmwareUpdate(true);
                                });
                        }
                        else
                        {
                            // failed
                            if (IsConnected)
                            {
                                // Retry is offered only while the reader is still connected; a
                                // disconnected reader gets a null retry action and can only
                                // cancel.
                                ConfigurationDelegate.NotifyFirmwareUpdateFailure(IsUpdateRequired,
                                    () =>
                                    {
                                        // try
                                        StartFirmwareUpdate();
                                    },
                                    () =>
                                    {
                                        // cancel
                                        SendAfterFirmwareUpdate(false);
                                    });
                            }
                            else
                            {
                                // the device is disconnected
                                ConfigurationDelegate.NotifyFirmwareUpdateFailure(IsUpdateRequired, null,
                                    () =>
                                    {
                                        // cancel
                                        SendAfterFirmwareUpdate(false);
                                    });
                            }
                        }
                    });
                // The native completion callback may already have fired by now, so the progress
                // display can open after the outcome has been reported.
                Util.RunInMainThread(() =>
                    {
                        // this is primarily for writing errors
                        ConfigurationDelegate.FinishBackgroundAction();

                        // Any value other than Success means the update never started, so no
                        // progress is shown.
                        if (result != FirmwareUpdateReturnValues.Success)
                        {
                            // temporary error
                            ConfigurationDelegate.NotifyFirmwareUpdateErrorStartingUpdate(() =>
                                {
                                    SendAfterFirmwareUpdate(false);
                                });
                        }
                        else
                        {
                            // Cancelling is offered only for optional updates; a required update
                            // shows progress without a cancel action.
                            if (!IsUpdateRequired)
                            {
                                ConfigurationDelegate.DisplayFirmwareUpdateProgress(() =>
                                    {
                                        // cancel
                                        firmwareUpdateInProgress = false;   // no task running
                                        cancelUpdate = true;
                                    });
                            }
                            else
                            {
                                ConfigurationDelegate.DisplayFirmwareUpdateProgress(null);
                            }
                        }
                    });
            });
        }

        /// <summary>
        /// Called on the main thread for every state change, before the app's
        /// ConnectionStateChanged event.
        /// </summary>
        private void ConfigConnectionStateChanged(ConnectionStates state)
        {
            if (firmwareUpdateInProgress && !updateInProgress)
            {
                // abort UI if necessary
                ConfigurationDelegate.AbortFirmwareUpdateInteraction();
                SendAfterFirmwareUpdate(false);
            }
            // Starts the region flow whenever a connected reader still needs a region, which can
            // repeat on later state changes until a region is set.
            if (IsConnected && UserMustSetRegion)
            {
                InvokeSetRegion();
            }
            // A disconnect during region selection closes that UI and clears the flag so the next
            // connection can start over.
            if (!IsConnected && setRegionInProgress)
            {
                // abort UI if necessary
                ConfigurationDelegate.SetRegionCancelled();
                setRegionInProgress = false;
            }
        }

        #region setregion UI

        /// <summary>
        /// Does nothing while disconnected; firmware that cannot set regions gets a notice instead
        /// of the region list.
        /// </summary>
        public void InvokeSetRegion()
        {
            if (IsConnected)
            {
                if (UserCanSetRegion)
                {
                    LoadRegions();
                }
                else
                {
                    ConfigurationDelegate.NotifyFirmwareDoesNotSupportSetRegion();
                }
            }
        }

        /// <summary>
        /// True from the start of region loading until a region is set or the reader disconnects.
        /// </summary>
        private Boolean setRegionInProgress = false;

        /// <summary>
        /// On failure while still connected, the user can retry, which runs this method again. If
        /// the reader disconnected in the meantime, the result is dropped.
        /// </summary>
        private void LoadRegions()
        {
            setRegionInProgress = true;
            ConfigurationDelegate.StartBackgroundAction(IUgiConfigurationDelegate_WaitingCauses.LoadingRegions);
            GetRegionNames((String[] regionNames, int selectedIndex) =>
                {
                    ConfigurationDelegate.FinishBackgroundAction();
                    if (IsConnected)
                    {
                        if (regionNames == null)
                        {
                            ConfigurationDelegate.NotifyLoadRegionFailureWithDelegate(() =>
                                {
                                    LoadRegions();
                                });
                        }
                        else
                        {
                            RegionsLoaded(regionNames, selectedIndex);
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Runs choose, confirm, set in order. Declining the confirmation or a failed set returns
        /// to the same list with the same preselected index.
        /// </summary>
        private void RegionsLoaded(String[] regionNames, int selectedIndex)
        {
            if (IsConnected)
            {
                ConfigurationDelegate.ChooseRegionFromRegions(regionNames,
                    selectedIndex, (String regionName) =>
                    {
                        ConfigurationDelegate.ConfirmRegion(regionName, (bool confirmed) =>
                        {
                            if (confirmed)
                            {
                                ConfigurationDelegate.StartBackgroundAction(IUgiConfigurationDelegate_WaitingCauses.SettingRegion);
                                SetRegion(regionName, (bool success) =>
                                {
                                    ConfigurationDelegate.FinishBackgroundAction();
                                    if (success)
                                    {
                                        setRegionInProgress = false;
                                        ConfigurationDelegate.NotifySetRegionSuccess(regionName, () =>
                                            {
                                                ConfigurationDelegate.AfterSetRegionSuccess();
                                                // update might be required now
                                                DoFirmwareGrokkerCheck();
                                            });
                                    }
                                    else
                                    {
                                        ConfigurationDelegate.NotifySetRegionFailure(regionName, () =>
                                            {
                                                RegionsLoaded(regionNames, selectedIndex);
                                            });
                                    }
                                });
                            }
                            else
                            {
                                RegionsLoaded(regionNames, selectedIndex);
                            }
                        });
                    });
            }
        }
        #endregion
        #endregion
    }
}
