namespace application
{
    /// <summary>
    /// A switch from the command line or the pipe, kept until the user has signed in.
    /// </summary>
    public enum PostLoginAction
    {
        None,
        UploadFile,
        UploadFolder,
        UploadScreenshot,
        UploadWindowGrab
    }
}
