namespace Dictation.Core.Ports; public interface ITextInjector{Task InjectAsync(string text, CancellationToken ct=default);}
