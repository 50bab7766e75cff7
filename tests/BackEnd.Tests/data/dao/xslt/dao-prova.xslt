<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:template match="/p">Paziente: <xsl:value-of select="@cognome"/></xsl:template>
</xsl:stylesheet>
