/*
 * Builds a self-signed TLS server certificate. The subject key both supplies the public key and
 * signs, and the same CN name serves as issuer and subject.
 */
using System;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

namespace Common.crypto
{
	/// <summary>
	/// X.509証明書
	/// </summary>
	public class X509Cert
	{
		internal X509Certificate Certificate { get; private set; }

		/// <summary>
		/// サブジェクトのキーで署名したエンドエンティティ証明書を生成します。
		/// </summary>
		public static X509Cert GenerateEndEntityCert(string sigAlg, RsaKeyPair subjectKey, long serial, DateTime notBefore, DateTime notAfter, X509Parametor param)
		{
			X509Name name = new X509Name("CN=" + param.CommonName);
			X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(BigInteger.ValueOf(serial));
			generator.SetIssuerDN(name);
			generator.SetSubjectDN(name);
			// The local times are converted so that the validity window matches the caller's local
			// clock.
			generator.SetNotBefore(notBefore.ToUniversalTime());
			generator.SetNotAfter(notAfter.ToUniversalTime());
			generator.SetPublicKey(subjectKey.KeyPair.Public);
			// The critical extensions mark it as a non-CA leaf limited to signatures and key
			// encipherment. The noncritical ones allow server authentication and add the CN as a
			// DNS subject alternative name.
			generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
			generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
			generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
			generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, param.CommonName)));
			return new X509Cert { Certificate = generator.Generate(new Asn1SignatureFactory(sigAlg, subjectKey.KeyPair.Private)) };
		}
	}
}
