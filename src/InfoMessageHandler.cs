namespace NortaVio
{
    /// <summary>
    /// Handler of DbHelper.NewMessage: one progress or error message of an import.
    /// </summary>
    public delegate void InfoMessageHandler(string message);
}
