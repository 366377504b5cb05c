#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using System.CodeDom.Compiler;
using pb = global::Google.Protobuf;
using grpc = global::Grpc.Core;

namespace CyviRel.ServerBackends.MetadataPredictor.Grpc {
  public static class MetadataPredictorService
  {
    static readonly string __ServiceName = "metadatapredictor.MetadataPredictorService";

    [GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest> __Marshaller_metadatapredictor_PredictRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply> __Marshaller_metadatapredictor_PredictReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest> __Marshaller_metadatapredictor_ConfigureRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Google.Protobuf.WellKnownTypes.Empty> __Marshaller_google_protobuf_Empty = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Google.Protobuf.WellKnownTypes.Empty.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest> __Marshaller_metadatapredictor_GetStatusRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply> __Marshaller_metadatapredictor_GetStatusReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest> __Marshaller_metadatapredictor_TrainRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest.Parser));
    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest> __Marshaller_metadatapredictor_DeleteRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest.Parser));

    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply> __Method_Predict = new grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Predict",
        __Marshaller_metadatapredictor_PredictRequest,
        __Marshaller_metadatapredictor_PredictReply);

    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest, global::Google.Protobuf.WellKnownTypes.Empty> __Method_Configure = new grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest, global::Google.Protobuf.WellKnownTypes.Empty>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Configure",
        __Marshaller_metadatapredictor_ConfigureRequest,
        __Marshaller_google_protobuf_Empty);

    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply> __Method_GetStatus = new grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetStatus",
        __Marshaller_metadatapredictor_GetStatusRequest,
        __Marshaller_metadatapredictor_GetStatusReply);

    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest, global::Google.Protobuf.WellKnownTypes.Empty> __Method_Train = new grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest, global::Google.Protobuf.WellKnownTypes.Empty>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Train",
        __Marshaller_metadatapredictor_TrainRequest,
        __Marshaller_google_protobuf_Empty);

    [GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest, global::Google.Protobuf.WellKnownTypes.Empty> __Method_Delete = new grpc::Method<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest, global::Google.Protobuf.WellKnownTypes.Empty>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Delete",
        __Marshaller_metadatapredictor_DeleteRequest,
        __Marshaller_google_protobuf_Empty);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::CyviRel.ServerBackends.MetadataPredictor.Grpc.MetadatapredictorReflection.Descriptor.Services[1]; }
    }

    /// <summary>Base class for server-side implementations of MetadataPredictorService</summary>
    [grpc::BindServiceMethod(typeof(MetadataPredictorService), "BindService")]
    public abstract class MetadataPredictorServiceBase
    {
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply> Predict(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> Configure(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply> GetStatus(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> Train(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> Delete(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for MetadataPredictorService</summary>
    public class MetadataPredictorServiceClient : grpc::ClientBase<MetadataPredictorServiceClient>
    {
      /// <summary>Creates a new client for MetadataPredictorService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [GeneratedCode("grpc_csharp_plugin", null)]
      public MetadataPredictorServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for MetadataPredictorService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [GeneratedCode("grpc_csharp_plugin", null)]
      public MetadataPredictorServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      [GeneratedCode("grpc_csharp_plugin", null)]
      protected MetadataPredictorServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [GeneratedCode("grpc_csharp_plugin", null)]
      protected MetadataPredictorServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply Predict(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Predict(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply Predict(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Predict, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply> PredictAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return PredictAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply> PredictAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Predict, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty Configure(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Configure(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty Configure(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Configure, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> ConfigureAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ConfigureAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> ConfigureAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Configure, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply GetStatus(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetStatus(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply GetStatus(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetStatus, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply> GetStatusAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetStatusAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply> GetStatusAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetStatus, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty Train(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Train(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty Train(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Train, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> TrainAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return TrainAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> TrainAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Train, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty Delete(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Delete(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty Delete(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Delete, null, options, request);
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> DeleteAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return DeleteAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> DeleteAsync(global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Delete, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [GeneratedCode("grpc_csharp_plugin", null)]
      protected override MetadataPredictorServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new MetadataPredictorServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(MetadataPredictorServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_Predict, serviceImpl.Predict)
          .AddMethod(__Method_Configure, serviceImpl.Configure)
          .AddMethod(__Method_GetStatus, serviceImpl.GetStatus)
          .AddMethod(__Method_Train, serviceImpl.Train)
          .AddMethod(__Method_Delete, serviceImpl.Delete).Build();
    }

    /// <summary>Register the service with an existing service binder</summary>
    /// <param name="serviceBinder">The service binder to use.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, MetadataPredictorServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_Predict, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply>(serviceImpl.Predict));
      serviceBinder.AddMethod(__Method_Configure, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.ConfigureRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.Configure));
      serviceBinder.AddMethod(__Method_GetStatus, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusRequest, global::CyviRel.ServerBackends.MetadataPredictor.Grpc.GetStatusReply>(serviceImpl.GetStatus));
      serviceBinder.AddMethod(__Method_Train, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.Train));
      serviceBinder.AddMethod(__Method_Delete, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::CyviRel.ServerBackends.MetadataPredictor.Grpc.DeleteRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.Delete));
    }

  }
}
#endregion
