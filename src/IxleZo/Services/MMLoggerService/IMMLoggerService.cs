/*
 * Asynchronous logging contract with three calls: locate the log web service, send a start entry,
 * and send an exception.
 */
using System.Threading.Tasks;

namespace IxleZo.Services.MMLoggerService
{
    interface IMMLoggerService
    {
        Task GetLogWebServiceLocation();
        Task SendStartLog();
        Task SendExeption(System.Exception ex);
    }
}
