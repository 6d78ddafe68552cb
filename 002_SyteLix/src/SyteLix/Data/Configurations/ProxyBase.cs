/*
 * Builds HttpClient instances in which every request and response passes through a logging
 * handler, and defines data-contract shapes for API replies. GetHttpClient wraps a plain
 * HttpClientHandler in LoggingHandler. That handler stamps each outgoing request with a fresh id
 * and a local timestamp header and sends it on. It then writes the request and response text to
 * one file per request under a dated folder beside the application. The remaining classes only
 * carry result fields.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyteLix.Data.Configurations
{
    public class ProxyBase
    { 
        protected HttpClient GetHttpClient()
        {
            var httpClientHandler = new HttpClientHandler();
            return new HttpClient(new LoggingHandler(httpClientHandler));
        }  
    }

    #region Logging
    public class LoggingHandler : DelegatingHandler
    {
        /// <summary>
        /// Returns a different GUID on every read, so SendAsync reads it once and reuses that value
        /// for both the header and the log file name.
        /// </summary>
        protected string RequestId => Guid.NewGuid().ToString();
        /// <summary>
        /// Local time to the second, with no offset or zone suffix.
        /// </summary>
        protected string ClientDate => $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss}";

        public LoggingHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var requestId = RequestId;
            request.Headers.Add("X-RequestId", requestId);
            request.Headers.Add("X-ClientDate", ClientDate);

            var data = $"-----Request-----{Environment.NewLine}{request}{Environment.NewLine}";
            // The request body is read before sending, so it appears in the log above the
            // response.
            if (request.Content != null)
                data += await request.Content.ReadAsStringAsync() + Environment.NewLine;

            var response = await base.SendAsync(request, cancellationToken);

            data += $"{Environment.NewLine}-----Response-----{Environment.NewLine}{response}{Environment.NewLine}";
            if (response.Content != null)
                data += await response.Content.ReadAsStringAsync() + Environment.NewLine;

            // Logging happens only after a response arrives; if base.SendAsync throws, nothing is
            // written for that request.
            LogToFile(data, requestId);
            return response;
        }

        /// <summary>
        /// Writes to &lt;base directory&gt;\__ApisLog__\&lt;yyyyMMdd&gt;\&lt;fileName&gt;.json and
        /// creates the dated folder on first use. A null fileName becomes a new GUID, and an
        /// existing file with the same name is overwritten.
        /// </summary>
        public static void LogToFile(string content, string? fileName = null)
        {
            fileName = fileName ?? Guid.NewGuid().ToString();
            var _path = AppDomain.CurrentDomain.BaseDirectory + @"\__ApisLog__\" + DateTime.Now.ToString("yyyyMMdd") + @"\";

            // Because _path ends in a separator, DirectoryName is the dated folder itself; Create
            // also builds any missing parent folders.
            var fileInfo = new FileInfo(_path);
            if (fileInfo.DirectoryName != null)
            {
                var directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
            }
            File.WriteAllText(_path + fileName + ".json", content, Encoding.UTF8);
        }
    }
    #endregion

    #region Response
    [DataContract]
    public class ResponseMessage
    {
        [DataMember(Name = "IsSuccess")]
        public bool IsSuccess { get; set; }

        [DataMember(Name = "ReturnMessage")]
        public string ReturnMessage { get; set; }
    }

    [DataContract]
    public class WhatsAppResponseMessage
    {
        public string error { get; set; }
        public string message { get; set; }
        public string results { get; set; }
    }

    [DataContract]
    public class ResponseMessage<T> : ResponseMessage
    {
        [DataMember(Name = "Data")]
        public T Data { get; set; }
    }

    [DataContract]
    public class ErrorMessage
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    #endregion


    #region ResponseSMS
    [DataContract]
    public class ResponseSMSMessage
    {
        [DataMember(Name = "done")]
        public bool done { get; set; }

        [DataMember(Name = "message")]
        public string message { get; set; }

        [DataMember(Name = "smsIds")]
        public string smsIds { get; set; }

        [DataMember(Name = "errors")]
        public string errors { get; set; }
    }
    #endregion

}
