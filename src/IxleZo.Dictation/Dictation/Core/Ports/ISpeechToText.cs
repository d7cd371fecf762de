namespace Dictation.Core.Ports; public interface ISpeechToText{string EngineId{get;}Task<string> TranscribeAsync(ReadOnlyMemory<byte> pcm16Le,int sampleRate,CancellationToken ct=default);}
