namespace FontAwesome
{
    /// <summary>
    /// Font Awesome glyphs that the code compares with the download mark.
    /// </summary>
    public static class FontAwesomeIcons
    {
        public const string Download = "\uf019";
        public const string CheckCircle = "\uf058";
    }
}
