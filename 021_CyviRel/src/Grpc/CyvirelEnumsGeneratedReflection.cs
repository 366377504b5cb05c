/*
 * Exposes a protobuf FileDescriptor through a static read-only property that returns a private
 * static field.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CyviRel.Grpc {

  /// <summary>Holder for reflection information generated from cyvirel_enums.proto</summary>
  public static partial class CyvirelEnumsGeneratedReflection {

    #region Descriptor
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Shared by every caller; with no setter, only code within this partial class can assign it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    #endregion
  }
}
