/*
 * Finds DualShock 4 controllers (DS4) on Android and keeps each one tied to a Unity joystick slot,
 * so Rewired can tell those controllers apart. `Main` and `Initializer` give Rewired an entry
 * point that returns the `AndroidUnityInputHelper` instance on Android and null elsewhere. That
 * helper is a hidden, persistent MonoBehaviour that registers a Java `InputDeviceListener`; device
 * added, changed and removed callbacks only raise a flag. At most once per frame, `DoUpdate` sees
 * the flag and calls `DS4Helper.RefreshDevices`, which lists native input devices through
 * `android.view.InputDevice` and matches them to Unity joystick names in several passes. It then
 * raises `DeviceChangedEvent`. `Native.apiLevel` caches the Android SDK level, and the helper is
 * only created when that level is 19 or higher.
 */
namespace Rewired.Utils.Platforms.Android {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Rewired;
    using Rewired.Utils;
    using Rewired.Utils.Interfaces;
    using Rewired.Data;
    using Rewired.Config;
    using Rewired.Platforms;
    using Rewired.Platforms.Android;
    using Rewired.InputManagers;


    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static class Main {

        /// <summary>
        /// Forwards to `Initializer.GetPlatformInitializer`, so every caller gets the same cached
        /// `Initializer` object.
        /// </summary>
        public static object GetPlatformInitializer() {
            return Rewired.InputManagers.Initializer.GetPlatformInitializer();
        }
    }
}
namespace Rewired.InputManagers {

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Rewired;
    using Rewired.Utils;
    using Rewired.Utils.Interfaces;
    using Rewired.Interfaces;
    using Rewired.Data;
    using Rewired.Config;
    using Rewired.Utils.Platforms.Android;
    using Rewired.Platforms.Android;


    [CustomObfuscation(rename = false)]
    [CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
    internal class Initializer : PlatformInitializer {

        static PlatformInitializer instance;

        /// <summary>
        /// Creates the initializer on the first call and returns that same object on every later
        /// call.
        /// </summary>
        public static PlatformInitializer GetPlatformInitializer() {
            if(instance == null) instance = new Initializer();
            return instance;
        }

        /// <summary>
        /// Returns null off Android. On Android it returns the helper singleton, which is itself
        /// null if `AndroidUnityInputHelper.Initialize` skipped creation because the API level is
        /// below 19, or if setup failed in `Awake`.
        /// </summary>
        public override object Initialize(IConfigVars_Internal configVars) {
            if(!UnityTools.isAndroidPlatform) return null;
            return AndroidUnityInputHelper.instance;
        }

        /// <summary>
        /// No element identifier tool is given for any input source string; the result is always
        /// null.
        /// </summary>
        public override IElementIdentifierTool CreateTool(string inputSourceString) {
            return null;
        }
    }
}
namespace Rewired.Platforms.Android {

    using System;
    using System.Collections.Generic;
    using Rewired;
    using Rewired.Internal;
    using Rewired.Utils;
    using Rewired.Interfaces;
    using Rewired.Platforms.Android;


    /// <summary>
    /// Keeps a list of known DS4 devices, each tied to an index in
    /// `UnityEngine.Input.GetJoystickNames()`. When that list changes, it rebuilds the ties by
    /// matching fresh native device data against the devices it already holds.
    /// </summary>
    class DS4Helper : IAndroidFallbackDS4Helper {

        /// <summary>
        /// Key codes passed to the native `hasKeys` query. A device that reports having any of them
        /// is recorded as not keymapped.
        /// </summary>
        static readonly int[] DS4_GAMEPAD_KEYMAP_DISALLOWED_KEYS = new int[] {
            98,
            101,
        };

        UnityEngine.AndroidJavaClass _android_view_InputDevice;
        /// <summary>
        /// Known devices, both connected and disconnected. Disconnected entries stay in the list so
        /// a reconnecting controller can take over its old entry and slot.
        /// </summary>
        List<Device> _devices;
        /// <summary>
        /// Free Unity joystick indices whose names are DS4 names, in ascending order. Each matching
        /// or adding step claims and removes one.
        /// </summary>
        List<int> _tempUnityDS4JoystickArrayIndices;
        /// <summary>
        /// Existing devices already matched during one `ConnectNewDevices` call. The list is shared
        /// by both matching passes, so no existing device is matched twice.
        /// </summary>
        List<Device> _tempAssignedExistingDevices;
        List<Device> _tempDevices;
        /// <summary>
        /// Recycled `Device` objects. Every object that leaves the lists is cleared and enqueued
        /// here, and new data takes from here before allocating.
        /// </summary>
        Queue<Device> _devicePool;

