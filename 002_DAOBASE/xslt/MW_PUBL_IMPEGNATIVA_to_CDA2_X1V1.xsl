<?xml version="1.0" encoding="utf-8"?>
<!-- The completed prescription for sending as CDA2 (HL7 v3): NRE in id (2.16.840.1.113883.2.9.4.3.9),
     type in code (LOINC 57833-6 pharmaceutical, 57832-8 specialist), patient, signing doctor
     (author), holder of the NRE batches (participant RESP) and the services or drugs in a text section. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns="urn:hl7-org:v3">
  <xsl:output method="xml" encoding="utf-8" indent="yes"/>
  <xsl:variable name="imp" select="/*/Elenco_impegnative/IMPEGNATIVA"/>
  <xsl:variable name="paz" select="/*/Elenco_pazienti/PAZIENTE/PERSONA"/>
  <xsl:variable name="farmaci" select="boolean(/*/Elenco_prescrizioni_farmaci)"/>
  <xsl:template match="/">
    <ClinicalDocument>
      <typeId root="2.16.840.1.113883.1.3" extension="POCD_HD000040"/>
      <id root="2.16.840.1.113883.2.9.4.3.9" extension="{$imp/@id_aggiuntivo}"/>
      <xsl:choose>
        <xsl:when test="$farmaci"><code code="57833-6" codeSystem="2.16.840.1.113883.6.1" displayName="Prescrizione farmaceutica"/></xsl:when>
        <xsl:otherwise><code code="57832-8" codeSystem="2.16.840.1.113883.6.1" displayName="Prescrizione specialistica"/></xsl:otherwise>
      </xsl:choose>
      <effectiveTime value="{translate($imp/data_impegnativa, '-', '')}"/>
      <confidentialityCode code="N" codeSystem="2.16.840.1.113883.5.25"/>
      <recordTarget>
        <patientRole>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{$paz/codice_fiscale}"/>
          <patient>
            <name><given><xsl:value-of select="$paz/nome_persona"/></given><family><xsl:value-of select="$paz/cognome"/></family></name>
            <birthTime value="{translate($paz/NASCITA/data_evento, '-', '')}"/>
          </patient>
        </patientRole>
      </recordTarget>
      <author>
        <assignedAuthor>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{/*/Intestazione/MEDICO_INVIANTE/MMG/PERSONA/codice_fiscale}"/>
        </assignedAuthor>
      </author>
      <participant typeCode="RESP">
        <associatedEntity classCode="PROV">
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{/*/Intestazione/MEDICO_INTESTATARIO/MMG/PERSONA/codice_fiscale}"/>
        </associatedEntity>
      </participant>
      <component>
        <structuredBody>
          <component>
            <section>
              <title><xsl:value-of select="$imp/quesito_diagnostico"/></title>
              <text>
                <list>
                  <xsl:for-each select="/*/Elenco_prescrizioni_accertamenti/ACCERTAMENTO | /*/Elenco_prescrizioni_farmaci/FARMACO">
                    <item><xsl:value-of select="concat(codice_prestazione, codice_aic, ' ', descrizione, ' x', quantita)"/></item>
                  </xsl:for-each>
                </list>
              </text>
            </section>
          </component>
        </structuredBody>
      </component>
    </ClinicalDocument>
  </xsl:template>
</xsl:stylesheet>
