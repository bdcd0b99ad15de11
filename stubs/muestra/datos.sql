-- Sample data of the GARDELIX database for the tests and the README's start command (stubs/arranca.sh
-- puts the data folder in place of $(DATOS)). Serie A, CSD password 12345678a; the folio range has no
-- SDK licence key.

INSERT INTO GARDELIXParam VALUES ('$(DATOS)/archivos', '$(DATOS)/cobros', 0)
GO
INSERT INTO GARDELIXFacSerie VALUES ('A', 100, 'EKU9003173C9', 'GARDELIX SA DE CV',
    'AV. CONSTITUCION', '1500', '', 'CENTRO', 'MONTERREY', 'MONTERREY', 'NUEVO LEON', 'MEXICO', '64000', '81 8000 1000', 'SUCURSAL CENTRO',
    'AV. CONSTITUCION', '1500', '', 'CENTRO', 'MONTERREY', 'MONTERREY', 'NUEVO LEON', 'MEXICO', '64000', '81 8000 1001',
    '$(DATOS)/csd', 'csd.cer', 'csd.key', '$(DATOS)/api', 'usuario', 'contrasena', 1, '601')
GO
INSERT INTO GARDELIXFacSerieF VALUES ('A', 1, 1000, '')
GO
INSERT INTO GARDELIXCliente VALUES ('C001', 'QUIMICOS DEL NORTE SA DE CV', 'XAXX-010101-000', 'AV. JUAREZ', '200', 'B',
    'INDUSTRIAL', 'SALTILLO', 'COAHUILA', 'MEXICO', '25000')
GO
INSERT INTO GARDELIXMoneda VALUES ('PESOS', 'MXN');
INSERT INTO GARDELIXMoneda VALUES ('DOLARES', 'USD');
INSERT INTO GARDELIXUnidad VALUES ('SERVICIO', 'E48');
INSERT INTO GARDELIXUnidad VALUES ('KILOGRAMO', 'KGM');
INSERT INTO GARDELIXServicio VALUES ('SRV01', 'SERVICIO', '72101500');
INSERT INTO GARDELIXQuimico VALUES ('QUI01', 'KILOGRAMO', '12352100')
GO
INSERT INTO GARDELIXFac VALUES ('1001', '2019-11-21', 'CREDITO', 1500.00, 0, 16, 1740.00, 1, 'C001', 'UN MIL QUINIENTOS SETENTA Y UN PESOS 80/100 M.N.',
    'JUAN PEREZ', 'ENTREGA EN PLANTA', 'REF-1001', 'PESOS', 'OC-778', 'PPD', '', '1', '99', 'G01', NULL, NULL, NULL, NULL);
INSERT INTO GARDELIXFac VALUES ('1002', '2019-11-10', 'CREDITO', 1000.00, 0, 16, 1160.00, 1, 'C001', 'UN MIL CIENTO SESENTA PESOS 00/100 M.N.',
    'JUAN PEREZ', '', 'REF-1002', 'PESOS', '', 'PPD', '', '1', '99', 'G01', 'A', '98', '33', '5C0E7A9B-2D41-4F8E-9B7A-1E2D3C4B5A60');
INSERT INTO GARDELIXFac VALUES ('1003', '2019-11-20', 'CREDITO', 100.00, 0, 16, 116.00, 19.5, 'C001', 'CIENTO DIECISEIS DOLARES 00/100 USD',
    'JUAN PEREZ', '', 'REF-1003', 'DOLARES', '', 'PPD', '', '1', '99', 'G01', 'A', '99', '33', '8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A')
GO
INSERT INTO GARDELIXFacDet VALUES ('1001', 'SRV01', 'SERVICIO DE  LIMPIEZA', 'INDUSTRIAL', 'SERVICIO', 2, 500.00, 10, 5);
INSERT INTO GARDELIXFacDet VALUES ('1001', 'QUI01', 'SOSA CAUSTICA', '', 'QUIMICO', 5, 100.00, 0, 0);
INSERT INTO GARDELIXFacDet VALUES ('1002', 'SRV01', 'SERVICIO DE LIMPIEZA', '', 'SERVICIO', 2, 500.00, 0, 0);
INSERT INTO GARDELIXFacDet VALUES ('1003', 'QUI01', 'SOSA CAUSTICA', '', 'QUIMICO', 1, 100.00, 0, 0)
GO
INSERT INTO SAVNCred VALUES ('301', '2019-11-22', 200.00, 32.00, 16, 232.00, 1, 'C001', 'PESOS', 'DOSCIENTOS TREINTA Y DOS PESOS 00/100 M.N.',
    'JUAN PEREZ', 'DEVOLUCION PARCIAL', 'REF-301', 'PUE', '', '1', 'DEVOLUCION DE SOSA CAUSTICA', '01', 'G02', NULL, NULL, NULL)
