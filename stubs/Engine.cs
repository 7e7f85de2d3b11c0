// Stand-in for the game engine (its C# API, namespace UnityEngine): only the members that
// src/Main.cs uses, and Engine, the engine's own driving, which the host's part calls. Like the
// engine, it calls a behaviour's private Awake, FixedUpdate, Update and OnDestroy by name.
namespace UnityEngine {

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenu : Attribute {
        public AddComponentMenu(string menuName) { }
    }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public enum HideFlags { HideAndDontSave }

    public class MonoBehaviour { }

    public class GameObject {

        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public HideFlags hideFlags;

        public GameObject(string name) {
            Engine.liveObjects.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new() {
            var component = new T();
            components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        // There are no scenes here, so every object already outlives a scene load.
        public static void DontDestroyOnLoad(GameObject target) { }
    }

    public static class Time {
        public static int frameCount { get; internal set; }
    }

    public static class Input {

        // One slot per joystick the device has had; an empty name marks a slot whose joystick left.
        internal static readonly List<string> joystickNames = new List<string>();

        public static string[] GetJoystickNames() {
            return joystickNames.ToArray();
        }
    }

    public static class Engine {

        internal static readonly List<GameObject> liveObjects = new List<GameObject>();

        /// <summary>
        /// Runs each static method marked [RuntimeInitializeOnLoadMethod] in the loaded assemblies
        /// that are built against the engine.
        /// </summary>
        public static void Start() {
            string engine = typeof(Engine).Assembly.FullName;
            foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if(!assembly.GetReferencedAssemblies().Any(r => r.FullName == engine)) continue;
                foreach(var type in assembly.GetTypes()) {
                    foreach(var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                        if(method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) method.Invoke(null, null);
                    }
                }
            }
        }

        public static void StartFrame() {
            Time.frameCount++;
        }

        public static void UpdateFrame() {
            Send("FixedUpdate");
            Send("Update");
        }

        public static void Quit() {
            Send("OnDestroy");
            liveObjects.Clear();
        }

        static void Send(string message) {
            foreach(var gameObject in liveObjects.ToArray()) {
                foreach(var component in gameObject.components) Send(component, message);
            }
        }

        internal static void Send(MonoBehaviour component, string message) {
            var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if(method != null) method.Invoke(component, null);
        }
    }
}
