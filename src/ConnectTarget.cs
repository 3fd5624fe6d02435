/*
 * Wraps one device or simulator reached through the gateway: the constructor records its bridge
 * and id, Connect opens a gateway handle, and the file, package, applet and signing calls pass
 * that handle to the native functions. Status getters query the gateway on each read and copy the
 * result into cached status objects, from which the enabled flags, expiry dates, Locked and
 * Expiring are derived. A failed status query, like Disconnect, zeroes the handle and resets both
 * caches. Native progress callbacks are turned into Progress and PortalProgress events.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Connect.Interop
{
    public delegate void ProgressHandler(object sender, ProgressEventArgs e);

    public delegate void PropertyChangedHandler(object sender, string propertyName);

    public delegate int PortalProgressHandler(object sender, ProgressEventArgs e);

    public class ProgressEventArgs : EventArgs
    {
        public int PercentComplete { get; private set; }

        public string Message { get; private set; }

        public ProgressEventArgs(int percentComplete, string message)
        {
            PercentComplete = percentComplete;
            Message = message;
        }
    }

    [Serializable]
    public class ConnectTarget : IDisposable
    {
        public event ProgressHandler Progress;

        public event PropertyChangedHandler PropertyChanged;

        public event PortalProgressHandler PortalProgress;

        public string IMEI { get; set; }

        public string TargetId { get; set; }

        public uint BridgeId {
            get
            {
                return _bridgeId;
            }
            set
            {
                _bridgeId = value;
            }
        }

        public string BridgeName { get; set; }

        public uint GatewayHandle
        {
            get { return _targetHandle; }
        }

        public IntPtr RemoteOpener
        {
            get { return _remoteOpener; }
        }

        /// <summary>
        /// A zero handle means not connected; Disconnect and any failed status query set it back to
        /// zero.
        /// </summary>
        public bool Connected
        {
            get { return _targetHandle != 0; }
        }

        /// <summary>
        /// Every read issues a native status query, and a failing query disconnects the target
        /// before the reset placeholder status is returned.
        /// </summary>
        public ConnectData.Connect_TEPStatus TepStatus
        {
            get
            {
                GetTepStatus();
                return _tepStatus;
            }
        }

        public bool TepEnabled
        {
            get
            {
                return _tepEnabled;
            }
            set
            {
                if (_tepEnabled != value)
                {
                    _tepEnabled = value;
                }
            }
        }

        public ConnectData.Connect_GTESStatus GtesStatus
        {
            get
            {
                GetGtesStatus();
                return _gtesStatus;
            }
        }

        public bool GtesEnabled
        {
            get
            {
                return _gtesEnabled;
            }
            set
            {
                if (_gtesEnabled != value)
                {
                    _gtesEnabled = value;
                }
            }
        }

        /// <summary>
        /// Physical targets get no name in the constructor, so for them this returns TargetId.
        /// </summary>
        public string Name
        {
            get
            {
                if (String.IsNullOrEmpty(_name))
                {
                    return TargetId;
                }

                return _name;
            }
            set { _name = value; }
        }

        /// <summary>
        /// True when neither feature is enabled or the later expiry has passed; a disabled feature
        /// contributes the epoch date, so with only TEP enabled and its expiry yesterday, Locked is
        /// true.
        /// </summary>
        public bool Locked
        {
            get { return (!_tepEnabled && !_gtesEnabled) || ExpireDate < DateTime.Now; }
        }

        public bool Unlocked
        {
            get { return !Locked; }
        }

        /// <summary>
        /// Recomputed on each read: an unlocked target with under one day left counts as expiring,
        /// so 20 hours left gives true. A change from the previous read raises PropertyChanged with
        /// "Expiring".
        /// </summary>
        public bool Expiring
        {
            get
            {
                bool lastValue = _expiring;
                if (Locked)
                {
                    _expiring = false;
                }
                else
                {
                    TimeSpan timeLeft = ExpireDate.Subtract(DateTime.Now);
                    TimeSpan threshold = TimeSpan.FromDays(1.0);
                    _expiring = (timeLeft < threshold);
                }

                if (_expiring != lastValue && PropertyChanged != null)
                {
                    PropertyChanged(this, "Expiring");
                }

                return _expiring;
            }
        }

        /// <summary>
        /// Takes the later of the two expiry dates, so one enabled feature is enough to carry the
        /// date forward.
        /// </summary>
        public DateTime ExpireDate
        {
            get
            {
                return (TepExpireDate > GtesExpireDate) ? TepExpireDate : GtesExpireDate;
            }
        }

        /// <summary>
        /// Reads expireTime only when the cached state is enabled, refreshing the status again
        /// through TepStatus; otherwise zero seconds give the epoch.
        /// </summary>
        public DateTime TepExpireDate
        {
            get
            {
                if (_tepStatus == null)
                {
                    GetTepStatus();
                }

                long expireSeconds = 0;

                if (_tepStatus.state == ConnectData.Connect_TEPStatusEnum.Connect_TEPEnabled)
                {
                    expireSeconds = TepStatus.expireTime;
                }

                return ConvertSecondsToDateTime(expireSeconds);
            }
        }

        /// <summary>
        /// Checks the state through GtesStatus, which queries the gateway, and reads expireTime
        /// through it again when enabled; otherwise zero seconds give the epoch.
        /// </summary>
        public DateTime GtesExpireDate
        {
            get
            {
                if (_gtesStatus == null)
                {
                    GetGtesStatus();
                }

                long expireSeconds = 0;

                if (GtesStatus.state == ConnectData.Connect_GTESStatusEnum.Connect_GTESEnabled)
                {
                    expireSeconds = GtesStatus.expireTime;
                }

                return ConvertSecondsToDateTime(expireSeconds);
            }
        }

        /// <summary>
        /// Treats the value as seconds after the Unix epoch: the new DateTime has unspecified kind,
        /// which ToLocalTime handles as UTC, so 86400 becomes one day after the epoch in UTC, shown
        /// in local time.
        /// </summary>
        private DateTime ConvertSecondsToDateTime(long dateSeconds)
        {
            DateTime epoch = new DateTime(1970, 1, 1);

            epoch = epoch.AddSeconds(dateSeconds);
            epoch = epoch.ToLocalTime();

            return epoch;
        }

        /// <summary>
        /// Leaves the bridge, target id and callback fields unset; only the empty name, zero opener
        /// and placeholder statuses are prepared.
        /// </summary>
        private ConnectTarget()
        {
            _name = String.Empty;
            _remoteOpener = new IntPtr();
            _tepStatus = new ConnectData.Connect_TEPStatus();
            _gtesStatus = new ConnectData.Connect_GTESStatus();
        }

        public ConnectTarget(uint bridgeId, string bridgeName, string targetId, string targetName)
        {
            _name = String.Empty;
            _remoteOpener = new IntPtr();
            _tepStatus = new ConnectData.Connect_TEPStatus();
            _gtesStatus = new ConnectData.Connect_GTESStatus();
            _bridgeId = bridgeId;
            BridgeName = bridgeName;
            TargetId = targetId;
            // This literal matches the one ListTargets uses to split simulators from physical
            // devices; simulators keep their friendly name, while physical targets store the
            // target id as IMEI, which the unprivileged fallback in Connect uses.
            if (bridgeName == "Simulator Device Bridge")
            {
                Name = targetName;
            }
            else
            {
                IMEI = targetId;
            }

            // Delegates handed to native code are held in fields so the garbage collector keeps
            // them alive while native code can still call them.
            _connectProgressCallbackMsg = new ConnectFunctions.Connect_ProgressCallbackMsg(ConnectProgressCallbackMsg);
            _connectPrivilegeCallback = new ConnectFunctions.Connect_PrivilegeCallback(ConnectPrivilegeCallback);
        }

        /// <summary>
        /// Disconnects only when a handle is held; with a zero handle this does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Connected == true)
            {
                Disconnect();
            }
        }

        #region Connect API

        /// <summary>
        /// Tries the privileged connection first, then the unprivileged one with IMEI, which is
        /// null for simulator targets. If both fail, Disconnect resets the state; nothing is
        /// thrown, so callers check Connected.
        /// </summary>
        public void Connect()
        {
            int hr = ConnectFunctions.ConnectToTarget(_bridgeId, TargetId, ref _targetHandle, _connectPrivilegeCallback, IntPtr.Zero);
            if (hr != 0)
            {
                hr = ConnectFunctions.ConnectToTargetUnprivileged(0, IMEI, ref _targetHandle);
                if (hr != 0)
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// The remote opener is released first because that call still needs the target handle,
        /// which is zeroed below.
        /// </summary>
        public void Disconnect()
        {
            // Release this remote opener
            if (_remoteOpener != IntPtr.Zero)
            {
                ConnectFunctions.ReleaseRemoteOpener(_targetHandle, _remoteOpener);
                _remoteOpener = IntPtr.Zero;
            }

            // Release this targets
            if (Connected == true)
            {
                ConnectFunctions.ReleaseTarget(_targetHandle);
            }

            // Reset the targetHandle
            _targetHandle = 0;
            // Reset TEP and GTES status
            _tepStatus = new ConnectData.Connect_TEPStatus();
            // Fresh instances carry the placeholder states until the next successful query.
            _gtesStatus = new ConnectData.Connect_GTESStatus();
        }

        /// <summary>
        /// No progress callback or user data is passed; any nonzero result becomes a
        /// ConnectException carrying that code, as in the other copy, install and applet calls.
        /// </summary>
        public void CopyFileToTarget(string localPath, string targetPath, bool overwrite)
        {
            int hr = ConnectFunctions.CopyFileToTarget(_targetHandle, localPath, targetPath, overwrite, IntPtr.Zero, IntPtr.Zero);
            if (hr != 0)
            {
                throw new ConnectException("Unable to copy file to target!", hr);
            }
        }

        public void CopyFileFromTarget(string targetPath, string localPath, bool overwrite)
        {
            int hr = ConnectFunctions.CopyFileFromTarget(_targetHandle, targetPath, localPath, overwrite, IntPtr.Zero, IntPtr.Zero);
            if (hr != 0)
            {
                throw new ConnectException("Unable to copy file from target!", hr);
            }
        }

        public void CopyFileWithinTarget(string targetPath1, string targetPath2, bool overwrite)
        {
            int hr = ConnectFunctions.CopyFileWithinTarget(_targetHandle, targetPath1, targetPath2, overwrite, IntPtr.Zero, IntPtr.Zero);
            if (hr != 0)
            {
                throw new ConnectException("Unable to copy file within target!", hr);
            }
        }

        public void InstallPackage(string packagePath, int volume, string collection)
        {
            int hr = ConnectFunctions.InstallPackage(_targetHandle, packagePath, volume, collection, IntPtr.Zero, IntPtr.Zero);
            if (hr != 0)
            {
                throw new ConnectException("Unable to install package!", hr);
            }
        }

        public void StartApplet(string clsId, string args, uint flags)
        {
            int hr = ConnectFunctions.StartApplet(_targetHandle, clsId, args, flags);
            if (hr != 0)
            {
                throw new ConnectException("Unable to start applet!", hr);
            }
        }

        /// <summary>
        /// Asks the gateway only while no opener is cached; the opener is then reused until
        /// Disconnect releases it. Success is judged by a nonzero pointer, not by the native return
        /// code.
        /// </summary>
        private bool TryGetRemoteOpener()
        {
            if (_remoteOpener == IntPtr.Zero)
            {
                ConnectFunctions.GetRemoteOpener(_targetHandle, ref _remoteOpener);
            }
            return (_remoteOpener != IntPtr.Zero);
        }

        /// <summary>
        /// Returns 1 without calling native code when no opener can be obtained.
        /// </summary>
        public int EnableTep(string username, string password, ref string errorString)
        {
            if (TryGetRemoteOpener() == false)
            {
                errorString = "Could not get remote opener";
                return 1;
            }

            errorString = String.Empty;

            IntPtr pChar = new IntPtr();
            // Stored in a field before the call so the delegate stays reachable while the native
            // enable runs and reports progress.
            _portalProgressCallbackMsg = new ConnectFunctions.Connect_ProgressCallbackMsg(PortalProgressCallbackMsg);

            int hr = ConnectFunctions.TepEnable(
                _remoteOpener, 
                username, 
                password, 
                _portalProgressCallbackMsg, 
                IntPtr.Zero, 
                ref pChar);

            // The native text is copied and then freed with the gateway's own ReleaseMemory; the
            // code suffix is appended even on success, ending in "(error code 0)".
            errorString = Marshal.PtrToStringAnsi(pChar);
            errorString += " (error code " + hr + ")";
            ConnectFunctions.ReleaseMemory(pChar);

            if (hr != 0)
            {
                // Failures are also reported on Progress at 100 percent with the same text.
                OnProgress(new ProgressEventArgs(100, errorString));
            }

            GetTepStatus();
            return hr;
        }

        public void DisableTep()
        {
            if (TryGetRemoteOpener() == false) return;

            ConnectFunctions.TepDisable(_remoteOpener);
            GetTepStatus();
        }

        /// <summary>
        /// Allocates an unmanaged buffer the size of the marshaled status, lets the gateway fill
        /// it, and copies it into the existing _tepStatus object. A failed query disconnects, which
        /// replaces _tepStatus with a placeholder instance, so TepEnabled ends false. The buffer is
        /// freed on both paths.
        /// </summary>
        private void GetTepStatus()
        {
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_tepStatus));
            int hr = ConnectFunctions.GetTepStatus(_targetHandle, dataPtr);
            if (hr == 0)
            {
                Marshal.PtrToStructure(dataPtr, _tepStatus);
            }
            else
            {
                Disconnect();
            }
            Marshal.FreeHGlobal(dataPtr);

            TepEnabled = (_tepStatus.state == ConnectData.Connect_TEPStatusEnum.Connect_TEPEnabled);
        }

        /// <summary>
        /// Same opener rule as EnableTep, returning 1 without a native call; otherwise returns the
        /// native result after refreshing the GTES status.
        /// </summary>
        public int EnableGtes(string sigFilePath)
        {
            if (TryGetRemoteOpener() == false)
            {
                return 1;
            }

            int hr = ConnectFunctions.EnableGtes(_remoteOpener, sigFilePath);
            GetGtesStatus();
            return hr;
        }

        public void DisableGtes()
        {
            if (TryGetRemoteOpener() == false) return;

            ConnectFunctions.DisableGtes(_remoteOpener);
            GetGtesStatus();
        }

        private void GetGtesStatus()
        {
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_gtesStatus));
            int hr = ConnectFunctions.GetGtesStatus(_targetHandle, dataPtr);
            if (hr == 0)
            {
                Marshal.PtrToStructure(dataPtr, _gtesStatus);
            }
            else
            {
                Disconnect();
            }
            Marshal.FreeHGlobal(dataPtr);

            GtesEnabled = (_gtesStatus.state == ConnectData.Connect_GTESStatusEnum.Connect_GTESEnabled);
        }

        #endregion

        #region Callback Helpers
        /// <summary>
        /// Raises Progress and always returns 0 to the caller.
        /// </summary>
        public int ConnectProgressCallbackMsg(IntPtr user, int percentDone, string message)
        {
            OnProgress(new ProgressEventArgs(percentDone, message));
            return 0;
        }

        /// <summary>
        /// Passed to ConnectToTarget; returns true for every request.
        /// </summary>
        public bool ConnectPrivilegeCallback(IntPtr user, IntPtr remoteOpener)
        {
            return true;
        }
        #endregion

        #region OnProperty Events
        protected void OnProgress(ProgressEventArgs e)
        {
            if (Progress != null)
            {
                Progress(this, e);
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, propertyName);
            }
        }

        /// <summary>
        /// Hands the PortalProgress handler's return value back to the native TEP enable; with no
        /// handler it returns 0, and with several the last handler's value is returned.
        /// </summary>
        public int PortalProgressCallbackMsg(IntPtr user, int percentDone, string message)
        {
            return OnPortalProgress(new ProgressEventArgs(percentDone, message));
        }

        protected int OnPortalProgress(ProgressEventArgs e)
        {
            if (PortalProgress != null)
            {
                return PortalProgress(this, e);
            }

            return 0;
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Nonzero only while connected; passed as the target handle to every gateway call.
        /// </summary>
        private uint _targetHandle;
        private uint _bridgeId;
        private string _name;
        private IntPtr _remoteOpener;
        private ConnectData.Connect_TEPStatus _tepStatus;
        private ConnectData.Connect_GTESStatus _gtesStatus;
        private ConnectFunctions.Connect_ProgressCallbackMsg _connectProgressCallbackMsg;
        private ConnectFunctions.Connect_PrivilegeCallback _connectPrivilegeCallback;
        private ConnectFunctions.Connect_ProgressCallbackMsg _portalProgressCallbackMsg;
        private bool _tepEnabled = false;
        private bool _gtesEnabled = false;
        private bool _expiring = false;
        #endregion
    }
}
