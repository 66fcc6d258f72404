using System;
namespace Org.BouncyCastle.Crypto {
 //
 // Summary:
 //     base interface for general purpose asymmetric block ciphers
 public interface IAsymmetricBlockCipher {
  //
  // Summary:
  //     Gets the Name
  string AlgorithmName { get; }
  //
  // Summary:
  //     Initializes the Cipher
  //
  // Parameters:
  //   forEncryption:
  //     True for Encrypt, False for Decrypt
  //
  //   parameters:
  //     The Key or Key and Parameters
  void Init(bool forEncryption, ICipherParameters parameters);
  //
  // Summary:
  //     Maximum size for an input block to ProcessBlock
  //
  // Returns:
  //     Maximum size for an input block to ProcessBlock
  int GetInputBlockSize();
  //
  // Summary:
  //     Maximum size of returned block from ProcessBlock
  //
  // Returns:
  //     Maximum size of returned block from ProcessBlock
  int GetOutputBlockSize();
  //
  // Summary:
  //     Process a complete block
  //
  // Returns:
  //     result of processing
  byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
 }
}

namespace Org.BouncyCastle.Crypto {
 //
 // Summary:
 //     interface that a message digest conforms to.
 public interface IDigest {
  //
  // Summary:
  //     The name of the algorithm this cipher implements.
  string AlgorithmName { get; }
  //
  // Summary:
  //     The size in bytes of the digest produced by this message digest.
  //
  // Returns:
  //     the size in bytes of the digest produced by this message digest.
  int GetDigestSize();
  //
  // Summary:
  //     The size in bytes of the internal buffer the digest applies it's compression function
  //     to.
  //
  // Returns:
  //     byte length of the digests internal buffer.
  int GetByteLength();
  //
  // Summary:
  //     update the message digest with a single byte.
  //
  // Parameters:
  //   input:
  //     the input byte to be entered.
  void Update(byte input);
  /// <summary>
  /// Feeds length bytes of input, starting at inOff, into the digest. The result is the same as
  /// calling Update once for each byte in that range, so data may be split into any number of
  /// chunks. The range must lie within input. Nothing is produced until DoFinal, which writes
  /// GetDigestSize bytes at outOff. For example, with a 32-byte digest and outOff 4, output must
  /// hold at least 36 bytes.
  /// </summary>
  void BlockUpdate(byte[] input, int inOff, int length);
  //
  // Summary:
  //     Close the digest, producing the final digest value.
  //
  // Parameters:
  //   output:
  //     the array the digest is to be copied into.
  //
  //   outOff:
  //     the offset into the out array the digest is to start at.
  int DoFinal(byte[] output, int outOff);
  //
  // Summary:
  //     reset the digest back to it's initial state.
  void Reset();
 }
}

namespace Org.BouncyCastle.Crypto.Prng {
 //
 // Summary:
 //     Generic interface for objects generating random bytes.
 public interface IRandomGenerator {
  //
  // Summary:
  //     Add more seed material to the generator.
  //
  // Parameters:
  //   seed:
  //     A byte array to be mixed into the generator's state.
  void AddSeedMaterial(byte[] seed);
  //
  // Summary:
  //     Add more seed material to the generator.
  //
  // Parameters:
  //   seed:
  //     A long value to be mixed into the generator's state.
  void AddSeedMaterial(long seed);
  //
  // Summary:
  //     Fill byte array with random values.
  //
  // Parameters:
  //   bytes:
  //     Array to be filled.
  void NextBytes(byte[] bytes);
  //
  // Summary:
  //     Fill byte array with random values.
  //
  // Parameters:
  //   bytes:
  //     Array to receive bytes.
  //
  //   start:
  //     Index to start filling at.
  //
  //   len:
  //     Length of segment to fill.
  void NextBytes(byte[] bytes, int start, int len);
 }
}
