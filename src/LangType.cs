namespace ResSync
{
    /// <summary>
    /// UI languages. The numeric values are the row order of Lang.LangNames and of LangMenuForm,
    /// and are stored as lang=&lt;number&gt; in app_settings.txt.
    /// </summary>
    public enum LangType
    {
        CN = 0,
        TW = 1,
        EN = 2,
        JA = 3,
        KO = 4,
        FR = 5,
        DE = 6,
        ES = 7,
        RU = 8
    }
}
