namespace PrilaRen
{
    /// <summary>
    /// How the installer handles the audio service; the metadata's default is StopStartBeginEnd.
    /// </summary>
    public enum AudioSrvMode
    {
        StopStartBeginEnd
    }
}
