<?xml version="1.0" encoding="utf-8"?>
<!-- Millewin's requests (Elenco_richieste/RICHIESTA) become the list of services to
     prescribe (Elenco_prescrizioni_accertamenti/ACCERTAMENTO); the rest of the document is kept as is.
     A prescription without requests (free text) comes out without a list. -->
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
