namespace FontAwesome
{
    /// <summary>
    /// Font Awesome glyphs of the download mark, which the code sets and compares.
    /// </summary>
    public static class FontAwesomeIcons
    {
        public const string Download = "\uf019";
        public const string CheckCircle = "\uf058";
    }
}
