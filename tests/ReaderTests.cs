/*
 * Checks the SDK singleton's starting state, facts read from the reader, the region-setting flags,
 * the preset RFID configuration for each inventory type, and the round trip of a configuration
 * through its 68-slot array. Each test calls CreateSingleton again before taking Singleton.
 */
using System;
using System.IO;
using System.Linq;
using PrivoTia;
using Xunit;

// The SDK is a singleton over one simulated reader and one _DrataNexSDK folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivoTia.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void CreateSingletonMakesTheFolderAndStartsNotConnected()
        {
            // The folder is deleted first, so its presence afterwards shows that CreateSingleton
            // made it.
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "_DrataNexSDK");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Ugi.CreateSingleton();
            Ugi ugi = Ugi.Singleton();

            Assert.True(Directory.Exists(folder));
            // A fresh singleton is not connected, shows "Not connected", has the default
            // configuration UI and logs state.
            Assert.Equal(Ugi.ConnectionStates.NotConnected, ugi.ConnectionState);
            Assert.False(ugi.IsConnected);
            Assert.Equal("Not connected", ugi.ReaderDescription);
            Assert.True(ugi.ConfigurationDelegate is UgiDefaultConfigurationUi);
            Assert.Equal(Ugi.LoggingTypes.State, ugi.LoggingStatus);
        }

        [Fact]
        public void ReaderFactsComeFromTheReader()
        {
            Ugi.CreateSingleton();
            Ugi ugi = Ugi.Singleton();

            Ugi.BatteryInfo battery = ugi.GetBatteryInfo();
            Assert.True(battery.CanScan);
            Assert.False(battery.ExternalPowerIsConnected);
            Assert.False(battery.IsCharging);
            Assert.Equal(240, battery.MinutesRemaining);
            Assert.Equal(80, battery.PercentRemaining);
            Assert.Equal(3.9, battery.Voltage);

            DateTime built = ugi.SdkVersionDateTime;
            // The SDK build time must lie after a fixed lower bound and not in the future.
            Assert.True(built <= DateTime.Now && built > new DateTime(2026, 1, 1));
            Assert.Equal("StandIn.3-915", ugi.ReaderHardwareModel);
        }

        [Fact]
        public void UnsettingTheRegionFlagMeansTheUserMustSetIt()
        {
            Ugi.CreateSingleton();
            Ugi ugi = Ugi.Singleton();

            Assert.True(ugi.UserCanSetRegion);
            // Marking the region as set by the user clears UserMustSetRegion.
            UgiInternal._CommandProvisionSetUserHasSetRegion(true);
            Assert.False(ugi.UserMustSetRegion);
            // The debug call reports success and puts the reader back into needing a region from
            // the user.
            Assert.True(ugi.Debug_UnsetRegionConfiguredFlag());
            Assert.True(ugi.UserMustSetRegion);
        }

        [Fact]
        public void EachInventoryTypeGivesItsOwnPreset()
        {
            UgiRfidConfiguration.InventoryTypes[] types = (UgiRfidConfiguration.InventoryTypes[])
                Enum.GetValues(typeof(UgiRfidConfiguration.InventoryTypes));
            // Each preset is turned into its internal slot array so it can be compared with the
            // reader's defaults.
            double[][] presets = types.Select(t => UgiRfidConfiguration.ConfigWithInventoryType(t).ToInternal()).ToArray();
            for (int i = 0; i < types.Length; i++)
            {
                // the preset is the reader's own for the type's declared number
                double[] native = new double[68];
                // The inventory type's enum value, cast to int, selects the reader's defaults that
                // fill the 68 slots.
                UgiInternal._RfidConfigurationGetInventoryDefaults(native, (int)types[i]);
                Assert.Equal(native, presets[i]);
                // Comparing with every earlier preset shows that no two types share one.
                for (int j = 0; j < i; j++)
                {
                    Assert.NotEqual(presets[j], presets[i]);
                }
            }
        }

        [Fact]
        public void ToInternalOfFromInternalGivesTheSlotsBack()
        {
            double[] slots = new double[68];
            // Slots 0 to 35 get distinct values; the flag slots and slots 0 and 28 are then
            // overwritten.
            for (int i = 0; i < 36; i++)
            {
                slots[i] = i + 2;
            }
            foreach (int flag in new[] { 11, 12, 20, 21, 22, 23 })
            {
                // Flag slots hold 0 or 1 by parity: 11, 21 and 23 become 1, and 12, 20 and 22
                // become 0.
                slots[flag] = flag % 2;
            }
            slots[0] = 12.5;
            slots[28] = 13;     // SelectMaskBitLength: 13 bits in 2 bytes
            slots[36] = 0xAB;
            // 13 mask bits round up to 2 bytes, so the mask occupies slots 36 and 37 and the
            // remaining slots stay 0.
            slots[37] = 0xF8;

            UgiRfidConfiguration c = UgiRfidConfiguration.FromInternal(slots);
            Assert.Equal(new byte[] { 0xAB, 0xF8 }, c.SelectMask);
            // ToInternal has to give back all 68 slots exactly, the zero tail included.
            Assert.Equal(slots, c.ToInternal());
        }
    }
}
