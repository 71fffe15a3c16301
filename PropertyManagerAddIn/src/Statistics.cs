namespace PropertyManagerAddIn
{
    /// <summary>How often the read and the write were used in this session; sent with the usage record.</summary>
    public static class Statistics
    {
        public static int readUsed;
        public static int writeUsed;
    }
}
