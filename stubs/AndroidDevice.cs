// Stand-in for the Android device behind the engine's Java bridge: the Java classes that
// src/Main.cs names, under their Java names, and Device, which holds the device's state and
// which the host's part uses to attach and detach input devices.
namespace android {

    using System.Collections.Generic;
    using android.hardware.input;
    using android.view;
    using UnityEngine;

    public static class Device {

        internal static readonly List<InputDevice> inputDevices = new List<InputDevice>();

        public static readonly InputManager inputManager = new InputManager();

        /// <summary>
        /// The Java method that throws when it is called, as on a faulty device; null for none.
        /// </summary>
        public static string failingMethod;

        /// <summary>
        /// A new id takes the first empty joystick slot, else a new one, and is reported added. A
        /// known id is replaced in its slot and reported changed.
        /// </summary>
        public static void Attach(int id, int vendorId, int productId, string name, string descriptor, params int[] keys) {
            var device = new InputDevice(id, vendorId, productId, name, descriptor, keys);
            InputDevice old = InputDevice.getDevice(id);
            if(old != null) {
                inputDevices.Remove(old);
                device.slot = old.slot;
            } else {
                device.slot = Input.joystickNames.IndexOf("");
                if(device.slot < 0) {
                    device.slot = Input.joystickNames.Count;
                    Input.joystickNames.Add("");
                }
            }
            Input.joystickNames[device.slot] = name;
            inputDevices.Add(device);
            inputManager.Report(old != null ? "onInputDeviceChanged" : "onInputDeviceAdded", id);
        }

        public static void Detach(int id) {
            InputDevice device = InputDevice.getDevice(id);
            if(device == null) return;
            inputDevices.Remove(device);
            Input.joystickNames[device.slot] = "";
            inputManager.Report("onInputDeviceRemoved", id);
        }
    }
}
namespace android.os {

    public class Build {
        public class VERSION {
            public static int SDK_INT = 28;
        }
    }
}
namespace android.view {

    using System;

    public class InputDevice {

        readonly int _id;
        readonly int _vendorId;
        readonly int _productId;
        readonly string _name;
        readonly string _descriptor;
        readonly int[] _keys;
        internal int slot;

        internal InputDevice(int id, int vendorId, int productId, string name, string descriptor, int[] keys) {
            _id = id;
            _vendorId = vendorId;
            _productId = productId;
            _name = name;
            _descriptor = descriptor;
            _keys = keys;
        }

        public static int[] getDeviceIds() {
            return Device.inputDevices.ConvertAll(d => d._id).ToArray();
        }

        public static InputDevice getDevice(int id) {
            return Device.inputDevices.Find(d => d._id == id);
        }

        public int getVendorId() { return _vendorId; }
        public int getProductId() { return _productId; }
        public string getName() { return _name; }
        public string getDescriptor() { return _descriptor; }

        public bool[] hasKeys(int[] keys) {
            return Array.ConvertAll(keys, k => Array.IndexOf(_keys, k) >= 0);
        }
    }
}
namespace android.hardware.input {

    using System.Collections.Generic;
    using UnityEngine;

    public class InputManager {

        readonly List<AndroidJavaProxy> _listeners = new List<AndroidJavaProxy>();

        public int listenerCount { get { return _listeners.Count; } }

        public void registerInputDeviceListener(AndroidJavaProxy listener, object handler) {
            _listeners.Add(listener);
        }

        public void unregisterInputDeviceListener(AndroidJavaProxy listener) {
            _listeners.Remove(listener);
        }

        internal void Report(string callback, int deviceId) {
            foreach(var listener in _listeners.ToArray()) listener.Invoke(callback, new object[] { deviceId });
        }
    }
}
namespace android.content {

    public class Context {

        public Context getApplicationContext() { return this; }

        public object getSystemService(string name) {
            return name == "input" ? Device.inputManager : null;
        }
    }
}
namespace com.unity3d.player {

    using android.content;

    public class UnityPlayer {
        public static Context currentActivity = new Context();
    }
}
