/*
 * Shows a WPF window holding a list box, starts the SDK singleton and opens the reader connection.
 * Once the connection state becomes Connected with no inventory running, it starts a distance-type
 * inventory with this Program as the delegate, and each tag found is added to the list. Closing
 * the window stops any active inventory and then closes the connection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PrivoTia;

namespace Inventory
{
    /// <summary>
    /// The host's part: a WPF program, in code, that starts the SDK, connects to the reader and
    /// lists each tag an inventory finds.
    /// </summary>
    public class Program : IUgiInventoryDelegate
    {
        /// <summary>
        /// List box shown as the window's content; InventoryTagFound appends one line per tag here.
        /// </summary>
        private readonly ListBox list;

        private Program(ListBox list)
        {
            this.list = list;
        }

        /// <summary>
        /// WPF needs the thread that creates windows to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application application = new Application();
            ListBox list = new ListBox();
            Window window = new Window { Title = "PrivoTia inventory", Width = 640, Height = 480, Content = list };

            // CreateSingleton has to run before Singleton can hand back the instance.
            Ugi.CreateSingleton();
            Ugi ugi = Ugi.Singleton();
            Program tags = new Program(list);
            ugi.ConnectionStateChanged = (Ugi.ConnectionStates state) =>
            {
                // The ActiveInventory check keeps a repeated Connected notice from starting a
                // second inventory while one is running.
                if (state == Ugi.ConnectionStates.Connected && ugi.ActiveInventory == null)
                {
                    ugi.StartInventory(tags, UgiRfidConfiguration.ConfigWithInventoryType(UgiRfidConfiguration.InventoryTypes.InventoryDistance));
                }
            };
            window.Closed += (sender, e) =>
            {
                if (ugi.ActiveInventory != null)
                {
                    // The inventory is stopped before the connection it uses is closed.
                    ugi.ActiveInventory.StopInventory(null);
                }
                ugi.CloseConnection();
            };
            ugi.OpenConnection();
            application.Run(window);
        }

        public void InventoryTagFound(UgiTag tag, UgiDetailedPerReadData[] detailedPerReadData)
        {
            // The line is the EPC text, two spaces, then its tag URI, e.g.
            // "300833B2DDD9014000000001  urn:epc:raw:96.x300833B2DDD9014000000001".
            list.Items.Add(tag.Epc + "  " + tag.Epc.ToTagURI());
        }

        // false keeps every tag
        public bool InventoryFilter(UgiEpc epc)
        {
            return false;
        }

        /// <summary>
        /// The remaining delegate callbacks do nothing here.
        /// </summary>
        public void InventoryDidStart() { }
        public void InventoryDidStop(UgiInventory.InventoryResults result) { }
        public void InventoryTagChanged(UgiTag tag, bool firstFind) { }
        public void InventoryTagSubsequentFinds(UgiTag tag, int count, UgiDetailedPerReadData[] detailedPerReadData) { }
        public void InventoryHistoryInterval() { }
    }
}
