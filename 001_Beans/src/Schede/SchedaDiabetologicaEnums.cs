namespace Beans.Schede
{
    // Codici della scheda diabetologica. Nel file XML ogni campo è il numero del codice; 0 vuol
    // dire "non registrato" e non viene scritto. SchedaDiabetologica accetta i codici da 1 fino
    // al limite di ciascun campo (fumo < 3, tipo di diabete < 4, gestione < 7, terapia farmaco 1
    // < 10, terapia farmaco 2 < 9) e li conserva come numero: qui hanno nome solo i valori che il
    // codice legge.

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
