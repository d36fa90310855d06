<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in frame's PROFIBUS transformation: turns the stand-in DTMs' scan and hardware
     identification responses into FDT ScanIdentifications, and their device type descriptions
     into FDT DeviceIdentifications. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:ident="x-schema:DTMIdentSchema.xml">
  <xsl:output method="xml" indent="yes"/>

  <xsl:template match="/FDT[ScanResponse]">
    <FDT xmlns="x-schema:DTMScanIdentSchema.xml">
      <ScanIdentifications>
        <xsl:for-each select="ScanResponse/Device">
          <ScanIdentification>
            <xsl:copy-of select="@configuredState"/>
            <xsl:apply-templates select="@*"/>
          </ScanIdentification>
        </xsl:for-each>
      </ScanIdentifications>
    </FDT>
  </xsl:template>

  <xsl:template match="/FDT[DtmDeviceTypes]">
    <FDT xmlns="x-schema:DTMDeviceTypeIdentSchema.xml">
      <DeviceIdentifications>
        <xsl:for-each select="DtmDeviceTypes/DeviceType">
          <DeviceIdentification ident:idDTMSupportLevel="{@supportLevel}">
            <xsl:apply-templates select="@*"/>
          </DeviceIdentification>
        </xsl:for-each>
      </DeviceIdentifications>
    </FDT>
  </xsl:template>

  <xsl:template match="@address"><IdAddress ident:protocolSpecificName="Address" ident:value="{.}"/></xsl:template>
  <xsl:template match="@tag"><IdDeviceTag ident:protocolSpecificName="Tag" ident:value="{.}"/></xsl:template>
  <xsl:template match="@serialNumber"><IdSerialNumber ident:protocolSpecificName="SerialNumber" ident:value="{.}"/></xsl:template>
  <xsl:template match="@manufacturer"><IdManufacturer ident:protocolSpecificName="Manufacturer" ident:value="{.}"/></xsl:template>
  <xsl:template match="@deviceType"><IdTypeID ident:protocolSpecificName="DeviceType" ident:value="{.}"/></xsl:template>
  <xsl:template match="@deviceTypeMatch"><IdTypeID ident:protocolSpecificName="DeviceType"><ident:RegExpr match="{.}"/></IdTypeID></xsl:template>
  <xsl:template match="@hardwareRevision"><IdHardwareRevision ident:protocolSpecificName="HardwareRevision" ident:value="{.}"/></xsl:template>
  <xsl:template match="@softwareRevision"><IdSoftwareRevision ident:protocolSpecificName="SoftwareRevision" ident:value="{.}"/></xsl:template>
  <xsl:template match="@*"/>
</xsl:stylesheet>
