/*
 * These tests check the Android platform helper made by Main against the device, engine and
 * input-core classes. Each test attaches devices, starts the engine and then the core, runs
 * frames, and reads the helper's identifiers and DS4 answers by joystick slot. Devices attached
 * before StartHosts are found at startup. Changes made later are handled during a frame's
 * EarlyUpdate, which raises DeviceChangedEvent, counted in changes.
 */
using System;
using System.IO;
using android;
using android.view;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms.Android;
using Rewired.Utils;
using Rewired.Utils.Platforms.Android;
using UnityEngine;
using Xunit;

// The tests of one class run one at a time; each leaves the device empty and the engine quit.
public class HelperTests : IDisposable {

    /// <summary>
    /// This is one of the DS4 product names in Consts, so a device with this name can count as a
    /// DS4 by name.
    /// </summary>
    const string DS4Name = "Wireless Controller";
    const string PadName = "Generic USB Gamepad";

    IAndroidFallbackPlatformHelper helper;
    int changes;

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts on Android, even after one
    /// turns the flag off.
    /// </summary>
    public HelperTests() {
        UnityTools.isAndroidPlatform = true;
    }

    public void Dispose() {
        ReInput.ShutDown();
        Engine.Quit();
        foreach(int id in InputDevice.getDeviceIds()) Device.Detach(id);
    }

    static void AttachDS4(int id, string descriptor, bool keymapped) {
        // 1356 is 0x054C, the vendor in Consts' DS4 list, and 0x09CC is one of its products. A
        // controller that is not keymapped reports keys 98 and 101.
        Device.Attach(id, 1356, 0x09CC, DS4Name, descriptor, keymapped ? new int[0] : new[] { 98, 101 });
    }

    static object InitializePlatform() {
        return ((PlatformInitializer)Main.GetPlatformInitializer()).Initialize(null);
    }

    void StartHosts() {
        Engine.Start();
        ReInput.Initialize();
        helper = (IAndroidFallbackPlatformHelper)InitializePlatform();
        helper.DeviceChangedEvent += () => changes++;
    }

    void Frame() {
        Engine.StartFrame();
        ReInput.EarlyUpdate();
        Engine.UpdateFrame();
    }

    string Identifier(int slot) {
        return helper.GetUniqueDeviceIdentifier(UnityEngine.Input.GetJoystickNames()[slot], slot);
    }

    [Fact]
    public void PlatformInitializerIsSharedAndGivesTheHelperOnlyOnAndroid() {
        // The initializer is shared, and Initialize gives back the same helper instance each time,
        // or null once the platform is not Android.
        Assert.Same(Main.GetPlatformInitializer(), Main.GetPlatformInitializer());
        Engine.Start();
        Assert.NotNull(InitializePlatform());
        Assert.Same(AndroidUnityInputHelper.instance, InitializePlatform());
        UnityTools.isAndroidPlatform = false;
        Assert.Null(InitializePlatform());
    }

    [Fact]
    public void EngineStartMakesTheHelperReadyAndRegistersItsListener() {
        Engine.Start();
        Assert.True(AndroidUnityInputHelper.isReady);
        Assert.Equal(1, Device.inputManager.listenerCount);
    }

    [Fact]
    public void StartupScanPutsEachDS4InItsSlotWithItsKeymapState() {
        AttachDS4(1, "a", true);
        Device.Attach(2, 121, 17, PadName, "p");
        AttachDS4(3, "b", false);
        StartHosts();
        // Slots follow attach order. The pad in slot 1 has no identifier, and each DS4 gets its
        // descriptor tagged with its keymap state.
        Assert.Equal("a_[KEYMAP]", Identifier(0));
        Assert.Null(Identifier(1));
        Assert.Equal("b_[NOKEYMAP]", Identifier(2));
    }

    [Fact]
    public void RefreshDisconnectsThenGivesAReconnectedControllerItsSlotBack() {
        AttachDS4(1, "a", true);
        AttachDS4(2, "b", true);
        StartHosts();
        Frame();
        Assert.Equal(0, changes);

        Device.Detach(2);
        // Until a frame runs, the helper still answers from the state before the detach.
        Assert.True(helper.ds4Helper.IsDS4KeyMapped(1));
        Frame();
        Assert.Equal(1, changes);
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(1));

