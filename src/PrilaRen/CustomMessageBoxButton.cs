namespace PrilaRen
{
    /// <summary>
    /// Buttons that CustomMessageBox shows: OK alone, or Yes and No.
    /// </summary>
    public enum CustomMessageBoxButton
    {
        OK,
        YesNo
    }
}
