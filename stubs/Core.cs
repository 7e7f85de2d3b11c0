// Stand-in for the input-system core that loads the Android platform helper. It holds only the
// types and members that src/Main.cs uses, plus the calls by which the host's part initializes,
// updates and shuts down the input system.
namespace Rewired {

    using System;

    [AttributeUsage(AttributeTargets.All)]
    public class CustomObfuscationAttribute : Attribute {
        public bool rename;
    }

    [AttributeUsage(AttributeTargets.All)]
    public class CustomClassObfuscationAttribute : Attribute {
        public bool renamePrivateMembers;
        public bool renamePubIntMembers;
    }

    public static class ReInput {

        public static bool isReady { get; private set; }

        public static event Action InitializedEvent;
        public static event Action EarlyUpdateEvent;
        public static event Action PreShutDownEvent;

        public static void Initialize() {
            isReady = true;
            if(InitializedEvent != null) InitializedEvent();
        }

        public static void EarlyUpdate() {
            if(EarlyUpdateEvent != null) EarlyUpdateEvent();
        }

        public static void ShutDown() {
            if(PreShutDownEvent != null) PreShutDownEvent();
            isReady = false;
        }
    }
}
namespace Rewired.Config {

    public interface IConfigVars_Internal { }
}
namespace Rewired.Data {

    using Rewired.Config;
    using Rewired.Utils.Interfaces;

    public abstract class PlatformInitializer {
        public abstract object Initialize(IConfigVars_Internal configVars);
        public abstract IElementIdentifierTool CreateTool(string inputSourceString);
    }
}
namespace Rewired.Interfaces {

    using System;

    public interface IAndroidFallbackPlatformHelper {
        event Action DeviceChangedEvent;
        IAndroidFallbackDS4Helper ds4Helper { get; }
        string GetUniqueDeviceIdentifier(string unityJoystickName, int unityArrayIndex);
    }

    public interface IAndroidFallbackDS4Helper {
        bool IsDS4(string name);
        bool IsDS4KeyMapped(int unityJoystickArrayIndex);
    }
}
namespace Rewired.Internal {

    public static class Logger {
        public static void LogError(string message) {
            System.Console.Error.WriteLine(message);
        }
    }
}
namespace Rewired.Utils {

    using System.Collections.Generic;

    public static class UnityTools {
        // Set by the host's part when it runs on Android.
        public static bool isAndroidPlatform;
    }

    public static class Consts {
        public static readonly IList<(ushort vendorId, ushort productId)> pidVids_sony_dualShock4 = new[] {
            ((ushort)0x054C, (ushort)0x05C4),
            ((ushort)0x054C, (ushort)0x09CC),
            ((ushort)0x054C, (ushort)0x0BA0),
        };

        public static readonly IList<string> productNames_sony_dualShock4 = new[] {
            "Wireless Controller",
            "Sony Computer Entertainment Wireless Controller",
            "Sony Interactive Entertainment Wireless Controller",
        };
    }
}
namespace Rewired.Utils.Interfaces {

    public interface IElementIdentifierTool { }
}