        // The new device id 3 lands in the empty slot 1, and the helper matches it to descriptor
        // "b", so it gets that slot back.
        AttachDS4(3, "b", true);
        Frame();
        Assert.Equal(2, changes);
        Assert.True(helper.ds4Helper.IsDS4KeyMapped(1));
        Assert.Equal("b_[KEYMAP]", Identifier(1));
        Assert.Equal("a_[KEYMAP]", Identifier(0));
    }

    [Fact]
    public void QueriesAnswerForNamesAndSlots() {
        AttachDS4(1, "a", true);
        AttachDS4(2, "b", false);
        StartHosts();
        Assert.True(helper.ds4Helper.IsDS4("sony interactive entertainment wireless controller"));
        Assert.False(helper.ds4Helper.IsDS4(PadName));
        Assert.True(helper.ds4Helper.IsDS4KeyMapped(0));
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(1));
        // A slot past the end gives false rather than throwing.
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(7));
    }

    [Fact]
    public void IdentifierIsTheDescriptorWithTheKeymapTag() {
        AttachDS4(1, "a", false);
        StartHosts();
        Assert.Equal("a_[NOKEYMAP]", helper.GetUniqueDeviceIdentifier(DS4Name, 0));
        Assert.Null(helper.GetUniqueDeviceIdentifier(PadName, 0));
        // Both the name and the slot must match a DS4 entry, or the identifier is null.
        Assert.Null(helper.GetUniqueDeviceIdentifier(DS4Name, 7));
    }

    [Fact]
    public void EarlyUpdateAloneHandlesAChangeAndTeardownLeavesNothing() {
        StartHosts();
        AttachDS4(1, "a", true);
        // UpdateFrame is skipped here, because EarlyUpdate alone handles the change.
        Engine.StartFrame();
        ReInput.EarlyUpdate();
        Assert.Equal(1, changes);
        Assert.Equal("a_[KEYMAP]", Identifier(0));

        ReInput.ShutDown();
        Engine.Quit();
        Assert.False(AndroidUnityInputHelper.isReady);
        Assert.Equal(0, Device.inputManager.listenerCount);
    }

    [Fact]
    public void OnlySonyDevicesCountAsDS4ByProductIdOrByName() {
        StartHosts();
        // Product 0x0268 is not in the DS4 list, but a Sony vendor with a DS4 name still counts as
        // a DS4.
        Device.Attach(1, 1356, 0x0268, DS4Name, "by name");
        Frame();
        Assert.Equal("by name_[KEYMAP]", Identifier(0));

        // The name and product match, but vendor 121 is not Sony, so this device is no DS4.
        Device.Attach(2, 121, 0x05C4, DS4Name, "other vendor");
        Frame();
        Assert.Null(Identifier(1));

        // Slot 1 is a DS4 slot with no controller, so a DS4 known by its product id alone takes it.
        Device.Attach(3, 1356, 0x05C4, PadName, "by product id");
        Frame();
        Assert.Equal("by product id_[KEYMAP]", Identifier(1));
    }

    [Fact]
    public void OfTwoLikeControllersTheOneWithTheSameDeviceIdKeepsItsSlot() {
        AttachDS4(1, "same", true);
        AttachDS4(2, "same", false);
        StartHosts();
        // Both controllers share descriptor "same", so only the device id can tell them apart.
        // Slot 0 staying keymapped shows that id 1 kept it.
        AttachDS4(1, "same", true); // reported changed; the device ids now come in the order 2, 1
        Frame();
        Assert.True(helper.ds4Helper.IsDS4KeyMapped(0));
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(1));
    }

    [Fact]
    public void AnEntryWhoseSlotLostItsDS4IsDroppedAndTheControllerTakesAFreeSlot() {
        AttachDS4(1, "a", true);
        StartHosts();
        // The pad takes the emptied slot 0, so the helper's entry for "a" points at a slot with no
        // DS4.
        Device.Detach(1);
        Device.Attach(2, 121, 17, PadName, "p");
        AttachDS4(3, "a", true);
        Frame();
        Assert.Equal("a_[KEYMAP]", Identifier(1));
    }

    [Fact]
    public void FailedSetupIsLoggedLeavesTheHelperNotReadyAndUnregistersItsListener() {
        TextWriter standardError = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        // Making getDeviceIds throw fails the helper's setup inside Engine.Start. Console.Error is
        // swapped out to capture the log and restored in finally, so later tests are unaffected.
        Device.failingMethod = "getDeviceIds";
        try {
            Engine.Start();
        } finally {
            Device.failingMethod = null;
            Console.SetError(standardError);
        }
        Assert.Contains("Exception setting up native Android input helper", error.ToString());
        Assert.False(AndroidUnityInputHelper.isReady);
        Assert.Equal(0, Device.inputManager.listenerCount);
    }
}