        /// <summary>
        /// Fills the pool with 10 devices, then enumerates once with exceptions rethrown. A native
        /// failure therefore makes the constructor throw, and the caller in `Awake` catches it.
        /// </summary>
        public DS4Helper() {
            _devices = new List<Device>();
            _tempUnityDS4JoystickArrayIndices = new List<int>();
            _tempAssignedExistingDevices = new List<Device>();
            _tempDevices = new List<Device>();
            _devicePool = new Queue<Device>(10);
            for(int i = 0; i < 10; i++) {
                _devicePool.Enqueue(new Device());
            }
            _android_view_InputDevice = new UnityEngine.AndroidJavaClass("android.view.InputDevice");
            Initialize();
        }

        /// <summary>
        /// Runs after native device changes. It marks missing devices as disconnected, then
        /// re-matches, with native errors swallowed rather than thrown.
        /// </summary>
        public void RefreshDevices() {
            string[] joysticks = UnityEngine.Input.GetJoystickNames();
            FindNewOrChangedDS4s(joysticks);
        }

        [CustomObfuscation(rename = false)]
        bool IAndroidFallbackDS4Helper.IsDS4(string name) { return IsDS4(name); }

        [CustomObfuscation(rename = false)]
        bool IAndroidFallbackDS4Helper.IsDS4KeyMapped(int unityJoystickArrayIndex) { return IsDeviceKeyMapped(unityJoystickArrayIndex); }

        /// <summary>
        /// Returns the keymapped state of the first connected device on that Unity index. It
        /// returns false if no connected device uses the index.
        /// </summary>
        public bool IsDeviceKeyMapped(int unityJoystickArrayIndex) {
            for(int i = 0; i < _devices.Count; i++) {
                if(!_devices[i].isConnected) continue;
                if(_devices[i].unityJoystickArrayIndex != unityJoystickArrayIndex) continue;
                return _devices[i].isKeymapped;
            }
            return false;
        }

        /// <summary>
        /// Linear search by Unity index that skips disconnected devices unless asked to include
        /// them. Returns the first hit or null.
        /// </summary>
        public Device FindDeviceByUnityJoystickArrayIndex(int index, bool includeDisconnected) {
            for(int i = 0; i < _devices.Count; i++) {
                if(!includeDisconnected && !_devices[i].isConnected) continue;
                if(_devices[i].unityJoystickArrayIndex != index) continue;
                return _devices[i];
            }
            return null;
        }

        /// <summary>
        /// Releases the Java class handle. A second call does nothing because the field is set to
        /// null.
        /// </summary>
        public void Dispose() {
            if(_android_view_InputDevice != null) {
                _android_view_InputDevice.Dispose();
                _android_view_InputDevice = null;
            }
        }

        void Initialize() {
            string[] joysticks = UnityEngine.Input.GetJoystickNames();
            ConnectNewDevices(joysticks, true);
        }

        /// <summary>
        /// A connected device counts as gone when its stored index is past the end of the name
        /// array or the name there is no longer a DS4 name. For example, a device on index 2 with
        /// only two names listed is marked disconnected. Disconnected devices stay in `_devices`
        /// for later matching.
        /// </summary>
        void FindNewOrChangedDS4s(string[] joysticks) {
            int count = _devices.Count;
            for(int i = 0; i < count; i++) {
                Device curDevice = _devices[i];
                if(!curDevice.isConnected) continue; // already disconnected
                if(joysticks.Length > curDevice.unityJoystickArrayIndex && IsDS4(joysticks[curDevice.unityJoystickArrayIndex])) continue; // still connected
                // disconnect
                _devices[i].isConnected = false;
            }

            // connect any new devices
            ConnectNewDevices(joysticks, false);
        }

