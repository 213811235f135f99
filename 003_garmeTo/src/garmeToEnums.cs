namespace garmeTo
{
    public enum ServiceNeustartLevel
    {
        KeinNeustart = 0,
        DienstNeuInstallation = 1,
        ServiceNeustart = 2,
        TouchKanäleNeustart = 4,
        AdminKanäleNeustart = 8,
        AutoUpdaterNeustart = 16,
        LetsEncryptNeustart = 32,
        DynDnsNeustart = 64
    }

    public enum archivAuswahl
    {
        nurAktive = 1,
        nurArchiv = 2,
        aktiveUndArchiv = 3
    }

    public enum löschAuswahl
    {
        nurAktive = 1,
        nurGelöschte = 2,
        aktiveUndGelöschte = 3
    }
}
