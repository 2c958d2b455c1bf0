/*
 * Unit tests of AssinaturaDigital.Assinar, run with neither the service nor the database. One test
 * signs a minimal NF-e with the test certificate and verifies the result with SignedXml. The other
 * checks the exact messages thrown for a null certificate and for a certificate without a private
 * key.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace midaTra.Tests
{
	public class AssinaturaTests
	{
		/// <summary>
		/// The Id NFe1 is what the signature's reference must point to; the test expects the URI
		/// #NFe1.
		/// </summary>
		const string Nota = "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe1\" versao=\"2.00\"><ide><nNF>1</nNF></ide></infNFe></NFe>";

		[Fact]
		public void AssinaOElementoDoRefUri()
		{
			X509Certificate2 certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx"), "teste123");

			XmlDocument assinado = new XmlDocument();
			assinado.LoadXml(new AssinaturaDigital().Assinar(Nota, "infNFe", certificado));

			// The Signature must be the last child of the root NFe element, beside infNFe rather
			// than inside it.
			XmlElement assinatura = (XmlElement)assinado.DocumentElement.LastChild;
			Assert.Equal("Signature", assinatura.LocalName);
			SignedXml verificador = new SignedXml(assinado);
			verificador.LoadXml(assinatura);
			Assert.True(verificador.CheckSignature());
			Assert.Equal("#NFe1", ((Reference)verificador.SignedInfo.References[0]).Uri);
		}

		[Fact]
		public void SemCertificadoOuChavePrivadaEErro()
		{
			// Rebuilding from RawData keeps only the public certificate, so the result has no
			// private key.
			X509Certificate2 semChave = new X509Certificate2(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx"), "teste123").RawData);

			Assert.Equal("Falha realizando assinatura do XML: Certificado Digital não encontrado", Assert.Throws<Exception>(() => new AssinaturaDigital().Assinar(Nota, "infNFe", null)).Message);
			Assert.Equal("Falha realizando assinatura do XML: Certificado Digital deve possuir chave privada.", Assert.Throws<Exception>(() => new AssinaturaDigital().Assinar(Nota, "infNFe", semChave)).Message);
		}
	}
}
