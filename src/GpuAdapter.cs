/*
 * Holds one graphics adapter's identity, vendor, memory and bus details, and turns its integrated
 * flag into a localised label.
 */
using System.Management;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class GpuAdapter
    {
        public string Name;
        public string HardwareId;
        public GpuVendor Vendor;
        public bool Integrated;
        public bool IntegratedKnown;
        public long VideoMemoryBytes;
        /// <summary>
        /// Starts at -1 until a bus number is assigned.
        /// </summary>
        public int BusNumber = -1;

        public string KindText
        {
            get
            {
                // Uses Integrated alone to choose the label; IntegratedKnown is not consulted.
                return Integrated ? Lang.T("t.gpuinventory.1") : Lang.T("t.gpuinventory.2");
            }
        }
    }
}
