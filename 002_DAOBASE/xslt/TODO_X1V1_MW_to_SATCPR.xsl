<?xml version="1.0" encoding="utf-8"?>
<!-- The IHE XDS.b (ebRIM 3.0) metadata skeleton of a submission: SubmissionSet (RegistryPackage with
     contentTypeCode, uniqueId and patientId), its classification, the document (ExtrinsicObject with
     classCode, typeCode, formatCode, confidentialityCode, status, uniqueId and patientId) and the association.
     GetMetadatiIHE writes the ids, codes and names; here only the patient, from the personal data. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:lcm="urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0" xmlns:rim="urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:variable name="pid" select="concat(/ANAGRAFICA/PAZIENTE/codice_fiscale, '^^^&amp;2.16.840.1.113883.2.9.4.3.2&amp;ISO')"/>
  <xsl:template name="codice">
    <xsl:param name="schema"/>
    <rim:Classification classificationScheme="{$schema}" classifiedObject="" nodeRepresentation="">
      <rim:Slot name="codingScheme"><rim:ValueList><rim:Value/></rim:ValueList></rim:Slot>
      <rim:Name><rim:LocalizedString value=""/></rim:Name>
    </rim:Classification>
  </xsl:template>
  <xsl:template name="identificativo">
    <xsl:param name="schema"/>
    <xsl:param name="nome"/>
    <xsl:param name="valore"/>
    <rim:ExternalIdentifier identificationScheme="{$schema}" registryObject="" value="{$valore}">
      <rim:Name><rim:LocalizedString value="{$nome}"/></rim:Name>
    </rim:ExternalIdentifier>
  </xsl:template>
  <xsl:template match="/">
    <lcm:SubmitObjectsRequest>
      <rim:RegistryObjectList>
        <rim:RegistryPackage id="">
          <xsl:call-template name="codice"><xsl:with-param name="schema">urn:uuid:aa543740-bdda-424e-8c96-df4873be8500</xsl:with-param></xsl:call-template>
          <xsl:call-template name="identificativo">
            <xsl:with-param name="schema">urn:uuid:96fdda7c-d067-4183-912e-bf5ee74998a8</xsl:with-param>
            <xsl:with-param name="nome">XDSSubmissionSet.uniqueId</xsl:with-param>
          </xsl:call-template>
          <xsl:call-template name="identificativo">
            <xsl:with-param name="schema">urn:uuid:6b5aea1a-874d-4603-a4bc-96a0a7b38446</xsl:with-param>
            <xsl:with-param name="nome">XDSSubmissionSet.patientId</xsl:with-param>
            <xsl:with-param name="valore" select="$pid"/>
          </xsl:call-template>
        </rim:RegistryPackage>
        <rim:Classification classifiedObject="" classificationNode="urn:uuid:a54d6aa5-d40d-43f9-88c5-b4633d873bdd"/>
        <rim:ExtrinsicObject id="" mimeType="text/xml" objectType="urn:uuid:7edca82f-054d-47f2-a032-9b2a5b5186c1">
          <xsl:call-template name="codice"><xsl:with-param name="schema">urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a</xsl:with-param></xsl:call-template>
          <xsl:call-template name="codice"><xsl:with-param name="schema">urn:uuid:f0306f51-975f-434e-a61c-c59651d33983</xsl:with-param></xsl:call-template>
          <xsl:call-template name="codice"><xsl:with-param name="schema">urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d</xsl:with-param></xsl:call-template>
          <xsl:call-template name="codice"><xsl:with-param name="schema">urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f</xsl:with-param></xsl:call-template>
          <xsl:call-template name="codice"><xsl:with-param name="schema">urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f</xsl:with-param></xsl:call-template>
          <xsl:call-template name="identificativo">
            <xsl:with-param name="schema">urn:uuid:2e82c1f6-a085-4c72-9da3-8640a32e42ab</xsl:with-param>
            <xsl:with-param name="nome">XDSDocumentEntry.uniqueId</xsl:with-param>
          </xsl:call-template>
          <xsl:call-template name="identificativo">
            <xsl:with-param name="schema">urn:uuid:58a6f841-87b3-4a3e-92fd-a8ffeff98427</xsl:with-param>
            <xsl:with-param name="nome">XDSDocumentEntry.patientId</xsl:with-param>
            <xsl:with-param name="valore" select="$pid"/>
          </xsl:call-template>
        </rim:ExtrinsicObject>
        <rim:Association associationType="urn:oasis:names:tc:ebxml-regrep:AssociationType:HasMember" sourceObject="" targetObject="">
          <rim:Slot name="SubmissionSetStatus"><rim:ValueList><rim:Value>Original</rim:Value></rim:ValueList></rim:Slot>
        </rim:Association>
      </rim:RegistryObjectList>
    </lcm:SubmitObjectsRequest>
  </xsl:template>
</xsl:stylesheet>