        /// <summary>
        /// Order matters here: matches on device id come first, then matches that ignore the id,
        /// then plain adds. Each step runs only if the step before returned true. A false result
        /// means the free indices ran out or native enumeration failed. In that case later steps
        /// are skipped and the unused native data is discarded.
        /// </summary>
        void ConnectNewDevices(string[] joysticks, bool throwOnException) {

            _tempAssignedExistingDevices.Clear();

            // Get indices of all devices with DS4 name mapping
            _tempUnityDS4JoystickArrayIndices.Clear();
            // Indices are collected in ascending order. `AddRemaining` later hands out the lowest
            // free one first.
            for(int i = 0; i < joysticks.Length; i++) {
                if(!IsDS4(joysticks[i])) continue;
                _tempUnityDS4JoystickArrayIndices.Add(i);
            }

            // Get all native device info for DS4 denoted by name
            if(GetAllNativeDevices(_tempDevices, throwOnException)) {

                // Match all native devices with existing devices first with perfect matches
                if(HandleMatches(true, _devices, _tempDevices, _tempUnityDS4JoystickArrayIndices, _tempAssignedExistingDevices, _devicePool)) {

                    // Match all native devices with existing devices ignoring device id
                    if(HandleMatches(false, _devices, _tempDevices, _tempUnityDS4JoystickArrayIndices, _tempAssignedExistingDevices, _devicePool)) {

                        // Add any remaining new devices
                        AddRemaining(_devices, _tempDevices, _tempUnityDS4JoystickArrayIndices, _devicePool);
                    }
                }
            }

            // Any native device that was not merged or added is still in `_tempDevices`. Those
            // objects are cleared and returned to the pool, so the temp list never keeps devices
            // between calls.
            for(int i = 0; i < _tempDevices.Count; i++) {
                _tempDevices[i].Clear();
                _devicePool.Enqueue(_tempDevices[i]);
            }
            _tempDevices.Clear();
        }

        /// <summary>
        /// Fills `results` with one pooled `Device` for each native input device that passes the
        /// vendor check and is a DS4 by id pair or by name. When `throwOnException` is true, any
        /// exception propagates. When it is false, a failing device is skipped, the other devices
        /// are still read, and the method returns false.
        /// </summary>
        bool GetAllNativeDevices(List<Device> results, bool throwOnException) {
            results.Clear();
            bool failed = false;
            try {
                // Get all device ids
                int[] deviceIds = null;
                using(var jArray = _android_view_InputDevice.CallStatic<UnityEngine.AndroidJavaObject>("getDeviceIds"))
                {
                    if(jArray != null)
                    {
                        // The Java int array is turned into a managed array. A null Java result
                        // leaves `deviceIds` null, so no devices are added and the method still
                        // returns true.
                        deviceIds = UnityEngine.AndroidJNIHelper.ConvertFromJNIArray<int[]>(jArray.GetRawObject());
                    }
                }
                if(deviceIds != null) {
                    for(int i = 0; i < deviceIds.Length; i++) {
                        int deviceId = deviceIds[i];

                        try {
                            // Find the device with this device id
                            using(var inputDevice = _android_view_InputDevice.CallStatic<UnityEngine.AndroidJavaObject>("getDevice", deviceId)) {
                                if(inputDevice == null) continue;

                                // Get vendor id. Make sure it's Sony's.
                                int vendorId = inputDevice.Call<int>("getVendorId");
                                if(vendorId != 1356) continue;

                                // Get product id
                                int productId = inputDevice.Call<int>("getProductId");

                                // Get name
                                string name = inputDevice.Call<string>("getName");

                                // Check if this device is a DS4
                                if(!IsDS4((ushort)vendorId, (ushort)productId) && !IsDS4(name)) continue;

                                string descriptor = inputDevice.Call<string>("getDescriptor");

                                // Check if device is keymapped
                                bool[] hasKeys = inputDevice.Call<bool[]>("hasKeys", (object)DS4_GAMEPAD_KEYMAP_DISALLOWED_KEYS);
                                // The device counts as keymapped only if it reports none of the
                                // listed keys. An empty result array also leaves it true.
                                bool isKeymapped = true;
                                for(int h = 0; h < hasKeys.Length; h++) {
                                    if(hasKeys[h]) isKeymapped = false;
                                }

                                // Takes a pooled object when one is available, otherwise
                                // allocates. The object is filled in full here, so stale data from
                                // an earlier use cannot leak through.
                                Device device = _devicePool.Count > 0 ? _devicePool.Dequeue() : new Device();
                                device.deviceId = deviceId;
                                device.vendorId = vendorId;
                                device.productId = productId;
                                device.name = name;
                                device.descriptor = descriptor;
                                device.isKeymapped = isKeymapped;
                                device.isConnected = true;

                                results.Add(device);
                            }
                        } catch(Exception) {
                            // A failure on one device marks the whole call as failed but does not
                            // stop the loop over the remaining ids.
                            if(!throwOnException) {
                                failed = true;
                                continue;
                            } else throw;
                        }
                    }
                }
            } catch(Exception) {
                if(!throwOnException) {
                    failed = true;
                } else throw;
            }

            // True only if no exception was swallowed, either per device or around the whole
            // enumeration.
            return !failed;
        }

