// Plays the hosts' part: the engine, the Android device and the input-system core, through the
// stand-ins of stubs/. Usage: dotnet run --project example -- FILE, where FILE is a steps file
// (see devices.txt).
using System;
using System.IO;
using android;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms.Android;
using Rewired.Utils;
using UnityEngine;

// helper stays null until StartHosts succeeds, so the first frame step (or the end of the file) is
// what starts the engine, the input core and the helper.
IAndroidFallbackPlatformHelper helper = null;
bool changed = false;
int lineNumber = 0;
foreach(string line in File.ReadLines(args[0])) {
    lineNumber++;
    // Splitting into at most seven parts lets the last field, the device name, keep its spaces;
    // for example, "attach 1 1356 2508 keymap a Wireless Controller" gives descriptor "a" and name
    // "Wireless Controller".
    string[] step = line.Trim().Split(' ', 7, StringSplitOptions.RemoveEmptyEntries);
    if(step.Length == 0 || step[0].StartsWith("#")) continue;
    try {
        // Attach and detach steps before the first frame change the device before the hosts start;
        // later ones are seen only on the next frame.
        if(step[0] == "sdk" && step.Length == 2) android.os.Build.VERSION.SDK_INT = int.Parse(step[1]);
        else if(step[0] == "attach" && step.Length == 7 && (step[4] == "keymap" || step[4] == "nokeymap")) {
            // A controller without a key layout has BUTTON_C (98) and BUTTON_Z (101).
            int[] keys = step[4] == "nokeymap" ? new[] { 98, 101 } : new int[0];
            Device.Attach(int.Parse(step[1]), int.Parse(step[2]), int.Parse(step[3]), step[6], step[5], keys);
        } else if(step[0] == "detach" && step.Length == 2) Device.Detach(int.Parse(step[1]));
        else if(step[0] == "frame" && step.Length == 1) {
            // When no helper can be made, the reason has already been printed, and the run ends
            // with code 0, skipping the remaining steps.
            if(helper == null && !StartHosts()) return 0;
            RunFrame();
        } else throw new FormatException();
    } catch(FormatException) {
        Console.Error.WriteLine($"line {lineNumber}: not a step: {line}");
        return 1;
    }
}
// A file with no frame step still starts the hosts, so the report below always has a helper to
// describe.
if(helper == null && !StartHosts()) return 0;
// The core shuts down before the engine quits, so the last lines report the helper's state after
// both teardowns.
ReInput.ShutDown();
Engine.Quit();
Console.WriteLine($"helper ready: {AndroidUnityInputHelper.isReady}");
Console.WriteLine($"input device listeners: {Device.inputManager.listenerCount}");
return 0;

bool StartHosts() {
    UnityTools.isAndroidPlatform = true;
    Engine.Start();
    ReInput.Initialize();
    // The cast with as turns anything other than the helper, including the null given off Android,
    // into a null helper.
    helper = ((PlatformInitializer)Rewired.Utils.Platforms.Android.Main.GetPlatformInitializer()).Initialize(null) as IAndroidFallbackPlatformHelper;
    if(helper == null) {
        Console.WriteLine($"no platform helper (API level {android.os.Build.VERSION.SDK_INT})");
        return false;
    }
    // The handler only sets a flag. RunFrame clears it first, so "devices changed" covers just
    // that frame.
    helper.DeviceChangedEvent += () => changed = true;
    return true;
}

void RunFrame() {
    changed = false;
    // The frame count goes up before EarlyUpdate, where the helper handles device changes, and
    // before the engine's FixedUpdate and Update.
    Engine.StartFrame();
    ReInput.EarlyUpdate();
    Engine.UpdateFrame();
    Console.WriteLine($"frame {Time.frameCount}{(changed ? " devices changed" : "")}");
    string[] names = UnityEngine.Input.GetJoystickNames();
    for(int i = 0; i < names.Length; i++) {
        // A slot that is not a DS4 gives a null identifier, printed as "none".
        string id = helper.GetUniqueDeviceIdentifier(names[i], i) ?? "none";
        Console.WriteLine($"  {i} \"{names[i]}\" DS4 {helper.ds4Helper.IsDS4(names[i])}, keymapped {helper.ds4Helper.IsDS4KeyMapped(i)}, identifier {id}");
    }
}
