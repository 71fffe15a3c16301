namespace PropertyManagerAddIn
{
    /// <summary>The add-in's commands in the host's command group.</summary>
    public enum PMCommands_e
    {
        OpenPropertyManagerTable,
        OpenPropertyWriterWindow,
        InformationWindow
    }
}
