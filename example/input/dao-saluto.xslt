<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:template match="/paziente">Paziente: <xsl:value-of select="cognome"/>, <xsl:value-of select="nome"/></xsl:template>
</xsl:stylesheet>
