using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Connect.Interop
{
    /// <summary>
    /// Raw P/Invoke bindings to the gateway. All entry points use the cdecl convention.
    /// </summary>
    public class ConnectFunctions
    {
        /// <summary>
        /// Callback types passed to native code. Callers must keep these delegates referenced for
        /// as long as native code may call them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool Connect_PrivilegeCallback(IntPtr user, IntPtr remoteOpener);

        /// <summary>
        /// The message string is marshaled with the default string marshaling.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Connect_ProgressCallbackMsg(IntPtr user, int percentDone, string message);

        /// <summary>
        /// Checks out and initializes the connect library.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_Initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialize();

        /// <summary>
        /// Terminates the connect library and free all used resources.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_Terminate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Terminate();

        /// <summary>
        /// Gets a list of all the available targets.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_ListAvailableTargets", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ListAvailableTargets(ref IntPtr targetList, ref int count);

        /// <summary>
        /// Connects to a specific Connect target.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_ConnectToTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConnectToTarget(
            uint bridgeId,
            [MarshalAs(UnmanagedType.LPStr)] string targetId,
            ref uint targetHandle,
            Connect_PrivilegeCallback privilegeCallback,
            IntPtr userData);

        /// <summary>
        /// Connects to a specific Connect target using the Unprivileged mode.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_ConnectToTargetUnprivileged", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConnectToTargetUnprivileged(int clsid, string targetName, ref uint targetHandle);

        /// <summary>
        /// Releases the Connect target.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_ReleaseTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReleaseTarget(uint targetHandle);

        /// <summary>
        /// Gets a remote opener for the Connect target.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_GetRemoteOpener", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetRemoteOpener(uint targetHandle, ref IntPtr remoteOpener);

        /// <summary>
        /// Releases a remote opener.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_ReleaseRemoteOpener", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReleaseRemoteOpener(uint targetHandle, IntPtr remoteOpener);

        /// <summary>
        /// Installs an MPQ or BAR packages to a Connect target.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_InstallPackage", CallingConvention = CallingConvention.Cdecl)]
        public static extern int InstallPackage(
            uint targetHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string packagePath,
            int volumeId,
            string collection,
            Connect_ProgressCallbackMsg progressCallback,
            IntPtr userData);

        /// <summary>
        /// Copies a file from the local filesystem to the target.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_CopyFileToTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyFileToTarget(
            uint dwTargetHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string cpwzLocalPath,
            [MarshalAs(UnmanagedType.LPStr)] string cpszTargetPath,
            bool bOverwrite,
            IntPtr pfn,
            IntPtr pUser);

        /// <summary>
        /// Copies a file from a target to the local filesystem.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_CopyFileFromTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyFileFromTarget(
            uint dwTargetHandle,
            [MarshalAs(UnmanagedType.LPStr)] string cpszTargetPath,
            [MarshalAs(UnmanagedType.LPWStr)] string cpwzLocalPath,
            bool bOverwrite,
            IntPtr pfn,
            IntPtr pUser);

        /// <summary>
        /// Copies a file to within the target filesystem.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_CopyFileWithinTarget", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CopyFileWithinTarget(
            uint dwTargetHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string cpwzTargetPath1,
            [MarshalAs(UnmanagedType.LPStr)] string cpszTargetPath2,
            bool bOverwrite,
            IntPtr pfn,
            IntPtr pUser);

        /// <summary>
        /// Installs a package provided the fully qualified path to the MPQ or BAR file.
        /// The volumeId represents one of the volumes listed on the device. (0, 1, or 2)
        /// To make the team collection available in subsequent sessions, provide the collectionName as a non-null argument.
        /// The team collection will be removed when the device is restarted if collectionName is null, or when the gateway is terminated.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_InstallPackage", CallingConvention = CallingConvention.Cdecl)]
        public static extern int InstallPackage(
            uint dwTargetHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string wszPackagePath,
            int nVolumeId,
            [MarshalAs(UnmanagedType.LPStr)] string cpszCollection,
            IntPtr pfn,
            IntPtr pUser);

        /// <summary>
        /// Starts an applet on a target.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_StartApplet", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartApplet(
            uint dwTargetHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string cls,
            [MarshalAs(UnmanagedType.LPWStr)] string cpszArgs,
            uint dwFlags);

        /// <summary>
        /// Gets the TEP status for the specified device.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_GetTEPStatusByHandle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTepStatus(uint targetHandle, IntPtr tepStatus);

        /// <summary>
        /// Enables TEP.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_TEPEnable2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TepEnable(
            IntPtr remoteOpener,
            [MarshalAs(UnmanagedType.LPStr)] string username,
            [MarshalAs(UnmanagedType.LPStr)] string password,
            Connect_ProgressCallbackMsg progressCallback,
            IntPtr user,
            ref IntPtr errorString);

        /// <summary>
        /// Disables TEP.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_TEPDisable", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TepDisable(IntPtr remoteOpener);

        /// <summary>
        /// Gets the GTES status for the specified device.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_GetGlobalTestSigStatusByHandle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetGtesStatus(uint targetHandle, IntPtr gtesStatus);

        /// <summary>
        /// Enables GTES.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_InstallGlobalTestSig", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EnableGtes(
            IntPtr remoteOpener,
            [MarshalAs(UnmanagedType.LPWStr)] string sigFilePath);

        /// <summary>
        /// Disables GTES.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_UninstallGlobalTestSig", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DisableGtes(IntPtr remoteOpener);

        /// <summary>
        /// Releases memory previously alloc'ed by the gw.
        /// </summary>
        [DllImport("ConnectGW.dll", EntryPoint = "ConnectGW_ReleaseMemory", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReleaseMemory(IntPtr pointer);
    }
}
