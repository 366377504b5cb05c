#!/bin/sh
# Regenerates the gRPC message and service classes of parts 021, 045, 056 and 057 with protoc and the
# gRPC C# plugin from the Grpc.Tools package. Where a part already holds the descriptor (the
# *Reflection.cs files) it is used as the source, so the generated classes match it; the new
# protos under this folder (common, structs) are compiled from source. strip.py then drops the
# classes that already exist in the tree. Run from the repository root after a restore.
set -e
T=${NUGET_PACKAGES:-$HOME/.nuget/packages}/grpc.tools/2.85.0
P=$T/tools/linux_x64/protoc; G=$T/tools/linux_x64/grpc_csharp_plugin; I=$T/build/native/include
W=$(mktemp -d); R=021_CyviRel/protos; S="python3 $R/strip.py"
python3 $R/descriptor.py 021_CyviRel/src/Grpc/cyvirel.enums.generated.cs $W/enums.pb
python3 $R/descriptor.py 045_CyviRelServerBackendsClassifierC/src/ClassifierReflection.cs $W/cls.pb
python3 $R/descriptor.py 057_CyviRelServerBackendsMetadataPre/src/Grpc/MetadatapredictorReflection.cs $W/mp.pb
mkdir -p $W/o
$P --descriptor_set_in=$W/enums.pb --csharp_out=$W/o Common/Common/protos/mfiles.enums.generated.proto
$P --descriptor_set_in=$W/enums.pb -I$R -I$I --include_imports --descriptor_set_out=$W/common.pb --csharp_out=$W/o \
  Common/Common/protos/mfiles.structs.generated.proto Common/Common/protos/common.proto
$P --descriptor_set_in=$W/common.pb:$W/cls.pb -I$I --plugin=protoc-gen-grpc=$G --csharp_out=$W/o --grpc_out=$W/o \
  Classifier/ClassifierClient/protos/classifier.proto
$P --descriptor_set_in=$W/common.pb:$W/mp.pb -I$I --plugin=protoc-gen-grpc=$G --csharp_out=$W/o --grpc_out=$W/o \
  MetadataPredictor/MetadataPredictorClient/protos/metadatapredictor.proto
$S $W/o/MfilesEnumsGenerated.cs 021_CyviRel/src/Grpc/CyvirelEnumsGenerated.g.cs -MfilesEnumsGeneratedReflection
$S $W/o/MfilesStructsGenerated.cs 021_CyviRel/src/Grpc/CyvirelStructsGenerated.g.cs =MfilesStructsGeneratedReflection
$S $W/o/Common.cs 021_CyviRel/src/ServerBackends/Common/Common.g.cs -PropertyDataType -PropertyContentType
$P --descriptor_set_in=$W/common.pb -I056_CyviRelServerBackendsMatcherClie/protos -I$I --plugin=protoc-gen-grpc=$G --csharp_out=$W/o --grpc_out=$W/o \
  matcher.proto
$S $W/o/Matcher.cs 056_CyviRelServerBackendsMatcherClie/src/Matcher.g.cs
$S $W/o/MatcherGrpc.cs 056_CyviRelServerBackendsMatcherClie/src/MatcherGrpc.g.cs
$S $W/o/Classifier.cs 045_CyviRelServerBackendsClassifierC/src/Classifier.g.cs -ClassifierReflection -ClassReply -DeleteRequest
$S $W/o/ClassifierGrpc.cs 045_CyviRelServerBackendsClassifierC/src/ClassifierGrpc.g.cs
$S $W/o/Metadatapredictor.cs 057_CyviRelServerBackendsMetadataPre/src/Grpc/Metadatapredictor.g.cs -MetadatapredictorReflection -ClassReply
$S $W/o/MetadatapredictorGrpc.cs 057_CyviRelServerBackendsMetadataPre/src/Grpc/MetadatapredictorGrpc.g.cs -MetadataPredictorService
$P --descriptor_set_in=$W/common.pb -I$R/Indexer -I$I --plugin=protoc-gen-grpc=$G --csharp_out=$W/o --grpc_out=$W/o \
  indexer.proto
$S $W/o/Indexer.cs libs/CyviRel.ServerBackends.Indexer.Client/Indexer.g.cs
$S $W/o/IndexerGrpc.cs libs/CyviRel.ServerBackends.Indexer.Client/IndexerGrpc.g.cs
rm -rf $W
