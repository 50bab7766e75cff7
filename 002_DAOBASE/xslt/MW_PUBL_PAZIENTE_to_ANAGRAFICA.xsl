<?xml version="1.0" encoding="utf-8"?>
<!-- The patient's personal data (Millewin's Publ_Paziente) in flat form, with the Intestazione
     where the caller adds the sending software and the project. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:template match="/">
    <xsl:variable name="p" select="/*/Elenco_pazienti/PAZIENTE"/>
    <ANAGRAFICA>
      <Intestazione/>
      <PAZIENTE>
        <id_paziente_mw><xsl:value-of select="$p/id_paziente_mw"/></id_paziente_mw>
        <codice_fiscale><xsl:value-of select="$p/PERSONA/codice_fiscale"/></codice_fiscale>
        <cognome><xsl:value-of select="$p/PERSONA/cognome"/></cognome>
        <nome><xsl:value-of select="$p/PERSONA/nome_persona"/></nome>
        <sesso><xsl:value-of select="$p/PERSONA/sesso"/></sesso>
        <data_nascita><xsl:value-of select="$p/PERSONA/NASCITA/data_evento"/></data_nascita>
      </PAZIENTE>
    </ANAGRAFICA>
  </xsl:template>
</xsl:stylesheet>
