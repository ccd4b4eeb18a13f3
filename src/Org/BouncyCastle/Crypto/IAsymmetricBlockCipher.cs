namespace Org.BouncyCastle.Crypto
{
	/// <summary>
	/// An asymmetric cipher that processes one block per call; Init must be called before
	/// ProcessBlock.
	/// </summary>
	public interface IAsymmetricBlockCipher
	{
		/// <summary>
		/// The name of the underlying algorithm or identifier.
		/// </summary>
		string AlgorithmName{get;}

		/// <summary>
		/// Initialize the cipher. Can either be called with a <see cref="ParametersWithRandom"/> (in which case the underlying
		/// algorithm is expected to use random data), or with a <see cref="AsymmetricKeyParameter"/> key parameter (private or public).
		/// </summary>
		/// <param name="forEncryption"><c>true</c> if we are encrypting, <c>false</c> otherwise.</param>
		/// <param name="parameters">Initialization parameters.</param>
		void Init(bool forEncryption, ICipherParameters parameters);

		/// <summary>
		/// Maximum size for an input block to <c>ProcessBlock</c>.
		/// </summary>
		int GetInputBlockSize();

		/// <summary>
		/// Maximum size for an output block to be created by <c>ProcessBlock</c>.
		/// </summary>
		int GetOutputBlockSize();

		/// <summary>
		/// Process a block.
		/// </summary>
		/// <exception cref="DataLengthException">Input block too large.</exception>
		/// <exception cref="InvalidCipherTextException">Input does not decrypt properly.</exception>
		/// <param name="inBuf">The input buffer.</param>
		/// <param name="inOff">The offset into <paramref>inBuf</paramref> that the input lies.</param>
		/// <param name="inLen">The length of the input.</param>
		byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}
}
