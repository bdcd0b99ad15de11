<?xml version="1.0" encoding="utf-8"?>
<!-- GARDELIX71-CFDI-NC.xsl: the Nota de crédito's PDF template, a CFDI 3.3 turned into XSL-FO for Apache FOP.
     EspecialesPdf.ActualizaXsl fills the *_REPLACE placeholders; UUID_REPLACE receives the QR image's path. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:fo="http://www.w3.org/1999/XSL/Format"
    xmlns:cfdi="http://www.sat.gob.mx/cfd/3" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/cfdi:Comprobante">
    <xsl:variable name="timbre" select="cfdi:Complemento/tfd:TimbreFiscalDigital"/>
    <fo:root>
      <fo:layout-master-set>
        <fo:simple-page-master master-name="carta" page-height="27.9cm" page-width="21.6cm" margin="1.5cm">
          <fo:region-body/>
        </fo:simple-page-master>
      </fo:layout-master-set>
      <fo:page-sequence master-reference="carta">
        <fo:flow flow-name="xsl-region-body" font-family="Helvetica" font-size="8pt">
          <fo:block font-size="14pt" font-weight="bold">TIPODOCUMENTO_REPLACE <xsl:value-of select="concat(@Serie, '-', @Folio)"/></fo:block>
          <fo:block>Fecha: <xsl:value-of select="@Fecha"/>   Documento: FOLIO_REPLACE</fo:block>
          <fo:block space-before="6pt" font-weight="bold"><xsl:value-of select="cfdi:Emisor/@Nombre"/></fo:block>
          <fo:block>RFC: <xsl:value-of select="cfdi:Emisor/@Rfc"/>   Régimen: <xsl:value-of select="cfdi:Emisor/@RegimenFiscal"/>   Tel: TELEFONO_REPLACE / TELEFONO1_REPLACE</fo:block>
          <fo:block space-before="6pt">Cliente CLIENTE_REPLACE: <xsl:value-of select="cfdi:Receptor/@Nombre"/></fo:block>
          <fo:block>RFC: <xsl:value-of select="cfdi:Receptor/@Rfc"/>   Uso CFDI: <xsl:value-of select="cfdi:Receptor/@UsoCFDI"/></fo:block>
          <fo:block>Vendedor: VENDEDOR_REPLACE   Referencia: REFERENCIA_REPLACE   Comprobante de egreso</fo:block>
          <fo:table space-before="8pt" table-layout="fixed" width="100%">
            <fo:table-column column-width="12%"/>
            <fo:table-column column-width="12%"/>
            <fo:table-column column-width="48%"/>
            <fo:table-column column-width="14%"/>
            <fo:table-column column-width="14%"/>
            <fo:table-header font-weight="bold">
              <fo:table-row>
                <fo:table-cell><fo:block>Cantidad</fo:block></fo:table-cell>
                <fo:table-cell><fo:block>Unidad</fo:block></fo:table-cell>
                <fo:table-cell><fo:block>Descripción</fo:block></fo:table-cell>
                <fo:table-cell><fo:block text-align="end">Valor unitario</fo:block></fo:table-cell>
                <fo:table-cell><fo:block text-align="end">Importe</fo:block></fo:table-cell>
              </fo:table-row>
            </fo:table-header>
            <fo:table-body>
              <xsl:for-each select="cfdi:Conceptos/cfdi:Concepto">
                <fo:table-row>
                  <fo:table-cell><fo:block><xsl:value-of select="@Cantidad"/></fo:block></fo:table-cell>
                  <fo:table-cell><fo:block><xsl:value-of select="concat(@ClaveUnidad, ' ', @Unidad)"/></fo:block></fo:table-cell>
                  <fo:table-cell><fo:block><xsl:value-of select="@Descripcion"/></fo:block></fo:table-cell>
                  <fo:table-cell><fo:block text-align="end"><xsl:value-of select="format-number(@ValorUnitario, '#,##0.00')"/></fo:block></fo:table-cell>
                  <fo:table-cell><fo:block text-align="end"><xsl:value-of select="format-number(@Importe, '#,##0.00')"/></fo:block></fo:table-cell>
                </fo:table-row>
              </xsl:for-each>
            </fo:table-body>
          </fo:table>
          <fo:block space-before="8pt" text-align="end">Subtotal: <xsl:value-of select="format-number(@SubTotal, '#,##0.00')"/></fo:block>
          <fo:block text-align="end">Descuento DESCUENTO_REPLACE: <xsl:value-of select="format-number(sum(@Descuento), '#,##0.00')"/></fo:block>
          <fo:block text-align="end">IVA: <xsl:value-of select="format-number(sum(cfdi:Impuestos/@TotalImpuestosTrasladados), '#,##0.00')"/></fo:block>
          <fo:block text-align="end" font-weight="bold">Total: <xsl:value-of select="format-number(@Total, '#,##0.00')"/> <xsl:value-of select="concat(' ', @Moneda)"/></fo:block>
          <fo:block space-before="4pt">TOTALLETRA_REPLACE</fo:block>
          <fo:block>Forma de pago: <xsl:value-of select="@FormaPago"/>   Método de pago: <xsl:value-of select="@MetodoPago"/></fo:block>
          <fo:block>COMENTARIO_REPLACE</fo:block>
          <fo:block space-before="8pt">
            <fo:external-graphic src="url('{translate('UUID_REPLACE', '\', '/')}')" content-width="3cm"/>
          </fo:block>
          <fo:block>Folio fiscal (UUID): <xsl:value-of select="$timbre/@UUID"/></fo:block>
          <fo:block>Fecha de timbrado: <xsl:value-of select="$timbre/@FechaTimbrado"/>   Certificado SAT: <xsl:value-of select="$timbre/@NoCertificadoSAT"/></fo:block>
          <fo:block space-before="4pt" font-size="6pt">Sello digital del CFDI: <xsl:value-of select="$timbre/@SelloCFD"/></fo:block>
          <fo:block font-size="6pt">Sello del SAT: <xsl:value-of select="$timbre/@SelloSAT"/></fo:block>
          <fo:block space-before="4pt" font-size="6pt">Este documento es una representación impresa de un CFDI.</fo:block>
        </fo:flow>
      </fo:page-sequence>
    </fo:root>
  </xsl:template>
</xsl:stylesheet>
