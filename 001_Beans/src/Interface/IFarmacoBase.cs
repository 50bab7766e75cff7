namespace Beans.Interface
{
    /// <summary>Essential data of a drug: ministerial code, name, price, ATC and active ingredient.</summary>
    public interface IFarmacoBase
    {
        string CodiceMinsan { get; set; }
        string Nome { get; set; }
        /// <summary>Retail price as text.</summary>
        string Prezzo { get; set; }
        ATCcode ATC { get; set; }
        PrincipioAttivo Principio_Attivo { get; set; }
    }
}
