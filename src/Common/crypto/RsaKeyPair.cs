/*
 * Wraps a Bouncy Castle RSA key pair that is generated with the requested bit length from a fresh
 * SecureRandom. Only code in the same assembly can reach the pair, through KeyPair.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;

namespace Common.crypto
{
	/// <summary>
	/// RSAのキーペア
	/// </summary>
	public class RsaKeyPair
	{
		internal AsymmetricCipherKeyPair KeyPair { get; private set; }

		/// <summary>
		/// 指定のビット長でランダムなキーペアを生成します。
		/// </summary>
		public static RsaKeyPair createRandomKeyPair(int bits)
		{
			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(new SecureRandom(), bits));
			return new RsaKeyPair { KeyPair = generator.GenerateKeyPair() };
		}
	}
}
