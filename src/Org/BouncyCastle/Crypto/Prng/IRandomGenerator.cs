/*
 * Declares a seedable source of random bytes that fills whole arrays or ranges.
 */
namespace Org.BouncyCastle.Crypto.Prng
{
	public interface IRandomGenerator
	{
		void AddSeedMaterial(byte[] seed);
		void AddSeedMaterial(long seed);
		void NextBytes(byte[] bytes);
		void NextBytes(byte[] bytes, int start, int len);
	}
}