GO
INSERT INTO GARDELIXFactCobM VALUES ('501', '2019-11-25', '2019-11-25 10:30:00', '2019-11-24', 'C001', '03', 'PESOS', 'CAJA1',
    600.00, 1, 82.76, 'P01', '1', NULL, NULL, NULL, NULL)
GO
INSERT INTO GARDELIXFacPago VALUES ('1', '1002', '501', '2019-11-24', 500.00, 1160.00, 660.00, '1', 'PESOS', 'A', '98');
INSERT INTO GARDELIXFacPago VALUES ('2', '1003', '501', '2019-11-24', 100.00, 116.00, 16.00, '1', 'PESOS', 'A', '99')
GO
INSERT INTO GARDELIXFacCFD (NumFac, SerieCFD, FacturaCFD, NombreCFD, CFDCancelado, CFDSelloDigital, CFDXML, CFDCadenaOriginal,
    CFDCertificado, AprobacionNumero, AprobacionAge, FacturaTotal, FacturaIva, Capturo, FechaAlta, FechaAltaHora, RFC,
    CFDCertificadoSAT, CFDSelloDigitalSAT, TimbradoFolioFiscal, TimbradoFechaHora, TimbradoCodigoQR)
VALUES ('1003', 'A', 99, 'EKU9003173C9_FAC_A000099_20191120.pdf', 0, 'bW9ja1NlbGxvQ0ZEMTAwMw==',
'<?xml version="1.0" encoding="utf-8"?>
<cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/3" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="3.3" Serie="A" Folio="99" Fecha="2019-11-20T09:15:00" Sello="bW9ja1NlbGxvQ0ZEMTAwMw==" FormaPago="99" NoCertificado="30001000000400002434" Certificado="TUlJQ2VydGlmaWNhZG8=" CondicionesDePago="CREDITO" SubTotal="100.00" Moneda="USD" TipoCambio="19.5000" Total="116.00" TipoDeComprobante="I" MetodoPago="PPD" LugarExpedicion="64000">
  <cfdi:Emisor Rfc="EKU9003173C9" Nombre="GARDELIX SA DE CV" RegimenFiscal="601" />
  <cfdi:Receptor Rfc="XAXX010101000" Nombre="QUIMICOS DEL NORTE SA DE CV" UsoCFDI="G01" />
  <cfdi:Conceptos>
    <cfdi:Concepto ClaveProdServ="12352100" NoIdentificacion="QUI01" Cantidad="1.00" ClaveUnidad="KGM" Unidad="KILOGRAMO" Descripcion="SOSA CAUSTICA" ValorUnitario="100.0000" Importe="100.00">
      <cfdi:Impuestos>
        <cfdi:Traslados>
          <cfdi:Traslado Base="100.0000" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="16.00" />
        </cfdi:Traslados>
      </cfdi:Impuestos>
    </cfdi:Concepto>
  </cfdi:Conceptos>
  <cfdi:Impuestos TotalImpuestosTrasladados="16.00">
    <cfdi:Traslados>
      <cfdi:Traslado Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="16.00" />
    </cfdi:Traslados>
  </cfdi:Impuestos>
  <cfdi:Complemento>
    <tfd:TimbreFiscalDigital Version="1.1" UUID="8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A" FechaTimbrado="2019-11-20T09:16:02" RfcProvCertif="SPR190613I52" SelloCFD="bW9ja1NlbGxvQ0ZEMTAwMw==" NoCertificadoSAT="30001000000400002495" SelloSAT="bW9ja1NlbGxvU0FUMTAwMw==" />
  </cfdi:Complemento>
</cfdi:Comprobante>',
'||1.1|8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A|2019-11-20T09:16:02|SPR190613I52|bW9ja1NlbGxvQ0ZEMTAwMw==|30001000000400002495||',
'30001000000400002434', 0, 0, 116.00, 16.00, 'JPEREZ', '2019-11-20 09:15:00', '2019-11-20 09:15:00', 'EKU9003173C9',
'30001000000400002495', 'bW9ja1NlbGxvU0FUMTAwMw==', '8D3F2A10-6B7C-4E21-A9D8-0F1E2D3C4B5A', '2019-11-20T09:16:02', NULL)
GO
