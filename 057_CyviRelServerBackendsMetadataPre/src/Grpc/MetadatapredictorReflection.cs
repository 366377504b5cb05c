#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CyviRel.ServerBackends.MetadataPredictor.Grpc {

  /// <summary>Holder for reflection information generated from MetadataPredictor/MetadataPredictorClient/protos/metadatapredictor.proto</summary>
  public static class MetadatapredictorReflection {

    #region Descriptor
    /// <summary>
    /// Reading this property first runs the static constructor, if it has not yet run, so no caller
    /// can see the field before it is built. If that construction throws, for example on malformed
    /// base64 or a mismatched dependency, every later access to this type raises
    /// TypeInitializationException rather than returning null.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // No lock is needed. The runtime runs the static constructor at most once and blocks other
      // threads that touch this type until it finishes, so every reader gets the same fully built
      // instance.
      get { return descriptor; }
    }
    /// <summary>
    /// Backing store for Descriptor. It is not readonly, but in this file only the static
    /// constructor assigns it, and it does so exactly once. A second assignment anywhere else could
    /// hand different readers different descriptor instances.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The class declares an explicit static constructor, so the runtime does not mark it
    /// beforefieldinit. Initialization therefore happens at the first access to a static member,
    /// not at an earlier moment the runtime chooses. The two steps depend on each other: the bytes
    /// must be decoded before FromGeneratedCode can build the descriptor from them.
    /// </summary>
    static MetadatapredictorReflection() {
      // The serialized descriptor is stored as many short base64 literals joined by string.Concat.
      // The split only affects source layout, because the concatenation produces one continuous
      // base64 string. Any change to a chunk changes the decoded bytes, and those bytes must keep
      // agreeing with the CLR type table passed below. Convert.FromBase64String throws
      // FormatException on invalid characters or bad padding, and callers then see that as
      // TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CkhNZXRhZGF0YVByZWRpY3Rvci9NZXRhZGF0YVByZWRpY3RvckNsaWVudC9w",
            "cm90b3MvbWV0YWRhdGFwcmVkaWN0b3IucHJvdG8SEW1ldGFkYXRhcHJlZGlj",
            "dG9yGh9nb29nbGUvcHJvdG9idWYvdGltZXN0YW1wLnByb3RvGhtnb29nbGUv",
            "cHJvdG9idWYvZW1wdHkucHJvdG8aIUNvbW1vbi9Db21tb24vcHJvdG9zL2Nv",
            "bW1vbi5wcm90bxozQ29tbW9uL0NvbW1vbi9wcm90b3MvbWZpbGVzLnN0cnVj",
            "dHMuZ2VuZXJhdGVkLnByb3RvGh5nb29nbGUvcHJvdG9idWYvd3JhcHBlcnMu",
            "cHJvdG8iTwoOUHJlZGljdFJlcXVlc3QSIwoJdmF1bHRfb2JqGAEgASgLMhAu",
            "Y29tbW9uLlZhdWx0T2JqEhgKEHByb3BlcnR5X2RlZl9pZHMYAiADKAUiuAUK",
            "DFByZWRpY3RSZXBseRJMCgtzdWdnZXN0aW9ucxgBIAMoCzI3Lm1ldGFkYXRh",
            "cHJlZGljdG9yLlByZWRpY3RSZXBseS5Qcm9wZXJ0eVZhbHVlU3VnZ2VzdGlv",
            "bhJCCgdtZXRyaWNzGAIgAygLMjEubWV0YWRhdGFwcmVkaWN0b3IuUHJlZGlj",
            "dFJlcGx5LlByZWRpY3Rpb25NZXRyaWNzGmEKF1Byb3BlcnR5VmFsdWVTdWdn",
            "ZXN0aW9uEjIKDnByb3BlcnR5X3ZhbHVlGAEgASgLMhouTUZpbGVzLkdycGMu",
            "UHJvcGVydHlWYWx1ZRISCgpjb25maWRlbmNlGAIgASgBGs4BChlQcm9wZXJ0",
            "eVByZWRpY3Rpb25NZXRyaWNzEhMKC3Byb3BlcnR5X2lkGAEgASgFEhcKD2Nh",
            "bmRpZGF0ZV9jb3VudBgCIAEoAxIhChljYW5kaWRhdGVfZ2VuZXJhdGlvbl90",
            "aW1lGAMgASgDEiMKG2ZlYXR1cmVfaWRlbnRpZmljYXRpb25fdGltZRgEIAEo",
            "AxIiChpmZWF0dXJlX3ZlY3Rvcml6YXRpb25fdGltZRgFIAEoAxIXCg9wcmVk",
            "aWN0aW9uX3RpbWUYBiABKAMa4QEKEVByZWRpY3Rpb25NZXRyaWNzEg8KB2Zp",
            "bGVfaWQYASABKAUSEgoKdG90YWxfdGltZRgCIAEoAxIbChNwcmVfcHJvY2Vz",
            "c2luZ190aW1lGAMgASgDEh4KFmVudGl0eV9leHRyYWN0aW9uX3RpbWUYBCAB",
            "KAMSFQoNbWF0Y2hpbmdfdGltZRgFIAEoAxJTChBwcm9wZXJ0eV9tZXRyaWNz",
            "GAYgAygLMjkubWV0YWRhdGFwcmVkaWN0b3IuUHJlZGljdFJlcGx5LlByb3Bl",
            "cnR5UHJlZGljdGlvbk1ldHJpY3Mi8xcKEENvbmZpZ3VyZVJlcXVlc3QSWQoN",
            "Y29uZmlndXJhdGlvbhgBIAEoCzJCLm1ldGFkYXRhcHJlZGljdG9yLkNvbmZp",
            "Z3VyZVJlcXVlc3QuTWV0YWRhdGFQcmVkaWN0b3JDb25maWd1cmF0aW9uGt8B",
            "Ch9DbGFzc2lmaWVyVmFsaWRhdGlvblJlcXVpcmVtZW50EkkKBm1ldHJpYxgB",
            "IAEoDjI5Lm1ldGFkYXRhcHJlZGljdG9yLkNvbmZpZ3VyZVJlcXVlc3QuTW9k",
            "ZWxWYWxpZGF0aW9uTWV0cmljEk8KCW9wZXJhdGlvbhgCIAEoDjI8Lm1ldGFk",
            "YXRhcHJlZGljdG9yLkNvbmZpZ3VyZVJlcXVlc3QuTW9kZWxWYWxpZGF0aW9u",
            "T3BlcmF0aW9uEg0KBXZhbHVlGAMgASgBEhEKCXRvbGVyYW5jZRgEIAEoARrp",
            "BwoXQ2xhc3NpZmllckNvbmZpZ3VyYXRpb24SOwoWY3Jvc3NfdmFsaWRhdGlv",
            "bl9mb2xkcxgBIAEoCzIbLmdvb2dsZS5wcm90b2J1Zi5JbnQzMlZhbHVlEkMK",
            "H2NyZWF0ZV9sYW5ndWFnZV9zcGVjaWZpY19tb2RlbHMYAiABKAsyGi5nb29n",
            "bGUucHJvdG9idWYuQm9vbFZhbHVlEj8KGW1pbmltdW1fbWFwcGFiaWxpdHlf",
            "cmF0aW8YAyABKAsyHC5nb29nbGUucHJvdG9idWYuRG91YmxlVmFsdWUSPwoa",
            "bWluaW11bV90cmFpbmluZ19kb2N1bWVudHMYBCABKAsyGy5nb29nbGUucHJv",
            "dG9idWYuSW50MzJWYWx1ZRI/ChptaW5pbXVtX3RyYWluaW5nX2luc3RhbmNl",
            "cxgFIAEoCzIbLmdvb2dsZS5wcm90b2J1Zi5JbnQzMlZhbHVlEj8KGm1pbmlt",
            "dW1fcG9zaXRpdmVfaW5zdGFuY2VzGAYgASgLMhsuZ29vZ2xlLnByb3RvYnVm",
            "LkludDMyVmFsdWUSPwoabWF4aW11bV90cmFpbmluZ19kb2N1bWVudHMYByAB",
            "KAsyGy5nb29nbGUucHJvdG9idWYuSW50MzJWYWx1ZRI/ChptYXhpbXVtX3Ry",
            "YWluaW5nX2luc3RhbmNlcxgIIAEoCzIbLmdvb2dsZS5wcm90b2J1Zi5JbnQz",
            "MlZhbHVlEj8KGm1heGltdW1fcG9zaXRpdmVfaW5zdGFuY2VzGAkgASgLMhsu",
            "Z29vZ2xlLnByb3RvYnVmLkludDMyVmFsdWUSPwoabWF4aW11bV9uZWdhdGl2",
            "ZV9pbnN0YW5jZXMYCiABKAsyGy5nb29nbGUucHJvdG9idWYuSW50MzJWYWx1",
            "ZRJGCiFydWxlX2Jhc2VkX3Bvc2l0aXZlX25lZ2F0aXZlX3JhdGUYCyABKAsy",
            "Gy5nb29nbGUucHJvdG9idWYuSW50MzJWYWx1ZRJKCiZyZXF1aXJlX3Bvc2l0",
            "aXZlX2luc3RhbmNlX3Blcl9kb2N1bWVudBgMIAEoCzIaLmdvb2dsZS5wcm90",
            "b2J1Zi5Cb29sVmFsdWUSSgomcmVxdWlyZV9uZWdhdGl2ZV9pbnN0YW5jZV9w",
            "ZXJfZG9jdW1lbnQYDSABKAsyGi5nb29nbGUucHJvdG9idWYuQm9vbFZhbHVl",
            "EmQKF3ZhbGlkYXRpb25fcmVxdWlyZW1lbnRzGA4gAygLMkMubWV0YWRhdGFw",
            "cmVkaWN0b3IuQ29uZmlndXJlUmVxdWVzdC5DbGFzc2lmaWVyVmFsaWRhdGlv",
            "blJlcXVpcmVtZW50GtcCCh1UcmFpbmluZ1Byb3BlcnR5Q29uZmlndXJhdGlv",
            "bhIKCgJpZBgBIAEoBRIyCg12YWx1ZV9saXN0X2lkGAIgASgLMhsuZ29vZ2xl",
            "LnByb3RvYnVmLkludDMyVmFsdWUSKwoJZGF0YV90eXBlGAMgASgOMhguY29t",
            "bW9uLlByb3BlcnR5RGF0YVR5cGUSMgoNY29udGVudF90eXBlcxgEIAMoDjIb",
            "LmNvbW1vbi5Qcm9wZXJ0eUNvbnRlbnRUeXBlEhoKEmNhbmRpZGF0ZV9wYXR0",
            "ZXJucxgFIAMoCRIaChJjbGFzc19yZXN0cmljdGlvbnMYBiADKAUSXQoYY2xh",
            "c3NpZmllcl9jb25maWd1cmF0aW9uGAcgASgLMjsubWV0YWRhdGFwcmVkaWN0",
            "b3IuQ29uZmlndXJlUmVxdWVzdC5DbGFzc2lmaWVyQ29uZmlndXJhdGlvbhrI",
            "BgoeTWV0YWRhdGFQcmVkaWN0b3JDb25maWd1cmF0aW9uEg8KB2VuYWJsZWQY",
            "ASABKAgSVQoKcHJvcGVydGllcxgCIAMoCzJBLm1ldGFkYXRhcHJlZGljdG9y",
            "LkNvbmZpZ3VyZVJlcXVlc3QuVHJhaW5pbmdQcm9wZXJ0eUNvbmZpZ3VyYXRp",
            "b24SQwoecXVpY2tfcmV0cmFpbl9pbnRlcnZhbF9taW51dGVzGAMgASgLMhsu",
            "Z29vZ2xlLnByb3RvYnVmLkludDMyVmFsdWUSRAofbm9ybWFsX3JldHJhaW5f",
            "aW50ZXJ2YWxfbWludXRlcxgEIAEoCzIbLmdvb2dsZS5wcm90b2J1Zi5JbnQz",
            "MlZhbHVlEkMKHmZvcmNlX3JldHJhaW5faW50ZXJ2YWxfbWludXRlcxgFIAEo",
            "CzIbLmdvb2dsZS5wcm90b2J1Zi5JbnQzMlZhbHVlEjYKEGdyb3d0aF90aHJl",
            "c2hvbGQYBiABKAsyHC5nb29nbGUucHJvdG9idWYuRG91YmxlVmFsdWUSOgoU",
            "Y29uZmlkZW5jZV90aHJlc2hvbGQYByABKAsyHC5nb29nbGUucHJvdG9idWYu",
            "RG91YmxlVmFsdWUSVQoTZGVmYXVsdF9kYXRlX2Zvcm1hdBgIIAEoDjI4Lm1l",
            "dGFkYXRhcHJlZGljdG9yLkNvbmZpZ3VyZVJlcXVlc3QuRGVmYXVsdERheU1v",
            "bnRoT3JkZXISSgoIc3RyYXRlZ3kYCSABKA4yOC5tZXRhZGF0YXByZWRpY3Rv",
            "ci5Db25maWd1cmVSZXF1ZXN0Lk9wdGltaXphdGlvblN0cmF0ZWd5EmUKIGRl",
            "ZmF1bHRfY2xhc3NpZmllcl9jb25maWd1cmF0aW9uGAogASgLMjsubWV0YWRh",
            "dGFwcmVkaWN0b3IuQ29uZmlndXJlUmVxdWVzdC5DbGFzc2lmaWVyQ29uZmln",
            "dXJhdGlvbhI2ChFjbGFzc19wcm9wZXJ0eV9pZBgLIAEoCzIbLmdvb2dsZS5w",
            "cm90b2J1Zi5JbnQzMlZhbHVlEjgKE2NsYXNzX3ZhbHVlX2xpc3RfaWQYDCAB",
            "KAsyGy5nb29nbGUucHJvdG9idWYuSW50MzJWYWx1ZSKBAgoVTW9kZWxWYWxp",
            "ZGF0aW9uTWV0cmljEhgKFEFSRUFfVU5ERVJfUk9DX0NVUlZFEAASDAoIQUND",
            "VVJBQ1kQARIWChJQT1NJVElWRV9QUkVDSVNJT04QAhITCg9QT1NJVElWRV9S",
            "RUNBTEwQAxIWChJORUdBVElWRV9QUkVDSVNJT04QBBITCg9ORUdBVElWRV9S",
            "RUNBTEwQBRIMCghGMV9TQ09SRRAGEiUKIUFSRUFfVU5ERVJfUFJFQ0lTSU9O",
            "X1JFQ0FMTF9DVVJWRRAHEgwKCExPR19MT1NTEAgSFgoSTE9HX0xPU1NfUkVE",
            "VUNUSU9OEAkSCwoHRU5UUk9QWRAKInkKGE1vZGVsVmFsaWRhdGlvbk9wZXJh",
            "dGlvbhIJCgVFUVVBTBAAEg0KCUxFU1NfVEhBThABEhYKEkxFU1NfVEhBTl9P",
            "Ul9FUVVBTBACEhAKDEdSRUFURVJfVEhBThADEhkKFUdSRUFURVJfVEhBTl9P",
            "Ul9FUVVBTBAEIlEKFERlZmF1bHREYXlNb250aE9yZGVyEg0KCVVOREVGSU5F",
            "RBAAEhQKEERBWV9CRUZPUkVfTU9OVEgQARIUChBNT05USF9CRUZPUkVfREFZ",
            "EAIiPwoUT3B0aW1pemF0aW9uU3RyYXRlZ3kSDAoIQkFMQU5DRUQQABINCglQ",
            "UkVDSVNJT04QARIKCgZSRUNBTEwQAiLLAQoPTW9kZWxJZGVudGlmaWVyEgoK",
            "AmlkGAEgASgJEhMKC2xhbmd1YWdlX2lkGAIgASgJEjAKC3Byb3BlcnR5X2lk",
            "GAMgASgLMhsuZ29vZ2xlLnByb3RvYnVmLkludDMyVmFsdWUSLQoIY2xhc3Nf",
            "aWQYBCABKAsyGy5nb29nbGUucHJvdG9idWYuSW50MzJWYWx1ZRI2ChFjbGFz",
            "c19wcm9wZXJ0eV9pZBgFIAEoCzIbLmdvb2dsZS5wcm90b2J1Zi5JbnQzMlZh",
            "bHVlImYKEEdldFN0YXR1c1JlcXVlc3QSNAoIbW9kZWxfaWQYASABKAsyIi5t",
            "ZXRhZGF0YXByZWRpY3Rvci5Nb2RlbElkZW50aWZpZXISHAoUaW5jbHVkZV9h",
            "bGxfc3RhdHVzZXMYAiABKAgiswEKCkNsYXNzUmVwbHkSDQoFbGFiZWwYASAB",
            "KAkSEQoJZl9tZWFzdXJlGAIgASgBEhEKCXByZWNpc2lvbhgDIAEoARIOCgZy",
            "ZWNhbGwYBCABKAESFgoOdHJ1ZV9wb3NpdGl2ZXMYBSABKAUSFwoPZmFsc2Vf",
            "cG9zaXRpdmVzGAYgASgFEhYKDnRydWVfbmVnYXRpdmVzGAcgASgFEhcKD2Zh",
            "bHNlX25lZ2F0aXZlcxgIIAEoBSLSEgoOR2V0U3RhdHVzUmVwbHkSRAoNTW9k",
            "ZWxTdGF0dXNlcxgBIAMoCzItLm1ldGFkYXRhcHJlZGljdG9yLkdldFN0YXR1",
            "c1JlcGx5Lk1vZGVsU3RhdHVzEkwKD1BhdHRlcm5TdGF0dXNlcxgCIAMoCzIz",
            "Lm1ldGFkYXRhcHJlZGljdG9yLkdldFN0YXR1c1JlcGx5LlBhdHRlcm5WYWxp",
            "ZGF0aW9uEiYKHnByb3BlcnRpZXNfcXVldWVkX2Zvcl9pbmRleGluZxgDIAMo",
            "BRJrCiFjbGFzc2lmaWVyX21vZGVsX3JldHJpZXZhbF9zdGF0dXMYBCABKA4y",
            "QC5tZXRhZGF0YXByZWRpY3Rvci5HZXRTdGF0dXNSZXBseS5DbGFzc2lmaWVy",
            "TW9kZWxSZXRyaWV2YWxTdGF0dXMSWAoXY2xhc3NpZmllcl9tb2RlbF9zdGF0",
            "dXMYBSABKAsyNy5tZXRhZGF0YXByZWRpY3Rvci5HZXRTdGF0dXNSZXBseS5D",
            "bGFzc2lmaWVyTW9kZWxTdGF0dXMa5AUKC01vZGVsU3RhdHVzEhMKC3Byb3Bl",
            "cnR5X2lkGAEgASgFEhAKCGNsYXNzX2lkGAIgASgFEhMKC2xhbmd1YWdlX2lk",
            "GAMgASgJEjwKBnN0YXR1cxgEIAEoDjIsLm1ldGFkYXRhcHJlZGljdG9yLkdl",
            "dFN0YXR1c1JlcGx5LlN0YXR1c1R5cGUSGQoRcG9zaXRpb25faW5fcXVldWUY",
            "BSABKAMSMQoNbGFzdF9tb2RpZmllZBgGIAEoCzIaLmdvb2dsZS5wcm90b2J1",
            "Zi5UaW1lc3RhbXASMAoMbGFzdF90cmFpbmVkGAcgASgLMhouZ29vZ2xlLnBy",
            "b3RvYnVmLlRpbWVzdGFtcBIcChR0cmFpbmluZ190aW1lX21pbGxpcxgIIAEo",
            "AxIWCg5kb2N1bWVudF9jb3VudBgJIAEoBRIfChdwb3NpdGl2ZV9pbnN0YW5j",
            "ZV9jb3VudBgKIAEoBRIfChduZWdhdGl2ZV9pbnN0YW5jZV9jb3VudBgLIAEo",
            "BRITCgttYXBwYWJpbGl0eRgMIAEoARIdChVzaW5nbGVfaW5zdGFuY2VfcmF0",
            "aW8YDSABKAESHAoUYXJlYV91bmRlcl9yb2NfY3VydmUYDiABKAESEAoIYWNj",
            "dXJhY3kYDyABKAESGgoScG9zaXRpdmVfcHJlY2lzaW9uGBAgASgBEhcKD3Bv",
            "c2l0aXZlX3JlY2FsbBgRIAEoARIaChJuZWdhdGl2ZV9wcmVjaXNpb24YEiAB",
            "KAESFwoPbmVnYXRpdmVfcmVjYWxsGBMgASgBEhAKCGYxX3Njb3JlGBQgASgB",
            "EikKIWFyZWFfdW5kZXJfcHJlY2lzaW9uX3JlY2FsbF9jdXJ2ZRgVIAEoARIQ",
            "Cghsb2dfbG9zcxgWIAEoARIaChJsb2dfbG9zc19yZWR1Y3Rpb24YFyABKAES",
            "DwoHZW50cm9weRgYIAEoARIZChFjbGFzc19wcm9wZXJ0eV9pZBgZIAEoBRrw",
            "AwoRUGF0dGVyblZhbGlkYXRpb24SDwoHcGF0dGVybhgBIAEoCRITCgtsYW5n",
            "dWFnZV9pZBgCIAEoCRIQCghjbGFzc19pZBgDIAEoBRIyCg5sYXN0X3ZhbGlk",
            "YXRlZBgEIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASFwoPZmls",
            "ZXNfdmFsaWRhdGVkGAUgASgFEiAKGGZpbGVzX2NvbnRhaW5pbmdfbWF0Y2hl",
            "cxgGIAEoBRIqCiJmaWxlc19jb250YWluaW5nX2V4Y2Vzc2l2ZV9tYXRjaGVz",
            "GAcgASgFEg8KB21hdGNoZXMYCCABKAUSGAoQbWluX21hdGNoX2xlbmd0aBgJ",
            "IAEoBRIYChBtYXhfbWF0Y2hfbGVuZ3RoGAogASgFEhkKEW1lYW5fbWF0Y2hf",
            "bGVuZ3RoGAsgASgBEhsKE21lZGlhbl9tYXRjaF9sZW5ndGgYDCABKAESHQoV",
            "Y29udGVudF9jb3ZlcmFnZV9yYXRlGA0gASgBElEKEXZhbGlkYXRpb25fc3Rh",
            "dHVzGA4gASgOMjYubWV0YWRhdGFwcmVkaWN0b3IuR2V0U3RhdHVzUmVwbHku",
            "VmFsaWRhdGlvblN0YXR1c1R5cGUSGQoRY2xhc3NfcHJvcGVydHlfaWQYDyAB",
            "KAUaqwIKFUNsYXNzaWZpZXJNb2RlbFN0YXR1cxIUCgx3YXNfZGVwbG95ZWQY",
            "ASABKAgSEQoJZl9tZWFzdXJlGAIgASgBEhEKCXByZWNpc2lvbhgDIAEoARIO",
            "CgZyZWNhbGwYBCABKAESFgoOdHJ1ZV9wb3NpdGl2ZXMYBSABKAUSFwoPZmFs",
            "c2VfcG9zaXRpdmVzGAYgASgFEhYKDnRydWVfbmVnYXRpdmVzGAcgASgFEhcK",
            "D2ZhbHNlX25lZ2F0aXZlcxgIIAEoBRI0ChB0cmFpbmluZ19zdGFydGVkGAkg",
            "ASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcBIuCgdjbGFzc2VzGAog",
            "AygLMh0ubWV0YWRhdGFwcmVkaWN0b3IuQ2xhc3NSZXBseSJtCgpTdGF0dXNU",
            "eXBlEgsKB1NVQ0NFU1MQABIJCgVFUlJPUhABEgwKCFRSQUlOSU5HEAISFgoS",
            "Tk9UX0VOT1VHSF9TQU1QTEVTEAMSCwoHSU5WQUxJRBAEEggKBFJVTEUQBRIK",
            "CgZRVUVVRUQQBiKtAQoUVmFsaWRhdGlvblN0YXR1c1R5cGUSEQoNTk9UX1ZB",
            "TElEQVRFRBAAEgkKBVZBTElEEGQSIwoeTk9UX0VOT1VHSF9EQVRBX0ZPUl9W",
            "QUxJREFUSU9OEJADEhEKDFRPT19TUEVDSUZJQxCRAxIQCgtUT09fR0VORVJJ",
            "QxCSAxITCg5JTlZBTElEX1NZTlRBWBD0AxIYChNNSVNTSU5HX1ZBTFVFX0dS",
            "T1VQEPUDIpUBCh5DbGFzc2lmaWVyTW9kZWxSZXRyaWV2YWxTdGF0dXMSFgoS",
            "Q0xBU1NJRklFUl9TVUNDRVNTEAASFAoQQ0xBU1NJRklFUl9FUlJPUhABEiIK",
            "HkNMQVNTSUZJRVJfQ0FOX05PVF9CRV9SRVNPTFZFRBACEiEKHUNMQVNTSUZJ",
            "RVJfTk9fTU9ERUxfQVZBSUxBQkxFEAMiRAoMVHJhaW5SZXF1ZXN0EjQKCG1v",
            "ZGVsX2lkGAEgASgLMiIubWV0YWRhdGFwcmVkaWN0b3IuTW9kZWxJZGVudGlm",
            "aWVyIkUKDURlbGV0ZVJlcXVlc3QSNAoIbW9kZWxfaWQYASABKAsyIi5tZXRh",
            "ZGF0YXByZWRpY3Rvci5Nb2RlbElkZW50aWZpZXIyQwoOQXV0aGVudGljYXRp",
            "b24SMQoFTG9naW4SFC5jb21tb24uTG9naW5SZXF1ZXN0GhIuY29tbW9uLkxv",
            "Z2luUmVwbHkyjgMKGE1ldGFkYXRhUHJlZGljdG9yU2VydmljZRJNCgdQcmVk",
            "aWN0EiEubWV0YWRhdGFwcmVkaWN0b3IuUHJlZGljdFJlcXVlc3QaHy5tZXRh",
            "ZGF0YXByZWRpY3Rvci5QcmVkaWN0UmVwbHkSSAoJQ29uZmlndXJlEiMubWV0",
            "YWRhdGFwcmVkaWN0b3IuQ29uZmlndXJlUmVxdWVzdBoWLmdvb2dsZS5wcm90",
            "b2J1Zi5FbXB0eRJTCglHZXRTdGF0dXMSIy5tZXRhZGF0YXByZWRpY3Rvci5H",
            "ZXRTdGF0dXNSZXF1ZXN0GiEubWV0YWRhdGFwcmVkaWN0b3IuR2V0U3RhdHVz",
            "UmVwbHkSQAoFVHJhaW4SHy5tZXRhZGF0YXByZWRpY3Rvci5UcmFpblJlcXVl",
            "c3QaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSQgoGRGVsZXRlEiAubWV0YWRh",
            "dGFwcmVkaWN0b3IuRGVsZXRlUmVxdWVzdBoWLmdvb2dsZS5wcm90b2J1Zi5F",
            "bXB0eUIvqgIsTUZpbGVzLlNlcnZlckJhY2tlbmRzLk1ldGFkYXRhUHJlZGlj",
            "dG9yLkdycGNiBnByb3RvMw=="));
      // FromGeneratedCode links the bytes with five dependency descriptors, and reading each
      // dependency's Descriptor runs its static constructor first. This array must match the
      // imports recorded in the bytes in both count and order. The type tree is matched by
      // position: nine top-level entries (PredictRequest through DeleteRequest), plus nested
      // entries under PredictReply, ConfigureRequest and GetStatusReply, in the descriptor's
      // order. Each name array gives one property per field in field order; for example,
      // ClassReply's eight names map to its eight fields. Every oneof and extension slot is null.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::CyviRel.ServerBackends.Common.CommonReflection.Descriptor, global::CyviRel.Grpc.CyvirelStructsGeneratedReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest.Parser, new[]{ "VaultObj", "PropertyDefIds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Parser, new[]{ "Suggestions", "Metrics" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PropertyValueSuggestion), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PropertyValueSuggestion.Parser, new[]{ "PropertyValue", "Confidence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PropertyPredictionMetrics), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PropertyPredictionMetrics.Parser, new[]{ "PropertyId", "CandidateCount", "CandidateGenerationTime", "FeatureIdentificationTime", "FeatureVectorizationTime", "PredictionTime" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PredictionMetrics), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PredictionMetrics.Parser, new[]{ "FileId", "TotalTime", "PreProcessingTime", "EntityExtractionTime", "MatchingTime", "PropertyMetrics" }, null, null, null, null)
          }),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Parser, new[]{ "Configuration" }, null, new[]{ typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ModelValidationMetric), typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ModelValidationOperation), typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.DefaultDayMonthOrder), typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.OptimizationStrategy) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ClassifierValidationRequirement), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ClassifierValidationRequirement.Parser, new[]{ "Metric", "Operation", "Value", "Tolerance" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ClassifierConfiguration), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.ClassifierConfiguration.Parser, new[]{ "CrossValidationFolds", "CreateLanguageSpecificModels", "MinimumMappabilityRatio", "MinimumTrainingDocuments", "MinimumTrainingInstances", "MinimumPositiveInstances", "MaximumTrainingDocuments", "MaximumTrainingInstances", "MaximumPositiveInstances", "MaximumNegativeInstances", "RuleBasedPositiveNegativeRate", "RequirePositiveInstancePerDocument", "RequireNegativeInstancePerDocument", "ValidationRequirements" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.TrainingPropertyConfiguration), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.TrainingPropertyConfiguration.Parser, new[]{ "Id", "ValueListId", "DataType", "ContentTypes", "CandidatePatterns", "ClassRestrictions", "ClassifierConfiguration" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.MetadataPredictorConfiguration), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Types.MetadataPredictorConfiguration.Parser, new[]{ "Enabled", "Properties", "QuickRetrainIntervalMinutes", "NormalRetrainIntervalMinutes", "ForceRetrainIntervalMinutes", "GrowthThreshold", "ConfidenceThreshold", "DefaultDateFormat", "Strategy", "DefaultClassifierConfiguration", "ClassPropertyId", "ClassValueListId" }, null, null, null, null)
          }),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ModelIdentifier), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ModelIdentifier.Parser, new[]{ "Id", "LanguageId", "PropertyId", "ClassId", "ClassPropertyId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest.Parser, new[]{ "ModelId", "IncludeAllStatuses" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ClassReply), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ClassReply.Parser, new[]{ "Label", "FMeasure", "Precision", "Recall", "TruePositives", "FalsePositives", "TrueNegatives", "FalseNegatives" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Parser, new[]{ "ModelStatuses", "PatternStatuses", "PropertiesQueuedForIndexing", "ClassifierModelRetrievalStatus", "ClassifierModelStatus" }, null, new[]{ typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.StatusType), typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.ValidationStatusType), typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.ClassifierModelRetrievalStatus) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.ModelStatus), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.ModelStatus.Parser, new[]{ "PropertyId", "ClassId", "LanguageId", "Status", "PositionInQueue", "LastModified", "LastTrained", "TrainingTimeMillis", "DocumentCount", "PositiveInstanceCount", "NegativeInstanceCount", "Mappability", "SingleInstanceRatio", "AreaUnderRocCurve", "Accuracy", "PositivePrecision", "PositiveRecall", "NegativePrecision", "NegativeRecall", "F1Score", "AreaUnderPrecisionRecallCurve", "LogLoss", "LogLossReduction", "Entropy", "ClassPropertyId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.PatternValidation), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.PatternValidation.Parser, new[]{ "Pattern", "LanguageId", "ClassId", "LastValidated", "FilesValidated", "FilesContainingMatches", "FilesContainingExcessiveMatches", "Matches", "MinMatchLength", "MaxMatchLength", "MeanMatchLength", "MedianMatchLength", "ContentCoverageRate", "ValidationStatus", "ClassPropertyId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.ClassifierModelStatus), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Types.ClassifierModelStatus.Parser, new[]{ "WasDeployed", "FMeasure", "Precision", "Recall", "TruePositives", "FalsePositives", "TrueNegatives", "FalseNegatives", "TrainingStarted", "Classes" }, null, null, null, null)
          }),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest.Parser, new[]{ "ModelId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest), global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest.Parser, new[]{ "ModelId" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
