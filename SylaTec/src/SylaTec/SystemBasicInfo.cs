/*
 * Holds a container's blob and queue URLs with validity timing, plus a factory for an instance
 * marked invalid.
 */
using System;

namespace SylaTec
{
    public class SystemBasicInfo
    {
        public string id { get; set; }
        
        public string ContainerName { get; set; }
        public string NiceName { get; set; }
        public string Url { get; set; }
        public string QueueUrl { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// True when either URL is null, empty or whitespace.
        /// </summary>
        public bool NoUrls => (string.IsNullOrWhiteSpace(QueueUrl) || string.IsNullOrWhiteSpace(Url));
        /// <summary>
        /// Only code inside this class can set it, and InvalidUrlsInstance sets it true.
        /// </summary>
        public bool WrongUrlsOnPurpose { get; private set; }

        public DateTimeOffset ValidTillUTC { get; set; }

        public DateTimeOffset GenerationTime { get; set; }
        public double ValidDurationSeconds { get; set; }

        /// <summary>
        /// Uses name for both names; the URLs are non-empty, so NoUrls is false although IsValid is
        /// false.
        /// </summary>
        public static SystemBasicInfo InvalidUrlsInstance(string name) => new SystemBasicInfo()
        {
            ContainerName = name,
            NiceName = name,
            IsValid = false,
            WrongUrlsOnPurpose = true,
            //Created by hand to be invalid
            QueueUrl =
                "https://logstore.queue.example/invalid_on_purpose?sv=2018-03-28&si=test00-sap0&sig=INVALID_SIGNATURE_PLACEHOLDER",
            Url =
                "https://logstore.blob.example/invalid_on_purpose?sv=2018-03-28&sr=c&si=test00-sap0&sig=INVALID_SIGNATURE_PLACEHOLDER",
        };

        
        public class ClientSideInfo
        {
            public DateTimeOffset GenerationTime { get; set; }
        }

        /// <summary>
        /// Initialized so a new instance never has a null ClientSide.
        /// </summary>
        public ClientSideInfo ClientSide { get; set; }=new ClientSideInfo();
    }
}
