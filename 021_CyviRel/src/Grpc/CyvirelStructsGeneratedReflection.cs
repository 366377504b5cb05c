/*
 * Exposes the protobuf file descriptor for cyvirel-structs.proto through a read-only static
 * property; the disabled warnings cover missing XML docs, obsolete members and unneeded
 * CLSCompliant attributes.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CyviRel.Grpc {

  /// <summary>Holder for reflection information generated from cyvirel-structs.proto</summary>
  public static partial class CyvirelStructsGeneratedReflection {
            #region Descriptor

    /// <summary>File descriptor for cyvirel-structs.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Backs the Descriptor getter, which returns this field as is; being static, one value is
    /// shared across the whole process.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    #endregion

  }
}

#endregion Designer generated code
