<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/paziente">
    <anagrafica cf="{@cf}"><xsl:for-each select="contatto"><recapito tipo="{@tipo}"><xsl:value-of select="."/></recapito></xsl:for-each></anagrafica>
  </xsl:template>
</xsl:stylesheet>
