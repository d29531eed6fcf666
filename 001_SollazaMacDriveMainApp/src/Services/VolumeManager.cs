/*
 * Tracks the mounted volumes and raises events when they change. The constructor snapshots every
 * enumerated volume that has drive info, then subscribes to device-change notifications. Each
 * notification, or a call to RefreshVolumes, enumerates again and diffs the result against the
 * stored set. Removals are applied before additions, and each change raises VolumeRemoved or
 * VolumeAdded through the current thread's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using Trace = System.Diagnostics.Trace;

namespace Sollaza.MacDrive.MainApp.Services
{
    class VolumeManager : IDisposable
    {
        private DeviceChangeNotifier _deviceChangeNotifier;
        /// <summary>
        /// Holds the current volumes; membership and the diff rely on Volume's own equality and
        /// hash code.
        /// </summary>
        private HashSet<Volume> _volumes;

        public event EventHandler<VolumeEventArgs> VolumeAdded;
        public event EventHandler<VolumeEventArgs> VolumeRemoved;

        [DllImport("kernel32.dll")]
        static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr FindFirstVolume([Out] StringBuilder lpszVolumeName, uint cchBufferLength);

        [DllImport("kernel32.dll")]
        static extern bool FindNextVolume(IntPtr hFindVolume, [Out] StringBuilder lpszVolumeName,
           uint cchBufferLength);

        [DllImport("kernel32.dll")]
        static extern bool FindVolumeClose(IntPtr hFindVolume);

        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private VolumeManager()
        {
            _volumes = new HashSet<Volume>(GetVolumes());

            _deviceChangeNotifier = new DeviceChangeNotifier();
            _deviceChangeNotifier.DeviceChange += new EventHandler<EventArgs>(_deviceChangeNotifier_DeviceChange);
        }

        void _deviceChangeNotifier_DeviceChange(object sender, EventArgs e)
        {
            LookForAddedOrRemovedVolumes();
        }

        /// <summary>
        /// This is the only way to create an instance, since the constructor is private; the caller
        /// should Dispose it to release the notifier.
        /// </summary>
        public static VolumeManager Start()
        {
            return new VolumeManager();
        }

        ~VolumeManager()
        {
            Dispose(false);
        }

        private void LookForAddedOrRemovedVolumes()
        {
            var newVolumes = GetVolumes();

            // ToList materializes the difference before the loop edits _volumes, since changing a
            // HashSet while enumerating it throws. newVolumes is lazy, so each Contains call
            // enumerates the volumes again.
            var removedVolumes = _volumes.Where(v => !newVolumes.Contains(v)).ToList();
            foreach (var volume in removedVolumes)
            {
                _volumes.Remove(volume);
                OnVolumeRemoved(volume);
            }

            // Computed from the already-pruned set, so a volume present in both lists raises
            // neither event.
            var addedVolumes = newVolumes.Where(v => !_volumes.Contains(v)).ToList();
            foreach (var volume in addedVolumes)
            {
                _volumes.Add(volume);
                OnVolumeAdded(volume);
            }
        }

        private void OnVolumeAdded(Volume volume)
        {
            Trace.WriteLine(string.Format("Added volume \"{0}\"", volume));
            // BeginInvoke queues the handler call, so subscribers run later and see _volumes
            // already updated.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                var handler = VolumeAdded;
                if (handler != null)
                    handler(this, new VolumeEventArgs(volume));
            }));
        }

        private void OnVolumeRemoved(Volume volume)
        {
            Trace.WriteLine(string.Format("Removed volume \"{0}\"", volume));
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                var handler = VolumeRemoved;
                if (handler != null)
                    handler(this, new VolumeEventArgs(volume));
            }));
        }

        private IEnumerable<Volume> GetVolumes()
        {
            // The query is lazy: each enumeration calls FindFirstVolume anew, and volumes whose
            // GetDriveInfo is null are dropped.
            return GetVolumeNames().Select(n => new Volume(n)).Where(v => v.GetDriveInfo() != null);
        }

        private IEnumerable<string> GetVolumeNames()
        {
            var volumeName = new StringBuilder(512);
            // The buffer's 512-character capacity is passed as its length; INVALID_HANDLE_VALUE
            // yields an empty sequence.
            var findHandle = FindFirstVolume(volumeName, (uint) volumeName.Capacity);
            if (findHandle != INVALID_HANDLE_VALUE)
            {
                try
                {
                    // FindNextVolume overwrites the same buffer, so each name is copied with
                    // ToString before the next call.
                    do
                    {
                        yield return volumeName.ToString();
                    } while (FindNextVolume(findHandle, volumeName, (uint) volumeName.Capacity));
                }
                finally
                {
                    // Runs when enumeration ends or the enumerator is disposed early, so the find
                    // handle is closed either way.
                    FindVolumeClose(findHandle);
                    findHandle = IntPtr.Zero;
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Disposer.Dispose(ref this._deviceChangeNotifier);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public IEnumerable<Volume> Volumes
        {
            get {
                return _volumes;
            }
        }

        public IEnumerable<Volume> MacDriveVolumes
        {
            get
            {
                return _volumes.Where(v => v.IsMacDriveVolume);
            }
        }

        internal Volume FindVolumeFromKernelName(string kernelName)
        {
            foreach (var volume in Volumes)
            {
                foreach (var guidVolumeName in volume.PathNames)
                {
                    var path = new StringBuilder(1024);
                    // A zero return means the query failed and the name is skipped; the first
                    // volume whose target equals kernelName exactly, case-sensitively, is
                    // returned, otherwise null.
                    if (QueryDosDevice(guidVolumeName.TrimEnd('\\'), path, path.Capacity) != 0 && path.ToString() == kernelName)
                        return volume;
                }
            }
            return null;
        }

        internal void RefreshVolumes()
        {
            LookForAddedOrRemovedVolumes();
        }
    }
}
