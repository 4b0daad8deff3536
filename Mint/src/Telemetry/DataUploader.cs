/*
 * Uploads a byte payload in two steps. First, a JSON POST describing the system asks a web service
 * for an upload URL; then the payload is PUT to that URL as a block blob with Azure Blob Storage
 * request headers. TryUpload checks the input and turns any exception from _UploadData into false,
 * while _UploadData chains GetUploadURL and UploadBlobWithRestAPI. Instances only carry the
 * descriptive fields sent in the first step and are created through the factory method.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Utils;

namespace Mint.Telemetry
{
    public class DataUploader
    {
        public string SystemType { get; }

        public string UploadType { get; }

        public string SystemSN { get; }

        public string UserID { get; } = "Alex Example"; // hardcoded for now

        private DataUploader(string systemType, string uploadType, string systemSN)
        {
            this.SystemType = systemType;
            this.UploadType = uploadType;
            this.SystemSN = systemSN;
        }

        /// <summary>
        /// Uploader for configuration archives: system type OPA, upload type Configuration.zip, and
        /// sn as the system serial number.
        /// </summary>
        public static DataUploader CreateOPAConfigUploader(string sn)
        {
            return new DataUploader(
                systemType: "OPA",
                uploadType: "Configuration.zip",
                systemSN: sn
                );
        }

        /// <summary>
        /// Null or empty data throws before any network call. Once the upload starts, every
        /// failure, including a thrown exception, is reported as false; the result is true only
        /// when the blob service answered Created.
        /// </summary>
        public async Task<bool> TryUpload(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data should be non-null and and non-empty");
            }

            try
            {
                return await _UploadData(data);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<bool> _UploadData(byte[] data)
        {
            string uploadUrl = await GetUploadURL();
            // A null, empty or whitespace URL from the service stops the upload before any PUT is
            // sent.
            if (string.IsNullOrWhiteSpace(uploadUrl))
                return false;

            return await UploadBlobWithRestAPI(uploadUrl, data);
        }


        /// <summary>
        /// Posts the four identity fields as JSON and reads UploadUrl from the deserialized answer;
        /// a null answer gives null, which _UploadData treats as failure.
        /// </summary>
        private async Task<string> GetUploadURL()
        {
            var client = new RestClient("https://upload-service.example/api/GetUploadSasToken?code=YOUR_FUNCTION_KEY");
            
            var request = new RestRequest("")
                .AddJsonBody(new
                {
                    SystemSN = this.SystemSN,
                    UserID = this.UserID,
                    SystemType = this.SystemType,
                    UploadType = this.UploadType
                })
                ;

            var response = await client.PostAsync<GetUploadURLResponse>(request);

            return response?.UploadUrl;
        }

        /// <summary>
        /// PUTs the raw bytes as the request body with content type, content length, storage API
        /// version, current time and BlockBlob type headers. Only HTTP 201 Created counts as
        /// success, so any other status, such as 200 or 403, returns false.
        /// </summary>
        private static async Task<bool> UploadBlobWithRestAPI(string url, byte[] data)
        {
            var client = new RestClient(url);

            var request = new RestRequest(Method.PUT);

            request.AddParameter("", data, ParameterType.RequestBody);

            // Format "R" gives the RFC 1123 GMT form used in the x-ms-date header.
            var currentDateString = DateTime.UtcNow.ToString("R");
            request.AddHeader(System.Net.HttpRequestHeader.ContentType.ToString(),
                "text/plain; charset=UTF-8"
                );
            request.AddHeader(System.Net.HttpRequestHeader.ContentLength.ToString(),
                data.Length.ToString()
                );
            request.AddHeader("x-ms-version",
                 "2020-08-04"
                );
            request.AddHeader("x-ms-date",
                currentDateString
                );
            request.AddHeader("x-ms-blob-type",
                "BlockBlob"
                );

            var responseM = await client.ExecuteAsync(request);

            return responseM.StatusCode == System.Net.HttpStatusCode.Created;
        }

        /// <summary>
        /// Shape of the JSON answer from the URL service; only UploadUrl is read.
        /// </summary>
        private class GetUploadURLResponse
        {
            public string UploadUrl { get; set; }
        }
    }
}
