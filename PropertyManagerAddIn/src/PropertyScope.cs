namespace PropertyManagerAddIn
{
    /// <summary>Where a custom property lives: the file, a configuration or a cut-list item.</summary>
    public enum PropertyScope
    {
        File,
        Configuration,
        CutList
    }
}