        /// <summary>
        /// Walks backwards, so `RemoveAt` does not shift any element that has not been checked yet.
        /// Every device on the given index is removed and recycled.
        /// </summary>
        static void RemoveDevicesWithUnityArrayIndex(int index, List<Device> devices, Queue<Device> pool) {
            for(int i = devices.Count - 1; i >= 0; i--) {
                Device device = devices[i];
                if(device.unityJoystickArrayIndex != index) continue;
                devices.RemoveAt(i);
                device.Clear();
                pool.Enqueue(device);
            }
        }

        /// <summary>
        /// Match each new device with a matching existing device.
        /// </summary>
        static bool HandleMatches(bool matchPerfect, List<Device> existingDevices, List<Device> newDevices, List<int> unityDS4JoystickArrayIndices, List<Device> assigned, Queue<Device> pool) {

            // For each new device, `FindBestMatch` searches the existing devices from `e` onward.
            // The winning existing device takes the new data and keeps its old Unity index, and
            // the new object is recycled. If no candidate qualifies, the new device stays in the
            // list for the next pass.
            for(int i = 0; i < newDevices.Count; i++) {

                // Returns false once the free DS4 indices run out, which stops the later passes.
                // With no new devices, the loop never runs and the method returns true.
                if(unityDS4JoystickArrayIndices.Count == 0) {
                    // no more connected DS4s
                    return false;
                }

                Device newDevice = newDevices[i];

                for(int e = 0; e < existingDevices.Count; e++) {
                    bool deviceIdsMatch;
                    int matchingIndex;

                    // find the best matching device
                    if(!FindBestMatch(existingDevices, assigned, newDevice, true, e, out deviceIdsMatch, out matchingIndex)) continue;
                    // In the perfect pass, a best match whose device id differs is skipped, and
                    // the search restarts at the next `e`.
                    if(matchPerfect && !deviceIdsMatch) continue; // only match perfect
                    var matchingDevice = existingDevices[matchingIndex];

                    // Check that there are still available unity indices
                    int udsia = unityDS4JoystickArrayIndices.IndexOf(matchingDevice.unityJoystickArrayIndex);
                    // The matched device may claim its old index only if that index is still a
                    // free DS4 slot this round.
                    if(udsia >= 0) {
                        unityDS4JoystickArrayIndices.RemoveAt(udsia); // mark used
                        newDevice.unityJoystickArrayIndex = matchingDevice.unityJoystickArrayIndex;
                        assigned.Add(matchingDevice);
                    } else {
                        // The old index no longer holds a DS4 name, or was already claimed, so
                        // this existing entry is dropped and recycled. `e--` makes the search
                        // retry from the same position against the shortened list.
                        existingDevices.RemoveAt(matchingIndex); // remove extra device
                        e--;
                        matchingDevice.Clear();
                        pool.Enqueue(matchingDevice);
                        continue;
                    }

                    // overwrite matching device with current device
                    matchingDevice.CopyFrom(newDevice);

                    // remove from new devices
                    newDevices.RemoveAt(i);

                    // The current new device was removed, so `i` steps back to land on the next
                    // one.
                    i--;

                    // clear current device object and return to pool
                    newDevice.Clear();
                    pool.Enqueue(newDevice);

                    break;
                }

            }

            return true;
        }

