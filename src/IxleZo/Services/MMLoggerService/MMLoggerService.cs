/*
 * Reports application start-up and exceptions to a remote HTTP log endpoint as JSON.
 * GetLogWebServiceLocation must run first to set the endpoint from the brand properties, and until
 * then SendStartLog and SendExeption return without doing anything. SendStartLog posts a CrossLog
 * built from Environment, the executing assembly version and the current user. SendExeption posts
 * the exception chain as nested ExceptionDto objects. Both send methods create and dispose their
 * own HttpClient on each call, use the system default proxy and swallow every error, and after a
 * successful post they replace the stored endpoint with the URI the request finally reached.
 */
using CerebellumRestLib.Queries.Providers.Abstract;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace IxleZo.Services.MMLoggerService;

/// <summary>
///     Sends startup information and exception reports to the remote log service.
/// </summary>
internal class MMLoggerService : IMMLoggerService
{
    #region Fields
    private readonly ICurrentUserProvider _currentUserProvider;
    /// <summary>
    /// Null until GetLogWebServiceLocation runs, and the null check at the top of each send method
    /// relies on that.
    /// </summary>
    private Uri _logServiceUri;
    #endregion

    #region Constructors
    /// <summary>
    /// JSON shape of one exception level, where InnerException nests the next level, so a chain of
    /// three exceptions becomes three nested objects.
    /// </summary>
    private class ExceptionDto
    {
        [JsonProperty("osid")]
        public string OsId { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("stacktrace")]
        public string StackTrace { get; set; }

        [JsonProperty("innerexception")]
        public ExceptionDto InnerException { get; set; }
    }

    /// <summary>
    /// Start-up report in which every value is sent as a string, including the booleans and the
    /// processor count, which are formatted with ToString.
    /// </summary>
    private class CrossLog
    {
        [JsonProperty("Is64BitOperatingSystem")]
        public string Is64BitOperatingSystem { get; set; }

        [JsonProperty("Is64BitProcess")]
        public string Is64BitProcess { get; set; }

        [JsonProperty("ProcessorCount")]
        public string ProcessorCount { get; set; }

        [JsonProperty("UserName")]
        public string UserName { get; set; }

        [JsonProperty("Server")]
        public string Server { get; set; }

        [JsonProperty("AppVersion")]
        public string AppVersion { get; set; }

        [JsonProperty("OSVersion")]
        public string OSVersion { get; set; }

        [JsonProperty("OSId")]
        public string OSId { get; set; }

        [JsonProperty("OSVersionPlatform")]
        public string OSVersionPlatform { get; set; }
    }

    private readonly BrandProperties.IBrandProperties _brandProperties;

    public MMLoggerService(ICurrentUserProvider currentUserProvider, BrandProperties.IBrandProperties brandProperties)
    {
        _currentUserProvider = currentUserProvider;
        _brandProperties = brandProperties;
    }
    #endregion
    #region Functions
    #region Public
    public Task GetLogWebServiceLocation()
    {
        // The endpoint is the brand's StatsLogUrl; both send methods do nothing until this has run,
        // since they return early while the URI is null.
        _logServiceUri = new Uri(_brandProperties.StatsLogUrl);
        return Task.CompletedTask;
    }

    public async Task SendExeption(Exception ex)
    {
        // Any failure is swallowed, so reporting never throws to the caller. This covers a network
        // error, a failed JSON serialization and a null exception reaching MapException.
        try
        {
            if (_logServiceUri is null) return;
            // Errors go to the error sub-path of the base endpoint, while the start report goes to
            // the base itself.
            var fullUri = $"{_logServiceUri.AbsoluteUri}/error";
            // Each call builds a new handler and client, routes them through the system default
            // proxy and disposes them when the method returns.
            using var handler = new HttpClientHandler { Proxy = WebRequest.DefaultWebProxy };
            using var httpClient = new HttpClient(handler);
            var exceptionDto = new StringContent(
                JsonConvert.SerializeObject(MapException(ex)),
                Encoding.UTF8,
                "application/json");
            var response = await httpClient.PostAsync(fullUri, exceptionDto);
            // After a success the stored URI becomes the URI the request ended at, so a redirect
            // is followed for later calls; for the error post the "/error" path is removed before
            // it is stored as the new base.
            var finalUri = response.RequestMessage.RequestUri.AbsoluteUri;
            if (response.IsSuccessStatusCode && finalUri.EndsWith("/error"))
                _logServiceUri = new Uri(finalUri.Substring(0, finalUri.Length - "/error".Length));
        }
        catch
        {
        }
    }

    public async Task SendStartLog()
    {
        try
        {
            if (_logServiceUri is null) return;
            using var handler = new HttpClientHandler { Proxy = WebRequest.DefaultWebProxy };
            using var httpClient = new HttpClient(handler);
            var start = new StringContent(
                JsonConvert.SerializeObject(GetSystemInfo()),
                Encoding.UTF8,
                "application/json");
            // Posts to the base URI.
            var response = await httpClient.PostAsync(_logServiceUri, start);
            // Only a successful post replaces the base, so a failed or redirected-to-error request
            // leaves the previous endpoint in place.
            if (response.IsSuccessStatusCode) _logServiceUri = response.RequestMessage.RequestUri;
        }
        catch
        {
        }
    }

    #endregion

    #region Private
    private CrossLog GetSystemInfo()
    {
        // The current user is read while this object is built, so an exception from the user
        // provider abandons the start report through SendStartLog's catch.
        return new CrossLog
        {
            OSId = GetOsId(),
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem.ToString(),
            Is64BitProcess = Environment.Is64BitProcess.ToString(),
            OSVersion = Environment.OSVersion.ToString(),
            OSVersionPlatform = Environment.OSVersion.Platform.ToString(),
            ProcessorCount = Environment.ProcessorCount.ToString(),
            Server = _currentUserProvider.GetCurrentUser().Uri.ToString(),
            UserName = _currentUserProvider.GetCurrentUser().Username
        };
    }

    /// <summary>
    /// Walks the inner-exception chain and creates one ExceptionDto per level. The first pass fills
    /// the root from ex itself. Each later pass moves exc to its inner exception, links a new DTO
    /// below the previous one and fills it. For exception A with inner B, the first pass records A.
    /// A has an inner exception, so the second pass records B. B has none, so the loop ends, res
    /// describes A and res.InnerException describes B.
    /// </summary>
    private ExceptionDto MapException(Exception ex)
    {
        var exc = ex;
        var res = new ExceptionDto();
        ExceptionDto excDto = null;
        do
        {
            if (excDto == null)
            {
                excDto = res;
            }
            else
            {
                var newDto = new ExceptionDto();
                excDto.InnerException = newDto;
                excDto = newDto;
                exc = exc.InnerException;
            }
            // The machine id is stored on every level, and the file is read again for each one.
            excDto.OsId = GetOsId();
            excDto.Message = exc.Message;
            excDto.StackTrace = exc.StackTrace;
        } while (exc.InnerException != null);
        return res;
    }

    /// <summary>
    /// Returns the text of the Linux DMI product UUID file as read. Any read failure, such as the
    /// file not existing on other systems or access being denied, returns Unknown instead.
    /// </summary>
    private string GetOsId()
    {
        string result = null;
        try
        {
            result = File.ReadAllText("/sys/class/dmi/id/product_uuid");
        }
        catch (Exception)
        {
            return "Unknown";
        }
        return result;
    }
    #endregion
    #endregion
}
