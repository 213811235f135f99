/*
 * Defines restart levels as single-bit values that can be combined, plus aliases that name the
 * levels, and three-way selections for the archive and deletion states.
 */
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
        DynDnsNeustart = 64,

        // Stufen (aufsteigend), wie sie ClassService.reinit behandelt: Kanäle < Dienst < Neuinstallation
        lvl1 = TouchKanäleNeustart | AdminKanäleNeustart,
        lvl2 = ServiceNeustart,
        lvl3 = DienstNeuInstallation,
        websocket = lvl1,
        webserver = lvl2,
        letsEncrypt = LetsEncryptNeustart,
        DynDNSerheben = DynDnsNeustart
    }

    public enum archivAuswahl
    {
        nurAktive = 1,
        nurArchiv = 2,
        /// <summary>
        /// 3 equals 1 | 2, so this value covers both single choices.
        /// </summary>
        aktiveUndArchiv = 3
    }

    public enum löschAuswahl
    {
        nurAktive = 1,
        nurGelöschte = 2,
        aktiveUndGelöschte = 3
    }
}
