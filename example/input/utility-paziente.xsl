<?xml version="1.0" encoding="utf-8"?>
<!-- from paziente to anagrafica: name and contacts -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="no"/>
  <xsl:template match="/paziente">
    <anagrafica cf="{@codiceFiscale}">
      <nominativo><xsl:value-of select="concat(cognome, ' ', nome)"/></nominativo>
      <xsl:for-each select="contatto">
        <recapito tipo="{@tipo}"><xsl:value-of select="."/></recapito>
      </xsl:for-each>
    </anagrafica>
  </xsl:template>
</xsl:stylesheet>