        /// <summary>
        /// Just add the remaining new devices.
        /// </summary>
        static bool AddRemaining(List<Device> existingDevices, List<Device> newDevices, List<int> unityDS4JoystickArrayIndices, Queue<Device> pool) {
            for(int i = 0; i < newDevices.Count; i++) {

                if(unityDS4JoystickArrayIndices.Count == 0) {
                    // no more connected DS4s
                    return false;
                }

                Device newDevice = newDevices[i];
                // The free indices are ascending. For example, if the DS4 names sit at indices 1
                // and 3 and index 3 was claimed by a match, this device gets 1.
                newDevice.unityJoystickArrayIndex = unityDS4JoystickArrayIndices[0]; // just get a free connection ID, since we don't know where it is
                unityDS4JoystickArrayIndices.RemoveAt(0);

                // Any older entry on the same slot, connected or not, is discarded so each index
                // has at most one device.
                RemoveDevicesWithUnityArrayIndex(newDevice.unityJoystickArrayIndex, existingDevices, pool); // remove any with this array index
                existingDevices.Add(newDevice);

                // Each pass removes the current device, so i is stepped back to stay on the next
                // one; the loop runs until the list is empty or the free indices run out.
                newDevices.RemoveAt(i);
                i--;
            }
            return true;
        }

        /// <summary>
        /// Scores every unassigned existing device from `startIndex` on that has the same vendor,
        /// product, name and descriptor. Bit 2 marks that identity match, bit 4 a matching device
        /// id, and bit 1 a connected state equal to `connectedState`. Because bit 4 is worth more
        /// than bit 1, a matching id outranks connection state.
        /// </summary>
        static bool FindBestMatch(List<Device> devices, List<Device> assigned, Device newDevice, bool connectedState, int startIndex, out bool deviceIdsMatch, out int existingDeviceIndex) {
            int foundMatchValue = 0;
            int rValue = -1;
            for(int i = startIndex; i < devices.Count; i++) {
                var device = devices[i];
                if(assigned.Contains(device)) continue;

                // Rule 1. All vendor id, product id, name, and descriptor must match
                if(device.vendorId != newDevice.vendorId) continue;
                if(device.productId != newDevice.productId) continue;
                if(!string.Equals(device.name, newDevice.name, StringComparison.Ordinal)) continue;
                if(!string.Equals(device.descriptor, newDevice.descriptor, StringComparison.Ordinal)) continue;

                int matchVal = 0; // bit flags of extra match rules

                matchVal |= 2; // successful 1st rule

                // Rule 2. Device ids match
                deviceIdsMatch = device.deviceId == newDevice.deviceId;
                if(deviceIdsMatch) matchVal |= 4;

                // Rule 3. Both of them are either connected or disconnected (disconnected refers to devices already deemed disconnected in CURRENT enumeration)
                if(connectedState == device.isConnected) {
                    matchVal |= 1;
                }

                // Strict greater-than keeps the earliest of equal scores. For example, a
                // disconnected device with the same id scores 6 and beats a connected device with
                // another id, which scores 3.
                if(matchVal > foundMatchValue) {
                    foundMatchValue = matchVal;
                    rValue = i;
                }
            }

            // `deviceIdsMatch` is taken from the best score, not from the last device checked in
            // the loop.
            if(rValue >= 0) {
                deviceIdsMatch = (foundMatchValue & 4) != 0;
                existingDeviceIndex = rValue;
                return true;
            } else {
                deviceIdsMatch = false;
                existingDeviceIndex = -1;
                return false;
            }

        }

