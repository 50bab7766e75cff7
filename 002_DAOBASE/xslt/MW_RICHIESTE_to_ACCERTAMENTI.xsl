<?xml version="1.0" encoding="utf-8"?>
<!-- Le richieste di Millewin (Elenco_richieste/RICHIESTA) diventano l'elenco delle prestazioni da
     prescrivere (Elenco_prescrizioni_accertamenti/ACCERTAMENTO); il resto del documento resta com'è.
     Una ricetta senza richieste (a testo libero) esce senza elenco. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()"/></xsl:copy>
  </xsl:template>
  <xsl:template match="Elenco_richieste[RICHIESTA]">
    <Elenco_prescrizioni_accertamenti>
      <xsl:for-each select="RICHIESTA">
        <ACCERTAMENTO>
          <codice_prestazione><xsl:value-of select="codice_prestazione"/></codice_prestazione>
          <descrizione><xsl:value-of select="descrizione"/></descrizione>
          <quantita><xsl:value-of select="quantita"/></quantita>
        </ACCERTAMENTO>
      </xsl:for-each>
    </Elenco_prescrizioni_accertamenti>
  </xsl:template>
  <xsl:template match="Elenco_richieste[not(RICHIESTA)]"/>
</xsl:stylesheet>
