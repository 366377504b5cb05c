#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace CyviRel.ServerBackends.ClassifierClient {

  #region Messages
  /// <summary>
  /// The nq specifier makes the debugger show the ToString JSON text without surrounding quotes.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ClassReply : pb::IMessage<ClassReply>, pb::IBufferMessage {
    /// <summary>
    /// Each parse through Parser starts from a fresh empty ClassReply built by this factory, then
    /// merges the input into it.
    /// </summary>
    private static readonly pb::MessageParser<ClassReply> _parser = new pb::MessageParser<ClassReply>(() => new ClassReply());
    /// <summary>
    /// Stays null until a tag with no matching case arrives; write, size, hash and equality code
    /// all check for null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ClassReply> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks this message's descriptor by its position in ClassifierReflection's message list, so
      // the index has to match that list's order.
      get { return global::CyviRel.ServerBackends.ClassifierClient.ClassifierReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Starts as the empty string rather than null, and the setter rejects null, so the
    /// Label.Length checks below never hit a null.
    /// </summary>
    private string label_ = "";

    /// <summary>
    /// Each map entry is encoded as a small embedded message. The key uses tag 10 (field 1,
    /// length-delimited) and the value uses tag 16 (field 2, varint, default 0). The whole entry
    /// uses tag 82, which is (10 &lt;&lt; 3) | 2, so it travels as field 10 in length-delimited
    /// form.
    /// </summary>
    private static readonly pbc::MapField<string, int>.Codec _map_documentCountsByLanguage_codec
        = new pbc::MapField<string, int>.Codec(pb::FieldCodec.ForString(10), pb::FieldCodec.ForInt32(16, 0), 82);
    /// <summary>
    /// The field is readonly and the property has no setter, so the map object itself is never
    /// replaced. Callers change only its contents.
    /// </summary>
    private readonly pbc::MapField<string, int> documentCountsByLanguage_ = new pbc::MapField<string, int>();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ClassReply() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ClassReply(ClassReply other) : this() {
      // Strings are immutable, so sharing the reference is enough. Scalars copy by value, and the
      // map and unknown fields are cloned so later edits to the copy leave the source untouched.
      label_ = other.label_;
      fMeasure_ = other.fMeasure_;
      precision_ = other.precision_;
      recall_ = other.recall_;
      truePositives_ = other.truePositives_;
      falsePositives_ = other.falsePositives_;
      trueNegatives_ = other.trueNegatives_;
      falseNegatives_ = other.falseNegatives_;
      isJunk_ = other.isJunk_;
      documentCountsByLanguage_ = other.documentCountsByLanguage_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ClassReply Clone() {
      // Delegates to the copy constructor, so the clone owns its own map and unknown-field set.
      return new ClassReply(this);
    }

    /// <summary>Field number for the "label" field.</summary>
    public const int LabelFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Label {
      get { return label_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, so "absent" is always expressed as
        // the empty string.
        label_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "fMeasure" field.</summary>
    public const int FMeasureFieldNumber = 2;
    private double fMeasure_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double FMeasure {
      get { return fMeasure_; }
      set {
        fMeasure_ = value;
      }
    }

    /// <summary>Field number for the "precision" field.</summary>
    public const int PrecisionFieldNumber = 3;
    private double precision_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Precision {
      get { return precision_; }
      set {
        precision_ = value;
      }
    }

    /// <summary>Field number for the "recall" field.</summary>
    public const int RecallFieldNumber = 4;
    private double recall_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Recall {
      get { return recall_; }
      set {
        recall_ = value;
      }
    }

    /// <summary>Field number for the "truePositives" field.</summary>
    public const int TruePositivesFieldNumber = 5;
    private int truePositives_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TruePositives {
      get { return truePositives_; }
      set {
        truePositives_ = value;
      }
    }

    /// <summary>Field number for the "falsePositives" field.</summary>
    public const int FalsePositivesFieldNumber = 6;
    private int falsePositives_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int FalsePositives {
      get { return falsePositives_; }
      set {
        falsePositives_ = value;
      }
    }

    /// <summary>Field number for the "trueNegatives" field.</summary>
    public const int TrueNegativesFieldNumber = 7;
    private int trueNegatives_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TrueNegatives {
      get { return trueNegatives_; }
      set {
        trueNegatives_ = value;
      }
    }

    /// <summary>Field number for the "falseNegatives" field.</summary>
    public const int FalseNegativesFieldNumber = 8;
    private int falseNegatives_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int FalseNegatives {
      get { return falseNegatives_; }
      set {
        falseNegatives_ = value;
      }
    }

    /// <summary>Field number for the "isJunk" field.</summary>
    public const int IsJunkFieldNumber = 9;
    private bool isJunk_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IsJunk {
      get { return isJunk_; }
      set {
        isJunk_ = value;
      }
    }

    /// <summary>Field number for the "documentCountsByLanguage" field.</summary>
    public const int DocumentCountsByLanguageFieldNumber = 10;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, int> DocumentCountsByLanguage {
      // Get-only: the only way to fill the map is through its own methods (Add, indexer) or
      // through MergeFrom and parsing.
      get { return documentCountsByLanguage_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any other type, and the typed Equals then returns false.
      return Equals(other as ClassReply);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ClassReply other) {
      // A null argument is unequal; the same instance short-circuits to true before any field is
      // compared.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Label != other.Label) return false;
      // The doubles are compared by bit pattern. Two NaNs with the same bits count as equal here,
      // while 0.0 and -0.0 count as different, unlike ==.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(FMeasure, other.FMeasure)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Precision, other.Precision)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Recall, other.Recall)) return false;
      if (TruePositives != other.TruePositives) return false;
      if (FalsePositives != other.FalsePositives) return false;
      if (TrueNegatives != other.TrueNegatives) return false;
      if (FalseNegatives != other.FalseNegatives) return false;
      if (IsJunk != other.IsJunk) return false;
      // The map comparison checks the key/value pairs, not the order in which they were added.
      if (!DocumentCountsByLanguage.Equals(other.DocumentCountsByLanguage)) return false;
      // The static object.Equals treats two null sets as equal and a null set against a non-null
      // one as unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Fields at their default are skipped. Since -0.0 != 0D is false, a negative-zero double
      // adds nothing to the hash, just as 0.0 adds nothing.
      int hash = 1;
      if (Label.Length != 0) hash ^= Label.GetHashCode();
      if (FMeasure != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(FMeasure);
      if (Precision != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Precision);
      if (Recall != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Recall);
      if (TruePositives != 0) hash ^= TruePositives.GetHashCode();
      if (FalsePositives != 0) hash ^= FalsePositives.GetHashCode();
      if (TrueNegatives != 0) hash ^= TrueNegatives.GetHashCode();
      if (FalseNegatives != 0) hash ^= FalseNegatives.GetHashCode();
      if (IsJunk != false) hash ^= IsJunk.GetHashCode();
      // The map is always mixed in, even when empty.
      hash ^= DocumentCountsByLanguage.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes back into InternalWriteTo through the IBufferMessage interface.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is (field number << 3) | wire type. Here 10 = (1 << 3) | 2 means field 1,
      // length-delimited, followed by the length and the UTF-8 bytes.
      if (Label.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Label);
      }
      // -0.0 compares equal to 0D, so a negative zero is not written and reads back as +0.0.
      if (FMeasure != 0D) {
        // 17 = (2 << 3) | 1 marks field 2 as a 64-bit fixed value; 25 and 33 do the same for
        // fields 3 and 4.
        output.WriteRawTag(17);
        output.WriteDouble(FMeasure);
      }
      if (Precision != 0D) {
        output.WriteRawTag(25);
        output.WriteDouble(Precision);
      }
      if (Recall != 0D) {
        output.WriteRawTag(33);
        output.WriteDouble(Recall);
      }
      if (TruePositives != 0) {
        // 40 = (5 << 3) | 0 is a varint. A negative count is sign-extended and takes 10 bytes,
        // while 5 takes one byte.
        output.WriteRawTag(40);
        output.WriteInt32(TruePositives);
      }
      if (FalsePositives != 0) {
        output.WriteRawTag(48);
        output.WriteInt32(FalsePositives);
      }
      if (TrueNegatives != 0) {
        output.WriteRawTag(56);
        output.WriteInt32(TrueNegatives);
      }
      if (FalseNegatives != 0) {
        output.WriteRawTag(64);
        output.WriteInt32(FalseNegatives);
      }
      if (IsJunk != false) {
        // 72 = (9 << 3) | 0: a varint holding 1, since false is never written.
        output.WriteRawTag(72);
        output.WriteBool(IsJunk);
      }
      // Writes one tag-82 entry per pair; an empty map contributes no bytes.
      documentCountsByLanguage_.WriteTo(ref output, _map_documentCountsByLanguage_codec);
      if (_unknownFields != null) {
        // Unknown fields go last, so their bytes survive but may come after fields they preceded
        // in the input.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // This has to add up exactly what InternalWriteTo emits. Every known field number is 15 or
      // less, so each tag costs the single byte counted as the leading 1.
      int size = 0;
      if (Label.Length != 0) {
        // ComputeStringSize covers the length prefix plus the UTF-8 bytes; for "spam" that is 1 +
        // 4, plus the tag gives 6.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Label);
      }
      if (FMeasure != 0D) {
        // One tag byte plus the fixed 8 bytes of the double.
        size += 1 + 8;
      }
      if (Precision != 0D) {
        size += 1 + 8;
      }
      if (Recall != 0D) {
        size += 1 + 8;
      }
      if (TruePositives != 0) {
        // Varint length depends on the value, for example 1 byte for 100, 2 for 300 and 10 for any
        // negative number.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TruePositives);
      }
      if (FalsePositives != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(FalsePositives);
      }
      if (TrueNegatives != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TrueNegatives);
      }
      if (FalseNegatives != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(FalseNegatives);
      }
      if (IsJunk != false) {
        // One tag byte plus one varint byte for true.
        size += 1 + 1;
      }
      size += documentCountsByLanguage_.CalculateSize(_map_documentCountsByLanguage_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ClassReply other) {
      // Merging null is a no-op.
      if (other == null) {
        return;
      }
      // Only non-default values overwrite. If this message has TruePositives 5 and other has 0,
      // the result keeps 5, so a merge cannot reset a field to its default.
      if (other.Label.Length != 0) {
        Label = other.Label;
      }
      if (other.FMeasure != 0D) {
        FMeasure = other.FMeasure;
      }
      if (other.Precision != 0D) {
        Precision = other.Precision;
      }
      if (other.Recall != 0D) {
        Recall = other.Recall;
      }
      if (other.TruePositives != 0) {
        TruePositives = other.TruePositives;
      }
      if (other.FalsePositives != 0) {
        FalsePositives = other.FalsePositives;
      }
      if (other.TrueNegatives != 0) {
        TrueNegatives = other.TrueNegatives;
      }
      if (other.FalseNegatives != 0) {
        FalseNegatives = other.FalseNegatives;
      }
      if (other.IsJunk != false) {
        IsJunk = other.IsJunk;
      }
      // Pairs from other are added here, and a key present in both takes other's value.
      documentCountsByLanguage_.MergeFrom(other.documentCountsByLanguage_);
      // Combines both unknown sets rather than replacing this one.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsing merges into the current values instead of clearing them first, so reuse an
      // instance only if that is wanted.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 closes a group. Returning without consuming further lets an enclosing group
      // reader see the end it expects.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag without a case, including a known field number sent with a different wire
            // type, is stored rather than dropped, so it is written out again later.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the same field appears more than once, each read overwrites the last, so the
            // final occurrence wins.
            Label = input.ReadString();
            break;
          }
          case 17: {
            FMeasure = input.ReadDouble();
            break;
          }
          case 25: {
            Precision = input.ReadDouble();
            break;
          }
          case 33: {
            Recall = input.ReadDouble();
            break;
          }
          case 40: {
            TruePositives = input.ReadInt32();
            break;
          }
          case 48: {
            FalsePositives = input.ReadInt32();
            break;
          }
          case 56: {
            TrueNegatives = input.ReadInt32();
            break;
          }
          case 64: {
            FalseNegatives = input.ReadInt32();
            break;
          }
          case 72: {
            IsJunk = input.ReadBool();
            break;
          }
          case 82: {
            // Each tag-82 occurrence carries one key/value entry, and entries add up across
            // occurrences.
            documentCountsByLanguage_.AddEntriesFrom(ref input, _map_documentCountsByLanguage_codec);
            break;
          }
        }
      }
    }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class DeleteRequest : pb::IMessage<DeleteRequest>, pb::IBufferMessage {
    /// <summary>
    /// Each parse through Parser starts from a fresh empty DeleteRequest.
    /// </summary>
    private static readonly pb::MessageParser<DeleteRequest> _parser = new pb::MessageParser<DeleteRequest>(() => new DeleteRequest());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DeleteRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Selects this message's descriptor by its position in ClassifierReflection's list, the
      // entry right after ClassReply's.
      get { return global::CyviRel.ServerBackends.ClassifierClient.ClassifierReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Empty rather than null, so PropertyId.Length is always safe to read.
    /// </summary>
    private string propertyId_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeleteRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeleteRequest(DeleteRequest other) : this() {
      // The string reference is shared, which is harmless because strings are immutable. Unknown
      // fields are cloned so the copy can be changed independently.
      propertyId_ = other.propertyId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeleteRequest Clone() {
      return new DeleteRequest(this);
    }

    /// <summary>Field number for the "PropertyID" field.</summary>
    public const int PropertyIdFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string PropertyId {
      get { return propertyId_; }
      set {
        // Null is rejected with ArgumentNullException, so the empty string is the only "unset"
        // value.
        propertyId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as DeleteRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DeleteRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String inequality here is ordinal, so identifiers that differ only in case or culture
      // rules count as different.
      if (PropertyId != other.PropertyId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // An empty id adds nothing, so such a message hashes as 1 unless unknown fields are present.
      if (PropertyId.Length != 0) hash ^= PropertyId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 in length-delimited form. An empty id writes nothing at all and reads
      // back as empty.
      if (PropertyId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(PropertyId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (PropertyId.Length != 0) {
        // For "abc" this gives 1 tag byte, 1 length byte and 3 data bytes, 5 in total; it has to
        // match InternalWriteTo.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PropertyId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DeleteRequest other) {
      if (other == null) {
        return;
      }
      // An empty id in other leaves the current id unchanged.
      if (other.PropertyId.Length != 0) {
        PropertyId = other.PropertyId;
      }
      // The unknown fields of both messages are combined.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads through InternalMergeFrom, merging into the current value rather than resetting it.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group tag stops this reader and is left for an enclosing group parser.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are kept so they can be written out again unchanged.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated field-1 occurrence replaces the earlier value, so the last one wins.
            PropertyId = input.ReadString();
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
