namespace telviRio
{
    /// <summary>
    /// Where XMLResolverSelmevia fetches a schema that is not in the program's schema folder.
    /// </summary>
    static class Config
    {
        public const string SELMEVIA_SCHEMA_LOCATION = "https://secure.selmevia.example/files/selmevia/schemas/";
    }
}
