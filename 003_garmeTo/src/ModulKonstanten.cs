namespace garmeTo
{
    public static class ModulKonstanten
    {
        public const string ProgrammName = "brimeVex touch / Kundenportal";
        public const string ProgrammNameDatei = "brimeVex touch - Kundenportal";
        public const string StandardKennwort = "<STANDARD_PASSWORD>";

        // brimeVex touch Data Cloud API-App (bestimmt wird die Datenbank welche hochgeladen wird)
        public const string idDataCloudApi = "74fd6eb7-b3ff-4e6c-8f26-e8822cdd6c64";

        // brimeVex regulär
        public const string idDataVerwaltung = "a20126d0-7108-4d26-a8b0-0bc6edaaee23";
    }
}
