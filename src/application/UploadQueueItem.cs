namespace application
{
    /// <summary>
    /// One upload waiting in the queue. Method names where it came from, for tracking.
    /// </summary>
    public class UploadQueueItem
    {
        public string Path { get; set; }

        /// <summary>
        /// The name the service is given; null means the file name of Path.
        /// </summary>
        public string UploadFilename { get; set; }

        public string Method { get; set; }

        /// <summary>
        /// Set for temp files (screenshots and zipped folders) that are deleted once uploaded.
        /// </summary>
        public bool DeleteAfterUpload { get; set; }
    }
}
