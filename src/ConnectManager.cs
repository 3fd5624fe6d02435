using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Connect.Interop
{
    /// <summary>
    /// Static entry point to the gateway. Initialize and Dispose calls must be paired across all
    /// users in the process.
    /// </summary>
    public class ConnectManager
    {
        static int _refCount = 0;

        /// <summary>
        /// Loads the gateway library early by full path. Later DllImport calls that name only
        /// "ConnectGW.dll" then bind to the module that is already loaded.
        /// </summary>
        static ConnectManager()
        {
            IntPtr hModule = Kernel32.LoadLibrary("ConnectGW.dll");

            // If the module was not in the same directory as the current running application, search the BREWMP_TOOLSET variable instead
            if (hModule == IntPtr.Zero)
            {
                // Only the machine-level variable is read. A per-user or process setting of
                // BREWMP_TOOLSET is ignored.
                string toolSetDir = Environment.GetEnvironmentVariable("BREWMP_TOOLSET", EnvironmentVariableTarget.Machine);
                if (!String.IsNullOrEmpty(toolSetDir))
                {
                    toolSetDir = Path.Combine(toolSetDir, @"bin\ConnectGW.dll");
                    // If this load also fails, nothing is reported here. The first gateway call
                    // will then throw instead.
                    hModule = Kernel32.LoadLibrary(toolSetDir);
                }
            }
        }

        /// <summary>
        /// Increments the reference count to the Connect Gateway library by one.
        /// When the reference count is 0, this function will request control of the connect library.
        /// </summary>
        public static bool Initialize()
        {
            // Only the first caller initializes the native library. Later callers just add to the
            // count.
            if (_refCount == 0)
            {
                try
                {
                    int hr = ConnectFunctions.Initialize();
                    if (hr != 0)
                        return false;
                }
                catch (Exception)
                {
                    // A missing or unloadable library is reported as false rather than thrown. The
                    // count is not raised on failure.
                    return false;
                }
            }
            
            _refCount++;
            return true;
        }

        /// <summary>
        /// Decrements the reference count to the Connect Gateway library by one.
        /// When the reference count is 0 or below, this function will release the connect library back to the system.
        /// </summary>
        public static void Dispose()
        {
            // Terminate runs whenever the count is 0 or below. An unpaired extra Dispose therefore
            // terminates again.
            _refCount--;

            if (_refCount <= 0)
            {
                ConnectFunctions.Terminate();
            }
        }

        /// <summary>
        /// Returns available Connect targets.
        /// </summary>
        /// <param name="includeSimulatorTargets">True to include simulator targets.</param>
        /// <param name="includePhysicalTargets">True to include physical targets.</param>
        public static ConnectTarget[] ListTargets(bool includeSimulatorTargets, bool includePhysicalTargets)
        {
            List<ConnectTarget> targetList = new List<ConnectTarget>();

            int targetsCount = 0;
            IntPtr pTargets = new IntPtr();
            // The gateway allocates a contiguous array of descriptors and sets its address and
            // element count.
            ConnectFunctions.ListAvailableTargets(ref pTargets, ref targetsCount);

            // A count of 0 returns an empty array and never reads the pointer.
            if (targetsCount > 0)
            {
                for (int i = 0; i < targetsCount; i++)
                {
                    ConnectData.Connect_TargetDescriptor descriptor = new ConnectData.Connect_TargetDescriptor();
                    // Each element is one marshaled descriptor in size. For example, element 2
                    // sits at base + 2 * SizeOf(descriptor).
                    IntPtr itr = new IntPtr(pTargets.ToInt64() + i * Marshal.SizeOf(descriptor));
                    Marshal.PtrToStructure(itr, descriptor);

                    // Targets are classified only by this exact bridge name. Any other name counts
                    // as physical.
                    if (includeSimulatorTargets && descriptor.bridgeFriendlyName == "Simulator Device Bridge")
                    {
                        targetList.Add(new ConnectTarget(descriptor.bridgeId, descriptor.bridgeFriendlyName, descriptor.targetId, descriptor.targetFriendlyName));
                    }
                    else if (includePhysicalTargets && descriptor.bridgeFriendlyName != "Simulator Device Bridge")
                    {
                        targetList.Add(new ConnectTarget(descriptor.bridgeId, descriptor.bridgeFriendlyName, descriptor.targetId, descriptor.targetFriendlyName));
                    }
                }
                ConnectFunctions.ReleaseMemory(pTargets);
            }

            return targetList.ToArray();
        }
    }
}
