// Stand-in for LogServiceLib (the maker's logging library, not served by any registry): the start-up
// logger the client's Program names, writing to the standard error stream, and the provider
// contracts that an old view model takes.
using System;

namespace LogServiceLib
{
    public sealed class ServiceCellebellumNETLogger
    {
        private static ServiceCellebellumNETLogger _logger;

        private ServiceCellebellumNETLogger()
        {
        }

        public static void Init() => _logger ??= new ServiceCellebellumNETLogger();

        public static ServiceCellebellumNETLogger l() => _logger ?? throw new InvalidOperationException("ServiceCellebellumNETLogger.Init() was not called");

        public void InfoFormat(string format, params object[] args) =>
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {(args.Length == 0 ? format : string.Format(format, args))}");
    }
}

namespace LogServiceLib.Providers
{
    public interface IRestClientProvider
    {
    }

    public interface IPageProvider
    {
    }
}
