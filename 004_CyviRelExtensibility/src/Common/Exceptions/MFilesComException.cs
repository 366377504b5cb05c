/*
 * Lets exception data, including stack frames, cross a serialization boundary.
 * SerializableStackFrame copies a frame's file name without its path, its line, column, IL and
 * native offsets, and a SerializableMethodInfo that keeps the method as text. GetObjectData and
 * the deserialization constructor of each type use the same keys. GetMethod hands back a
 * StubMethodBase rather than the real method, and that stub can only print itself.
 * MFilesComException stores a COM error object and an HRESULT and carries the object through
 * serialization under its own key.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Reflection;

namespace CyviRel.Extensibility.Common.Exceptions
{
    #pragma warning disable 1591
    /// <summary>
    /// Stands in for a MethodBase after a frame has been copied. Only ToString works, by delegating
    /// to the stored SerializableMethodInfo; every other override throws NotSupportedException, so
    /// callers must not reflect over it.
    /// </summary>
    [Serializable]
    internal class StubMethodBase : MethodBase
    {
        private SerializableMethodInfo MethodInfo { get; }

        public StubMethodBase(SerializableMethodInfo methodInfo)
        {
            MethodInfo = methodInfo;
        }

        public override string ToString()
        {
            return MethodInfo.ToString();
        }
        
        public override object[] GetCustomAttributes(bool inherit)
        {
            throw new NotSupportedException();
        }

        public override bool IsDefined(Type attributeType, bool inherit)
        {
            throw new NotSupportedException();
        }

        public override ParameterInfo[] GetParameters()
        {
            throw new NotSupportedException();
        }

        public override MethodImplAttributes GetMethodImplementationFlags()
        {
            throw new NotSupportedException();
        }

        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override MemberTypes MemberType
        {
            get { throw new NotSupportedException(); }
        }

        public override string Name
        {
            get { throw new NotSupportedException(); }
        }

        public override Type DeclaringType
        {
            get { throw new NotSupportedException(); }
        }

        public override Type ReflectedType
        {
            get { throw new NotSupportedException(); }
        }

        public override RuntimeMethodHandle MethodHandle
        {
            get { throw new NotSupportedException(); }
        }

        public override MethodAttributes Attributes
        {
            get { throw new NotSupportedException(); }
        }

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            throw new NotSupportedException();
        }
    }

    [Serializable]
    internal class SerializableMethodInfo
    {
        public string DeclaringType { get; set; }

        public string Name { get; set; }

        public string[] Parameters { get; set; }

        public SerializableMethodInfo(MethodBase method)
        {
            // A method with no declaring type, such as a global method, records an empty type
            // name, and ToString then begins with a dot.
            DeclaringType = method.DeclaringType?.FullName ?? "";
            Name = method.Name;

            // Each parameter is stored as ParameterInfo.ToString text, which gives its type and
            // name, for example "System.String name".
            Parameters = method.GetParameters().Select(p => p.ToString()).ToArray();
        }

        public override string ToString()
        {
            string parameters = "";
            // Aggregate throws on an empty sequence, so a method without parameters keeps an empty
            // list. Two parameters give text such as "N.T.M(System.Int32 a, System.String b)".
            if (Parameters.Any())
            {
                parameters = Parameters.Aggregate((aggregate, next) => aggregate + ", " + next);
            }
            return DeclaringType + "." + Name + "(" + parameters + ")";
        }
    }

    [Serializable]
    internal class SerializableStackFrame : System.Diagnostics.StackFrame, ISerializable
    {
        public SerializableMethodInfo Method { get; set; }

        public int ILOffset { get; set; }

        public int NativeOffset { get; set; }

        public SerializableStackFrame(System.Diagnostics.StackFrame stackFrame)
            : base(GetFileNameWithoutPath(stackFrame.GetFileName()), stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber())
        {
            Method = new SerializableMethodInfo(stackFrame.GetMethod());
            ILOffset = stackFrame.GetILOffset();
            NativeOffset = stackFrame.GetNativeOffset();
        }

        /// <summary>
        /// Deserialization constructor. It reads exactly the keys that GetObjectData writes, so the
        /// key names must stay the same in both places.
        /// </summary>
        public SerializableStackFrame(SerializationInfo info, StreamingContext context)
            : base(info.GetString("SerializableStackFrame::FileName"), info.GetInt32("SerializableStackFrame::FileLineNumber"), info.GetInt32("SerializableStackFrame::FileColumnNumber"))
        {
            Method = (SerializableMethodInfo)info.GetValue("SerializableStackFrame::Method", typeof(SerializableMethodInfo));
            ILOffset = info.GetInt32("SerializableStackFrame::ILOffset");
            NativeOffset = info.GetInt32("SerializableStackFrame::NativeOffset");
        }

        public override string ToString()
        {
            var fileNumber = GetFileLineNumber();
            var fileNumberDesc = "line";
            if (fileNumber == 0)
            {
                var ilnumber = GetILOffset();
                fileNumber = ilnumber;
                fileNumberDesc = "il";
            }
            return String.Format("{0} in {1}:{2} {3}", Method, GetFileName(), fileNumberDesc, fileNumber);
        }

        /// <summary>
        /// Writes every value that the deserialization constructor reads. The method is stored as a
        /// SerializableMethodInfo, which is itself marked Serializable.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("SerializableStackFrame::FileColumnNumber", GetFileColumnNumber());
            info.AddValue("SerializableStackFrame::FileLineNumber", GetFileLineNumber());
            info.AddValue("SerializableStackFrame::FileName", GetFileName());
            info.AddValue("SerializableStackFrame::Method", Method);
            info.AddValue("SerializableStackFrame::ILOffset", ILOffset);
            info.AddValue("SerializableStackFrame::NativeOffset", NativeOffset);
        }

        public static SerializableStackFrame Serialize(System.Diagnostics.StackFrame frame)
        {
            // A frame that is already a SerializableStackFrame is returned as is, so no second
            // copy is made.
            var result = frame as SerializableStackFrame;
            if (result != null) return result;
            result = new SerializableStackFrame(frame);
            return result;
        }

        private static string GetFileNameWithoutPath(string fileName)
        {
            // Null or empty names pass through unchanged, since the FileInfo constructor throws on
            // them.
            return string.IsNullOrEmpty(fileName) ? fileName : new System.IO.FileInfo(fileName).Name;
        }

        public override MethodBase GetMethod()
        {
            // Each call builds a new stub from the stored method info. It never returns the
            // frame's original MethodBase.
            return new StubMethodBase(Method);
        }

        public override int GetILOffset()
        {
            return ILOffset;
        }

        public override int GetNativeOffset()
        {
            return NativeOffset;
        }
    }

    /// <summary>
    /// Exception wrapping a COM error.
    /// </summary>
    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "The exception is irrelevant without wrapped COM error.")]
    public class MFilesComException : MFilesException, ISerializable
    {
        /// <summary>
        /// Object thrown by the COM API.
        /// </summary>
        public object ErrorObject { get; }

        /// <summary>
        /// Constructor for an exception containing a COM error.
        /// This class will enforce to unwrap the COM object and throw it to the server where it will
        /// be handled consistently.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="errorObject">
        /// Unwrapped COM exception. Note that the provided object
        /// should NOT be a <see cref="MFilesAPI.ComAPIExceptionObject"/> but rather the
        /// result of its <see cref="MFilesAPI.ComAPIExceptionObject.UnWrap"/> method.
        /// </param>
        /// <param name="hrCode">HRESULT.</param>
        public MFilesComException(string message, object errorObject, int hrCode) : base(message)
        {
            ErrorObject = errorObject;
            // The COM code goes into the standard Exception.HResult property, so handlers can read
            // it without knowing this type.
            HResult = hrCode;
        }

        protected MFilesComException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads back the object that GetObjectData wrote under "errorObject"; the base
            // constructor restores the rest of the state.
            ErrorObject = info.GetValue("errorObject", typeof(object));
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The error object must itself be serializable by the formatter in use, or serializing
            // this exception fails.
            info.AddValue("errorObject", ErrorObject);
            base.GetObjectData(info, context);
        }
    }

}
