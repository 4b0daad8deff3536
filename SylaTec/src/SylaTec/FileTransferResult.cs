/*
 * Upload and download results share a success flag, byte count, URL and a flag for an identical
 * existing file.
 */
namespace SylaTec
{
    public class FileTransferResult
    {
        public bool IsSuccess { get; set; } = false;
        public int BytesTransfered { get; set; }

        public string Url { get; set; } = null;

        public bool AlreadyExistsTheSame { get; set; } = false;
    }

    public class FileUploadResult : FileTransferResult
    {
    }

    public class FileDownloadResult : FileTransferResult
    {
        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public byte[] Data { get; set; } = new byte[] { };
    }
}
