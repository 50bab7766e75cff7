namespace Beans.Schede
{
    // Codes of the diabetes sheet. In the XML file each field is the code number; 0 means
    // "not recorded" and is not written. SchedaDiabetologica accepts codes from 1 up to
    // each field's limit (smoking < 3, diabetes type < 4, management < 7, drug therapy 1
    // and 2 < 10) and keeps them as numbers: only the values the
    // code reads have a name here.

    public enum SchedaDiabetologica_Fumo
    {
        NON_REGISTRATO = 0
    }

    public enum SchedaDiabetologica_TipoDiabete
    {
        NON_REGISTRATO = 0
    }

    public enum SchedaDiabetologica_Gestione
    {
        NON_REGISTRATO = 0
    }

    public enum SchedaDiabetologica_Terapia
    {
        NESSUNO = 0
    }
}