        /// <summary>
        /// True if the pair appears in the DS4 vendor and product table in `Consts`.
        /// </summary>
        static bool IsDS4(ushort vendorId, ushort productId) {
            for(int i = 0; i < Consts.pidVids_sony_dualShock4.Count; i++) {
                if(vendorId != Consts.pidVids_sony_dualShock4[i].vendorId) continue;
                if(productId != Consts.pidVids_sony_dualShock4[i].productId) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive compare against the DS4 product names in `Consts`. A null name matches
        /// none of them unless the table holds null.
        /// </summary>
        public static bool IsDS4(string name) {
            for(int i = 0; i < Consts.productNames_sony_dualShock4.Count; i++) {
                if(!string.Equals(name, Consts.productNames_sony_dualShock4[i], StringComparison.OrdinalIgnoreCase)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Data for one controller. Index -1 means no Unity slot. Objects move between `_devices`,
        /// `_tempDevices` and the pool, so code must not keep a reference after the object is
        /// recycled.
        /// </summary>
        public class Device {
            public int deviceId;
            public string descriptor;
            public string name;
            public int vendorId;
            public int productId;
            public bool isKeymapped;
            public int unityJoystickArrayIndex;
            public bool isConnected;

            public Device() {
                Clear();
            }

            /// <summary>
            /// Copies every field, including the Unity index and connected state. A matched
            /// existing device therefore becomes connected and keeps the index that was just set on
            /// the new device.
            /// </summary>
            public void CopyFrom(Device other) {
                deviceId = other.deviceId;
                vendorId = other.vendorId;
                productId = other.productId;
                name = other.name;
                descriptor = other.descriptor;
                isKeymapped = other.isKeymapped;
                unityJoystickArrayIndex = other.unityJoystickArrayIndex;
                isConnected = other.isConnected;
            }

            /// <summary>
            /// Resets ids and the index to -1. -1 never appears in the free index list, so a
            /// cleared device can never claim a slot.
            /// </summary>
            public void Clear() {
                deviceId = -1;
                vendorId = -1;
                productId = -1;
                name = null;
                descriptor = null;
                isKeymapped = false;
                unityJoystickArrayIndex = -1;
                isConnected = false;
            }
        }
    }
}
namespace Rewired.Platforms.Android {

    using System;
    using System.Collections.Generic;
    using Rewired;
    using Rewired.Internal;
    using Rewired.Utils;
    using Rewired.Interfaces;
    using Rewired.Platforms.Android;
    using UnityEngine;


    [AddComponentMenu("")]
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AndroidUnityInputHelper : MonoBehaviour, IAndroidFallbackPlatformHelper {

        /// <summary>
        /// Set in `Awake` and cleared in `OnDestroy`, but only if it still points to this object.
        /// </summary>
        static AndroidUnityInputHelper _instance;

        event Action _DeviceChangedEvent;

        DS4Helper _ds4Helper;
        /// <summary>
        /// Frame number of the last `DoUpdate` call. It lets the three update hooks share a single
        /// refresh per frame.
        /// </summary>
        int _lastFrameUpdate = -1;

        AndroidJavaObject _android_inputManager;
        InputDeviceListener _android_deviceListener;

        /// <summary>
        /// Set by the native listener callbacks and consumed by `DoUpdate`. Several callbacks in
        /// one frame lead to a single refresh.
        /// </summary>
        bool _nativeDeviceChanged = false;
        /// <summary>
        /// Set when native setup fails. Every update hook then returns at once.
        /// </summary>
        bool _error;

        public static AndroidUnityInputHelper instance { get { return _instance; } }
        /// <summary>
        /// False when the API level was below 19, or when setup failed and `OnDestroy` cleared the
        /// instance.
        /// </summary>
        public static bool isReady { get { return _instance != null; } }

        #region Setup

        [CustomObfuscation(rename = false)]
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize() {
            // Runs before the first scene loads. A failed API level lookup gives -1, so creation
            // is skipped in that case too.
            if(Native.apiLevel < 19) return; // not supported until API 19
            var go = new GameObject("Rewired Android Unity Input Helper");
            // The object is hidden and not saved, and `DontDestroyOnLoad` keeps it across scene
            // changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<AndroidUnityInputHelper>();
            GameObject.DontDestroyOnLoad(go);
        }

        [CustomObfuscation(rename = false)]
        void Awake() {
            _instance = this;

            // Rewired may not be ready yet during `Awake`. In that case `SubscribeEvents` does
            // nothing, and the `InitializedEvent` handler subscribes later.
            ReInput.InitializedEvent += OnRewiredInitialized;
            SubscribeEvents();

            try {
                // Get input manager
                using(var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) // Class is part of Unity
                using(var context = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
                using(var appContext = context.Call<AndroidJavaObject>("getApplicationContext"))
                _android_inputManager = appContext.Call<AndroidJavaObject>("getSystemService", "input");

                // Setup native device listener
                _android_deviceListener = new InputDeviceListener();
                _android_deviceListener.InputDeviceAddedEvent += OnNativeInputDeviceAdded;
                _android_deviceListener.InputDeviceChangedEvent += OnNativeInputDeviceChanged;
                _android_deviceListener.InputDeviceRemovedEvent += OnNativeInputDeviceRemoved;
                // The null handler argument goes to the Java `registerInputDeviceListener` call.
                // The manager object is kept until `OnDestroy` because it is needed again to
                // unregister.
                _android_inputManager.Call("registerInputDeviceListener", _android_deviceListener, null);

                // DS4 helper
                _ds4Helper = new DS4Helper();

            } catch(Exception ex) {
                Logger.LogError("Exception setting up native Android input helper. DualShock 4 support may not work correctly.\n" + ex.ToString());
                _error = true;
                // Runs the same cleanup that destruction uses, so a failed setup releases whatever
                // was created and clears `_instance`.
                OnDestroy();
            }
        }

        [CustomObfuscation(rename = false)]
        void OnDestroy() {
            // Each step checks for null, so cleanup also works after a partial `Awake`.
            ReInput.InitializedEvent -= OnRewiredInitialized;
            UnsubscribeEvents();

            // Destroy DS4 helper
            if(_ds4Helper != null) {
                _ds4Helper.Dispose();
                _ds4Helper = null;
            }

            // Clean up native
            if(_android_deviceListener != null) {
                _android_inputManager.Call("unregisterInputDeviceListener", _android_deviceListener);
                _android_deviceListener.InputDeviceAddedEvent -= OnNativeInputDeviceAdded;
                _android_deviceListener.InputDeviceChangedEvent -= OnNativeInputDeviceChanged;
                _android_deviceListener.InputDeviceRemovedEvent -= OnNativeInputDeviceRemoved;
                _android_deviceListener = null;
            }
            if(_android_inputManager != null) {
                _android_inputManager.Dispose();
                _android_inputManager = null;
            }

            if(_instance == this) _instance = null;
        }

        /// <summary>
        /// Unsubscribes first so repeated calls, from `Awake` and then `OnRewiredInitialized`, do
        /// not add the handlers twice.
        /// </summary>
        void SubscribeEvents() {
            UnsubscribeEvents();
            if(!ReInput.isReady) return;
            ReInput.EarlyUpdateEvent += OnEarlyUpdate;
            ReInput.PreShutDownEvent += OnRewiredShutDown;
        }

        void UnsubscribeEvents() {
            if(!ReInput.isReady) return;
            ReInput.EarlyUpdateEvent -= OnEarlyUpdate;
            ReInput.PreShutDownEvent -= OnRewiredShutDown;
        }

        void OnRewiredInitialized() {
            SubscribeEvents();
        }

        void OnRewiredShutDown() {
            UnsubscribeEvents();
        }

        /// <summary>
        /// Rewired's early update, `FixedUpdate` and `Update` all call `DoUpdate`, so whichever
        /// runs first in a frame does the refresh.
        /// </summary>
        void OnEarlyUpdate() {
            if(_error) return;
            DoUpdate(Time.frameCount);
        }

        [CustomObfuscation(rename = false)]
        void FixedUpdate() {
            if(_error) return;
            DoUpdate(Time.frameCount);
        }

        [CustomObfuscation(rename = false)]
        void Update() {
            if(_error) return;
            DoUpdate(Time.frameCount);
        }

        /// <summary>
        /// Skips if this frame was already handled. It takes a snapshot of the flag before clearing
        /// it, so the change event still fires after the DS4 list is refreshed. The flag is cleared
        /// even when there is no DS4 helper.
        /// </summary>
        void DoUpdate(int frame) {
            if(_lastFrameUpdate == frame) return; // already updated this frame
            _lastFrameUpdate = frame;
            // Handlers of `DeviceChangedEvent` run after `RefreshDevices`, so they see the updated
            // device-to-index ties.
            bool changed = _nativeDeviceChanged;

            // Process native input device changes
            if(_nativeDeviceChanged) {
                if(_ds4Helper != null) {
                    _ds4Helper.RefreshDevices();
                }
                _nativeDeviceChanged = false;
            }

            // Device change event
            if(changed && _DeviceChangedEvent != null) _DeviceChangedEvent();
        }

        [CustomObfuscation(rename = false)]
        event Action IAndroidFallbackPlatformHelper.DeviceChangedEvent { add { _DeviceChangedEvent += value; } remove { _DeviceChangedEvent -= value; } }

        [CustomObfuscation(rename = false)]
        IAndroidFallbackDS4Helper IAndroidFallbackPlatformHelper.ds4Helper { get { return _ds4Helper; } }

        #endregion

        #region Interface

        /// <summary>
        /// Returns the native descriptor with a keymap suffix, for example "abc_[KEYMAP]" for a
        /// keymapped device whose descriptor is "abc". Returns null for non-DS4 names, for slots
        /// without a connected DS4 device, or when the helper is missing.
        /// </summary>
        [CustomObfuscation(rename = false)]
        string IAndroidFallbackPlatformHelper.GetUniqueDeviceIdentifier(string unityJoystickName, int unityArrayIndex) {
            // Check DS4
            if(_ds4Helper != null && DS4Helper.IsDS4(unityJoystickName)) {
                var ds4 = _ds4Helper.FindDeviceByUnityJoystickArrayIndex(unityArrayIndex, false);
                if(ds4 != null) return ds4.descriptor + "_" + (ds4.isKeymapped ? "[KEYMAP]" : "[NOKEYMAP]"); // use native descriptor
            }

            return null;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// All three native callbacks ignore the device id and only raise the flag. Work is
        /// deferred to the next `DoUpdate`.
        /// </summary>
        void OnNativeInputDeviceAdded(int deviceId) {
            _nativeDeviceChanged = true;
        }

        void OnNativeInputDeviceChanged(int deviceId) {
            _nativeDeviceChanged = true;
        }

        void OnNativeInputDeviceRemoved(int deviceId) {
            _nativeDeviceChanged = true;
        }

        #endregion

        /// <summary>
        /// Implements the Java `InputManager.InputDeviceListener` interface through
        /// `AndroidJavaProxy`. Unity sends the Java calls to the public methods whose names match
        /// the interface methods, so those names must stay exactly as they are.
        /// </summary>
        class InputDeviceListener : AndroidJavaProxy {

            public event Action<int> InputDeviceAddedEvent;
            public event Action<int> InputDeviceChangedEvent;
            public event Action<int> InputDeviceRemovedEvent;

            public InputDeviceListener() : base("android.hardware.input.InputManager$InputDeviceListener") { }

            [CustomObfuscation(rename = false)]
            public void onInputDeviceAdded(int deviceId) {
                if(InputDeviceAddedEvent != null) InputDeviceAddedEvent(deviceId);
            }

            [CustomObfuscation(rename = false)]
            public void onInputDeviceChanged(int deviceId) {
                if(InputDeviceChangedEvent != null) InputDeviceChangedEvent(deviceId);
            }

            [CustomObfuscation(rename = false)]
            public void onInputDeviceRemoved(int deviceId) {
                if(InputDeviceRemovedEvent != null) InputDeviceRemovedEvent(deviceId);
            }
        }
    }
}
namespace Rewired.Platforms.Android {

    using System;
    using System.Collections.Generic;
    using Rewired;
    using Rewired.Utils;
    using UnityEngine;


    static class Native {

        /// <summary>
        /// `int.MinValue` marks the value as not read yet. After the first read, the cached value,
        /// or -1 on failure, is returned without calling Java again.
        /// </summary>
        static int _apiLevel = int.MinValue;

        public static int apiLevel {
            get {
                if(_apiLevel != int.MinValue) return _apiLevel;

                try {
                    // If the lookup throws, the catch replaces this 9 with -1.
                    _apiLevel = 9;
                    using (var version = new AndroidJavaClass("android.os.Build$VERSION"))
                        _apiLevel = version.GetStatic<int>("SDK_INT");
                } catch {
                    _apiLevel = -1;
                }
                return _apiLevel;
            }
        }
    }
}
