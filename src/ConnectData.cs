/*
 * Declares the status enums and sequential-layout classes that gateway calls marshal to and from
 * unmanaged memory. Target descriptors are read from the native target array, while the two status
 * classes are filled in place by Marshal.PtrToStructure after a status query.
 */
using System;
using System.Runtime.InteropServices;

namespace Connect.Interop
{
    public class ConnectData
    {
        [Serializable]
        public enum Connect_TEPStatusEnum
        {
            Connect_TEPEnabled,
            Connect_TEPNone,
            Connect_TEPSuspended,
            Connect_TEPUnsupported = 0x70000000,
            /// <summary>
            /// Never a reported state here; the status constructors assign it so an instance that
            /// no native query has filled can be told apart from one that a query has filled.
            /// </summary>
            _PLACEHOLDER_TEPStatus = 0x7fffffff
        };

        [Serializable]
        public enum Connect_GTESStatusEnum
        {
            Connect_GTESEnabled,
            Connect_GTESNone,
            Connect_GTESUnsupported = 0x70000000,
            _PLACEHOLDER_GTESStatus = 0x7fffffff
        };

        [StructLayout(LayoutKind.Sequential)]
        public class Connect_TargetDescriptor
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string targetFriendlyName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string bridgeFriendlyName;
            public uint bridgeId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string targetId;
        };

        [StructLayout(LayoutKind.Sequential)]
        public class Connect_TEPStatus
        {
            /// <summary>
            /// Field order and types mirror the unmanaged layout, so reordering or resizing any
            /// field shifts every later field during marshaling.
            /// </summary>
            public Connect_TEPStatusEnum state;
            public int reserved;
            public long currentTime;
            public long startTime;
            public long expireTime;

            public Connect_TEPStatus()
            {
                state = Connect_TEPStatusEnum._PLACEHOLDER_TEPStatus;
            }
        };

        [StructLayout(LayoutKind.Sequential)]
        public class Connect_GTESStatus
        {
            public Connect_GTESStatusEnum state;
            public int reserved;
            public long currentTime;
            public long startTime;
            public long expireTime;

            public Connect_GTESStatus()
            {
                state = Connect_GTESStatusEnum._PLACEHOLDER_GTESStatus;
            }
        };
    }
}
