-- GARDELIX: the tables and columns that GarvoLin reads and writes (T-SQL DDL, SQL Server types).

CREATE TABLE GARDELIXParam (
    RutaArchivos varchar(255),
    RutaArchivosCobro varchar(255),
    DirectorioCobroElectronicoAgeM bit
)
GO
CREATE TABLE GARDELIXFacSerie (
    SerieCFD varchar(10), FolioCFD int, RFC varchar(15), Emisor varchar(150),
    Calle varchar(100), NumExterior varchar(20), NumInterior varchar(20), Colonia varchar(100), Municipio varchar(100),
    Ciudad varchar(100), Estado varchar(100), Pais varchar(50), CP varchar(10), Telefono varchar(50), Expedido varchar(150),
    Calle1 varchar(100), NumExterior1 varchar(20), NumInterior1 varchar(20), Colonia1 varchar(100), Municipio1 varchar(100),
    Ciudad1 varchar(100), Estado1 varchar(100), Pais1 varchar(50), CP1 varchar(10), Telefono1 varchar(50),
    CFDDirectorio varchar(255), CFDCertificado varchar(100), CFDLlavePrivada varchar(100), DirectorioAPI varchar(255),
    UsernameWS varchar(50), PasswordWS varchar(50), CFDIFormatoPDF int, RegimenFiscalClave varchar(5)
)
GO
CREATE TABLE GARDELIXFacSerieF (
    SerieCFD varchar(10), FolioInicial int, FolioFinal int, Llave varchar(255)
)
GO
CREATE TABLE GARDELIXFac (
    NumFac varchar(20), Fecha datetime, Tipo varchar(50), SubTotal1 decimal(18,2), Descuento decimal(18,2),
    PorcIva decimal(18,2), Total decimal(18,2), Paridad decimal(18,4), Cliente varchar(20), TotalLetra varchar(255),
    Vendedor varchar(100), Comentario varchar(255), Referencia varchar(100), Moneda varchar(20), OrdCompra varchar(50),
    MetododePago varchar(10), NumCtaPago varchar(20), DireccionFE varchar(5), FormaDePago varchar(5), UsoCFDI varchar(5),
    SerieCFD varchar(10), FacturaCFD varchar(20), CFDIVersion varchar(10), UUID varchar(40)
)
GO
CREATE TABLE GARDELIXFacDet (
    NumFac varchar(20), Clave varchar(20), Nombre varchar(150), Especificacion varchar(255), TipoC varchar(20),
    Cantidad decimal(18,4), Costo decimal(18,4), Desc1 decimal(18,2), Desc2 decimal(18,2)
)
GO
CREATE TABLE GARDELIXServicio (Servicio varchar(20), Unidad varchar(50), ClaveSAT varchar(10))
GO
CREATE TABLE GARDELIXQuimico (Quimico varchar(20), Unidad varchar(50), ClaveSAT varchar(10))
GO
CREATE TABLE GARDELIXUnidad (Nombre varchar(50), ClaveSAT varchar(10))
GO
CREATE TABLE GARDELIXMoneda (Nombre varchar(20), ClaveSAT varchar(5))
GO
CREATE TABLE GARDELIXCliente (
    Clave varchar(20), EmpresaF varchar(150), RFC varchar(15), DireccionF varchar(100), NumExteriorF varchar(20),
    NumInteriorF varchar(20), ColoniaF varchar(100), CiudadF varchar(100), EstadoF varchar(100), PaisF varchar(50), CPF varchar(10)
)
GO
CREATE TABLE GARDELIXFacCFD (
    NumFac varchar(20), SerieCFD varchar(10), FacturaCFD int, NombreCFD varchar(255), CFDCancelado bit,
    CFDSelloDigital varchar(1000), CFDXML text, CFDCadenaOriginal text, CFDCertificado varchar(50),
    AprobacionNumero int, AprobacionAge int, FacturaTotal decimal(18,2), FacturaIva decimal(18,2), Capturo varchar(50),
    FechaAlta datetime, FechaAltaHora datetime, RFC varchar(15), CFDCertificadoSAT varchar(50), CFDSelloDigitalSAT varchar(1000),
    TimbradoFolioFiscal varchar(40), TimbradoFechaHora varchar(30), TimbradoCodigoQR image
)
GO
CREATE TABLE SAVNCred (
    NCredito varchar(20), Fecha datetime, SubTotal decimal(18,2), Iva decimal(18,2), PorcIva decimal(18,2),
    Total decimal(18,2), Paridad decimal(18,4), Cliente varchar(20), Moneda varchar(20), TotalLetra varchar(255),
    Vendedor varchar(100), Comentario varchar(255), Referencia varchar(100), MetododePago varchar(10), NumCtaPago varchar(20),
    DireccionFE varchar(5), Concepto varchar(255), FormaDePago varchar(5), UsoCFDI varchar(5), SerieCFD varchar(10),
    NCreditoCFD int, CFDIVersion varchar(10)
)
GO
CREATE TABLE SAVNCredCFD (
    NCredito int, SerieCFD varchar(10), NCreditoCFD int, NombreCFD varchar(255), CFDCancelado bit,
    CFDSelloDigital varchar(1000), CFDXML text, CFDCadenaOriginal text, CFDCertificado varchar(50),
    AprobacionNumero int, AprobacionAge int, NCreditoTotal decimal(18,2), NCreditoIva decimal(18,2), Capturo varchar(50),
    FechaAlta datetime, FechaAltaHora datetime, RFC varchar(15), CFDCertificadoSAT varchar(50), CFDSelloDigitalSAT varchar(1000),
    TimbradoFolioFiscal varchar(40), TimbradoFechaHora varchar(30), TimbradoCodigoQR image
)
GO
CREATE TABLE GARDELIXFactCobM (
    CobroMultiple varchar(20), FechaAlta datetime, Hora datetime, Fecha datetime, Cliente varchar(20),
    FormadePago varchar(5), Moneda varchar(20), Capturo varchar(50), Monto decimal(18,2), TipoCambio decimal(18,4),
    IVA decimal(18,2), UsoCFDI varchar(5), DireccionFE varchar(5), SerieCFD varchar(10), CobroCFD varchar(20),
    CFDIVersion varchar(10), UUID varchar(40)
)
GO
CREATE TABLE GARDELIXFactCobMCFD (
    Serie varchar(10), CobroMultiple int, SerieCFD varchar(10), CobroCFD int, NombreCFD varchar(255), CFDCancelado bit,
    CFDSelloDigital varchar(1000), CFDXML text, CFDCadenaOriginal text, CFDCertificado varchar(50),
    AprobacionNumero int, AprobacionAge int, Capturo varchar(50), FechaAlta datetime, FechaAltaHora datetime,
    CobroTotal decimal(18,2), CobroIva decimal(18,2), TimbradoFolioFiscal varchar(40), TimbradoFechaHora varchar(30),
    CFDCertificadoSAT varchar(50), CFDSelloDigitalSAT varchar(1000), TimbradoCodigoQR image, CFDIVersion varchar(10)
)
GO
CREATE TABLE GARDELIXFacPago (
    NumPagoFac varchar(20), NumFac varchar(20), CobroMultiple varchar(20), Fecha datetime, Monto decimal(18,2),
    SaldoAnterior decimal(18,2), SaldoPendiente decimal(18,2), Parcialidad varchar(5), Moneda varchar(20),
    SerieCFD varchar(10), FacturaCFD varchar(20)
)
GO
