/*
 * Checks firmware update handling at three levels. The first is parsing version, date and
 * compatibility out of an update file name. The second is sorting a list of update infos by
 * compatibility. The third is FirmwareUpdate's checks of a .ugif file. That file is a preamble
 * line "DrataNex.e<mode>.f<format>.<size>.<md5>" followed by the body: the plain image for mode 1,
 * or encrypted hex lines for mode 2. Every written file carries the reader's current version in
 * its name, so a file that passes all checks is refused with IncompatibleVersion, which shows it
 * reached the reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PrivoTia;
using Xunit;

namespace PrivoTia.Tests
{
    public class FirmwareTests
    {
        // the stand-in reader runs firmware 2.4.0 and has serial number 4242
        private const string SAME_VERSION_NAME = "update_2.4.0_12-1-2026.ugif";

        private static Ugi Start()
        {
            Ugi.CreateSingleton();
            return Ugi.Singleton();
        }

        /// <summary>
        /// Builds an update info from a file name, an optional minimum compatible version and an
        /// optional set of allowed serial numbers; the other constructor arguments are fixed.
        /// </summary>
        private static UgiFirmwareUpdateInfo Info(Ugi ugi, string name, string compatibility = null, HashSet<int> serials = null)
        {
            return new UgiFirmwareUpdateInfo(ugi, name, 24, compatibility, "notes", serials);
        }

        [Fact]
        public void UpdateInfoReadsVersionsAndDateFromTheName()
        {
            Ugi ugi = Start();
            // "update_2.5.1_3-7-2026" gives version 2.5.1 and, with the date read as
            // month-day-year, 7 March; 2.5.1 above the reader's 2.4.0 with a reachable minimum of
            // 2.0.3 is an Upgrade.
            UgiFirmwareUpdateInfo info = Info(ugi, "update_2.5.1_3-7-2026.ugif", "2.0.3");
            Assert.Equal(new[] { 2, 5, 1 }, new[] { info.SoftwareVersionMajor, info.SoftwareVersionMinor, info.SoftwareVersionBuild });
            Assert.Equal(new[] { 2, 0, 3 }, new[] { info.CompatibilityMajor, info.CompatibilityMinor, info.CompatibilityBuild });
            Assert.Equal(new DateTime(2026, 3, 7), info.SofwareVersionDate);
            Assert.Equal(Ugi.CompatibilityValues.Upgrade, info.CompatibilityValue);

            // A minimum of 3.0.0 is above the reader's 2.4.0, so the update is Incompatible
            // however new it is.
            Assert.Equal(Ugi.CompatibilityValues.Incompatible, Info(ugi, "update_2.5.1_3-7-2026.ugif", "3.0.0").CompatibilityValue);
            // A serial set that leaves out the reader's serial number makes the update
            // Incompatible.
            Assert.Equal(Ugi.CompatibilityValues.Incompatible,
                Info(ugi, "update_2.5.1_3-7-2026.ugif", null, new HashSet<int> { 17 }).CompatibilityValue);
            // Adding the reader's own serial number to the set makes the same update an Upgrade
            // again.
            Assert.Equal(Ugi.CompatibilityValues.Upgrade,
                Info(ugi, "update_2.5.1_3-7-2026.ugif", null, new HashSet<int> { 17, ugi.ReaderSerialNumber }).CompatibilityValue);

            // A name without the version and date fields is Invalid and leaves the version fields
            // at 0.
            UgiFirmwareUpdateInfo invalid = Info(ugi, "update.ugif");
            Assert.Equal(Ugi.CompatibilityValues.Invalid, invalid.CompatibilityValue);
            Assert.Equal(0, invalid.SoftwareVersionMajor);
            // A version with two parts instead of three is also Invalid.
            Assert.Equal(Ugi.CompatibilityValues.Invalid, ugi.FirmwareCheckCompatibility("update_2.5_3-7-2026.ugif", null));
        }

        [Fact]
        public void UpdateFirmwareInfoCompatibilitySortsNewestFirstAndIncompatibleLast()
        {
            Ugi ugi = Start();
            List<UgiFirmwareUpdateInfo> infos = new List<UgiFirmwareUpdateInfo>
            {
                Info(ugi, "a_2.4.0_1-2-2026.ugif"),
                Info(ugi, "b_2.6.0_1-2-2026.ugif", null, new HashSet<int> { 17 }),
                Info(ugi, "c_2.5.1_1-2-2026.ugif"),
                Info(ugi, "d_2.3.9_1-2-2026.ugif"),
                Info(ugi, "e_2.5.1_2-2-2026.ugif"),
                Info(ugi, "f_2.10.0_1-2-2025.ugif"),
            };
            // Expected order: f first because 2.10.0 compares numerically above 2.5.1 even with an
            // older year; e before c because equal versions fall back to the newer date; then a
            // (same version) and d (downgrade); b is last, as its serial set makes it Incompatible
            // despite 2.6.0.
            ugi.UpdateFirmwareInfoCompatibility(infos);

            Assert.Equal(new[] { "f", "e", "c", "a", "d", "b" }, infos.Select(i => i.Name.Substring(0, 1)).ToArray());
            Assert.Equal(new[]
            {
                Ugi.CompatibilityValues.Upgrade, Ugi.CompatibilityValues.Upgrade, Ugi.CompatibilityValues.Upgrade,
                Ugi.CompatibilityValues.SameVersion, Ugi.CompatibilityValues.Downgrade, Ugi.CompatibilityValues.Incompatible
            }, infos.Select(i => i.CompatibilityValue).ToArray());
        }

        // Writes a .ugif file as the only update in the SDK's folder.
        private static void WriteUpdate(Ugi ugi, string preamble, byte[] body)
        {
            // Clears earlier .ugif files so FirmwareUpdate can only pick the one written below.
            foreach (string file in Directory.GetFiles(ugi.UgiDirectory, "*.ugif"))
            {
                File.Delete(file);
            }
            // The file always takes the same-version name, whatever the preamble says.
            using (FileStream f = File.Create(ugi.UgiDirectory + "\\" + SAME_VERSION_NAME))
            {
                // The preamble ends with a newline and the body follows directly after it.
                byte[] line = Encoding.UTF8.GetBytes(preamble + "\n");
                f.Write(line, 0, line.Length);
                f.Write(body, 0, body.Length);
            }
        }

        /// <summary>
        /// Lowercase hex of the MD5 with the dashes removed, 32 characters, as the preamble
        /// expects.
        /// </summary>
        private static string Md5(byte[] image)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(image)).Replace("-", "").ToLowerInvariant();
            }
        }

        // Mode 2: the image AES-encrypted with the SDK's key, as hex lines.
        private static byte[] HexLines(byte[] image)
        {
            byte[] encrypted;
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.Key = new byte[16];
                aes.IV = new byte[16];
                // TransformFinalBlock pads to whole 16-byte blocks, so the 56-byte IMAGE becomes
                // 64 encrypted bytes.
                encrypted = aes.CreateEncryptor().TransformFinalBlock(image, 0, image.Length);
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < encrypted.Length; i++)
            {
                sb.Append(encrypted[i].ToString("x2"));
                // A newline after every 16th byte gives 32 hex characters per line; the 64 bytes
                // above make four lines, each ending in a newline.
                if (i % 16 == 15)
                {
                    sb.Append('\n');
                }
            }
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private static Ugi.FirmwareUpdateReturnValues Update(Ugi ugi)
        {
            // The progress callback returns false on every call and the completion callback
            // ignores its arguments; only the returned value is checked.
            return ugi.FirmwareUpdate((done, total, canCancel) => false, (result, seconds) => { });
        }

        /// <summary>
        /// 56 ASCII bytes; this length and its MD5 go into each preamble.
        /// </summary>
        private static readonly byte[] IMAGE = Encoding.ASCII.GetBytes(":10000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00\n:00000001FF\n");

        [Fact]
        public void CorrectMode2FileReachesTheReader()
        {
            Ugi ugi = Start();
            // The size and MD5 in a mode-2 preamble describe the plain image, not the encrypted
            // hex body that follows.
            WriteUpdate(ugi, "DrataNex.e2.f1." + IMAGE.Length + "." + Md5(IMAGE), HexLines(IMAGE));
            // the reader refuses an update to its own version, which shows the image reached it
            Assert.Equal(Ugi.FirmwareUpdateReturnValues.IncompatibleVersion, Update(ugi));
        }

        [Fact]
        public void CorrectMode1FileReachesTheReader()
        {
            Ugi ugi = Start();
            // Mode 1 writes the image bytes unchanged after the preamble.
            WriteUpdate(ugi, "DrataNex.e1.f1." + IMAGE.Length + "." + Md5(IMAGE), IMAGE);
            Assert.Equal(Ugi.FirmwareUpdateReturnValues.IncompatibleVersion, Update(ugi));
        }

        [Fact]
        public void FaultyOrMissingFirmwareFileIsRefused()
        {
            Ugi ugi = Start();
            string size = "." + IMAGE.Length + ".";
            // Each preamble spoils one field, named in its comment, while the body stays a valid
            // mode-2 image.
            string[] preambles =
            {
                "DrataNex.e2.f1" + size,                                    // no MD5
                "DrataNex.e2.f2" + size + Md5(IMAGE),                       // format version
                "DrataNex.e3.f1" + size + Md5(IMAGE),                       // mode
                "DrataNex.e2.f1." + (IMAGE.Length + 1) + "." + Md5(IMAGE),  // size
                "DrataNex.e2.f1" + size + Md5(new byte[] { 1 }),            // MD5
                "Update.e2.f1" + size + Md5(IMAGE),                         // preamble
            };
            // Every spoiled preamble has to be refused as BadFile.
            foreach (string preamble in preambles)
            {
                WriteUpdate(ugi, preamble, HexLines(IMAGE));
                Assert.Equal(Ugi.FirmwareUpdateReturnValues.BadFile, Update(ugi));
            }
            // With the last .ugif deleted the folder holds no update, so the result becomes
            // NoFile.
            File.Delete(ugi.UgiDirectory + "\\" + SAME_VERSION_NAME);
            Assert.Equal(Ugi.FirmwareUpdateReturnValues.NoFile, Update(ugi));
            // A refused update leaves no update in progress.
            Assert.False(ugi.IsUpdateInProgress);
        }
    }
}
