// Stand-in for the engine's Java bridge (namespace UnityEngine). A Java class is found by its
// name among the Java stand-ins of AndroidDevice.cs, and its members are reached by their Java
// names through reflection.
namespace UnityEngine {

    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public class AndroidJavaException : Exception {
        public AndroidJavaException(string message) : base(message) { }
    }

    public class AndroidJavaObject : IDisposable {

        readonly Type _type;
        readonly object _object; // null for a class
        GCHandle _rawObject;

        internal AndroidJavaObject(Type type, object javaObject) {
            _type = type;
            _object = javaObject;
        }

        public void Call(string methodName, params object[] args) {
            Invoke(_object, methodName, args);
        }

        public T Call<T>(string methodName, params object[] args) {
            return Convert<T>(Invoke(_object, methodName, args));
        }

        public T CallStatic<T>(string methodName, params object[] args) {
            return Convert<T>(Invoke(null, methodName, args));
        }

        public T GetStatic<T>(string fieldName) {
            FieldInfo field = _type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            if(field == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: " + fieldName);
            return Convert<T>(field.GetValue(null));
        }

        /// <summary>
        /// Unlike Unity, which gives a JNI reference to the Java object, this stub gives a GCHandle
        /// to the wrapped C# object, and Dispose frees that handle.
        /// </summary>
        public IntPtr GetRawObject() {
            if(!_rawObject.IsAllocated) _rawObject = GCHandle.Alloc(_object);
            return GCHandle.ToIntPtr(_rawObject);
        }

        public void Dispose() {
            if(_rawObject.IsAllocated) _rawObject.Free();
        }

        object Invoke(object target, string methodName, object[] args) {
            if(methodName == android.Device.failingMethod) throw new AndroidJavaException("java.lang.RuntimeException: " + methodName);
            MethodInfo method = _type.GetMethod(methodName, BindingFlags.Public | (target == null ? BindingFlags.Static : BindingFlags.Instance));
            if(method == null) throw new AndroidJavaException("java.lang.NoSuchMethodError: " + methodName);
            return method.Invoke(target, args);
        }

        static T Convert<T>(object value) {
            if(typeof(T) == typeof(AndroidJavaObject)) return (T)(object)(value == null ? null : new AndroidJavaObject(value.GetType(), value));
            return (T)value;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject {

        public AndroidJavaClass(string className) : base(FindClass(className), null) { }

        static Type FindClass(string className) {
            Type type = typeof(AndroidJavaClass).Assembly.GetType(className.Replace('$', '+'));
            if(type == null) throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
            return type;
        }
    }

    public class AndroidJavaProxy {

        public AndroidJavaProxy(string javaInterface) { }

        /// <summary>
        /// Java calls an interface method on the proxy by its name.
        /// </summary>
        public virtual void Invoke(string methodName, object[] args) {
            GetType().GetMethod(methodName).Invoke(this, args);
        }
    }

    public static class AndroidJNIHelper {
        /// <summary>
        /// Unity copies a JNI array into a C# array, but this stub only casts the target of a
        /// GCHandle, so it reads back just pointers made by GetRawObject.
        /// </summary>
        public static T ConvertFromJNIArray<T>(IntPtr array) {
            return (T)GCHandle.FromIntPtr(array).Target;
        }
    }
}
